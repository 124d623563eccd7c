/*
 * Drives the counseling-room screen: Start wires the chat, settings and leave buttons and
 * subscribes to room, chat and background events on singleton managers, and OnDestroy removes
 * those same subscriptions. OnEnable runs before Start on first activation. It hides the panels
 * and badge, initializes the chat manager on this GameObject, copies the current background into
 * the local preview, and defers chat-panel setup until the game manager instance exists. A badge
 * on the chat button appears when a message event from others arrives while the chat panel is
 * hidden, and it is cleared when the panel is opened. In debug mode, Space rescales the preview
 * and OnGUI prints the room ID.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ObraLia
{
    public class ObraLiaCounselingRoomUIManager : MonoBehaviour
    {
        [SerializeField] private Button openChatButton;
        [SerializeField] private Button openSettingButton;
        [SerializeField] private Button closeSettingButton;
        [SerializeField] private GameObject chatButtonBadge;
        [SerializeField] private Button leaveButton;
        [SerializeField] private ObraLiaChatUIManager chatPanel;
        [SerializeField] private Image myPreviewBackground;
        [SerializeField] private GameObject settingPanel;

        private bool isSettingPanelShown = false;

        private ObraLiaVoiceChatUIManager _voiceChatManager;
        /// <summary>
        /// Looks up the voice chat UI manager on the same GameObject on first access and caches it.
        /// Because of Unity's overloaded == null, a destroyed component is looked up again.
        /// </summary>
        private ObraLiaVoiceChatUIManager VoiceChatManager
        {
            get
            {
                if (_voiceChatManager == null)
                {
                    _voiceChatManager = GetComponent<ObraLiaVoiceChatUIManager>();
                }
                return _voiceChatManager;
            }
        }

        private void Start()
        {
            openChatButton.onClick.AddListener(OnOpenChatButtonClicked);
            openSettingButton.onClick.AddListener(OnOpenSettingButtonClicked);
            // The null-conditional skips wiring only when the field is truly null; it bypasses
            // Unity's destroyed-object check. Without a close button, the open button's toggle is
            // the only way to hide the panel.
            closeSettingButton?.onClick.AddListener(OnCloseSettingButtonClicked);
            leaveButton.onClick.AddListener(OnLeaveButtonClicked);

            // These subscriptions assume every manager instance already exists by Start. The same
            // five handlers are removed in OnDestroy.
            ObraLiaGameManager.Instance.RoomManager.OnRoomDisconnected += OnLeftRoom;
            ObraLiaChatManager.instance.OnGetNewMessageFromOther += OnGetNewMessageFromOther;
            ObraLiaChatManager.instance.OnChatConnected += OnChatConnected;
            ObraLiaChatManager.instance.OnChatDisconnected += OnChatDisconnected;

            ObraLiaBackgroundManager.instance.OnBackgroundUpdated += OnBackgroundUpdated;
        }

        private void Update()
        {
            UpdatePreviewImageSclae_Debug();
        }

        private void UpdatePreviewImageSclae_Debug()
        {
            if (ObraLiaGameManager.Instance == null || !ObraLiaGameManager.Instance.Config.DebugMode)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Space))
            {
                // Toggles the preview's parent between 1 and 5 based on localScale.x. At 1 it
                // becomes 5, and any other value, including 5, resets it to 1.
                var scale = myPreviewBackground.transform.parent.localScale.x == 1 ? 5 : 1;
                myPreviewBackground.transform.parent.localScale = Vector3.one * scale;
            }
        }

        private void OnEnable()
        {
            chatPanel.gameObject.SetActive(false);
            settingPanel.SetActive(false);
            chatButtonBadge.SetActive(false);

            // Runs on every enable, so the chat manager on this object is re-initialized each time
            // the screen is shown.
            GetComponent<ObraLiaChatManager>().Init();

            UpdateMyPreviewbackground();

            StartCoroutine(InitChatPanelWhenReady());
        }

        private void OnOpenChatButtonClicked()
        {
            // Uses activeInHierarchy, so a panel under an inactive parent counts as hidden and a
            // click activates it.
            var newState = !chatPanel.gameObject.activeInHierarchy;
            chatPanel.gameObject.SetActive(newState);

            // 新着表示しているところで開いたので隠す
            if (newState)
            {
                ShowChatBadge(false);
            }

            Debug.Log(newState ? "Chat panel is shown" : "Chat panel is hidden");
        }

        private void OnOpenSettingButtonClicked()
        {

            // Toggles from settingPanel's own activeSelf, so the button flips whatever state the
            // panel is in, including after OnChatDisconnected hid it.
            isSettingPanelShown = !settingPanel.activeSelf;
            settingPanel.SetActive(isSettingPanelShown);
            Debug.Log(isSettingPanelShown ? "Setting panel is shown" : "Setting panel is hidden");
        }

        private void OnCloseSettingButtonClicked()
        {
            isSettingPanelShown = false;
            settingPanel.SetActive(isSettingPanelShown);
            Debug.Log(isSettingPanelShown ? "Setting panel is shown" : "Setting panel is hidden");
        }

        private void OnLeaveButtonClicked()
        {
            Debug.Log("Leave button is clicked. Showing confirmation dialog.");
            // Shows a yes/no dialog. AcceptLeaveRoom runs only when the user accepts.
            ObraLiaGameManager.Instance.ShowDialog(
                message: "本当に通話を\n終了してよいですか",
                yesAndNo: true,
                acceptCallback: AcceptLeaveRoom,
                okButtonText: "OK"
            );
        }

        private void AcceptLeaveRoom()
        {
            ObraLiaGameManager.Instance.LeaveCounSelingRoom();
        }

        private void OnLeftRoom()
        {
            // Called on the room manager's disconnect event, including disconnects not started by
            // the leave button.
            VoiceChatManager.OnDisconnected();
        }

        private void ShowChatBadge(bool show)
        {
            chatButtonBadge.SetActive(show);
            Debug.Log(show ? "Chat badge is shown" : "Chat badge is hidden");
        }

        private void OnGetNewMessageFromOther()
        {
            // While the chat is visible, the new message is already on screen, so no badge is
            // raised.
            if (chatPanel.gameObject.activeInHierarchy)
            {
                // チャットパネルを開いているので、バッジは表示しない
                return;
            }
            ShowChatBadge(true);
        }

        private void OnChatConnected()
        {
            openChatButton.interactable = true;
        }

        private void OnChatDisconnected()
        {
            chatPanel.gameObject.SetActive(false);
            settingPanel.SetActive(false);
        }

        /// <summary>
        /// Copies the sprite and aspect ratio of the background manager's current image. Both
        /// images need an AspectRatioFitter, otherwise GetComponent returns null and the assignment
        /// throws.
        /// </summary>
        private void UpdateMyPreviewbackground()
        {
            var manager = ObraLiaBackgroundManager.instance;
            var image = manager.BackgroundImage;
            myPreviewBackground.sprite = image.sprite;
            myPreviewBackground.GetComponent<AspectRatioFitter>().aspectRatio = image.GetComponent<AspectRatioFitter>().aspectRatio;
        }

        /// <summary>
        /// Same copy as UpdateMyPreviewbackground, but from the image passed with the update event.
        /// </summary>
        private void OnBackgroundUpdated(Image image)
        {
            myPreviewBackground.sprite = image.sprite;
            myPreviewBackground.GetComponent<AspectRatioFitter>().aspectRatio = image.GetComponent<AspectRatioFitter>().aspectRatio;
        }

        private void OnDestroy()
        {
            // During teardown a manager may already be destroyed and raise
            // MissingReferenceException. It is logged as a warning, and any unsubscriptions after
            // the failing line are skipped.
            try
            {
                ObraLiaGameManager.Instance.RoomManager.OnRoomDisconnected -= OnLeftRoom;
                ObraLiaChatManager.instance.OnGetNewMessageFromOther -= OnGetNewMessageFromOther;
                ObraLiaChatManager.instance.OnChatConnected -= OnChatConnected;
                ObraLiaChatManager.instance.OnChatDisconnected -= OnChatDisconnected;
                ObraLiaBackgroundManager.instance.OnBackgroundUpdated -= OnBackgroundUpdated;
            }
            catch (MissingReferenceException e)
            {
                Debug.LogWarning(e);
            }
        }

        private void OnGUI()
        {
            if (!ObraLiaGameManager.Instance.Config.DebugMode)
            {
                return;
            }
            // A new style is built on every OnGUI call and drawn as yellow 12-point text in the
            // top-left corner.
            var style = new GUIStyle(GUI.skin.label);
            style.fontSize = 12;
            style.normal.textColor = Color.yellow;
            GUI.Label(new Rect(10, 10, 800, 300), "[デバッグ]ルームID=" + ObraLiaGameManager.Instance.RoomId, style);
        }

        // GameManagerの準備を待ってChatPanelを初期化する
        private IEnumerator InitChatPanelWhenReady()
        {
            // Polls once per frame until the game manager singleton is set, then initializes the
            // chat panel exactly once per enable.
            while (ObraLiaGameManager.Instance == null)
            {
                yield return null;
            }
            chatPanel.Init();
        }
    }
}
