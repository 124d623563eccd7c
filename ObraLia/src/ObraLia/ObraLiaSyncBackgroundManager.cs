/*
 * Keeps the background index in step across a Mirror session. The host calls SetBackgroundByHost
 * to push an index to every client. When OnNewPlayerJoined reports a remote player, the host sends
 * the current index to that player only. Both paths end in
 * ObraLiaBackgroundManager.UpdateBackground on the receiving client.
 */
using Mirror;
using UnityEngine;

namespace ObraLia
{
    public class ObraLiaSyncBackgroundManager : NetworkBehaviour
    {
        private const string BackgroundIndexKey = "BackgroundIndex";

        private ObraLiaBackgroundManager BackgroundManager => ObraLiaBackgroundManager.instance;

        void Start()
        {
            ObraLiaNetworkManager.instance.OnNewPlayerJoined += OnPlayerEnteredRoom;
        }

        void OnDestroy()
        {
            ObraLiaNetworkManager.instance.OnNewPlayerJoined -= OnPlayerEnteredRoom;
        }

        [ClientRpc]
        void RpcSetBackground(int backgroundIndex)
        {
            UnityEngine.Debug.Log($"SetBackground index={backgroundIndex}");

            BackgroundManager.UpdateBackground(backgroundIndex);
        }

        /// <summary>
        /// Sent to every client, but only the client whose own player object has the given netId
        /// applies it, which is how a single newcomer is targeted.
        /// </summary>
        [ClientRpc]
        public void RpcSetBackground(uint netId, int backgroundIndex)
        {
            if (NetworkClient.connection.identity.netId == netId)
            {
                UnityEngine.Debug.Log($"SetBackground index={backgroundIndex}");

                BackgroundManager.UpdateBackground(backgroundIndex);
            }
        }

        public void SetBackgroundByHost(int backgroundIndex)
        {
            if (!isServer)
            {
                Debug.LogError("Only the host can set the background.");
                return;
            }

            this.RpcSetBackground(backgroundIndex);
        }

        public void OnPlayerEnteredRoom(NetworkConnection conn)
        {
            // Runs only on the server. The host's own joining player is skipped, and nothing is
            // sent while the background comes from a local file.
            if (!isServer)
            {
                Debug.LogError("Only the host can set the background.");
                return;
            }

            // 入ってきたプレイヤーは自分なら背景を設定しない
            if (conn.identity.isLocalPlayer)
            {
                Debug.Log("このプレイヤーは自分なので背景同期処理を実施しない");
                return;
            }


            if (!ObraLiaBackgroundManager.instance.UsingLocalFile)
            {
                Debug.Log($"入室してきたプレイヤー{conn}に対し{nameof(RpcSetBackground)}を送信");
                RpcSetBackground(conn.identity.netId, BackgroundManager.Index);
            }
        }
    }
}
