/*
 * Represents one networked participant in a Mirror room. Each instance adds itself to the static
 * PlayerList when it starts and waits until the server has assigned its role through a SyncVar. It
 * then hands itself to the room manager and tells every online avatar a player joined, and on
 * destruction it reverses those steps. The local player's instance sends its user id, role request
 * and Dissonance voice id to the server through commands. The resulting SyncVar hooks drive
 * chat-log replay, player-list refresh and voice setup on every peer, and kicks arrive as a client
 * RPC that only the owning client acts on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dissonance;
using Lorsavan;
using kcp2k;
using Mirror;
using UnityEngine;

namespace ObraLia
{
    public class ObraLiaPlayerManagerMirror : NetworkBehaviour
    {
        /// <summary>
        /// Shared by all instances: Start adds and OnDestroy removes, so it holds every spawned
        /// player object on this peer, and the Contains check keeps each one in it at most once.
        /// </summary>
        public static List<ObraLiaPlayerManagerMirror> PlayerList = new List<ObraLiaPlayerManagerMirror>();
        public static ObraLiaPlayerManagerMirror LocalPlayer = null;
        public static ObraLiaPlayerManagerMirror HostPlayer = null;

        #region 部品
        private ObraLiaPlayerTextChatManager _textChatManager;

        /// <summary>
        /// Lazily cached: the ?? means GetComponent runs again only while the cached field is still
        /// null.
        /// </summary>
        public ObraLiaPlayerTextChatManager TextChatManager =>
            _textChatManager ?? (_textChatManager = GetComponent<ObraLiaPlayerTextChatManager>());

        [SerializeField] private ObraLiaSyncBackgroundManager syncBackground;

        public ObraLiaSyncBackgroundManager SyncBackground => syncBackground;

        [SerializeField] private ObraLiaImageSharingManager imageSharing;

        public ObraLiaImageSharingManager ImageSharing => imageSharing;

        [SerializeField] private Dissonance.VoiceBroadcastTrigger recorder;

        public VoiceBroadcastTrigger Recorder => recorder;

        private NetworkIdentity networkIdentity;

        private OnlineAvatarManager _avatarManager;
        public OnlineAvatarManager AvatarManager => _avatarManager ?? (_avatarManager = GetComponent<OnlineAvatarManager>());

        #endregion



        public enum Role
        {
            Undefined,
            Host,
            Client,
        }

        /// <summary>
        /// Stays Undefined from Awake until CmdSetObjectRole runs on the server and the value syncs
        /// back, and Start waits on that change.
        /// </summary>
        [SyncVar] public Role objectRole;
        [SyncVar(hook = nameof(OnPlayerUserIdChanged))] public string playerUserId;
        [SyncVar(hook = nameof(OnPlayerGameIdChanged))] public string playerGameId;
        [SyncVar(hook = nameof(OnPlayerNickNameChanged))] public string playerNickName;
        [SyncVar(hook = nameof(OnPlayerDissonanceIdChanged))] public string dissonanceId;

        /// <summary>
        /// Set only through UpdatePositionIndex and not a SyncVar, so each peer keeps its own
        /// value.
        /// </summary>
        public int PositionIndex { get; private set; }


        private void Awake()
        {
            objectRole = Role.Undefined;
        }


        private IEnumerator Start()
        {
            Debug.Log(
                $"ObraLiaPlayerManagerMirror.Start() isServer={isServer} isServerOnly={isServerOnly} isClient={isClient} isClientOnly={isClientOnly}");

            networkIdentity = GetComponent<NetworkIdentity>();

            ObraLiaBackgroundManager.instance.OnPlayerAdded(this);

            if (!PlayerList.Contains(this))
                PlayerList.Add(this);

            // Polls once per frame, so the room manager only ever receives players whose role is
            // Host or Client; if the role never syncs, this coroutine never finishes.
            while (objectRole == Role.Undefined)
            {
                yield return null;
            }

            if (objectRole == Role.Host)
            {
                HostPlayer = this;
            }

            Debug.Log($"このプレイヤーオブジェクトのRole={objectRole}");

            ObraLiaGameManager.Instance.RoomManager.AddNewPlayer(this);

            ObraLiaAvatarSpawnManager.Instance.avatarManager.OnlineAvatarInstanceList.ForEach(avatar =>
            {
                avatar.JoinPlayer();
            });
        }

        private void OnDestroy()
        {
            Debug.Log("ObraLiaPlayerManagerMirror.OnDestroy()");

            //マネージャが破棄されているならほぼ何もしない
            if (ObraLiaGameManager.Instance == null) return;

            if (PlayerList.Contains(this))
            {
                PlayerList.Remove(this);
            }

            // Only the local instance clears LocalPlayer, so destroying a remote player's object
            // leaves it intact.
            if (this == LocalPlayer)
            {
                LocalPlayer = null;
            }

            // The removal above happens first, so the refreshed list no longer contains this
            // player.
            ObraLiaGameManager.Instance.RoomManager.UpdatePlayerList();

            //サーバからDisconnect時に正常にOnDestroyが呼ばれていなさそうなので、以前使用していたアバターインスタンスを破棄して新たな人のアバターへ一新する
            ObraLiaAvatarSpawnManager.Instance.avatarManager.OnlineAvatarInstanceList.ForEach(avatar =>
            {
                avatar.LeftPlayer();
            });
        }

        public void SetPlayerNickName(string name)
        {
            // Only the owning client may send the command, so calls made on other players' objects
            // do nothing.
            if (isLocalPlayer)
                CmdSetPlayerNickName(name);
        }

        #region NetworkCommand

        [Command]
        private void CmdSetPlayerUserId(string userId)
        {
            playerUserId = userId;
        }

        [Command]
        private void CmdSetPlayerNickName(string name)
        {
            playerNickName = name;
        }

        [Command]
        private void CmdSetPlayerDissonanceId(string id)
        {
            dissonanceId = id;
        }

        [Command]
        private void CmdSetObjectRole(bool isHost)
        {
            // Host needs both the caller's claim and a command that arrived over the server's own
            // local connection. For example, a remote client sending isHost=true gets
            // isLocalHostConnection=false and so becomes Client.
            bool isLocalHostConnection = connectionToClient != null && connectionToClient == NetworkServer.localConnection;
            objectRole = (isHost && isLocalHostConnection) ? Role.Host : Role.Client;
        }

        #endregion


        #region NetworkEvent

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();

            Debug.Log("ObraLiaPlayerManagerMirror.OnStartLocalPlayer()");

            LocalPlayer = this;

            CmdSetPlayerUserId(ObraLiaGameManager.Instance.UserId);

            // isServer is true here only for the host's own local player, which is why it serves
            // as the host claim.
            CmdSetObjectRole(isServer);

            ObraLiaAvatarSpawnManager.Instance.OnJoinedRoom();


            //マイクが途中からの入室だと正常に認識されていないことがあるので入室時に毎回マイクを再取得する
            ObraLiaDissonanceManager.instance.DissonanceComm.ResetMicrophoneCapture();

            StartCoroutine(InitializeAfterAvatarSync());
        }

        private void OnPlayerUserIdChanged(string oldId, string newId)
        {
            Debug.Log($"PlayerUserId changed from {oldId} to {newId}");

            // On the server, a change on a non-local player means a remote client has just
            // reported its user id, so the host sends that user the earlier chat log; the host's
            // own player is skipped by the isLocalPlayer check.
            if (NetworkServer.active && !isLocalPlayer)
            {
                Debug.Log($"自身がホスト 新たなプレイヤーのUserIdが判明[{newId}]したので過去ログを送信する");
                ObraLiaChatManager.instance.SendPreviousChatLogsToNewPlayer(newId);
            }
        }

        private void OnPlayerGameIdChanged(string oldId, string newId)
        {
            Debug.Log($"PlayerGameId changed from {oldId} to {newId}");

            // Matches by netId against PlayerList, which finds this same instance once Start has
            // registered it.
            var player = PlayerList.Find(p => p.networkIdentity.netId == networkIdentity.netId);
            if (player != null)
            {
                player.playerGameId = newId;
            }
        }

        private void OnPlayerNickNameChanged(string oldName, string newName)
        {
            Debug.Log($"PlayerNickName changed from {oldName} to {newName}");
            ObraLiaGameManager.Instance.RoomManager.UpdatePlayerList();
        }

        private void OnPlayerDissonanceIdChanged(string oldId, string newId)
        {
            Debug.Log($"PlayerDissonanceId changed from {oldId} to {newId}");

            var player = PlayerList.Find(p => p.networkIdentity.netId == networkIdentity.netId);
            if (player != null)
            {
                player.dissonanceId = newId;
            }
        }

        #endregion


        [ClientRpc]
        public void RpcKickWithReason(KickReason reason)
        {
            // The RPC reaches every copy of this player object, but only the owning client shows
            // the dialog and disconnects.
            if (!isLocalPlayer) return;

            Debug.Log($"You have been kicked from the server. Reason: {reason}");

            // ReasonMessages must hold an entry for every reason sent, since the dictionary
            // indexer throws on a missing key.
            string reasonMessage = ObraLiaRoomManager.ReasonMessages[reason];
            ObraLiaGameManager.Instance.ShowDialog(reasonMessage, false);

            // Set before StopClient, so the flag is already true when the client stops.
            ObraLiaGameManager.Instance.DisconnectedWithReason = true;
            NetworkManager.singleton.StopClient();
        }

        public void UpdatePositionIndex(int index)
        {
            Debug.Log($"{playerNickName}の位置インデックスを更新 -> {index}");

            PositionIndex = index;
        }


        /// <summary>
        /// アバター同期後に実行すべきコード
        /// </summary>
        private IEnumerator InitializeAfterAvatarSync()
        {
            //Dissonance Idだけ早く共有しておく
            yield return new WaitForSeconds(1f);

            // Sent one second after OnStartLocalPlayer. The log on the next line may still show
            // the old dissonanceId, because the SyncVar changes only after the server round trip.
            CmdSetPlayerDissonanceId(ObraLiaDissonanceManager.instance.GetDissonanceName());
            Debug.Log($"dissonanceIdを設定->[{dissonanceId}]");
            
            // The yielded frame puts the mute and the unmute in different frames before the
            // microphone is restarted.
            ObraLiaDissonanceManager.instance.DissonanceComm.IsMuted = true;
            yield return null;
            ObraLiaDissonanceManager.instance.DissonanceComm.IsMuted = false;

            ObraLiaMicManager.RestartMic();
        }
    }
}
