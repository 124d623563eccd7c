/*
 * Bridges Dissonance text chat to the game. Messages go either to the shared Global channel or as
 * a whisper to one player. Incoming messages and the local player's own sends both come out
 * through a single OnTextMessageReceived event. Awake stores this component as the static
 * instance, and Start hooks the DissonanceComms on the same GameObject, so that component must be
 * present there.
 */
using System;
using Dissonance;
using Dissonance.Networking;
using Mirror;
using UnityEngine;
using ObraLia;

public class DissonanceTextChat : MonoBehaviour
{
    public static DissonanceTextChat instance;
    private DissonanceComms dissonanceComms;

    public bool IsConnected => NetworkClient.isConnected;

    /// <summary>
    /// Arguments are the sender's Dissonance id, whether the message was private, the recipient id
    /// and the message text.
    /// </summary>
    public event Action<string, bool, string, string> OnTextMessageReceived;
    public readonly string PublicChannelName = "Global";

    void Awake()
    {
        instance = this;
    }

    void Start()
    {
        dissonanceComms = GetComponent<DissonanceComms>();
        dissonanceComms.Text.MessageReceived += OnMessageReceived;
    }

    void OnDestroy()
    {
        dissonanceComms.Text.MessageReceived -= OnMessageReceived;
    }

    public void SendTextMessage(string recipient, string message)
    {
        Debug.Log("SendTextMessage To:" + recipient + " Msg:" + message);
        // A null or empty recipient or text ends the call before anything is sent or raised.
        if (string.IsNullOrEmpty(recipient) || string.IsNullOrEmpty(message))
        {
            Debug.Log("送信先または本文が未設定");
            return;
        }

        // 実際の送信に使われるID
        string finalRecipientId = null;
        // 個別送信の場合はtrue
        bool isPrivate = false;

        if (recipient == PublicChannelName)
        {
            //全体チャンネルはそのまま送信
            dissonanceComms.Text.Send(recipient, message);
            finalRecipientId = recipient;
        }
        else
        {
            //個別送信はDissonanceIdからプレイヤーを特定して送信
            //個別送信はWhisperを使用
            var info = ObraLiaPlayerManagerMirror.PlayerList.Find(o => o.dissonanceId == recipient);
            // The recipient must be the target's Dissonance id, not a display name; if no list
            // entry has that id, the call ends.
            if (info == null)
            {
                Debug.Log("個別送信を試みたが[" + recipient + "]が見つからない");
                return;
            }

            //他プレイヤーのDissonanceIdを取得
            finalRecipientId = info.dissonanceId;
            if( string.IsNullOrEmpty(finalRecipientId) )
            {
                Debug.Log("個別送信を試みたが[" + recipient + "]のDissnoaceIdがnull");
                return;
            }
            isPrivate = true;
            Debug.Log("playerName=["+ recipient + "] からDissonanceId=["+ finalRecipientId + "] を特定。これに送信する");
            dissonanceComms.Text.Whisper(finalRecipientId, message);
        }

        Debug.LogFormat("Sent message to {0}: {1}", finalRecipientId, message);

        var localPlayer = ObraLiaPlayerManagerMirror.LocalPlayer;
        // Raising the event here lets listeners show the sender's own message through the same
        // path as received ones, with isPrivate true only for whispers.
        OnTextMessageReceived?.Invoke(localPlayer.dissonanceId, isPrivate, finalRecipientId, message);
    }

    public string GetDissonanceName()
    {
        return dissonanceComms.LocalPlayerName;
    }

    //テキストメッセージを受け取ったときの処理
    /* Recipientは、送信時に送信した宛先を秘匿しているため、全体送信なら"Global"、個別チャットなら"Host or youを返してくる
     * Senderは、プレイヤー名そのものではなく、DissonanceIDを返してくるので、UI表示するには、プレイヤー名などに変換しないといけない。
     */
    void OnMessageReceived(TextMessage messageInfo)
    {
        Debug.LogFormat("Received message from {0}: {1}", messageInfo.Sender, messageInfo.Message);
        // Privacy comes from the recipient type: a Player recipient means a whisper, while a room
        // such as Global means public.
        OnTextMessageReceived?.Invoke(messageInfo.Sender, messageInfo.RecipientType == ChannelType.Player, messageInfo.Recipient, messageInfo.Message);
    }
}
