/*
 * Fills one chat bubble with sender, message, background and private-recipient text, and aligns it
 * to the right for own messages and to the left for others. SetLog sets the content and pivot;
 * when the object is active it also flags Update to toggle the object off and on in the next frame
 * and apply the pivot again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
namespace ObraLia
{
    public class ChatLogUI : MonoBehaviour
    {
        [SerializeField] private Image background;
        [SerializeField] private Sprite myBackgroundSprite;
        [SerializeField] private Sprite otherBackgroundSprite;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text messageText;
        [SerializeField] private TMP_Text privateText;

        private bool _reactivateFlag;
        private bool _isMine;

        public void SetLog(string senderNickName, string message, bool isMine, string recipientNickName)
        {
            Debug.Log($"チャットログUI生成\nsenderNickName={senderNickName}\nmessage={message}\nisMine={isMine}\nrecipientNickName={recipientNickName}");

            nameText.text = senderNickName;
            //単語の途中で折り返さないように手動で文字列を挿入
            messageText.text = InsertLineBreaks(message, 13);
            background.sprite = isMine ? myBackgroundSprite : otherBackgroundSprite;
            _isMine = isMine;

            // Waits a frame so layout has sized the rect before the pivot changes side; the
            // reactivation in Update stops it and starts it again.
            StartCoroutine(CoFixPivotPosition(isMine));

            if (string.IsNullOrEmpty(recipientNickName))
            {
                // An empty or null recipient marks a public message and hides the private label.
                privateText.gameObject.SetActive(false);
            }
            else
            {
                privateText.gameObject.SetActive(true);

                if (isMine)
                {
                    privateText.text = recipientNickName + "に送信";
                }
                else
                {
                    // For a received private message, the recipient shown is the local player.
                    privateText.text = ObraLiaGameManager.Instance.RoomManager.LocalPlayerNickName + "に送信";
                }
            }

            if (gameObject.activeInHierarchy)
            {
                // The flag is only set while the object is active, since Update runs only then.
                _reactivateFlag = true;
            }
        }

        public string InsertLineBreaks(string text, int lineLength)
        {
            StringBuilder result = new StringBuilder();

            int length = text.Length;

            // Cuts the text into fixed-size chunks with a line break after each one but the last.
            // 17 characters at 13 per line give 13 characters, a break, then 4; 26 characters give
            // two chunks with no trailing break; an empty string returns empty.
            for (int i = 0; i < length; i += lineLength)
            {
                if (i + lineLength < length)
                {
                    result.AppendLine(text.Substring(i, lineLength));
                }
                else
                {
                    result.Append(text.Substring(i));
                }
            }

            return result.ToString();
        }
        
        private IEnumerator CoFixPivotPosition(bool isMine)
        {
            yield return null;

            var rect = GetComponent<RectTransform>();
            // Pivot x of 1 anchors own bubbles on the right and 0 anchors others' bubbles on the
            // left; y is kept.
            rect.pivot = new Vector2(isMine ? 1 : 0, rect.pivot.y);
        }
        
        private void Update()
        {
            if (_reactivateFlag)
            {
                gameObject.SetActive(false);
                gameObject.SetActive(true);
                // Cleared here so the toggle happens only once per SetLog.
                _reactivateFlag = false;
                StartCoroutine(CoFixPivotPosition(_isMine));
            }
        }
    }
}
