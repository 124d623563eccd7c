/*
 * Drives the pre-entry flow of login, avatar selection, background selection and entering the
 * room. It shows one sub-UI per phase and keeps a row of phase indicator buttons in step with the
 * current phase. Events from the login and selection UIs move the phase forward. A successful
 * login opens avatar selection. Deciding the avatar goes to background selection only for the
 * Counselor role, and otherwise straight to entering the room, where enterRoomUI gets a callback
 * that moves to the counseling room. Choices are held in temporary fields while browsing, written
 * to PlayerPrefs on decide, and reloaded each time the component is enabled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace ObraLia
{
    /// <summary>
    /// 入室前のUIを管理
    /// </summary>
    public class ObraLiaPrepareEnterRoomUIManager : MonoBehaviour
    {
        [SerializeField] private ObraLiaLoginUIManager loginUI = default;
        [SerializeField] private ObraLiaItemSelectionUIManager avatarSelectionUI = default;
        /// <summary>
        /// May be left unassigned, so every use of it in this class is null-guarded and the
        /// background phase then shows nothing.
        /// </summary>
        [SerializeField] private ObraLiaItemSelectionUIManager backgroundSelectionUI = default;
        [SerializeField] private ObraLiaEnterRoomUIManager enterRoomUI = default;
        [SerializeField] private RectTransform settingPanel = default;
        [SerializeField] private Image commonBackground = default;

        /// <summary>
        /// Index i is cast to Phase in Start and compared with (int)currentPhase in
        /// UpdatePhaseIndicator, so this order must follow the Phase enum's integer values.
        /// </summary>
        [SerializeField, Header("「ログイン、アバター選択、背景選択、入室」の順にセット")] private Button[] phaseIndicators = default;
        [SerializeField] private Button OpenSettingButton = default;
        [SerializeField] private Sprite previousPhaseIndicatorSprite = default;
        [SerializeField] private Sprite currentPhaseIndicatorSprite = default;
        [SerializeField] private Sprite followingPhaseIndicatorSprite = default;

        /// <summary>
        /// Holds Phase's zero value until the first UpdatePhase call, and is only changed there.
        /// </summary>
        private Phase currentPhase;

        /// <summary>
        /// ログイン結果：処理別表示ダイアログテキスト
        /// トークンベースの制御だと結果に応じた制御が取れないのでログインIDでの制御に変更
        /// </summary>
        Dictionary<LoginResultEnum, string> LoginResultEnumToDialogText = new()
        {
            {LoginResultEnum.Failed_InvalidInput    , "ログインに失敗しました。\nログイン情報を確認してください。" },
            {LoginResultEnum.Failed_NoReservation   , "予約が存在しません。 \n予約を入れてください。" },
            {LoginResultEnum.Failed_TooEarlyToEnterRoom   , "次の予約は[REPLACE]からです。 \n予約された時間の10分前からログインできます。" },
            {LoginResultEnum.Failed_Unknown   , "ログインに失敗しました。\nエラーコード：[REPLACE]" },
            {LoginResultEnum.Failed_NoInternetConnection   , "ログインに失敗しました。\nインターネット接続がありません。" },
        };

        /// <summary>
        /// 背景選択へ遷移するかどうか
        /// </summary>
        private bool TransitionToBackgroundSelect
        {
            // Before login this returns false, so that state never leads to background selection
            // and hides indicator 2.
            get
            {
                if (!ObraLiaGameManager.Instance.LoggedIn)
                {
                    Debug.LogWarning("ログイン前状態では正しい値が取得できない falseを返却する");
                    return false;
                }

                // Only the Counselor role gets the background step; every other role skips from
                // avatar selection to entering the room.
                return ObraLiaGameManager.Instance.CurrentRole == RoleEnum.Counselor;
            }
        }

        private int SavedAvatarIndex
        {
            get
            {
                // Returns 0 when nothing has been saved yet; the range against the preset list is
                // checked in OnEnableCoroutine, not here.
                int index = PlayerPrefs.GetInt("AvatarIndex", 0);
                Debug.Log($"Prefsからアバターインデックスロード ({index})");
                return index;
            }
            set
            {
                Debug.Log($"Prefsにアバターインデックスセーブ ({value})");
                PlayerPrefs.SetInt("AvatarIndex", value);
            }
        }

        private int SavedBackgroundIndex
        {
            get
            {
                int index = PlayerPrefs.GetInt("BackgroundIndex", 0);
                Debug.Log($"Prefsから背景インデックスロード ({index})");
                return index;
            }
            set
            {
                Debug.Log($"Prefsに背景インデックスセーブ ({value})");
                PlayerPrefs.SetInt("BackgroundIndex", value);
            }
        }

        /// <summary>
        /// Working choices while browsing; they reach PlayerPrefs only through the Decided
        /// handlers, so browsing without deciding leaves the saved values unchanged.
        /// </summary>
        private int _tmpAvatarIndex;
        private int _tmpBackgroundIndex;

        void Start()
        {
            // UIイベント登録
            loginUI.OnLoginResulted += OnLoginResulted;
            // Every subscription made here is removed in OnDestroy with the same null guard on
            // backgroundSelectionUI.
            avatarSelectionUI.OnSelectionUpdated += OnAvatarTypeUpdated;
            avatarSelectionUI.OnSelectionDecided += OnAvatarTypeDecided;
            if (backgroundSelectionUI != null)
            {
                backgroundSelectionUI.OnSelectionUpdated += OnBackgroundUpdated;
                backgroundSelectionUI.OnSelectionDecided += OnBackgroundDecided;
            }
            if (OpenSettingButton != null) OpenSettingButton.onClick.AddListener(OnClickOpenSettingsButton);
            for (var i = 0; i < phaseIndicators.Length; i++)
            {
                var button = phaseIndicators[i];
                if (button == null) continue;
                // For example, the button at index 1 calls UpdatePhase((Phase)1, true); without
                // the copy every lambda would read the final value of i, which equals the array
                // length.
                var phase = i;  // クロージャ仕様によるクラッシュを防ぐ
                button.onClick.AddListener(() => UpdatePhase((Phase)phase, byPhaseIndicatorButton: true));
            }

            // 起動時ダイアログ表示
            if (ObraLiaGameManager.Instance.Config.Platform == PlatformEnum.Mobile)
            {
                // The flag is written as 1 after the first display, so the hint appears once per
                // device unless the config forces it every launch.
                var alreadyDisplayed = PlayerPrefs.GetInt("AlreadyDisplayedDialog", 0) == 1;
                if (ObraLiaGameManager.Instance.Config.AlwaysShowMobileTrackingDialog || !alreadyDisplayed)
                {
                    ObraLiaGameManager.Instance.ShowDialog("画面を１秒ロングタップで\nキャリブレーションします", false, null, null, "OK");
                    PlayerPrefs.SetInt("AlreadyDisplayedDialog", 1);
                }
            }
        }

        /// <summary>
        /// Uses the same handlers as Start, so the same delegates are detached.
        /// </summary>
        void OnDestroy()
        {
            // UIイベント解除
            loginUI.OnLoginResulted -= OnLoginResulted;
            avatarSelectionUI.OnSelectionUpdated -= OnAvatarTypeUpdated;
            avatarSelectionUI.OnSelectionDecided -= OnAvatarTypeDecided;
            if (backgroundSelectionUI != null)
            {
                backgroundSelectionUI.OnSelectionUpdated -= OnBackgroundUpdated;
                backgroundSelectionUI.OnSelectionDecided -= OnBackgroundDecided;
            }
        }

        void OnEnable()
        {
            // Runs on every enable, so saved choices are reapplied each time this UI becomes
            // active again.
            StartCoroutine(OnEnableCoroutine());
        }

        /// <summary>
        /// アクティブ化されたタイミングで変数からのロード
        /// </summary>
        /// <returns></returns>
        IEnumerator OnEnableCoroutine()
        {
            // Defers loading by one frame before touching the avatar and background managers.
            yield return null;

            // アバター
            _tmpAvatarIndex = SavedAvatarIndex;
            // Example: a saved index of 5 with three presets is reset to 0.
            if (_tmpAvatarIndex >= ObraLiaGameManager.Instance.Config.AvatarConfig.PresetAvatarList.Count)
            {
                // 表示可能な選択肢からオーバーした時は初期位置へ
                _tmpAvatarIndex = 0;
            }
            // If AvatarManager.instance is null, the avatar is not changed, but the index is still
            // kept for avatarSelectionUI.Init.
            AvatarManager.instance?.ChangeAvatar(_tmpAvatarIndex);

            // 背景
            _tmpBackgroundIndex = SavedBackgroundIndex;
            // Polls once per frame with no timeout, so the background is applied only after local
            // files have loaded.
            while (!ObraLiaBackgroundManager.instance.LocalFileLoaded)
            {
                yield return null;
            }

            if (_tmpBackgroundIndex >= ObraLiaBackgroundManager.instance.GetAllBackgroundImages().Count)
            {
                // 表示可能な選択肢からオーバーした時は初期位置へ
                _tmpBackgroundIndex = 0;
            }
            ObraLiaBackgroundManager.instance.UpdateBackground(_tmpBackgroundIndex);
        }

        /// <summary>
        /// フェーズごとのUI表示切替
        /// </summary>
        /// <param name="newPhase">変更後のフェーズ</param>
        /// <param name="byPhaseIndicatorButton">インジケータボタンによって遷移を開始したか</param>
        public void UpdatePhase(Phase newPhase, bool byPhaseIndicatorButton = false)
        {
            // Indicator clicks can only go back. From AvatarSelection, the Login indicator
            // proceeds, while the BackgroundSelection indicator is ignored. Calls made without the
            // flag may move to any phase.
            if (byPhaseIndicatorButton && newPhase >= currentPhase)
            {
                Debug.Log($"インジケータボタンでのフェーズ更新は現在より前のフェーズのみ有効なので処理キャンセル new={newPhase} current={currentPhase}");
                return;
            }

            Debug.Log($"フェーズ更新 -> [{newPhase}]");
            currentPhase = newPhase;
            // Exactly one sub-UI stays active for the four named phases; a phase matching none of
            // them, such as None, hides all four.
            loginUI.gameObject.SetActive(newPhase == Phase.Login);
            avatarSelectionUI.gameObject.SetActive(newPhase == Phase.AvatarSelection);
            backgroundSelectionUI?.gameObject.SetActive(newPhase == Phase.BackgroundSelection);
            enterRoomUI.gameObject.SetActive(newPhase == Phase.EnterRoom);

            // フェーズインジケータ更新
            UpdatePhaseIndicator();
        }

        private void UpdatePhaseIndicator()
        {
            // With no phase, every indicator button is hidden instead of styled.
            if (currentPhase == Phase.None)
            {
                foreach (var button in phaseIndicators)
                {
                    button?.gameObject.SetActive(false);
                }
                return;
            }

            var n = (int)currentPhase;

            for (var i = 0; i < phaseIndicators.Length; i++)
            {
                var button = phaseIndicators[i];
                if (button == null) continue;

                var image = button.image;
                // Visibility is decided while the image is inactive, and each time for index 2.
                if (!image.gameObject.activeInHierarchy || i == 2)
                {
                    // ★背景選択のボタンはログインだとアクティブ化しない（アバター選択からの時のみ）
                    if (i == 2 && !TransitionToBackgroundSelect)
                    {
                        // This hides the background indicator whenever the user has not logged in
                        // or the role is not Counselor.
                        image.gameObject.SetActive(false);
                    }
                    else
                    {
                        image.gameObject.SetActive(true);
                    }
                }

                Sprite sprite;
                bool interactive = false;
                // Example with n = 1: index 0 gets the previous sprite and is clickable, index 1
                // is current, and indexes 2 and 3 get the following sprite and stay disabled.
                if (i == n)
                {
                    // 現在フェーズ
                    sprite = currentPhaseIndicatorSprite;
                }
                else if (i > n)
                {
                    // これから遷移するフェーズ
                    sprite = followingPhaseIndicatorSprite;
                }
                else
                {
                    // 過去のフェーズ
                    sprite = previousPhaseIndicatorSprite;
                    interactive = true;
                }

                image.sprite = sprite;
                // Disabling the Button component blocks clicks on current and future phases, which
                // UpdatePhase would reject anyway.
                button.enabled = interactive;
            }
        }

        /// <summary>
        /// ログイン結果を受け取ったら呼ばれる
        /// </summary>
        private void OnLoginResulted(LoginResultEnum loginResult, string msg)
        {
            if (loginResult == LoginResultEnum.Success)
            {
                // 遷移できるならアバター選択へ移動
                UpdatePhase(Phase.AvatarSelection);
                // UpdatePhase runs first so the selection UI is active before Init receives the
                // thumbnails and the index restored in OnEnableCoroutine.
                avatarSelectionUI.Init(ObraLiaGameManager.Instance.Config.AvatarConfig.PresetAvatarThumbnails.ToArray(), _tmpAvatarIndex);
            }
            else
            {
                // The indexer throws KeyNotFoundException for any failure result that is missing
                // from the table.
                var dialogText = LoginResultEnumToDialogText[loginResult];
                // ダイアログ表示しつつ遷移はしない

                if (loginResult == LoginResultEnum.Failed_TooEarlyToEnterRoom || loginResult == LoginResultEnum.Failed_Unknown)
                {
                    // Example: Failed_Unknown with msg "500" shows the error-code line ending in
                    // 500; the other failures show their text unchanged.
                    dialogText = dialogText.Replace("[REPLACE]", msg);
                }
                ObraLiaGameManager.Instance.ShowDialog(dialogText, false, null, null, "OK");
            }
        }

        /// <summary>
        /// アバター種類を受け取り、そのアバターに切り替える（確定ではない）
        /// </summary>
        private void OnAvatarTypeUpdated(int index)
        {
            Debug.Log("アバター種類を変更（確定ではない）");
            // Only previews the avatar; OnAvatarTypeDecided persists it.
            _tmpAvatarIndex = index;
            AvatarManager.instance?.ChangeAvatar(index);
        }

        /// <summary>
        /// アバター種類を受け取り、そのアバターに切り替える
        /// </summary>
        private void OnAvatarTypeDecided()
        {
            Debug.Log("アバター種類を決定");
            SavedAvatarIndex = _tmpAvatarIndex;
            Debug.Log($"背景選択へ遷移フラグ={TransitionToBackgroundSelect} platform={ObraLiaGameManager.Instance.Config.Platform} role={ObraLiaGameManager.Instance.CurrentRole}");
            // TransitionToBackgroundSelect is read again below, so the phase and the UI that gets
            // initialized follow the same login state and role.
            var nextPhase = TransitionToBackgroundSelect ? Phase.BackgroundSelection : Phase.EnterRoom;
            UpdatePhase(nextPhase);

            if (TransitionToBackgroundSelect)
            {
                // The background UI opens on the index restored in OnEnableCoroutine or changed
                // since.
                backgroundSelectionUI?.Init(ObraLiaBackgroundManager.instance.GetAllBackgroundImages().ToArray(), _tmpBackgroundIndex);
            }
            else
            {
                // 入室完了に向かって支度を開始（背景選択を飛ばしている場合）
                enterRoomUI.Initialize(ObraLiaGameManager.Instance.RoomId, OnEnteredRoom);
            }
        }

        /// <summary>
        /// 背景の変更（確定ではない）
        /// カウンセラーのみの機能
        /// </summary>
        private void OnBackgroundUpdated(int index)
        {
            Debug.Log("背景を変更（確定ではない）");
            _tmpBackgroundIndex = index;
            // Previews the background immediately; it is saved only in OnBackgroundDecided.
            ObraLiaBackgroundManager.instance.UpdateBackground(_tmpBackgroundIndex);
        }

        /// <summary>
        /// 背景を決定する
        /// これでプリロードを完了する
        /// </summary>
        private void OnBackgroundDecided()
        {
            Debug.Log("背景を決定");
            SavedBackgroundIndex = _tmpBackgroundIndex;
            UpdatePhase(Phase.EnterRoom);

            // 入室完了に向かって支度を開始
            enterRoomUI.Initialize(ObraLiaGameManager.Instance.RoomId, OnEnteredRoom);
        }

        /// <summary>
        /// Invoked by enterRoomUI once entry finishes, after either path to Phase.EnterRoom.
        /// </summary>
        private void OnEnteredRoom()
        {
            Debug.Log("入室したので相談室UIに切り替え");
            ObraLiaGameManager.Instance.GotoCounSelingRoom();
        }

        private void OnClickOpenSettingsButton()
        {
            Debug.Log("設定を開くボタンを押した");
            // Toggles the panel, so each click flips it between shown and hidden.
            var isActive = settingPanel.gameObject.activeInHierarchy;
            settingPanel.gameObject.SetActive(!isActive);
        }

        private void OnGUI()
        {
            // The debug button needs both config flags and an active phase. It calls UpdatePhase
            // without the indicator flag, so it can jump back to Login from any phase.
            if (!ObraLiaGameManager.Instance.Config.DebugMode) return;

            if (!ObraLiaGameManager.Instance.Config.IsDisplayDetailedDebugItems) return;

            if (currentPhase == Phase.None) return;

            if (GUI.Button(new Rect(10, 10, 250, 30), "[デバッグ]ログイン画面に戻る"))
            {
                UpdatePhase(Phase.Login);
            }
        }
    }
}
