/*
 * Drives room-based matchmaking with MatchUp on top of Mirror through an immediate-mode GUI. While
 * no networking is active, it shows room-id and nickname fields with CreateRoom and JoinRoom
 * buttons; once a match exists, it shows host address, port, status and a LeaveRoom button.
 * Creating a room lists existing matches and stops if one already carries the same RoomId;
 * otherwise it starts a Mirror host and registers a match. Joining filters by RoomId, joins the
 * first hit and starts a Mirror client from it. The static instance exposes MyNickName to the
 * player objects.
 */
using Mirror;
using UnityEngine;
using MatchUp;
using System.Collections.Generic;
using System;
using NobleConnect.Mirror;

/// <summary>
/// Awake fetches the Matchmaker with GetComponent, so this attribute guarantees that component
/// exists.
/// </summary>
[RequireComponent(typeof(Matchmaker))]
public class SimpleMultiplayerController : MonoBehaviour
{
    //GUIから入力されるニックネーム
    public string MyNickName { get; set; } = "player";

    /// <summary>
    /// Match-data key under which the room id is stored on create and searched on join.
    /// </summary>
    private const string matchKeyRoomId = "RoomId";
    public static SimpleMultiplayerController instance;
    private Matchmaker matchUp;
    private string hostAddress;
    private int hostPort;
    private string _roomId = "1234";

    void Awake()
    {
        instance = this;
        matchUp = GetComponent<Matchmaker>();
        matchUp.onLostConnectionToMatchmakingServer = OnLostConnectionToMatchmakingServer;
    }

    /// <summary>
    /// Controls drawn below stay disabled until the matchmaker is ready and the external IP is
    /// known.
    /// </summary>
    void OnGUI()
    {
        //UI操作可能の制御
        if(matchUp.IsReady == false || Matchmaker.externalIP == null)
        {
            //準備できていなければ、UIを操作不能にする
            GUI.enabled = false;
        }
        else
        {
            //準備できているので、UIを操作可能にする
            GUI.enabled = true;
        }

        //同期通信が始まっていなければUIを表示、既に始まっていればUIを表示しない
        if (!NetworkServer.active && !NetworkClient.active)
        {
            int objectWidth = 150;
            int objectHeight = 48;
            int positionX = 10;
            int positionY_0 = 10;
            // Rows are 48 pixels tall with positionX reused as a 10-pixel gap, giving y = 10, 68,
            // 126 and 184.
            int positionY_1 = positionY_0 + objectHeight + positionX;
            int positionY_2 = positionY_1 + objectHeight + positionX;
            int positionY_3 = positionY_2 + objectHeight + positionX;

            _roomId = GUI.TextField(new Rect(positionX, positionY_0, objectWidth, objectHeight), _roomId, 25);
            MyNickName = GUI.TextField(new Rect(positionX, positionY_1, objectWidth, objectHeight), MyNickName, 25);

            if (GUI.Button(new Rect(positionX, positionY_2, objectWidth, objectHeight), "CreateRoom"))
            {
                CreateRoom();
            }

            if (GUI.Button(new Rect(positionX, positionY_3, objectWidth, objectHeight), "JoinRoom"))
            {
                JoinRoom();
            }
        }
        else if (matchUp.currentMatch != null)
        {
            GUI.Label(new Rect(10, 10, 250, 48), "Host Address: " + hostAddress);
            GUI.Label(new Rect(10, 35, 250, 48), "Host Port: " + hostPort);

            if (NetworkServer.active)
                GUI.Label(new Rect(10, 60, 250, 48), "Status: Match Created");
            else
                GUI.Label(new Rect(10, 60, 250, 48), "Status: Match Joined");

            if (GUI.Button(new Rect(10, 90, 150, 48), "LeaveRoom"))
            {
                LeaveRoom();
            }
        }
    }

    //[Create Room]押下時動作
    private void CreateRoom()
    {
        HostAMatch();
    }

    private void HostAMatch()
    {
        TryCreateMatch( _roomId );
    }

    //Matchの新規作成を試みる.
    //　１）同一roomIdがなければ、新規Match作成
    //　２）同一roomIdがあれば作成を中断
    //
    //Match(ゲームサーバ用)との違いは、LobbyServerへMatchDataとして情報を残しているかどうか。
    //Match作成時は、多数のMatchDataを作成でき、Filterと呼ばれる検索条件式を作成して、多数のMatchからあるMatchDataの条件を満たすMatchを検索できる。
    //しかし、作成したMatchDataは自動で判定してくれず、全て取得後に自分の手でFilter作ったら値を比較してくれとのこと。
    private void TryCreateMatch(string roomId)
    {
        //SamplesのSimpleMultiplayerControllerと同じような実装にするにはMatchDataを作り込まんといけない。（ロビー番号をMatchDataに入れた中で検索すると想定）
        //これをやるとRoomIdを重複させないように、サーバ側で含んでくれるようになり、createMatchListでroomIdで検索できる。
        Dictionary<string, MatchData> addMatchData = new Dictionary<string, MatchData>();
        addMatchData.Add(matchKeyRoomId, roomId);

        //Matchmaker自体の検索機能を使わずに、取得したMatchのデータからLobbyかをチェックしているが、
        //必ずしも必要ではなく、どうするかを自分の都合でうまく検索

        //既存ルーム検索(300ms程度かかる場合がある。ルーム数に依存か？removeMySessionはtrueの方が速い)
        matchUp.GetMatchList(
                    (success, matches) =>
                    {
                        // A successful query that returns no matches still goes on to hosting,
                        // since the loop below finds nothing to stop it.
                        if (success)
                        {

                            //サーバ側で同一RoomIdのMatchがあれば、新規Matchの生成を中断する処理

                            foreach (var m in matches)
                            {
                                // A match without a RoomId entry is ignored; one whose value
                                // equals the requested id stops creation.
                                if (m.matchData.ContainsKey(matchKeyRoomId) && m.matchData[matchKeyRoomId].stringValue == roomId)
                                {
                                    //同じRoomIDのルームが見つかったら、Matchの作成を中断
                                    Debug.Log("同じルームIDのマッチがあるためマッチ作成を中断");
                                    // This return only leaves the callback, so no host is started
                                    // and no match is created.
                                    return;
                                }
                            }

                            //Matchの新規作成を実行
                            NetworkManager.singleton.StartHost();
                            // The match data holds only the room id, which is the key the join
                            // filter later searches on.
                            Dictionary<string, MatchData> matchData = new Dictionary<string, MatchData>()
                            {
                                { matchKeyRoomId, new MatchData(roomId) }
                            };
                            // The match size is Mirror's maxConnections plus one, for example 5
                            // when maxConnections is 4.
                            matchUp.CreateMatch((NetworkManager.singleton.maxConnections + 1), matchData, OnMatchCreated);
                    }
                        else
                        {
                            Debug.LogWarning("マッチ検索処理失敗 (「マッチが見つからない」ではない)");
                        }
                    }
                    );
    }

    //Matchの新規作成に成功した時の処理
    private void OnMatchCreated(bool success, Match match)
    {
        // On success, the external IP and Mirror port read from the match data feed the host
        // labels; on failure nothing changes.
        if (success) {
            Debug.Log("Created match: " + (string)match.matchData[matchKeyRoomId]);
            hostAddress = (string)match.matchData["externalIP"];
            hostPort = (int)match.matchData["mirrorPort"];
        }
    }

    //[Join Room]押下時動作
    private void JoinRoom()
    {
        GetMatchList();
    }

    //RoomIdで絞り込んだMatchの一覧を取得する
    private void GetMatchList()
    {
        Debug.Log("Fetching match list");
        List<MatchFilter> filters = new List<MatchFilter>();
        // Only matches whose RoomId equals the current text-field value are requested.
        filters.Add(new MatchFilter(matchKeyRoomId, _roomId, MatchFilter.OperationType.EQUALS));

        matchUp.GetMatchList(OnMatchListReceived, 0, 10, filters, true);
    }

    //検索したMatchにJoinできるかどうかを引数boolで返してくる
    private void OnMatchListReceived(bool success, Match[] matches)
    {
        if (!success) {
            Debug.LogWarning("Matching failed");
            return;
        }

        // An empty result means no room with that id was found, so nothing is joined.
        if (matches == null || matches.Length == 0)
        {
            Debug.Log("Nothing matches");
            return;
        }
        //２件以上Hitすることは、PlayerIdを前提とする仕組みではない以上あり得る
        if (matches.Length > 1)
        {
            Debug.LogWarning("2件以上ヒットしたため最初のマッチに接続する");
        }

        // When there are several hits, the first element of the returned array is joined.
        matchUp.JoinMatch(matches[0], OnJoinMatch);
    }

    //実際にMatchに参加するための関数
    private void OnJoinMatch(bool success, Match match) {
        if (!success) {
            return;
        }

        //この2項目はMatchUpの独自定義の規約だと思われる
        hostAddress = (string)match.matchData["externalIP"];
        hostPort = (int)match.matchData["mirrorPort"];

        // The client is then started by MatchUp's NetworkManager extension using the joined match,
        // not by Mirror's own StartClient.
        Debug.Log("Joined match: " + (string)match.matchData[matchKeyRoomId] + " " + hostAddress + ":" + hostPort);

        //MatchUpのExtention
        NetworkManagerExtension.StartClient(NetworkManager.singleton, match);
    }

    public void SetMatchData()
    {
        Debug.Log("Setting match data");
        // Writes the key eloScore with value 50 into the current match's data.
        matchUp.SetMatchData("eloScore", 50);
    }

    //[LeaveRoom]押下時動作
    private void LeaveRoom()
    {
        Disconnect();
    }

    private void Disconnect()
    {
        // The host destroys the match before stopping its server; a client leaves the match and
        // then stops its connection.
        if (NetworkServer.active)
        {
            Debug.Log("Destroyed match");
            matchUp.DestroyMatch();
            NetworkManager.singleton.StopHost();
        }
        else
        {
            Debug.Log("Left match");
            matchUp.LeaveMatch();
            NetworkManager.singleton.StopClient();
        }
    }

    /// <summary>
    /// Assigned to the Matchmaker in Awake; it only logs the exception.
    /// </summary>
    private void OnLostConnectionToMatchmakingServer(Exception e) {
        Debug.LogError("Lost connection to matchmaking server: " + e);
    }
}
