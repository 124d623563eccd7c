/*
 * Runs the room-entry form: it shows the room ID, restores the nickname saved in PlayerPrefs, and
 * on click asks the room manager to enter with the nickname and comment. Initialize must run
 * before entry because it installs the room manager's success and failure callbacks, initializes
 * the room manager and resets the button label. The label switches to the trying text during an
 * attempt and reverts on failure. With detailed debug items enabled, an OnGUI button cycles
 * through fixed room IDs, where index 0 falls back to the game manager's own room ID.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObraLia
{
    public class ObraLiaEnterRoomUIManager : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI roomIdLabel;
        [SerializeField] private TMP_InputField nicknameInputField;
        [SerializeField] private TMP_InputField commentInputField;
        [SerializeField] private Button enterRoomButton;

        private TMP_Text _enterRoomButtonLabel;

        [SerializeField]
        private Image nickNameRequireInputImage;
        [SerializeField]
        private Image commentDisableImage;


        /// <summary>
        /// The label is the first child of the enter button, fetched once and cached.
        /// </summary>
        private TMP_Text EnterRoomButtonLabel => _enterRoomButtonLabel ??= enterRoomButton.transform.GetChild(0).GetComponent<TMP_Text>();



        private readonly string EnterRoomButtonStringDefault = "入室";
        private readonly string EnterRoomButtonStringTrying = "入室中...";

        private void Awake()
        {
            enterRoomButton.onClick.AddListener(TryEnterRoom);
            nickNameRequireInputImage.gameObject.SetActive(false);
            // Reads the "NickName" key, defaulting to empty when it was never saved.
            nicknameInputField.text = PlayerPrefs.GetString("NickName", "");
            // Selecting the field hides the required-input marker that TryEnterRoom shows for an
            // empty name.
            nicknameInputField.onSelect.AddListener((string v) =>
            {
                nickNameRequireInputImage.gameObject.SetActive(false);
            });
        }

        public void Initialize(string roomID, Action OnEnterRoom)
        {
            // UIでroomIDを表示
            roomIdLabel.text = roomID;
            // Plain assignment replaces any callback set by an earlier Initialize instead of
            // adding to it.
            ObraLiaGameManager.Instance.RoomManager.OnEnteredRoom = OnEnterRoom;
            ObraLiaGameManager.Instance.RoomManager.OnEnterRoomFailed = () =>
            {
                EnterRoomButtonLabel.text = EnterRoomButtonStringDefault;
            };
            ObraLiaGameManager.Instance.RoomManager.Initialize();

            EnterRoomButtonLabel.text = EnterRoomButtonStringDefault;

            // カウンセラーの場合はコメント入力欄を表示しない
            commentDisableImage.gameObject.SetActive(ObraLiaGameManager.Instance.CurrentRole == RoleEnum.Counselor);
        }

        /// <summary>
        /// 入室を試行する
        /// </summary>
        private void TryEnterRoom()
        {
            // Only null or empty text is rejected, so a name of spaces still attempts entry.
            if (string.IsNullOrEmpty(nicknameInputField.text))
            {
                Debug.Log("名前が空なので入室を試行しない");
                nickNameRequireInputImage.gameObject.SetActive(true);
                return;
            }

            // The label stays on the trying text until the failure callback restores it. Success
            // is handled by the OnEnterRoom callback passed to Initialize.
            EnterRoomButtonLabel.text = EnterRoomButtonStringTrying;
            ObraLiaGameManager.Instance.RoomManager.TryEnterRoom(nicknameInputField.text, commentInputField.text);
        }

        string roomID = "11111111";
        /// <summary>
        /// Index 0 is a null placeholder meaning "use the game manager's room ID".
        /// </summary>
        readonly string[] roomIDs = new string[] {
            default,
            "11111111",
            "22222222",
            "33333333",
            "44444444",
            "55555555",
            "66666666",
            "77777777",
            "88888888",
            "99999999"
        };
        /// <summary>
        /// Forces the OnGUI branch to run once after each enable without advancing the index, so
        /// the current selection is reapplied.
        /// </summary>
        bool init = true;

        public void OnEnable()
        {
            init = true;
        }

        private void OnGUI()
        {
            if (!ObraLiaGameManager.Instance.Config.DebugMode)
            {
                return;
            }
            if (!ObraLiaGameManager.Instance.Config.IsDisplayDetailedDebugItems)
            {
                return;
            }
            // GUI.Button is evaluated before init, so the button is drawn even on the forced pass.
            if (GUI.Button(new Rect(10, 50, 250, 30), "[デバッグ]ルームID=" + roomID) || init)
            {
                if (!init)
                {
                    // Wraps around the list. With 10 entries, index 9 goes back to 0.
                    currentIndex = (currentIndex + 1) % roomIDs.Length;
                }

                if (currentIndex == 0)
                {
                    // Clears the debug override, then reads back whatever room ID the game manager
                    // now reports.
                    ObraLiaGameManager.Instance.SetRoomIdAsDebug(null);
                    roomID = roomIdLabel.text = ObraLiaGameManager.Instance.RoomId;
                }
                else
                {
                    roomID = roomIdLabel.text = roomIDs[currentIndex];
                    ObraLiaGameManager.Instance.SetRoomIdAsDebug(roomID);
                }

                init = false;
            }
        }
        int currentIndex = 0;
    }
}
