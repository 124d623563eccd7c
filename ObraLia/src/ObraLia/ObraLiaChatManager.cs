/*
 * Handles text chat. MessageInfo carries one message, and ObraLiaChatManager is the singleton that
 * sends and receives it. Outgoing paths (plain messages, a newcomer's first comment to the host,
 * and replays of old logs to a late joiner) all pass through SendChatMessage. That method looks up
 * nicknames in the player list and hands the message to the local player's TextChatManager
 * command. Incoming messages go through OnGetTextMessage, which drops replays aimed at another
 * user and then raises OnGetMessage. The log itself is held by whoever subscribes to the Func
 * events: OnChatDisconnectedFunc fills FinalChatLogs, and OnOtherPlayerJoined supplies the list
 * that is replayed to a newcomer.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ObraLia
{
    /// <summary>
    /// IsPrivate is true whenever SendChatMessage is given a recipient id.
    /// </summary>
    public class MessageInfo
    {
        public string SenderUserId;
        public string SenderNickName;
        public string RecipientUserId;
        public string RecipientNickName;
        public string Message;
        public bool IsPrivate;
    }

    /// <summary>
    /// チャットを管理するクラス
    /// </summary>
    public class ObraLiaChatManager : MonoBehaviour
    {
        /// <summary>
        /// インスタンス
        /// </summary>
        public static ObraLiaChatManager instance;
        /// <summary>
        /// メッセージ取得時イベント
        /// </summary>
        public event Action<MessageInfo> OnGetMessage;
        /// <summary>
        /// 自分以外からのメッセージ受信時イベント
        /// </summary>
        public event Action OnGetNewMessageFromOther;
        /// <summary>
        /// チャット接続時のイベント
        /// チャットログを破棄（初期化）したいときに使う
        /// </summary>
        public event Action OnChatConnected;
        /// <summary>
        /// チャットの終了時のイベント
        /// </summary>
        public event Action OnChatDisconnected;

        /// <summary>
        /// 切断時にチャットログを取得するイベント
        /// </summary>
        public event Func<string> OnChatDisconnectedFunc;

        /// <summary>
        /// 参加時にチャットログを取得するイベント
        /// </summary>
        public event Func<List<ChatLog>> OnOtherPlayerJoined;

        /// <summary>
        /// 切断時に取得されるチャットログ
        /// </summary>
        public string FinalChatLogs { get; set; } = null;

        /// <summary>
        /// チャットログから取得できない場合のデフォルトの値
        /// </summary>
        private const string DefaultChatLogValue = "チャットなし";

        /// <summary>
        /// チャット初期化時の処理
        /// </summary>
        private void Awake()
        {
            Init();
        }

        /// <summary>
        /// 起動時の処理
        /// </summary>
        private void Start()
        {

        }

        /// <summary>
        /// 破棄時の処理
        /// </summary>
        private void OnDestroy()
        {

        }

        /// <summary>
        /// 初期化処理
        /// </summary>
        public void Init()
        {
            // Public, so calling it again makes this instance the singleton.
            instance = this;
        }

        /// <summary>
        /// チャットルームへの接続
        /// </summary>
        public void ConnectChat()
        {
            Debug.Log("ObraLiaChatManager:ConnectChat");
            // Subscribers clear their logs before FinalChatLogs is reset for the new session.
            OnChatConnected?.Invoke();
            FinalChatLogs = null;
        }

        /// <summary>
        /// チャットルームからの切断
        /// </summary>
        public void OnDisconnected()
        {
            Debug.Log(MethodBase.GetCurrentMethod());

            /// 切断時のイベントを発火
            OnChatDisconnected?.Invoke();
            // Only the last subscriber's string is kept; with no subscribers the result is null.
            FinalChatLogs = OnChatDisconnectedFunc?.Invoke();

            // Both null and "" fall back to the default text, so FinalChatLogs is never empty
            // after a disconnect.
            if (string.IsNullOrEmpty(FinalChatLogs))
            {
                FinalChatLogs = DefaultChatLogValue;
            }
            Debug.Log($"チャットログを取得した logs={FinalChatLogs}");
        }

        /// <summary>
        /// チャットメッセージの送信
        /// </summary>
        /// <param name="senderUserId"></param>
        /// <param name="recipientUserId"></param>
        /// <param name="message"></param>
        /// <param name="transferTargetUserId">後から入室したプレイヤーに転送する場合使用</param>
        public void SendChatMessage(string senderUserId, string recipientUserId, string message, string transferTargetUserId = null)
        {
            string senderNickName = "";
            string recipientNickName = "";

            // ユーザーIDからニックネームを取得
            var sender = ObraLiaPlayerManagerMirror.PlayerList.Find(o => o.playerUserId == senderUserId);
            if (sender != null)
            {
                senderNickName = sender.playerNickName;
                Debug.Log($"senderUserId[{senderUserId}]でプレイヤー[{senderNickName}]を特定");
            }
            else
            {
                Debug.LogError($"senderUserId[{senderUserId}]でプレイヤーの特定に失敗");
            }

            /// ユーザーIDが存在する場合だけ
            if (!string.IsNullOrEmpty(recipientUserId))
            {
                var recipient = ObraLiaPlayerManagerMirror.PlayerList.Find(o => o.playerUserId == recipientUserId);
                if (recipient != null)
                {
                    recipientNickName = recipient.playerNickName;
                    Debug.Log($"recipientUserId[{recipientUserId}]でプレイヤー[{recipientNickName}]を特定");
                }
                else
                {
                    Debug.LogError($"recipientUserId[{recipientUserId}]でプレイヤーの特定に失敗");
                }
            }

            // Privacy comes only from whether a recipient id is present; see SendTextMessage.
            var messageInfo = new MessageInfo
            {
                SenderUserId = senderUserId,
                SenderNickName = senderNickName,
                RecipientUserId = recipientUserId,
                RecipientNickName = recipientNickName,
                Message = message,
                IsPrivate = !string.IsNullOrEmpty(recipientUserId),
            };

            // Needs LocalPlayer to be set. The transfer target travels with the command, so
            // receivers can filter on it in OnGetTextMessage.
            ObraLiaPlayerManagerMirror.LocalPlayer.TextChatManager.CmdSendChatMessage(messageInfo, transferTargetUserId);
        }

        /// <summary>
        /// チャットメッセージの受信
        /// </summary>
        /// <param name="messageInfo"></param>
        /// <param name="transferTargetUserId">後から入室したプレイヤーに転送する場合使用</param>
        public void OnGetTextMessage(MessageInfo messageInfo, string transferTargetUserId = null)
        {
            // A null or empty target means every receiver handles the message. Otherwise only the
            // user whose id matches does.
            if (!string.IsNullOrEmpty(transferTargetUserId))
            {
                if (transferTargetUserId != ObraLiaGameManager.Instance.UserId)
                {
                    Debug.Log("自分以外への転送メッセージなので受取処理中断");
                    return;
                }
                Debug.Log($"転送先指定があり自分と一致[{transferTargetUserId}]するので受信処理を実施する");
            }

            OnGetMessage?.Invoke(messageInfo);
            // Messages from this user still raise OnGetMessage, so they are logged, but they do
            // not count as new messages from others.
            if (messageInfo.SenderUserId != ObraLiaGameManager.Instance.UserId)
            {
                OnGetNewMessageFromOther?.Invoke();
            }
        }

        /// <summary>
        /// 後でチャットに参加した人のために、過去のチャットを再送する処理
        /// </summary>
        /// <param name="newPlayerUserId"></param>
        public void SendPreviousChatLogsToNewPlayer(string newPlayerUserId)
        {
            Debug.Log($"後から入室したプレイヤーに過去ログを転送 転送先=>[{newPlayerUserId}]");
            // Gets the live list from the log holder. With no subscriber or an empty log, nothing
            // is replayed.
            var logs = OnOtherPlayerJoined?.Invoke();
            if (logs is not null && logs.Count > 0)
            {
                foreach (var log in logs)
                {
                    /// ダイレクトメッセージ かつ　送信者でもなく受取人でもない人はスキップ
                    if (log.IsPrivate && (log.SenderUserId != newPlayerUserId && log.RecipientUserId != newPlayerUserId))
                    {
                        continue;
                    }
                    // Example: a public log from A is replayed with target C. Only C's client
                    // handles it, and C's log gains the entry. Nicknames are looked up again, so a
                    // sender who has left ends up with an empty nickname.
                    SendChatMessage(log.SenderUserId, log.RecipientUserId, log.Message, transferTargetUserId: newPlayerUserId);
                }
            }
        }

        private void Update()
        {

        }

        /// <summary>
        /// メッセージを送信
        /// </summary>
        /// <param name="text"></param>
        /// <param name="isPrivate"></param>
        /// <param name="recipientUserId"></param>
        public void SendTextMessage(string text, bool isPrivate, string recipientUserId = null)
        {
            // Null or empty text is not sent.
            if (string.IsNullOrEmpty(text))
            {
                Debug.Log("本文が空なのでテキストメッセージの送信をキャンセル");
                return;
            }

            string senderUserId = ObraLiaGameManager.Instance.UserId;
            // If isPrivate is true but recipientUserId is null, the message goes out as public,
            // because SendChatMessage derives IsPrivate from the recipient.
            string toUserId = isPrivate ? recipientUserId : null;

            Debug.Log($"テキストメッセージ送信 text={text} fromUserId={senderUserId} toUserId={toUserId} isPrivate={isPrivate}");
            SendChatMessage(senderUserId, toUserId, text, transferTargetUserId: null);
        }

        /// <summary>
        /// ホストに入室時にひとこと送信する
        /// </summary>
        /// <param name="myNickName"></param>
        /// <param name="comment"></param>
        public void SendFirstMessage(string myNickName, string comment)
        {
            /// 自分がホストの時は送れない
            if (ObraLiaPlayerManagerMirror.HostPlayer.isLocalPlayer)
            {
                // HostPlayer must be set; when the host is this client, nothing is sent.
                Debug.Log("自身がホストなのでひとことを送信しない");
                return;
            }

            /// ひとことが入力されてない時は送れない
            if (string.IsNullOrEmpty(comment))
            {
                Debug.Log("ひとことが空なので送信しない");
                return;
            }

            Debug.Log($"[{myNickName}](自分) から [{ObraLiaPlayerManagerMirror.HostPlayer.playerUserId}](ホスト) にひとこと[{comment}]を送信");
            // Sent as a private message from this user to the host, with no transfer target, so
            // every client handles it.
            SendChatMessage(
                senderUserId: ObraLiaGameManager.Instance.UserId,
                recipientUserId: ObraLiaPlayerManagerMirror.HostPlayer.playerUserId,
                message: comment,
                transferTargetUserId: null
            );
        }
    }
}
