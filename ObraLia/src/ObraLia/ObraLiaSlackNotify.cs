/*
 * Builds a plain-text device and session report and posts it as JSON to a fixed incoming-webhook
 * URL. PostText and NotifyError each fill a SlackNotifyPostData with a username and the report,
 * serialize it with JsonUtility and start the Post coroutine. The outcome of the post is only
 * logged. NotifyError adds an error reason and a match list to the report. GetDeviceInformation is
 * static, so it can be called without a component.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using WWW = UnityEngine.WWW;

namespace ObraLia
{
    public class ObraLiaSlackNotify : MonoBehaviour
    {
        private string url = "https://hooks.slack.com/services/YOUR_WORKSPACE_ID/YOUR_CHANNEL_ID/YOUR_WEBHOOK_TOKEN";

        /// <summary>
        /// Adds an inspector context-menu entry, so a test post can be sent from the editor by
        /// hand.
        /// </summary>
        [ContextMenu("Slack投稿テスト")]
        public void PostText()
        {
            var postData = new SlackNotifyPostData
            {
                text = GetDeviceInformation(),
                username = "てすと名前"
            };
            var jsonStr = JsonUtility.ToJson(postData);

            StartCoroutine(Post(url, jsonStr));
        }

        public void NotifyError(string reasonStr, string matchList)
        {
            var postData = new SlackNotifyPostData
            {
                username = "入室失敗通知 " + Application.productName,
                text = GetDeviceInformation(reasonStr, matchList)
            };
            var jsonStr = JsonUtility.ToJson(postData);

            StartCoroutine(Post(url, jsonStr));
        }

        // リクエスト
        IEnumerator Post(string url, string json_data)
        {
            // Passing a body makes the legacy WWW request a POST; this header declares the UTF-8
            // JSON that the bytes below carry.
            var header = new Dictionary<string, string>();
            header.Add("Content-Type", "application/json; charset=UTF-8");

            // 送信データをbyte型に変換
            var extra = System.Text.Encoding.UTF8.GetBytes(json_data);

            // リクエスト
            using var www = new WWW(url, extra, header);
            // Yielding the WWW suspends the coroutine until the request completes. An error value
            // of null counts as success, and either way the result is only logged; the using
            // declaration disposes the request when the coroutine ends.
            yield return www;

            // エラー処理
            if (www.error == null)
            {
                Debug.Log("Post Success");
            }
            else
            {
                Debug.Log("Post Failure");
            }
        }

        public static string GetDeviceInformation(string reasonStr = null, string matchList = null)
        {
            StringBuilder info = new StringBuilder();
            info.AppendLine($"DateTime: {System.DateTime.Now}"); // 日時
            // When there is no ObraLiaGameManager, the null-conditional operator ends the whole
            // chain, so these lines print empty values instead of throwing.
            info.AppendLine($"UserId: {ObraLiaGameManager.Instance?.UserId}");
            info.AppendLine($"RoomId: {ObraLiaGameManager.Instance?.RoomId}");
            info.AppendLine($"NickName: {ObraLiaGameManager.Instance?.RoomManager.MyNickName}");
            info.AppendLine($"ErrorReason: {reasonStr}");
            info.AppendLine($"MatchList: {matchList}");
            info.AppendLine($"App Name: {Application.productName}");
            info.AppendLine($"App Version: {Application.version}");
            info.AppendLine($"Device Model: {SystemInfo.deviceModel}");
            info.AppendLine($"Device Name: {SystemInfo.deviceName}");
            info.AppendLine($"Device Type: {SystemInfo.deviceType}");
            info.AppendLine($"Device Unique Identifier: {SystemInfo.deviceUniqueIdentifier}");
            info.AppendLine($"Operating System: {SystemInfo.operatingSystem}");
            info.AppendLine($"Processor Count: {SystemInfo.processorCount}");
            info.AppendLine($"Processor Type: {SystemInfo.processorType}");
            info.AppendLine($"System Memory Size: {SystemInfo.systemMemorySize} MB");
            info.AppendLine($"Graphics Device Name: {SystemInfo.graphicsDeviceName}");
            info.AppendLine($"Graphics Memory Size: {SystemInfo.graphicsMemorySize} MB");

            // Stays "?" when the lookup throws or returns no IPv4 address; otherwise it holds the
            // first IPv4 entry resolved for the local host name.
            var ipAddress = "?";
            try
            {
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in hostEntry.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = ip.ToString();
                        break;
                    }
                }
            }
            catch
            {
                // ignored
            }


            info.AppendLine($"Local IP: {ipAddress}");
            info.AppendLine($"Battery Level: {SystemInfo.batteryLevel}");
            info.AppendLine($"Battery Status: {SystemInfo.batteryStatus}");
            info.AppendLine($"Operating System Family: {SystemInfo.operatingSystemFamily}");
            info.AppendLine($"Supported Render Texture Count: {SystemInfo.supportedRenderTargetCount}");
            info.AppendLine($"System Language: {Application.systemLanguage}");

            return info.ToString();
        }
    }

    /// <summary>
    /// JsonUtility serializes the public fields, so the posted body is an object with username and
    /// text keys.
    /// </summary>
    [System.Serializable]
    class SlackNotifyPostData
    {
        public string username;
        public string text;
    }
}
