/*
 * Keeps an in-memory log of chat messages, each stamped with the local time it was recorded, and
 * serves that log back to ObraLiaChatManager through its events. The log is cleared on connect,
 * returned as text on disconnect, and returned as a list when another player joins. With a config
 * flag set, it can also write the log to a timestamped text file under the streaming assets path.
 */
using System;
using System.Net.Sockets;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using Mirror;

namespace ObraLia
{
    /// <summary>
    /// The timestamp is added when this client records the message, not when the message was sent.
    /// </summary>
    public class ChatLog : MessageInfo
    {
        public string TimeStamp { get; set; }
    }
    /// <summary>
    /// テキストチャットのログを書き出すクラス
    /// </summary>
    public class ObraLiaChatLogExporter : MonoBehaviour
    {
        // チャットログ
        private List<ChatLog> chatLogs = new List<ChatLog>();

        private void Start()
        {
            // Needs ObraLiaChatManager.instance set first. The chat manager sets it in Awake,
            // which runs before this Start.
            ObraLiaChatManager.instance.OnGetMessage += AddChatLogEntry;
            // For the Func events subscribed below, the chat manager uses the return value. With
            // several subscribers, a multicast Func yields only the last handler's result.
            ObraLiaChatManager.instance.OnChatConnected += ClearChatLogs;
            ObraLiaChatManager.instance.OnChatDisconnectedFunc += GetChatLogStrings;
            ObraLiaChatManager.instance.OnOtherPlayerJoined += GetChatLogs;
        }
        /// <summary>
        /// 破棄時のイベント
        /// </summary>
        private void OnDestroy()
        {
            // Detaches the same four handlers, so the chat manager stops calling into this
            // destroyed component.
            ObraLiaChatManager.instance.OnGetMessage -= AddChatLogEntry;
            ObraLiaChatManager.instance.OnChatConnected -= ClearChatLogs;
            ObraLiaChatManager.instance.OnChatDisconnectedFunc -= GetChatLogStrings;
            ObraLiaChatManager.instance.OnOtherPlayerJoined -= GetChatLogs;
        }

        /// <summary>
        /// チャットログの追加
        /// </summary>
        /// <param name="info"></param>
        private void AddChatLogEntry(MessageInfo info)
        {
            Debug.Log("ログエントリー追加" +
                "\nSenderId=" + info.SenderUserId +
                "\nSenderNickName=" + info.SenderNickName +
                "\nRecipientId=" + info.RecipientUserId +
                "\nRecipientNickName=" + info.RecipientNickName +
                "\nmessage=" + info.Message
                );
            // Fields are copied into a new ChatLog, so each entry carries its own timestamp.
            var log = new ChatLog
            {
                TimeStamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                SenderUserId = info.SenderUserId,
                SenderNickName = info.SenderNickName,
                RecipientUserId = info.RecipientUserId,
                RecipientNickName = info.RecipientNickName,
                IsPrivate = info.IsPrivate,
                Message = info.Message,
            };
            chatLogs.Add(log);
        }

        [ContextMenu("Export Chat Logs")]
        public void ExportChatLogs()
        {
            // Without this config flag, export does nothing, even when run from the context menu.
            if (!ObraLiaGameManager.Instance.Config.DebugChatExportOnDisconnected)
            {
                return;
            }

            Debug.Log("ログ書き出し");
            // Named by the time to the second, so two exports in the same second share a path, and
            // StreamWriter overwrites the earlier file.
            string filePath = Path.Combine(Application.streamingAssetsPath, "ChatLog", $"{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.txt");
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                foreach (var log in chatLogs)
                {
                    // Each line reads "nickname(userId):message", unlike GetChatLogStrings, which
                    // leaves out the id.
                    writer.WriteLine($"{log.SenderNickName}({log.SenderUserId}):{log.Message}");
                }
            }
            Debug.Log($"Chat logs exported: {filePath}");
        }

        /// <summary>
        /// 送信と受信を含めたログを取得
        /// </summary>
        /// <returns></returns>
        private List<ChatLog> GetChatLogs()
        {
            Debug.Log("チャットログを取得");
            // Returns the live list itself, not a copy.
            return chatLogs;
        }

        /// <summary>
        /// ログを文字列として取得
        /// </summary>
        /// <returns></returns>
        private string GetChatLogStrings()
        {
            Debug.Log("チャットログを文字列として取得");
            string logs = "";
            foreach (var log in chatLogs)
            {
                // An empty log returns "", which the chat manager replaces with its default text.
                logs += log.SenderNickName + ":" + log.Message + "\n";
            }
            Debug.Log($"Chat logs: {logs}");
            return logs;
        }

        /// <summary>
        /// 履歴を消す
        /// </summary>
        private void ClearChatLogs()
        {
            Debug.Log("チャットログを破棄（初期化）");
            chatLogs.Clear();
        }
    }
}
