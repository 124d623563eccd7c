/*
 * Runs the lifecycle of a counselling room over Mirror networking and a MatchUp matchmaker:
 * entering, creating, keeping alive and leaving it. TryEnterRoom starts GetRoomListAndJoin. That
 * coroutine checks the internet connection, searches the matchmaker through GetFilteredMatch,
 * drops stale matches with ExceptExpiredRoom, joins the newest one and starts a client at the
 * address and port stored in that match. Every failure goes through OnJoinRoomFailed, which,
 * depending on the role, starts hosting, starts a retry loop or shows a dialog, and then reports
 * the reason to the account API. Success and disconnection arrive as network-manager events
 * subscribed in Start and end in OnJoinedRoom or OnLeftRoom. Those methods flip the shared
 * _isEnteringRoom, _waitingForJoininRoomResult and _inRoom flags, and while hosting, Update
 * re-registers the match every 30 seconds.
 */
using kcp2k;
using MatchUp;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ObraLia
{
    /// <summary>
    /// Expects a Matchmaker and an AudioSource on the same GameObject; both are fetched lazily
    /// through the MatchUp and AudioSource properties.
    /// </summary>
    public class ObraLiaRoomManager : MonoBehaviour
    {
        #region 変数
        private Matchmaker _matchUp;
        /// <summary>
        /// Caches the Matchmaker on first use; GetComponent runs again only while the cached
        /// reference compares equal to null, for example after the component was destroyed.
        /// </summary>
        private Matchmaker MatchUp
        {
            get
            {
                if (_matchUp == null)
                {
                    _matchUp = GetComponent<Matchmaker>();
                }
                return _matchUp;
            }
        }

        #region 定数値
        /// <summary>
        /// These keys name the entries of the match data shared through the matchmaker.
        /// GetFilteredMatch keeps a match only if it holds HostAddress, HostPort, RoomId and
        /// CreatedAt, and a joining client reads its network address and port from the first two.
        /// </summary>
        public const string MatchKeyHostAddress = "HostAddress";
        public const string MatchKeyHostPort = "HostPort";
        public const string MatchKeyRoomId = "RoomId";
        public const string MatchKeyCreatedAt = "CreatedAt";
        public const string MatchKeyUpdatedAt = "UpdatedAt";
        public const string MatchKeyPlayerCount = "PlayerCount";
        /// <summary>
        /// CreatedAt values are parsed with this exact layout (month first, 24-hour clock) and the
        /// invariant culture; ExceptExpiredRoom drops any match whose CreatedAt does not fit it.
        /// </summary>
        internal const string CreatedAtFormat = "MM/dd/yyyy HH:mm:ss";
        #endregion
        /// <summary>
        /// 入室に成功した際に発火するイベント
        /// 
        /// 参考: 現在はバーチャル機械室で通話開始直前のUI表示になった際に利用中
        /// </summary>
        public Action OnEnteredRoom = null;
        /// <summary>
        /// 入室に失敗した際に発火するイベント
        /// 
        /// 参考: 現在はバーチャル機械室で通話開始直前のUI表示になった際に利用中
        /// </summary>
        public Action OnEnterRoomFailed = null;
        /// <summary>
        /// Handle of the WaitAndTryJoinRoom loop. Non-null means the loop is running;
        /// OnJoinRoomFailed checks it to avoid a second loop and dialog, and CancelJoiningRoom
        /// stops it and sets it back to null.
        /// </summary>
        private Coroutine _tryingToJoinRoomCo = null;
        /// <summary>
        /// 入室処理中かどうかのフラグ
        /// </summary>
        private bool _isEnteringRoom = false;
        /// <summary>
        /// Seconds allowed between a successful StartClient call and a connected client before
        /// Update reports a timeout.
        /// </summary>
        private float EnteringRoomProcessTimeLimit = 10;
        /// <summary>
        /// Armed by GetRoomListAndJoin after StartClient and zeroed by OnJoinedRoom; Update counts
        /// it down only while it is above zero.
        /// </summary>
        private float _enteringRoomProcessTimer;

        /// <summary>
        /// 入室に失敗したマッチのID
        /// </summary>
        private List<long> _invalidRoomIds = new List<long>();
        /// <summary>
        /// The match picked by the latest search. When a failure other than RoomNotFound occurs,
        /// its id goes into _invalidRoomIds so that GetFilteredMatch skips it. It is not reset
        /// here, so it holds the most recently tried match until another one is picked;
        /// _invalidRoomIds itself is emptied only by TryEnterRoom.
        /// </summary>
        private Match _matchTryingToJoin;

        /// <summary>
        /// Interval of the host's periodic match re-registration in Update; 30 seconds of
        /// accumulated frame time start one CheckMatchExistenceAndRegister.
        /// </summary>
        private readonly float MatchExsitanceCheckIntervalSec = 30f;
        private float matchExsitanceCheckTimer;
        /// <summary>
        /// True from just before StartClient until OnJoinedRoom or OnJoinRoomFailed clears it; it
        /// gates the timeout countdown in Update.
        /// </summary>
        private bool _waitingForJoininRoomResult;
        /// <summary>
        /// Non-null while CheckMatchExistenceAndRegister runs, so no second copy starts. Every exit
        /// path of that coroutine sets it back to null; in the recreate case this happens only once
        /// the create request answers.
        /// </summary>
        private Coroutine _checkMatchExistenceAndRegisterCo;
        /// <summary>
        /// When false, the periodic check only refreshes UpdatedAt and PlayerCount and never
        /// searches for or recreates the match.
        /// </summary>
        [SerializeField]
        private bool searchOwnMatchAndRecreatePeriodically;
        /// <summary>
        /// Cap on matchmaker connect attempts, used only by GetFilteredMatch; the other connect
        /// loops retry without a limit.
        /// </summary>
        private readonly int MaxRetryConnectMatchMakerCount = 10;
        /// <summary>
        /// True between OnJoinedRoom and OnLeftRoom; it enables the host keep-alive and makes the
        /// leave handling run once per entry.
        /// </summary>
        private bool _inRoom;

        /// <summary>
        /// Read from the game config on every access, so a config change applies to the next
        /// capacity check.
        /// </summary>
        private int MaxPlayerCount => ObraLiaGameManager.Instance.Config.RoomConfig.MaxPlayerCount;

        public string LocalPlayerNickName => ObraLiaPlayerManagerMirror.LocalPlayer.playerNickName;
        public ObraLiaPlayerManagerMirror LocalPlayer => ObraLiaPlayerManagerMirror.LocalPlayer;
        /// <summary>
        /// Set in AddNewPlayer when a Host-role player appears, and reset to an empty string by
        /// OnLeftRoom.
        /// </summary>
        public string HostPlayerName { get; private set; }
        public ObraLiaPlayerManagerMirror HostPlayer => ObraLiaPlayerManagerMirror.HostPlayer;
        public List<ObraLiaPlayerManagerMirror> Players => ObraLiaPlayerManagerMirror.PlayerList;
        /// <summary>
        /// The nickname as typed in TryEnterRoom. SetMyNickName may add a numeric suffix to the
        /// name it sets on the player, but this property keeps the typed value.
        /// </summary>
        public string MyNickName { get; private set; }
        public string MyComment { get; private set; }
        /// <summary>
        /// アカウントのユーザー（ローカルプレイヤー）を識別するためのユニークな値で、
        /// __クライアントサーバ間のメッセージの内容が本人のものか確認する__ために使用する
        /// 
        /// プロパティ名のUserIdはインスペクター上でのアカウント作成情報DBの
        /// フィールドカラム値との混同を避けるためのもので、
        /// 実態はアカウントのusernameフィールド値である
        /// </summary>
        public string UserId => ObraLiaGameManager.Instance.UserId;
        /// <summary>
        /// 接続シーケンス中の同ユーザー同士判別のためにサーバー返却したメッセージのユーザーIDが自身のものか
        /// ほかのユーザーのものか判別するためだけに使う一時的なIDで通信相手には開示しない
        /// 
        /// ユーザーがすでに入室中でさらにもう１回入室完了処理に入りかけたときに、
        /// (多重ログインあるいは何かの不具合、不慮の事故に相当する)入室完了後の
        /// 何らかの処理のトリガーを通信相手が不慮の事故でないならと意図して実行した時に
        /// 「あなたが入室してきた」と本人は参照できないチェックを行うことにより
        /// すでに入室していたはずのユーザーの退室処理を誤って行うことのないようにするための機能
        /// </summary>
        public string UserGameId { get; private set; }
        #endregion
        #region イベント
        /// <summary>
        /// Clientのプレイヤーリスト更新後に送られる
        /// </summary>
        public event Action<List<ObraLiaPlayerManagerMirror>> OnPlayerListUpdated = null;

        /// <summary>
        /// 自分が接続を完全に切断したことを知らせ、
        /// 接続状態ではない別のシーンや本来必要ない状況でまだデータを参照しようとする
        /// 本来必要のない単発処理がこれ以上実行されるとアプリが落ちるので、
        /// Unity的には非正規だがシングルトンインスタンスを明示的にDestroyして破棄する。
        /// </summary>
        public event Action OnRoomDisconnected = null;
        #endregion

        // Start is called before the first frame update
        void Start()
        {
            // Each handler added here is removed in OnDestroy, so the two lists must stay in step;
            // ObraLiaNetworkManager.instance must already exist when Start runs.
            ObraLiaNetworkManager.instance.OnNewPlayerJoined += OnPlayerEnteredRoom;
            ObraLiaNetworkManager.instance.OnPlayerLeft += OnPlayerLeftRoom;

            ObraLiaNetworkManager.instance.OnClientConnected += OnJoinedRoom;
            ObraLiaNetworkManager.instance.OnClientDisconnected += OnLeftRoom; // 相手が退室したことを通知するイベントがないので、代わりに切断を利用

            ObraLiaNetworkManager.instance.OnMatchCreated += OnMatchCreated;

            ObraLiaNetworkManager.instance.OnGotFatalError += OnFatalError;
            ObraLiaNetworkManager.instance.OnClientGotError += OnClientGotError;
            ObraLiaNetworkManager.instance.OnMatchmakingServerLostConnection += OnMatchmakingServerLostConnection; ;
        }

        /// <summary>
        /// Removes the exact set of handlers added in Start, so the network manager keeps no
        /// references to a destroyed room manager; it assumes the network manager instance still
        /// exists at this point.
        /// </summary>
        private void OnDestroy()
        {
            ObraLiaNetworkManager.instance.OnNewPlayerJoined -= OnPlayerEnteredRoom;
            ObraLiaNetworkManager.instance.OnPlayerLeft -= OnPlayerLeftRoom;

            ObraLiaNetworkManager.instance.OnClientConnected -= OnJoinedRoom;
            ObraLiaNetworkManager.instance.OnClientDisconnected -= OnLeftRoom; // 相手が退室したことを通知するイベントがないので、代わりに切断を利用

            ObraLiaNetworkManager.instance.OnMatchCreated -= OnMatchCreated;

            ObraLiaNetworkManager.instance.OnGotFatalError -= OnFatalError;
            ObraLiaNetworkManager.instance.OnClientGotError -= OnClientGotError;
            ObraLiaNetworkManager.instance.OnMatchmakingServerLostConnection -= OnMatchmakingServerLostConnection; ;
        }

        // Update is called once per frame
        void Update()
        {
            // Timeout watch for an entry in progress; it does nothing once OnJoinedRoom or
            // OnJoinRoomFailed has cleared the flag.
            if (_waitingForJoininRoomResult)
            {
                // タイムアウト監視
                if (_enteringRoomProcessTimer > 0)
                {
                    _enteringRoomProcessTimer -= Time.deltaTime;
                    // The timer crosses zero only once per arming. With the 10-second limit, the
                    // tenth second after StartClient triggers one check; if the client is
                    // connected by then, nothing happens here.
                    if (_enteringRoomProcessTimer <= 0)
                    {
                        if (!NetworkClient.isConnected)
                        {
                            Debug.LogWarning($"入室処理実行後{EnteringRoomProcessTimeLimit}秒待機したが入室完了しなかったのでタイムアウトとする");
                            OnJoinRoomFailed(JoinRoomFailedReason.Timeout);
                        }
                    }
                }
            }

            // Keep-alive runs only on the hosting side after the room is entered, so plain clients
            // never write match data from here.
            if (NetworkServer.active)
            {
                if (_inRoom)
                {
                    // The timer stops accumulating while a check is running, so the next 30
                    // seconds count from the end of the previous check.
                    if (_checkMatchExistenceAndRegisterCo == null)
                    {
                        matchExsitanceCheckTimer += Time.deltaTime;
                        if (matchExsitanceCheckTimer >= MatchExsitanceCheckIntervalSec)
                        {
                            matchExsitanceCheckTimer = 0;
                            _checkMatchExistenceAndRegisterCo = StartCoroutine(CheckMatchExistenceAndRegister());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// マッチングデータ特に参加可能人数の最新データをマッチメイキング一覧に渡しつつ、
        /// 定期的にマッチングデータを更新しているマッチング一覧クラスの作成(差し替え)を行って
        /// マッチメイキングサーバーのタスクが意図せぬタイミングでごと消滅するのを防ぐ処理
        /// </summary>
        private IEnumerator CheckMatchExistenceAndRegister()
        {
            Debug.Log("CheckMatchExistenceAndRegister");
            yield return null;

            // Unlike GetFilteredMatch, this loop reconnects without an attempt limit; each attempt
            // is followed by a one-second wait.
            while (!MatchUp.IsReady)
            {
                Debug.Log("MatchUp.IsReady==false なので再接続ループ");
                yield return MatchUp.ConnectToMatchmaker();
                yield return new WaitForSeconds(1f);
            }

            Debug.Log("マッチメイキングサーバーに接続済み");
            // Without a current match there is nothing to update; clearing the handle lets the
            // next interval try again.
            if (MatchUp.currentMatch == null)
            {
                Debug.LogError("現在のマッチがnull マッチデータ更新処理は実施できない");
                _checkMatchExistenceAndRegisterCo = null;
                yield break;
            }

            // UpdatedAt uses DateTime's default culture-dependent format, not CreatedAtFormat;
            // nothing in this class parses it back.
            Dictionary<string, MatchData> matchData = new Dictionary<string, MatchData>
            {
                { MatchKeyUpdatedAt, DateTime.Now.ToString() },
                { MatchKeyPlayerCount, Players.Count },
            };

            // The result is only logged, and the search below starts without waiting for this
            // write to finish.
            MatchUp.SetMatchData(matchData, (success, match) =>
            {
                Debug.Log($"マッチデータを登録した success={success} match = {match}");

            });

            if (!searchOwnMatchAndRecreatePeriodically)
            {
                Debug.Log("フラグがないため検索とマッチ再作成は実施しない");
                _checkMatchExistenceAndRegisterCo = null;
                yield break;
            }

            // GetFilteredMatch only returns matches with this room's RoomId that are not in
            // _invalidRoomIds. A failed search also yields null, so it leads to recreation as
            // well.
            yield return GetFilteredMatch((success, result) =>
            {
                if (!success)
                {
                    Debug.LogWarning("マッチ検索処理自体に失敗");
                }

                if (result == null || !result.Any())
                {
                    Debug.Log("このマッチが検索結果から消失しているので再度作成");
                    Dictionary<string, MatchData> newMatchData = new Dictionary<string, MatchData>
                        {
                        { MatchKeyUpdatedAt, DateTime.Now.ToString() },
                        { MatchKeyPlayerCount, Players.Count },
                        };

                    // The handle is cleared only inside this callback, so no new check starts
                    // until the create request answers.
                    ObraLiaNetworkManager.instance.RequestCreateOnlyMatch(newMatchData, (recreated, match) => 
                    {
                        Debug.Log($"マッチ再作成 success={recreated} match={match}");
                        _checkMatchExistenceAndRegisterCo = null;
                    });
                    return;
                }

                Debug.Log("同IDのマッチの存在を検索結果に発見（ゴーストマッチの可能性もあり）");

                // A hit proves only that some match with this RoomId is listed, not that it is
                // this host's own live match.
                _checkMatchExistenceAndRegisterCo = null;
            });
        }

        /// <summary>
        /// Resets only the entry guard, so TryEnterRoom can run again; the other flags and the
        /// retry loop are left unchanged.
        /// </summary>
        public void Initialize()
        {
            _isEnteringRoom = false;
        }

        private void CreateRoom()
        {
            Debug.Log("CreateRoom");

            // サーバー側が起動している状態で再度ホスト化を通信処理で呼び出した場合NetworkServer.StartHostがエラーログを出すのでそれを抑止する対処療法
            // 完全なエラーのない入室処理の完成が求められているので対処療法の限りをつくしています
            if (NetworkServer.active)
            {
                Debug.Log("すでにNetworkServer.active状態なのでStartHostを実行しない");
                return;
            }

            // Reached from OnJoinRoomFailed only when a counselor's search found no room, which
            // makes the counselor the host.
            ObraLiaNetworkManager.instance.StartHost();
        }

        /// <summary>
        /// マッチ(ルーム)創造処理の結果を受けて発火するメソッド
        /// </summary>
        /// <param name="success">マッチ(ルーム)創造成功判定結果値</param>
        /// <param name="match">マッチ(ルーム)</param>
        private void OnMatchCreated(bool success, Match match)
        {
            if (success)
            {
                // The cast assumes the created match carries a RoomId entry.
                Debug.Log("Created match: " + (string)match.matchData[MatchKeyRoomId]);
                // JoinRoomWithMatch calls OnJoinedRoom only when no client is active yet, so a
                // host whose own client is already connected is not entered twice.
                JoinRoomWithMatch(match);
            }
            else
            {
                OnCreateRoomFailed(match);
                // OnCreateRoomFailed only logs; clearing the guard here is what allows another
                // TryEnterRoom.
                _isEnteringRoom = false;
            }
        }

        public void LeaveRoom()
        {
            if (NetworkServer.active)
            {
                // Kicks are sent before the match is destroyed and StopHost runs, because the RPCs
                // need an active server to go out.
                KickAllPlayersExceptHost();
                if (MatchUp.currentMatch != null)
                {
                    Debug.Log("Destroyed match");
                    MatchUp.DestroyMatch();
                }
                ObraLiaNetworkManager.instance.StopHost();
            }
            else
            {
                // On a plain client, leaving the match comes before StopClient; the disconnect
                // then raises OnClientDisconnected, which leads to OnLeftRoom.
                if (MatchUp.currentMatch != null)
                {
                    Debug.Log("Left match");
                    MatchUp.LeaveMatch();
                }
                ObraLiaNetworkManager.instance.StopClient();
            }
        }

        /// <summary>
        /// ホスト(支援スタッフ)の退室ログアウト処理から使う全相談者ユーザーの退室ログアウト処理。
        /// 
        /// サーバーでPlayer.cs（ログイン済みユーザー管理スクリプト）を保持しているのは、ホストと全クライアント。
        /// ホストの退室によりサーバーへの接続が途切れると全クライアントのPlayer.csがデストロイされるため、該当メソッドは
        /// ObraLiaPlayerManagerMirrorクラス追加後に同クラスに移植予定。
        /// </summary>
        [Server]
        public void KickAllPlayersExceptHost()
        {
            Debug.Log("ホスト専用：他の全プレイヤーをキック");
            // Sends HostDisconnected to every player in the list except the host's own local
            // player.
            foreach (ObraLiaPlayerManagerMirror player in ObraLiaPlayerManagerMirror.PlayerList)
            {
                if (!player.isLocalPlayer)
                {
                    player.RpcKickWithReason(KickReason.HostDisconnected);
                }
            }
        }

        [Server]
        public void KickPlayer(ObraLiaPlayerManagerMirror player, KickReason reason)
        {
            Debug.Log("ホスト専用：指定のプレイヤーをキック");
            // No null check is done, so a null player throws NullReferenceException here.
            player.RpcKickWithReason(reason);
        }

        /// <summary>
        /// 入力されたルームIDの部屋に入室を試みるもので、
        /// ルームIDが存在しないあるいは支援スタッフの相談室の立ち上がりが遅い場合のリトライループ時に呼ばれないメソッド。
        /// 
        /// メソッド名をTryEnterRoomとしたのは、相談室がホスト(支援スタッフ)が相談室に立ち上げてない状態でも呼ばれるemitであるため。
        /// </summary>
        public void TryEnterRoom(string nickName, string comment)
        {
            Debug.Log("TryEnterRoom");
            // A second call while an entry is in progress is ignored, so button mashing cannot
            // start parallel searches.
            if (_isEnteringRoom)
            {
                Debug.Log($"既に入室処理中なのでキャンセル");
                return;
            }

            _isEnteringRoom = true;
            // Cleared at the start so that the timeout and keep-alive logic treat this as a fresh
            // attempt.
            _inRoom = false;

            // Rooms that failed during an earlier attempt become eligible again; exclusions
            // collected during this attempt and its retry loop persist until the next
            // TryEnterRoom.
            _invalidRoomIds.Clear();

            MyNickName = nickName;
            MyComment = comment;

            string nowStr = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            // The result is the account UserId, an underscore and a 17-digit local timestamp down
            // to milliseconds, so two sessions of the same account get different values.
            UserGameId = ObraLiaGameManager.Instance.UserId + "_" + nowStr;
            Debug.Log("ユーザーの区別に実質的に使うUserIdをアカウントのUserId+タイムスタンプで設定 -> " + UserGameId);

            // Stores the typed nickname in PlayerPrefs under "NickName".
            PlayerPrefs.SetString("NickName", MyNickName);

            StartCoroutine(GetRoomListAndJoin());
        }

        private IEnumerator GetRoomListAndJoin()
        {
            // Besides TryEnterRoom, WaitAndTryJoinRoom runs this repeatedly, so every failure path
            // must end in OnJoinRoomFailed to keep that loop informed.
            Debug.Log($"Fetching match(room) list with room id = [{ObraLiaGameManager.Instance.RoomId}]");

            {
                bool hasInternetConnection = false;
                yield return InternetConnectionChecker.instance.CheckInternetConnection((result) =>
                {
                    hasInternetConnection = result;
                });

                if (!hasInternetConnection)
                {
                    Debug.LogWarning("インターネット接続がないので入室処理中断");
                    // NoInternetConnection is not RoomNotFound, so OnJoinRoomFailed also adds
                    // _matchTryingToJoin, if one is set, to the invalid list.
                    OnJoinRoomFailed(JoinRoomFailedReason.NoInternetConnection);
                    yield break;
                }
            }

            bool completed = false;
            bool succeeded = false;
            List<Match> filteredMatch = null;

            yield return GetFilteredMatch((success, result) =>
            {
                succeeded = success;
                filteredMatch = result;
                completed = true;
            });

            // Waits until the callback has stored its result before the variables are read.
            while (!completed)
                yield return null;
            
            // A failed search is only logged; its null result falls into the RoomNotFound branch
            // below.
            if (!succeeded)
            {
                Debug.LogWarning("マッチ検索処理自体に失敗");
            }

            if (filteredMatch == null || !filteredMatch.Any())
            {
                Debug.Log($"ルームID[{ObraLiaGameManager.Instance.RoomId}]にヒットするマッチなし");
                OnJoinRoomFailed(JoinRoomFailedReason.RoomNotFound);
                yield break;
            }

            // ExceptExpiredRoom returns null when no CreatedAt parses, so the next line checks for
            // null as well as for emptiness.
            filteredMatch = ExceptExpiredRoom(filteredMatch);

            // The list is sorted newest first, so index 0 is the most recently created valid
            // match.
            Match matchToJoin = (filteredMatch != null && filteredMatch.Any()) ? filteredMatch[0] : null;

            if (matchToJoin == null)
            {
                Debug.Log($"ルームID[{ObraLiaGameManager.Instance.RoomId}]にヒットするマッチなし");
                OnJoinRoomFailed(JoinRoomFailedReason.RoomNotFound);
                yield break;
            }

            // PlayerCount is optional, and a match without it skips the capacity check. With
            // MaxPlayerCount 2, a stored count of 2 already ends in PlayerCountMax.
            if (matchToJoin.matchData.ContainsKey(MatchKeyPlayerCount))
            {
                if ((int)matchToJoin.matchData[MatchKeyPlayerCount] >= MaxPlayerCount)
                {
                    Debug.Log($"ID[{ObraLiaGameManager.Instance.RoomId}]のルームは人数が最大({MaxPlayerCount})");
                    OnJoinRoomFailed(JoinRoomFailedReason.PlayerCountMax);
                    yield break;
                }
            }

            Debug.Log($"ヒットしたので参加する マッチ(ルーム)情報={matchToJoin}");

            // Recorded before joining so that any later failure, including a timeout or a client
            // error, can exclude this match.
            _matchTryingToJoin = matchToJoin;

            Debug.Log("useJoinMatch");
            completed = false;
            MatchUp.JoinMatch(matchToJoin, (success, joinedMatch) =>
            {
                Debug.Log($"result of JoinMatch success={success}");
                if (!success)
                {
                    Debug.LogWarning("JoinMatchに失敗 原因不明");
                }

                // Whatever match the callback passes replaces matchToJoin; a null match ends the
                // attempt with reason Unknown.
                matchToJoin = joinedMatch;
                completed = true;
            });
            while (!completed)
                yield return null;

            if (matchToJoin == null)
            {
                OnJoinRoomFailed(JoinRoomFailedReason.Unknown);
                yield break;
            }

            var dict = matchToJoin.matchData;
            // These casts assume the stored value types are a string address and an int port, as
            // GetFilteredMatch only checks that the keys exist.
            ObraLiaNetworkManager.instance.networkAddress = (string)dict[MatchKeyHostAddress];
            ObraLiaNetworkManager.instance.networkPort = (int)dict[MatchKeyHostPort];

            // Set before StartClient so the Update timeout can run once the timer is armed below.
            _waitingForJoininRoomResult = true;

            try
            {
                ObraLiaNetworkManager.instance.StartClient();
            }
            catch (NullReferenceException ex)
            {
                // Only a NullReferenceException is mapped to InvalidRoom; any other exception
                // propagates out of the coroutine.
                Debug.LogWarning($"StartClientで例外発生 入室を試行した部屋が無効な時に発生する？ {ex}");
                OnJoinRoomFailed(JoinRoomFailedReason.InvalidRoom);

                yield break;
            }
            // The timer is armed only after StartClient returned without throwing.
            _enteringRoomProcessTimer = EnteringRoomProcessTimeLimit;
        }

        /// <summary>
        /// Invokes the callback exactly once on each path: after a failed connect, with no matches,
        /// or with the filtered list.
        /// </summary>
        private IEnumerator GetFilteredMatch(Action<bool, List<Match>> callback)
        {
            bool completed = false;

            bool getMatchSecceeded = false;
            Match[] matches = null;
            int tryCount = 0;
            if (!MatchUp.IsReady)
            {
                Debug.Log($"MatchUp.IsReady={MatchUp.IsReady} マッチメイカーに（再）接続する");

                do
                {
                    // tryCount counts finished connect attempts. After the tenth attempt still
                    // leaves IsReady false, the check fires before an eleventh one, so the wait is
                    // at least ten seconds.
                    if (tryCount > 0)
                    {
                        if (tryCount >= MaxRetryConnectMatchMakerCount)
                        {
                            Debug.LogWarning($"MatchUp.IsReady={MatchUp.IsReady} マッチメイカーへの接続タイムアウト");
                            // getMatchSecceeded is still false here, so callers see a failed
                            // search with a null list.
                            callback(getMatchSecceeded, null);
                            yield break;
                        }

                        Debug.Log($"MatchUp.IsReady={MatchUp.IsReady} 再接続");
                    }

                    yield return MatchUp.ConnectToMatchmaker();
                    yield return new WaitForSeconds(1f);
                    tryCount++;
                } while (!MatchUp.IsReady);
            }
            Debug.Log($"MatchUp.IsReady={MatchUp.IsReady} マッチメイキングサーバーに接続済");

            MatchUp.GetMatchList((succeed, matchList) =>
            {
                getMatchSecceeded = succeed;
                matches = matchList;
                completed = true;
            }, 0, int.MaxValue, null, true);

            while (!completed)
            {
                yield return null;
            }

            // No results yield null rather than an empty list; callers treat both the same.
            if (matches == null || !matches.Any())
            {
                Debug.Log("検索したがマッチ結果が0");
                callback(getMatchSecceeded, null);
                yield break;
            }

            // 不正な形式のデータが紛れ込んでいる可能性に対するフィルタ処理
            var matchList = new List<Match>();
            foreach (Match match in matches)
            {
                // Keeps only well-formed matches for the current RoomId that have not failed in
                // this attempt; PlayerCount is not required.
                if (match.matchData.ContainsKey(MatchKeyHostAddress) &&
                    match.matchData.ContainsKey(MatchKeyHostPort) &&
                    match.matchData.ContainsKey(MatchKeyRoomId) &&
                    match.matchData.ContainsKey(MatchKeyCreatedAt) &&
                    ((string)match.matchData[MatchKeyRoomId] == ObraLiaGameManager.Instance.RoomId) &&
                    !_invalidRoomIds.Contains(match.id))
                {
                    matchList.Add(match);
                }
            }

            // The list may be empty when every match was filtered out.
            callback(getMatchSecceeded, matchList);
        }

        /// <summary>
        /// 作成日時が読めないマッチと作成から24時間を過ぎたマッチを除き、新しい順に並べる
        /// </summary>
        internal static List<Match> ExceptExpiredRoom(List<Match> matches)
        {
            // The cast assumes a CreatedAt entry, which GetFilteredMatch guarantees.
            // DateTimeStyles.None rejects surrounding whitespace, so such values are dropped as
            // unparsable.
            List<Match> validMatches = matches.Where(match =>
                DateTime.TryParseExact((string)match.matchData[MatchKeyCreatedAt], CreatedAtFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime _)).ToList();

            // Returns null, not an empty list, when no match has a parseable CreatedAt.
            if (validMatches == null || !validMatches.Any())
            {
                return null;
            }

            {
                TimeSpan threshold = TimeSpan.FromHours(24);
                // A match created 23 hours ago stays, and one created 25 hours ago is removed; the
                // result can be empty after this step.
                validMatches = validMatches.Where(o => !IsExpired((string)o.matchData[MatchKeyCreatedAt], threshold)).ToList();
            }

            validMatches.Sort((match1, match2) =>
            {
                DateTime createdAt1 = DateTime.ParseExact((string)match1.matchData[MatchKeyCreatedAt], CreatedAtFormat, CultureInfo.InvariantCulture);
                DateTime createdAt2 = DateTime.ParseExact((string)match2.matchData[MatchKeyCreatedAt], CreatedAtFormat, CultureInfo.InvariantCulture);
                // Comparing the second date to the first gives descending order, so a match made
                // one hour ago sorts ahead of one made five hours ago.
                return createdAt2.CompareTo(createdAt1);
            });

            return validMatches;
        }

        /// <summary>
        /// Compares against local DateTime.Now, so CreatedAt is read as local time.
        /// </summary>
        internal static bool IsExpired(string dateString, TimeSpan threshold)
        {
            if (DateTime.TryParseExact(dateString, CreatedAtFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime createdAt))
            {
                // The comparison is strictly greater than, so a match exactly 24 hours old is not
                // yet expired.
                return DateTime.Now - createdAt > threshold;
            }

            Debug.LogWarning("Invalid date format.");
            // An unparsable date counts as not expired; ExceptExpiredRoom has already removed such
            // matches before calling this.
            return false;
        }

        private enum JoinRoomFailedReason
        {
            RoomNotFound,
            PlayerCountMax,
            InvalidRoom,
            Timeout,
            NoInternetConnection,
            Unknown,
        }

        /// <summary>
        /// User-facing texts for the failure dialog, indexed directly, so every enum value needs an
        /// entry here.
        /// </summary>
        private readonly Dictionary<JoinRoomFailedReason, string> JoinRoomFailedMessages = new Dictionary<JoinRoomFailedReason, string>()
        {
            { JoinRoomFailedReason.RoomNotFound, "ルームが存在しない"},
            { JoinRoomFailedReason.PlayerCountMax, "ルーム内人数が上限" },
            { JoinRoomFailedReason.InvalidRoom, "ルームが無効" },
            { JoinRoomFailedReason.Timeout, "タイムアウト" },
            { JoinRoomFailedReason.NoInternetConnection, "インターネット接続がありません"},
            { JoinRoomFailedReason.Unknown, "原因不明" },
        };

        /// <summary>
        /// Codes sent to the entry-failure API and the debug error log; like the messages above,
        /// each reason must have an entry or the lookup throws.
        /// </summary>
        private readonly Dictionary<JoinRoomFailedReason, string> JoinRoomFailedReasonString = new Dictionary<JoinRoomFailedReason, string>()
        {
            { JoinRoomFailedReason.RoomNotFound, "RoomNotFound"},
            { JoinRoomFailedReason.PlayerCountMax, "System:RoomIsFull" },
            { JoinRoomFailedReason.InvalidRoom, "System:InvalidRoom" },
            { JoinRoomFailedReason.Timeout, "System:Timeout" },
            { JoinRoomFailedReason.NoInternetConnection, "System:NoInternetConnection"},
            { JoinRoomFailedReason.Unknown, "System:SystemError" },
        };

        /// <summary>
        /// Public and static so code outside this class can map a KickReason to its logout message;
        /// looking up a reason missing from this table throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<KickReason, string> ReasonMessages = new Dictionary<KickReason, string>()
        {
            { KickReason.HostDisconnected, "支援スタッフが相談室から退室したため\nログアウトされました" },
            { KickReason.SameUserIdDetected, "同じユーザーIDでの入室を確認したため\nログアウトされました" },
            { KickReason.Unknown, "不明な理由でログアウトされました" },
        };

        private void OnJoinRoomFailed(JoinRoomFailedReason joinRoomFailedReason)
        {
            Debug.Log($"OnJoinRoomFailed reason={joinRoomFailedReason}");
            // Clearing both flags lets TryEnterRoom run again and stops the Update timeout from
            // firing a second failure.
            _isEnteringRoom = false;
            _waitingForJoininRoomResult = false;

            // RoomNotFound means no match was tried, so only the other reasons exclude the match
            // that was being tried.
            if (joinRoomFailedReason!= JoinRoomFailedReason.RoomNotFound)
            {
                Debug.LogWarning("検索結果なし以外の理由で入室失敗");
                if (_matchTryingToJoin != null)
                {
                    _invalidRoomIds.Add(_matchTryingToJoin.id);
                    Debug.Log($"{_matchTryingToJoin.id}を無効ルームIDに追加");
                }
                else
                {
                    Debug.Log("入室試行中のマッチ情報なし");
                }
            }

            bool callNotifyEnterRoomFailedResult = true;

            bool showDialogBecauseSetupFailed = false;
            // A counselor who finds no room becomes the host, while every other failure shows a
            // dialog to the counselor.
            if (ObraLiaGameManager.Instance.CurrentRole == RoleEnum.Counselor)
            {
                if (joinRoomFailedReason == JoinRoomFailedReason.RoomNotFound)
                {
                    Debug.Log("Failed to join room, creating a new one...");
                    CreateRoom();
                    // No failure is reported, because the counselor continues by hosting.
                    callNotifyEnterRoomFailedResult = false;
                }
                else
                {
                    showDialogBecauseSetupFailed = true;
                }
            }
            else if (joinRoomFailedReason == JoinRoomFailedReason.RoomNotFound)
            {
                Debug.Log("一度クライアントを停止する");
                // For non-counselors, a missing room means the host has not opened it yet, so the
                // client stops and waits.
                ObraLiaNetworkManager.instance.StopClient();

                // 部屋が見つからないならホストが入室するまで待つ
                if (_tryingToJoinRoomCo != null)
                {
                    Debug.Log("入室試行ループ中");
                    StartCoroutine(NotifyEnterRoomFailed(joinRoomFailedReason));
                    return;
                }

                // The cancel button calls CancelJoiningRoom, which stops the loop started next and
                // hides this dialog.
                ObraLiaGameManager.Instance.ShowDialog(
                    "まだ相談室の準備ができていません。\n相談室の準備ができるのを\nこのままお待ち下さい。",
                    false, 
                    CancelJoiningRoom, 
                    null, 
                    "キャンセル");

                _tryingToJoinRoomCo = StartCoroutine(WaitAndTryJoinRoom());
            }
            else
            {
                showDialogBecauseSetupFailed = true;
                // CancelJoiningRoom already raises OnEnterRoomFailed, and the dialog block below
                // raises it once more.
                CancelJoiningRoom();
            }

            if (showDialogBecauseSetupFailed)
            {
                string reason = JoinRoomFailedMessages[joinRoomFailedReason];
                ObraLiaGameManager.Instance.ShowDialog(
                    "入室に失敗:\n" + reason, 
                    false, 
                    null, 
                    null, 
                    "OK");
                Debug.LogWarning($"[{reason}]が理由で入室に失敗");
                OnEnterRoomFailed?.Invoke();
            }


            if (callNotifyEnterRoomFailedResult)
            {
                // Reached by every branch except the counselor's RoomNotFound case.
                StartCoroutine(NotifyEnterRoomFailed(joinRoomFailedReason));
            }
        }

        private IEnumerator NotifyEnterRoomFailed(JoinRoomFailedReason reason)
        {
            string reasonStr = JoinRoomFailedReasonString[reason];
            Debug.Log("入室失敗理由エラーコードを設定 -> " + reasonStr);

            NotifyEnterRoomFailedRequest request = new NotifyEnterRoomFailedRequest(ObraLiaGameManager.Instance.RoomId, reasonStr, UserId);
            // A null result is handled as a failed notification, so the coroutine continues either
            // way.
            yield return ObraLiaGameManager.Instance.ApiManager.NotifyEnterRoomFailed(request, (result) =>
            {
                if (result != null && result.success)
                {
                    Debug.Log("入室失敗通知に成功");
                }
                else
                {
                    Debug.LogWarning("入室失敗通知に失敗");
                }
            });

            // Only in debug mode is the error code also sent with a snapshot of the current match
            // list.
            if (ObraLiaGameManager.Instance.Config.DebugMode)
            {
                StartCoroutine(SendSlackErrLog(reasonStr));
            }
        }

        private IEnumerator SendSlackErrLog(string errorCode)
        {
            bool callbackInvoked = false;

            // The callback below fills this string and signals completion through callbackInvoked.
            string matchListAtTheMoment = "";

            // 入室失敗時点でのマッチ一覧を取得直前リストにする
            _getMatchListTestCallback = (matches) => 
            {
                if (matches == null || matches.Length == 0)
                {
                    matchListAtTheMoment = "No Match";
                }
                else
                {
                    // Joins the match descriptions with dashed separator lines so that each match
                    // is set apart in the message.
                    matchListAtTheMoment = "\n----------\n----------\n" + string.Join("----------\n", matches.ToList()) + "----------\n----------\n";
                }

                callbackInvoked = true;
            };

            // GetMatchListTestCore retries until it gets a list or a successful answer, so this
            // wait has no time limit.
            GetMatchListTest();

            while (!callbackInvoked)
            {
                yield return null;
            }

            // Cleared so later manual runs of GetMatchListTest do not send another error log.
            _getMatchListTestCallback = null;

            ObraLiaGameManager.Instance.ApiManager.SlackNotify.NotifyError(errorCode, matchListAtTheMoment);
        }

        private void OnClientGotError()
        {
            // Errors after entry are ignored here; only an attempt that has not finished is
            // treated as an invalid room.
            if (!_inRoom)
            {
                Debug.LogWarning("入室していない状態（=入室試行状態）だったのでOnJoinRoomFailedをコールする");
                OnJoinRoomFailed(JoinRoomFailedReason.InvalidRoom);
            }
        }

        private void OnFatalError()
        {
            Debug.LogWarning("FatalErorr(高確率でサーバーからの切断）が発生したので退室処理をする");
            // The leave handling runs first (it clears the flag), then an entry that was in progress
            // is also reported as failed.
            var wasEnteringRoom = _isEnteringRoom;
            OnLeftRoom();

            if (wasEnteringRoom)
            {
                OnJoinRoomFailed(JoinRoomFailedReason.Unknown);
            }
        }

        /// <summary>
        /// ログイン済みの間、入室中であればマッチの確認・再登録処理を実行し、
        /// 入室処理中であれば入室失敗として扱う。
        /// </summary>
        private void OnMatchmakingServerLostConnection()
        {
            // ログイン中ではない状態ならスキップ
            if (!ObraLiaGameManager.Instance.LoggedIn)
            {
                return;
            }

            // Re-registers the match as soon as the matchmaker link drops, instead of waiting for
            // the next 30-second tick.
            if (_inRoom) // ユーザーがログイン中の一部屋に入室して電波通信中
            {
                if (_checkMatchExistenceAndRegisterCo == null)
                {
                    Debug.LogWarning("マッチ再接続にトライ");
                    _checkMatchExistenceAndRegisterCo = StartCoroutine(CheckMatchExistenceAndRegister());
                }
            }

            // An entry in progress cannot finish without the matchmaker, so it is failed with
            // reason Unknown.
            if (_isEnteringRoom)
            {
                OnJoinRoomFailed(JoinRoomFailedReason.Unknown);
            }
        }

        private IEnumerator WaitAndTryJoinRoom()
        {
            // StartCoroutine runs up to the first yield before OnJoinRoomFailed stores the handle.
            // Without this frame, the loop test below would see null and end at once.
            yield return null;
            
            while (_tryingToJoinRoomCo != null)
            {
                yield return new WaitForSeconds(2);
                // Each pass is a full search and join; a RoomNotFound outcome only notifies,
                // because the handle is set, and the loop continues until CancelJoiningRoom clears
                // it.
                yield return GetRoomListAndJoin();
            }
        }

        public void CancelJoiningRoom()
        {
            Debug.Log("入室試行ループをキャンセル");
            if (_tryingToJoinRoomCo != null)
            {
                // Stopping the coroutine also ends any GetRoomListAndJoin it is currently running.
                StopCoroutine(_tryingToJoinRoomCo);
                _tryingToJoinRoomCo = null;
                ObraLiaGameManager.Instance.HideDialog();
            }

            _waitingForJoininRoomResult = false;
            // Raised on every call, including the one from OnJoinedRoom.
            OnEnterRoomFailed?.Invoke();
        }

        public void JoinRoomWithMatch(Match match)
        {
            Debug.Log($"OnJoinedRoom roomId={match}");
            // Skipped when the local client is already running: the host's OnClientConnect has run
            // the entry handling.
            if (!NetworkClient.active) // ホストの場合にする重複処理を回避するための対策
            {
                // Otherwise the entry completes when the client connects and OnClientConnected
                // calls OnJoinedRoom.
                OnJoinedRoom();
            }
        }

        public void OnJoinedRoom()
        {
            Debug.Log("OnJoinedRoom");
            // Ends the retry loop and its dialog. This also raises OnEnterRoomFailed, so
            // subscribers see it before OnEnteredRoom.
            CancelJoiningRoom();

            // Zeroing the timer disarms the Update timeout.
            _enteringRoomProcessTimer = 0;

            OnEnteredRoom?.Invoke();
            ObraLiaChatManager.instance.ConnectChat();
            StartCoroutine(NotifyEnterRoomSucceeded());

            _isEnteringRoom = false;
            _waitingForJoininRoomResult = false;
            _inRoom = true; // 明示的な退室以外でインスタンス破棄された際にも呼ばれないといけないメソッドはUnityのOnDestroyメソッドの方に記載

            // Keeps the screen awake while in the room; OnLeftRoom restores the system setting.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
        }

        public void AddNewPlayer(ObraLiaPlayerManagerMirror newPlayer)
        {
            if (newPlayer.isLocalPlayer)
            {
                // With MaxPlayerCount 2, a local player who arrives as the third entry leaves at
                // once and reports PlayerCountMax.
                if (Players.Count > MaxPlayerCount)
                {
                    Debug.LogWarning($"部屋に入れてしまったが自身はルーム内{MaxPlayerCount + 1}番目のプレイヤーなので退室する");
                    LeaveRoom();
                    OnJoinRoomFailed(JoinRoomFailedReason.PlayerCountMax);
                    return;
                }
            }

            // Requires HostPlayer to be set; only the host runs the duplicate check, and only for
            // players other than itself.
            if (ObraLiaPlayerManagerMirror.HostPlayer.isLocalPlayer && !newPlayer.isLocalPlayer)
            {
                Debug.Log("自身がホストなので新規プレイヤーとのID重複チェックを実施");
                var newPlayerId = newPlayer.playerUserId;
                Debug.Log("新プレイヤーのUserIdは" + newPlayerId);

                // Older Client-role players with the same account id as the newcomer are kicked,
                // so the newest session stays in the room.
                List<ObraLiaPlayerManagerMirror> clients = Players.FindAll(o =>
                        o != newPlayer
                        && o.objectRole == ObraLiaPlayerManagerMirror.Role.Client
                        && o.playerUserId == newPlayerId);

                foreach (var o in clients)
                {
                    KickPlayer(o, KickReason.SameUserIdDetected);
                }
            }

            // A remote player without a nickname is logged and named "UNDEFINED"; the local player
            // uses the typed MyNickName.
            var playerNickName = !newPlayer.isLocalPlayer ? newPlayer.playerNickName ?? "UNDEFINED" : MyNickName;

            Debug.Log("AddNewPlayer[" + playerNickName + "]");

            if (newPlayer.objectRole == ObraLiaPlayerManagerMirror.Role.Host)
            {
                Debug.Log(playerNickName + "の役割はホストなのでホストプレイヤー名として設定する");
                HostPlayerName = playerNickName;
            }

            if (newPlayer.isLocalPlayer)
            {
                Debug.Log(playerNickName + "は自分なので重複しないニックネームを設定する");
                // The suffixed nickname is sent as the first chat message together with the
                // comment.
                var newNickName = SetMyNickName();

                StartCoroutine(NotifyNicknameRegistration(newNickName));
            }
        }

        /// <summary>
        /// Adds the first free numeric suffix. With typed "Ann" and others named "Ann" and "Ann 1",
        /// the loop tries "Ann", then "Ann 1", and settles on "Ann 2".
        /// </summary>
        private string SetMyNickName()
        {
            Debug.Log("ルーム内プレイヤーリスト=[" + string.Join(",", Players.Select(o => o.playerNickName)) + "]");

            string newNickName = null;
            bool nickNameAlreadyExist = false;
            string nickName = MyNickName;
            int addedCount = 0;

            do
            {
                nickNameAlreadyExist = false;
                newNickName = nickName;

                if (addedCount > 0)
                {
                    newNickName = newNickName + " " + addedCount;
                }

                // The scan restarts for each candidate, and the local player is skipped so it
                // never collides with its own name.
                foreach (var p in Players)
                {
                    if (p != LocalPlayer && p.playerNickName == newNickName)
                    {
                        Debug.Log($"先にルームに参加していた[{p.playerNickName}]は自分とニックネームが同じ");
                        nickNameAlreadyExist = true;
                        addedCount++;

                        break;
                    }
                }
            } while (nickNameAlreadyExist);

            // Only the player object gets the suffixed name; MyNickName keeps the typed value.
            LocalPlayer.SetPlayerNickName(newNickName);
            Debug.Log("ルーム内のニックネーム重複を考慮して自身のニックネームを決定 -> [" + newNickName + "]");

            return newNickName;
        }

        private IEnumerator NotifyNicknameRegistration(string newNickName)
        {
            // Polls once per frame until the chat manager instance exists.
            while (ObraLiaChatManager.instance == null)
            {
                Debug.Log("ChatManagerのインスタンスが設定されるまで待機");
                yield return null;
            }

            ObraLiaChatManager.instance.SendFirstMessage(newNickName, MyComment);
        }

        /// <summary>
        /// 入室したことをアカウント管理システムの入退室APIに通知する通信処理
        /// </summary>
        /// <returns></returns>
        private IEnumerator NotifyEnterRoomSucceeded()
        {
            // Sends the typed MyNickName, not any suffixed room nickname.
            NotifyEnterRoomSucceededRequest request = new NotifyEnterRoomSucceededRequest(
                ObraLiaGameManager.Instance.RoomId, 
                MyNickName, 
                MyComment, 
                UserId);

            yield return ObraLiaGameManager.Instance.ApiManager.NotifyEnterRoomSucceeded(request, (result) =>
            {
                if (result.success)
                {
                    Debug.Log("入室成功通知に成功");
                }
                else
                {
                    Debug.LogWarning("入室成功通知に失敗");
                }
            });
        }
        /// <summary>
        /// Only logs; OnMatchCreated clears the entry guard itself.
        /// </summary>
        public void OnCreateRoomFailed(Match match)
        {
            Debug.Log($"OnCreateRoomFailed:{match}");
        }

        #region 退出処理経路
        /// <summary>
        /// ユーザー(主に相談者)が明示的な退室の場合,ホストとの接続が切れた場合とホストが回線落ちしてFatalError経由で切られた場合に被さって呼ばれる
        /// </summary>
        public void OnLeftRoom()
        {
            Debug.Log("ObraLiaRoomManager.OnLeftRoom()");
            // This block runs on every call, including calls made when the user was never in a
            // room.
            HostPlayerName = "";

            _isEnteringRoom = false;
            // Subscribers are told of a failure on every leave, even after a successful entry.
            OnEnterRoomFailed?.Invoke();

            // When a disconnect and a fatal error both arrive, only the first call runs this
            // block, because it sets _inRoom to false.
            if (_inRoom)
            {
                // The null-conditional skips the chat shutdown when no chat manager exists.
                ObraLiaChatManager.instance?.OnDisconnected();

                StartCoroutine(NotifyLeaveRoom());

                OnRoomDisconnected?.Invoke();
                ObraLiaGameManager.Instance.OnLeftCounSelingRoom();

                _inRoom = false;
            }

            Screen.sleepTimeout = SleepTimeout.SystemSetting;
        }

        private IEnumerator NotifyLeaveRoom()
        {
            // Polls every frame until the chat manager provides a non-empty final log, so the
            // leave notice is sent only after that.
            while (string.IsNullOrEmpty(ObraLiaChatManager.instance.FinalChatLogs))
            {
                Debug.Log("チャットログに値が設定されるまで待機");
                yield return null;
            }

            string finalChatLogs = null;

            // Only a counselor sends the chat log; other roles send null.
            if (ObraLiaGameManager.Instance.CurrentRole == RoleEnum.Counselor)
            {
                Debug.Log("支援スタッフなのでチャットログも退室通知APIに含める");
                finalChatLogs = ObraLiaChatManager.instance.FinalChatLogs;
            }

            NotifyLeaveRoomRequest request = new NotifyLeaveRoomRequest(ObraLiaGameManager.Instance.RoomId, UserId, finalChatLogs);
            yield return ObraLiaGameManager.Instance.ApiManager.NotifyLeaveRoom(request, (result) =>
            {
                if (result.success)
                {
                    Debug.Log("退室通知に成功");
                }
                else
                {
                    Debug.LogWarning("退室通知に失敗");
                }
            });
        }
        #endregion
        public void OnPlayerEnteredRoom(NetworkConnectionToClient conn)
        {
            // Assumes the connection already has a player object carrying
            // ObraLiaPlayerManagerMirror.
            ObraLiaPlayerManagerMirror player = conn.identity.GetComponent<ObraLiaPlayerManagerMirror>();
            Debug.Log("OnPlayerEnteredRoom: " + player.playerNickName);
            PlaySound(true);
        }

        public void OnPlayerLeftRoom(NetworkConnectionToClient conn)
        {
            PlaySound(false);
        }

        public void UpdatePlayerList()
        {
            Debug.Log("UpdatePlayerList()");
            // Pushes the new player count to the matchmaker before subscribers get the list.
            UpdatePlayerCountMatchData();
            OnPlayerListUpdated?.Invoke(Players);
        }

        private void UpdatePlayerCountMatchData()
        {
            if (NetworkServer.active) // Unityのisserverプロパティはサーバーでなくともクライアントが接続が途切れたことを検知するまで生存状態になっている
            {
                StartCoroutine(UpdateMatchDataPLayerCountValue());
            }
        }

        /// <summary>
        /// Waits in one-second steps for a current match and gives up once neither server nor
        /// client is active.
        /// </summary>
        private IEnumerator UpdateMatchDataPLayerCountValue()
        {
            while (MatchUp.currentMatch == null)
            {
                Debug.Log("現在のマッチ情報がnullの間待機");
                if (!NetworkServer.active && !NetworkClient.active)
                {
                    Debug.LogWarning("ネットワークから切断されているのでマッチデータ更新処理を中断");
                    yield break;
                }

                yield return new WaitForSeconds(1f);
            }

            Debug.Log("現在のマッチ情報がnullでなくなった");
            // Writes only the PlayerCount key; no callback is given, so the outcome is not
            // observed.
            MatchUp.SetMatchData(MatchKeyPlayerCount, Players.Count, null);
        }
        #region サウンド
        private AudioSource _audioSource = null;
        /// <summary>
        /// Cached like MatchUp; requires an AudioSource component on the same GameObject.
        /// </summary>
        private AudioSource AudioSource
        {
            get
            {
                if (_audioSource == null)
                {
                    _audioSource = GetComponent<AudioSource>();
                }
                return _audioSource;
            }
        }
        
        [SerializeField]
        private AudioClip joinAudioClip, leaveAudioClip;

        private void PlaySound(bool join)
        {
            // Plays the join clip when join is true, and the leave clip otherwise.
            AudioClip clip = join ? joinAudioClip : leaveAudioClip;
            AudioSource.PlayOneShot(clip);
        }
        #endregion

        private void OnApplicationPause(bool pause)
        {
            Debug.Log($"OnApplicationPause pause={pause}");
        }

        /// <summary>
        /// その時の稼働中マッチ一覧を取得できるか確認するためのメソッド
        /// </summary>
        [ContextMenu("GetMatchListTest")]
        private void GetMatchListTest()
        {
            Debug.Log($"マッチ検索テスト MatchUp.isReady={MatchUp.IsReady}");
            StartCoroutine(GetMatchListTestCore());
        }

        /// <summary>
        /// Keeps retrying until a search returns a list or succeeds; there is no attempt limit.
        /// </summary>
        private IEnumerator GetMatchListTestCore()
        {
            Match[] matches = null;
            bool isFirstTry = true;
            bool continueFlag = false;
            int tryCount = 1;
            bool firstTryConnectingMatchMaker = true;

            do
            {
                continueFlag = false;
                bool completed = false;

                if (!isFirstTry)
                {
                    Debug.LogWarning("マッチ検索処理に失敗したのでやり直し");
                }

                Debug.Log($"{tryCount++}回目のトライ MatchUp.isReady={MatchUp.IsReady}");

                // Connects without a limit, waiting one second after each attempt.
                if (!MatchUp.IsReady)
                {
                    Debug.Log("マッチメイカーに（再）接続する");
                    do
                    {
                        if (!firstTryConnectingMatchMaker)
                        {
                            Debug.Log($"MatchUp.IsReady={MatchUp.IsReady} 再接続");
                        }

                        yield return MatchUp.ConnectToMatchmaker();
                        yield return new WaitForSeconds(1f);
                        firstTryConnectingMatchMaker = false;
                    } while (!MatchUp.IsReady);
                    Debug.Log($"MatchUp.IsReady={MatchUp.IsReady} マッチメイカー接続処理終了");
                }

                // A failed search that still returned data is accepted. A failed search with no
                // data disconnects the matchmaker and repeats the whole cycle.
                MatchUp.GetMatchList((success, result) =>
                {
                    matches = result;
                    if (!success)
                    {
                        Debug.LogWarning("マッチ検索に失敗(成否値がfalse) ただこれでもマッチリストが取れていることがあるので処理続行 リトライする");
                        if (matches != null)
                        {
                            Debug.LogWarning("マッチ検索に失敗したがマッチデータが得られた");
                        }
                        else
                        {
                            try
                            {
                                MatchUp.Disconnect();
                            }
                            catch (Exception e)
                            {
                                Debug.LogWarning(e);
                            }
                            continueFlag = true;
                        }
                    }
                    completed = true;
                }, 0, 10, null, true);

                // Polls once per second until the callback has run.
                while (!completed)
                {
                    yield return new WaitForSeconds(1f);
                }

                yield return new WaitForSeconds(1f);
                isFirstTry = false;
            } while (continueFlag);

            Debug.Log("マッチ検索処理が終了");
            Debug.Log("マッチ検索結果----ここから----");
            if (matches != null && matches.Any())
            {
                foreach (Match match in matches)
                {
                    Debug.Log(match);
                }
            }
            Debug.Log("マッチ検索結果----ここまで----");

            // Hands the result to _getMatchListTestCallback, which only SendSlackErrLog sets.
            OnGetMatchListResult(matches);
        }

        private Action<Match[]> _getMatchListTestCallback = null;

        private void OnGetMatchListResult(Match[] result)
        {
            _getMatchListTestCallback?.Invoke(result);
        }

        /// <summary>
        /// Runs from the inspector context menu; it destroys whatever match the matchmaker
        /// currently holds without touching the room flags.
        /// </summary>
        [ContextMenu("DestroyMatchTest")]
        private void DestroyMatchTest()
        {
            MatchUp.DestroyMatch();
            Debug.Log("DestroyMatch()を実行した");
        }

        [ContextMenu("StartClientTest")]
        private void StartClientTest()
        {
            Debug.Log("StartClientTest()を実行した");
            // Uses whatever network address and port are set at that moment, and does not arm the
            // entry timeout.
            ObraLiaNetworkManager.instance.StartClient();
        }

        [ContextMenu("StopClientTest")]
        private void StopClientTest()
        {
            Debug.Log("StopClientTest()を実行した");
            ObraLiaNetworkManager.instance.StopClient();
        }
    }
}
