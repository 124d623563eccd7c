/*
 * Drives the in-game chat panel: it sends typed text through ObraLiaChatManager as a public or
 * private message, and turns received messages into log entries in a scrolling area. The local
 * player's role decides the private-send control: counselors pick a recipient from a dropdown of
 * the other players' nicknames, and every other role flips a toggle whose target is the host. Init
 * shows the right control and subscribes once to player-list, message and disconnect events, while
 * Start wires the UI listeners. Work that needs a coroutine while the panel is inactive is queued
 * and replayed in OnEnable. A disconnect destroys every log entry and drops that queue.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using System;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace ObraLia
{
    /// <summary>
    /// Component on the chat panel; Init, Start and OnDestroy reach ObraLiaGameManager.Instance and
    /// ObraLiaChatManager.instance directly, so both must exist when those run.
    /// </summary>
    public class ObraLiaChatUIManager : MonoBehaviour
    {
        [SerializeField] TMP_InputField chatInputField;
        [SerializeField] Toggle privateSendToggle;
        [SerializeField] TMP_Dropdown sendTargetDropdown;
        /// <summary>
        /// Content rect inside the dropdown's template; AdjustDropdownHeight gives it the same
        /// height as the template so the list matches the option count.
        /// </summary>
        [SerializeField] RectTransform sendTargetDropdownTempaleteContent;
        [SerializeField] Button sendChatButton;
        [SerializeField] Button closeButton;
        [SerializeField] GameObject chatGroupRoot;
        [SerializeField] GameObject chatLogContent;
        [SerializeField] ChatLogUI chatLogPrefab;
        [SerializeField] RectTransform logArea;
        [SerializeField] ScrollRect scrollView;

        /// <summary>
        /// Appended to each nickname in the dropdown labels; OnSendTargetDropdownValueChanged
        /// strips it again with Replace to recover the nickname for a player lookup.
        /// </summary>
        readonly string DropDownLabelPostfix = "のみに送信する";

        /// <summary>
        /// User id chosen in the counselor's dropdown, where null means everyone; only
        /// CurrentRecipientUserId reads it, and only for counselors.
        /// </summary>
        string _savedSendTargetUserId;

        // 自分がワンクッション挟んで受けたメッセージを発信するかどうか
        [SerializeField] bool forceSimulateFromOther;

        /// <summary>
        /// Read at the moment of sending, so the control's state just before SendChat decides
        /// whether the message is private.
        /// </summary>
        bool IsPrivate
        {
            get
            {
                var roleManager = ObraLiaGameManager.Instance;
                if (roleManager.CurrentRole == RoleEnum.Counselor)
                {
                    // カウンセラーならドロップダウンの値が0の時は全体メッセージ
                    return sendTargetDropdown.value != 0;
                }
                else
                {
                    // カウンセラー以外はトグル選択で個人メッセージの送信を選ぶ
                    return privateSendToggle.isOn;
                }
            }
        }

        /// <summary>
        /// Recipient id passed with each message: null for public messages, the saved dropdown id
        /// for counselors, and the host's playerUserId for every other role.
        /// </summary>
        string CurrentRecipientUserId
        {
            get
            {
                if (!IsPrivate)
                {
                    Debug.Log($"プライベート送信フラグがないので送信ターゲットとしてnullを返却");
                    return null;
                }

                var gm = ObraLiaGameManager.Instance;

                string returnValue;
                if (gm.CurrentRole == RoleEnum.Counselor)
                {
                    // ドロップダウンで選ばれた送信相手のユーザーIDを返す
                    returnValue = _savedSendTargetUserId;
                }
                else
                {
                    // ゲストは一律ホストに送信
                    var host = gm.RoomManager.HostPlayer;
                    returnValue = host.playerUserId;

                    if (returnValue == null)
                    {
                        Debug.LogError("ホストプレイヤーの取得を試みたが見つからなかった");
                    }
                }

                Debug.Log($"送信ターゲットとして[{returnValue}]を返却 自身のロール={gm.CurrentRole}");
                return returnValue;
            }
        }

        /// <summary>
        /// Guards the event subscriptions, so calling Init again only resets the visible controls
        /// and the recipient instead of adding the handlers twice, which would make each message
        /// produce two log entries.
        /// </summary>
        bool _initialized;
        public void Init()
        {
            // ロールに応じて表示UIを変更
            if (ObraLiaGameManager.Instance.CurrentRole == RoleEnum.Counselor)
            {
                // カウンセラーは送信トグル変更のドロップダウン
                sendTargetDropdown.transform.parent.gameObject.SetActive(true);
                // Counselors start on the everyone option at index 0.
                sendTargetDropdown.value = 0;

                // privateSendToggleはカウンセラーは強制的にfalseとして扱う
                privateSendToggle.transform.parent.gameObject.SetActive(false);
            }
            else
            {
                // カウンセラー以外の場合は個人メッセージペルソナ向け切り替えトグルを表示
                privateSendToggle.transform.parent.gameObject.SetActive(true);

                // カウンセラー以外は全体or個人送信の切り替えUIは不要
                sendTargetDropdown.transform.parent.gameObject.SetActive(false);
            }

            // Also cleared directly, because the dropdown listener added in Start may not be
            // attached yet when Init runs.
            _savedSendTargetUserId = null;

            // ドロップダウンのの更新をサブスクライブ
            if (!_initialized)
            {
                _initialized = true;
                ObraLiaGameManager.Instance.RoomManager.OnPlayerListUpdated += OnPlayerListUpdated;
                ObraLiaChatManager.instance.OnGetMessage += UpdateChatLog;

                //画面遷移でネットワーク接続先から切断したらイベントが走るので参照を切る
                ObraLiaChatManager.instance.OnChatDisconnected += RemoveChatLogs;
            }
        }

        /// <summary>
        /// Actions deferred while the GameObject is inactive; OnEnable drains them first-in
        /// first-out and RemoveChatLogs empties them.
        /// </summary>
        Queue<Action> taskQueue = new Queue<Action>();

        private void OnEnable()
        {
            // Runs queued actions in arrival order, so log entries queued while hidden appear in
            // the order their messages arrived.
            while (taskQueue.Count > 0)
            {
                Debug.Log($"タスクがキューされているので実行 残り{taskQueue.Count}");
                taskQueue.Dequeue().Invoke();
            }
        }

        void Start()
        {
            sendTargetDropdown.onValueChanged.AddListener(OnSendTargetDropdownValueChanged);
            privateSendToggle.onValueChanged.AddListener(SetPrivateSendValue);
            sendChatButton.onClick.AddListener(SendChat);

            // The passed text is ignored; the handler checks for Enter and then SendChat reads
            // chatInputField itself.
            chatInputField.onEndEdit.AddListener(_ => OnEndEditSendChatInputField());

            // The close button is optional; without one no close handler is attached.
            if (closeButton != null)
            {
                closeButton.onClick.AddListener(() =>
                {
                    chatGroupRoot.gameObject.SetActive(false);
                });
            }
        }

        /// <summary>
        /// Only logs the change; IsPrivate reads privateSendToggle.isOn directly when a message is
        /// sent.
        /// </summary>
        void SetPrivateSendValue(bool value)
        {
            Debug.Log($"プライベート送信モードの変更 -> {value}");
        }

        void OnPlayerListUpdated(List<ObraLiaPlayerManagerMirror> players)
        {
            // The local player is still in this list; the options rebuild below filters it out by
            // nickname.
            var playerNickNames = players.Select(o => o.playerNickName).ToList();
            UpdateSendTargetDropdownOptions(playerNickNames);
        }

        void UpdateSendTargetDropdownOptions(List<string> playerNickNames)
        {
            if (!gameObject.activeInHierarchy)
            {
                // GameObjectが非アクティブ状態だとコルーチンは呼び出せない
                // タスクをキューしておいてゲームオブジェクトが有効化された時に実行する
                Debug.Log($"ゲームオブジェクトが非アクティブ状態なのでキューに追加 OnEnableで処理");
                // The closure captures playerNickNames, and the coroutine starts only when
                // OnEnable runs the queued action.
                EnqueueTask(() => StartCoroutine(ProcessUpdateSendTargetDropdownOptions()));
                return;
            }

            StartCoroutine(ProcessUpdateSendTargetDropdownOptions());

            // Rebuilds the options as everyone at index 0 followed by one label per other player,
            // the index layout that IsPrivate and OnSendTargetDropdownValueChanged rely on.
            IEnumerator ProcessUpdateSendTargetDropdownOptions()
            {
                // ドロップダウンの展開中にオプションを上書きすると落ちるので
                // 毎フレーム監視して展開完了後に上書きするコルーチン
                while(sendTargetDropdown.IsExpanded) yield return null;

                sendTargetDropdown.ClearOptions();
                sendTargetDropdown.AddOptions(new List<string> { "全員に送信する" });

                var myName = ObraLiaGameManager.Instance.RoomManager.LocalPlayerNickName;
                // Every entry equal to the local nickname is left out; e.g. players A, B, C seen
                // by B give options [everyone, A+postfix, C+postfix].
                var targetPlayers = playerNickNames.Where(item => item != myName)
                                                   .Select(item => item + DropDownLabelPostfix)
                                                   .ToList();

                sendTargetDropdown.AddOptions(targetPlayers);
                Debug.Log($"ドロップダウンを更新した options=" + string.Join(",", sendTargetDropdown.options.Select(option => option.text)));

                AdjustDropdownHeight(sendTargetDropdown.options.Count);
            }

            // Height grows by 22 per option plus 5 between neighbours plus 20 overall: 3 options
            // give 3*22 + 2*5 + 20 = 96, one option gives 42.
            void AdjustDropdownHeight(int elementCount)
            {
                // ドロップダウンの高さを調整(5はスペーシング 10は上部のマージン＋余裕 20はPaddingに指定しているバッファ込)
                float totalHeight = elementCount * 22 + ((elementCount - 1) * 5) + 20;

                // Contentのサイズ更新
                var sz = sendTargetDropdownTempaleteContent.sizeDelta;
                sz.y = totalHeight;
                sendTargetDropdownTempaleteContent.sizeDelta = sz;

                // Templateのサイズ更新
                var sz2 = sendTargetDropdown.template.sizeDelta;
                sz2.y = totalHeight;
                sendTargetDropdown.template.sizeDelta = sz2;

                Debug.Log($"AdjustDropdownHeight() count={elementCount} => 設定height={totalHeight}");
            }
        }

        /// <summary>
        /// Keeps _savedSendTargetUserId in step with the counselor's choice by mapping the selected
        /// label back to a player in ObraLiaPlayerManagerMirror.PlayerList.
        /// </summary>
        void OnSendTargetDropdownValueChanged(int value)
        {
            // 全員に送信の場合は最初の選択肢になるので0
            if (value == 0)
            {
                Debug.Log($"送信先は全員");

                _savedSendTargetUserId = null;
            }
            else
            {
                var selectOption = sendTargetDropdown.options[value];
                // Removing the postfix recovers the nickname, and Find takes the first player
                // whose nickname matches it.
                var nickaName = selectOption.text.Replace(DropDownLabelPostfix, "");
                var player = ObraLiaPlayerManagerMirror.PlayerList.Find(o => o.playerNickName == nickaName);

                if (player == null)
                {
                    Debug.LogError($"ニックネーム[{nickaName}]でプレイヤーの特定に失敗");
                    // On a failed lookup the dropdown goes back to everyone, which clears the recipient.
                    sendTargetDropdown.value = 0;
                    return;
                }

                _savedSendTargetUserId = player.playerUserId;
            }
            Debug.Log($"チャット送信ターゲットを更新 -> {_savedSendTargetUserId}({value})");
        }

        void OnEndEditSendChatInputField()
        {
            // onEndEdit also fires when focus leaves the field, so a message is sent only if
            // Return or keypad Enter is held at that moment.
            if (!Input.GetKey(KeyCode.Return) && !Input.GetKey(KeyCode.KeypadEnter))
            {
                // エンターキー以外の操作でEndEditされた場合は処理中断(タッチスクリーン上でEnterキー代わりになってるボタンで送信すると発生)
                Debug.Log("OnEndEditのイベントが呼ばれたがエンターキーを押していないので処理中断");
                return;
            }

            // 送信
            SendChat();

            // フォーカスのリセット
            EventSystem.current.SetSelectedGameObject(chatInputField.gameObject);
            // Simulating a click after selecting the field puts it back into editing, so the next
            // message can be typed straight away.
            chatInputField.OnPointerClick(new PointerEventData(EventSystem.current));
        }

        /// <summary>
        /// Sends the current text with the privacy flag and recipient evaluated right now, then
        /// empties the field.
        /// </summary>
        void SendChat()
        {
            var text = chatInputField.text;
            ObraLiaChatManager.instance.SendTextMessage(text, IsPrivate, CurrentRecipientUserId);
            chatInputField.text = string.Empty;
        }

        /// <summary>
        /// Debug switch that labels each new log entry with the local player's nickname as
        /// recipient, to preview the private layout.
        /// </summary>
        [SerializeField] bool forceSimulateAsPrivate;

        /// <summary>
        /// Handler for OnGetMessage: drops private messages that do not involve the local user,
        /// then creates the log entry now, or on the next OnEnable if the panel is inactive.
        /// </summary>
        void UpdateChatLog(MessageInfo info)
        {
            var myUserId = ObraLiaGameManager.Instance.UserId;

            // 自分が送信していない個人メッセージUIは無視
            if (info.IsPrivate)
            {
                var isFromMe = info.SenderUserId == myUserId;
                var isToMe = info.RecipientUserId == myUserId;
                // E.g. a private message from A to B arriving at C is dropped here, while A and B
                // both show it.
                if (!isFromMe && !isToMe)
                {
                    Debug.Log("送信者も受信者も自分ではない個人メッセージのためUIを追加しない");
                    return;
                }
            }

            // デバッグ用
            Debug.Log($"チャットログUIを更新\nSenderId={info.SenderUserId}\nSenderNickName={info.SenderNickName}\nRecipientId={info.RecipientUserId}\nRecipientNickName={info.RecipientNickName}\nmessage={info.Message}");

            if (!gameObject.activeInHierarchy)
            {
                Debug.Log("ChatUIが無効状態なのでキューしておく OnEnabledで実行する");
                EnqueueTask(() => CreateChatLog());
                return;
            }

            CreateChatLog();

            // fromMe drives SetLog and the right-hand alignment; forceSimulateFromOther turns it
            // off even for the local user's own messages.
            void CreateChatLog()
            {
                // 自分が発言したかどうか
                var fromMe = info.SenderUserId == ObraLiaGameManager.Instance.UserId && !forceSimulateFromOther;

                // 自分の送信の場合 相手のニックネーム
                var recipientUserNickName = info.IsPrivate ? info.RecipientNickName : "";

                // 個人ログUI書き出しのデバッグ用
                if (forceSimulateAsPrivate)
                {
                    recipientUserNickName = ObraLiaPlayerManagerMirror.LocalPlayer.playerNickName;
                }

                // MirrorのPlayerObjectが生成される前に処理を行うとプレイヤーリストが取得できないので発信者と自分が取得できるまでWait
                StartCoroutine(AddLogUI());

                // Polls PlayerList by SenderUserId every 0.1 seconds until a non-empty nickname is
                // found; a message that already carries SenderNickName is logged without waiting.
                IEnumerator AddLogUI()
                {
                    var senderNickName = info.SenderNickName;
                    while (string.IsNullOrEmpty(senderNickName))
                    {
                        Debug.Log($"送信者ニックネームがSenderUserId[{info.SenderUserId}]で取得できるまで待機");
                        var senderPlayer = ObraLiaPlayerManagerMirror.PlayerList.Find(o => o.playerUserId == info.SenderUserId);
                        if (senderPlayer != null)
                        {
                            senderNickName = senderPlayer.playerNickName;
                        }
                        yield return new WaitForSeconds(0.1f);
                    }

                    // Each entry becomes a child of logArea, which is what RemoveChatLogs clears.
                    var obj = Instantiate(chatLogPrefab, logArea);

                    obj.SetLog(senderNickName, info.Message, fromMe, recipientUserNickName);

                    // Anchors and pivot at the bottom-right corner put the local user's messages
                    // against the right edge; other entries keep the prefab's layout.
                    if (fromMe)
                    {
                        // 右寄せ
                        obj.GetComponent<RectTransform>().anchorMin = new Vector2(1f, 0f);
                        obj.GetComponent<RectTransform>().anchorMax = new Vector2(1f, 0f);
                        obj.GetComponent<RectTransform>().pivot = new Vector2(1f, 0f);
                    }

                    // Canvas and layout are rebuilt first so the new entry's size counts before
                    // scrolling; position 0 then shows the bottom, where the newest entry is.
                    Canvas.ForceUpdateCanvases();
                    LayoutRebuilder.ForceRebuildLayoutImmediate(logArea);
                    scrollView.verticalNormalizedPosition = 0f;
                }
            }
        }

        /// <summary>
        /// Only records the action; callers decide whether deferral is needed, as
        /// UpdateSendTargetDropdownOptions and UpdateChatLog do by checking activeInHierarchy.
        /// </summary>
        public void EnqueueTask(Action task) => taskQueue.Enqueue(task);

        /// <summary>
        /// Handler for OnChatDisconnected: besides destroying the entries, dropping the queue keeps
        /// logs and dropdown rebuilds from the ended session from replaying on the next OnEnable.
        /// </summary>
        void RemoveChatLogs()
        {
            Debug.Log($"チャットログUIを全て破棄");

            for (int i = logArea.childCount - 1; i >= 0; i--)
            {
                Destroy(logArea.GetChild(i).gameObject);
            }

            // NOTE:タスクキューも全クリアする
            if(taskQueue.Any())
            {
                Debug.Log($"タスクキューをクリア");
                taskQueue.Clear();
            }
        }

        /// <summary>
        /// Detaches the three handlers added in Init; the game manager is null-checked before its
        /// RoomManager is touched.
        /// </summary>
        private void OnDestroy()
        {
            if (ObraLiaGameManager.Instance != null) ObraLiaGameManager.Instance.RoomManager.OnPlayerListUpdated -= OnPlayerListUpdated;
            ObraLiaChatManager.instance.OnGetMessage -= UpdateChatLog;
            ObraLiaChatManager.instance.OnChatDisconnected -= RemoveChatLogs;
        }
    }
}
