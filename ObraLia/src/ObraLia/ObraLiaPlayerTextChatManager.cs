/*
 * Relays text chat: a client's command goes to the server, which rebroadcasts the message and
 * target user id to every client's ObraLiaChatManager.
 */
using Mirror;
using UnityEngine;

namespace ObraLia
{
    public class ObraLiaPlayerTextChatManager : NetworkBehaviour
    {

        [Command]
        public void CmdSendChatMessage(MessageInfo messageInfo, string transferTargetUserId)
        {
            RpcReceiveChatMessage(messageInfo, transferTargetUserId);
        }

        [ClientRpc]
        public void RpcReceiveChatMessage(MessageInfo messageInfo, string transferTargetUserId)
        {
            ObraLiaChatManager.instance.OnGetTextMessage(messageInfo, transferTargetUserId);
        }

    }
}
