/*
 * Runs the app's flow from login into the counseling room and back, and holds that state for other
 * code through the static Instance. On Awake it shows only the login UI. TryLogin calls the login
 * API in a coroutine and checks the response in a fixed order: null response, user id, success
 * flag, reservation time and room id. It then sets UserId, RoomId, CurrentRole and LoggedIn and
 * reports one result through the callback. Entering and leaving the room swap the UI panels, and
 * DisconnectedWithReason decides whether leaving shows a logout dialog. Debug mode adds a
 * long-press toggle for detailed debug items, a room id override and a version label.
 */
using System;
using System.Threading.Tasks;
using Lorsavan;
using UnityEngine;

namespace ObraLia
{
    /// <summary>
    /// Expects ObraLiaApiManager and ObraLiaRoomManager on the same GameObject, because both
    /// accessors find them with GetComponent on this object.
    /// </summary>
    public class ObraLiaGameManager : MonoBehaviour
    {
        /// <summary>
        /// Awake dereferences the three UI managers below without null checks, so each must be
        /// assigned in the Inspector.
        /// </summary>
        [SerializeField] private ObraLiaConfig config;
        [SerializeField] private ObraLiaPrepareEnterRoomUIManager prepareEnterRoomUIManager;
        [SerializeField] private ObraLiaCounselingRoomUIManager counselingRoom;
        [SerializeField] private ObraLiaDialogUIManager dialogUIManager;

        /// <summary>
        /// WebAPIを実行する担当クラス。アタッチされたGameObjectから参照を獲得する
        /// </summary>
        private ObraLiaApiManager _apiManager;

        private ObraLiaRoomManager _roomManager;

        /// <summary>
        /// Set by the first instance to run Awake; later instances destroy their own GameObject
        /// instead.
        /// </summary>
        public static ObraLiaGameManager Instance { get; private set; }
        public RoleEnum CurrentRole { get; private set; }
        public string RoomId { get; private set; }
        /// <summary>
        /// Assigned as soon as the response carries a user id, so it stays set even when a later
        /// check in TryLogin fails.
        /// </summary>
        public string UserId { get; private set; }
        /// <summary>
        /// True only after every check in TryLogin passes; OnLeftCounSelingRoom sets it back to
        /// false.
        /// </summary>
        public bool LoggedIn { get; private set; }

        /// <summary>
        /// LeaveCounSelingRoom sets this to true and GotoCounSelingRoom resets it to false.
        /// OnLeftCounSelingRoom shows the "logged out" dialog only while it is false, so a
        /// deliberate leave shows no dialog.
        /// </summary>
        public bool DisconnectedWithReason { get; set; }

        public ObraLiaApiManager ApiManager => _apiManager ?? (_apiManager = GetComponent<ObraLiaApiManager>());

        /// <summary>
        /// ルーム参加や音声通信周りのメンバー & メソッド を保有する。アタッチされたGameObjectから参照を獲得する
        /// </summary>
        public ObraLiaRoomManager RoomManager
        {
            get
            {
                // The lookup is retried on each access while it finds nothing; once it finds the
                // component, the cached reference is returned.
                if (_roomManager == null)
                {
                    _roomManager = GetComponent<ObraLiaRoomManager>();
                }

                return _roomManager;
            }
        }

        public ObraLiaConfig Config => config;

        /// <summary>
        /// Seconds the space key has been held without release; only used in debug mode.
        /// </summary>
        private float _detailedDebugItemsTimer;

        private void Awake()
        {
            if (Instance == null)
            {
                // Destroy takes effect at the end of the frame, so a duplicate still runs the UI
                // setup below.
                Instance = this;
            }
            else
            {
                Destroy(gameObject);
            }

            //1. ログイン画面表示
            prepareEnterRoomUIManager.gameObject.SetActive(true);
            // Starts on the login phase with the room and dialog panels hidden.
            prepareEnterRoomUIManager.UpdatePhase(Phase.Login, false);
            counselingRoom.gameObject.SetActive(false);
            dialogUIManager.gameObject.SetActive(false);
            Application.targetFrameRate = 60;
        }

        private void Start()
        {
            if (Config.DebugMode)
            {
                // Reports native collection leaks with stack traces while in debug mode.
                Unity.Collections.NativeLeakDetection.Mode = Unity.Collections.NativeLeakDetectionMode.EnabledWithStackTrace;
            }

            Config.CheckPlatform();
        }

        private void Update()
        {
            UpdateDetailedDebugItems_Debug();
        }

        /// <summary>
        /// デバッグモード時、スペースキー超長押しを検知したら詳細デバッグアイテム表示 非表示を切り替える
        /// </summary>
        private void UpdateDetailedDebugItems_Debug()
        {
            if (!Config.DebugMode)
            {
                return;
            }

            if (Input.GetKey(KeyCode.Space))
            {
                _detailedDebugItemsTimer += Time.deltaTime;
                // Example: with DisplayDetailedDebugItemsDuration of 3, holding space for 3 s
                // toggles once. The timer then resets, so holding for 6 s toggles twice and ends
                // back where it started.
                if (_detailedDebugItemsTimer >= Config.DisplayDetailedDebugItemsDuration)
                {
                    Debug.Log("スペースキー超長押しを検知");
                    _detailedDebugItemsTimer = 0f;
                    var toBool = !Config.IsDisplayDetailedDebugItems;
                    Config.UpdateIsDisplayDetailedDebugItems(toBool);
                }
            }
            else
            {
                // Only one unbroken press counts.
                _detailedDebugItemsTimer = 0f;
            }
        }

        /// <summary>
        /// 相談ルームへ移行する
        /// </summary>
        public void GotoCounSelingRoom()
        {
            // Resetting the flag on entry means any later drop that does not go through
            // LeaveCounSelingRoom shows the logout dialog.
            prepareEnterRoomUIManager.gameObject.SetActive(false);
            counselingRoom.gameObject.SetActive(true);
            DisconnectedWithReason = false;
        }

        /// <summary>
        /// 相談ルームから退室する
        /// </summary>
        public void LeaveCounSelingRoom()
        {
            // Set before LeaveRoom so the flag is already true whenever the leave completes and
            // OnLeftCounSelingRoom reads it.
            DisconnectedWithReason = true;
            RoomManager.LeaveRoom();
        }

        /// <summary>
        /// 相談ルームを退室した後に実行される
        /// </summary>
        public void OnLeftCounSelingRoom()
        {
            // Returns to the login phase and clears LoggedIn, so the user must log in again to
            // re-enter.
            counselingRoom.gameObject.SetActive(false);
            // プレファブ実体が削除タイミング自体が遅延するので、nullチェックする
            prepareEnterRoomUIManager?.gameObject.SetActive(true);
            prepareEnterRoomUIManager?.UpdatePhase(Phase.Login, false);

            LoggedIn = false;
            if (!DisconnectedWithReason)
            {
                ShowDialog("ログアウトされました。\n相談室がクローズされた、\nまたは接続が失われました。", false, null, null, "OK");
            }
        }

        /// <summary>
        /// ダイアログを表示する
        /// </summary>
        /// <param name="message"></param>
        /// <param name="yesAndNo"></param>
        /// <param name="acceptCallback"></param>
        /// <param name="cancelCallback"></param>
        /// <param name="okButtonText">OKダイアログを表示する際のOKボタンの文字列を設定する</param>
        public async void ShowDialog(string message, bool yesAndNo, Action acceptCallback = null, Action cancelCallback = null, string okButtonText = "OK" )
        {
            Debug.Log("ShowDialog");
            dialogUIManager.gameObject.SetActive(true);
            // The await hands control back to the caller here, so the dialog text and callbacks
            // are set only after ShowDialog has returned. Unity resumes the method on the main
            // thread.
            await Task.Delay(1);

            // The Yes/No form uses both callbacks. The OK form uses only acceptCallback and
            // okButtonText, and cancelCallback is ignored.
            if (yesAndNo)
            {
                dialogUIManager.ShowDialogYesAndNo(message, acceptCallback, cancelCallback);
            }
            else
            {
                dialogUIManager.ShowDialogOk(message, acceptCallback, okButtonText);
            }
        }

        /// <summary>
        /// 現在表示中のダイアログを非表示にする
        /// </summary>
        public void HideDialog()
        {
            dialogUIManager.HideDialog();
        }

        /// <summary>
        /// The callback runs once per API response, on the first check that fails or on success.
        /// Its string argument is the error type name, the server's failure reason, a formatted
        /// reservation time or null, depending on the result.
        /// </summary>
        public void TryLogin(string id, string pwd, Action<LoginResultEnum, string> callback)
        {
            var login = new LoginRequest(id, pwd);
            StartCoroutine(ApiManager.Login(login, (res, errorType) =>
            {
                // A null response means the request failed. The error type chooses between the
                // no-connection result and the unknown result.
                if (res == null)
                {
                    Debug.LogWarning("ログインAPIの返却値がnull ログイン失敗扱い");
                    // No connection shows its own dialog; any other failed request is an unknown failure.
                    var loginFailedType = errorType == ErrorType.NoInternetConnection
                        ? LoginResultEnum.Failed_NoInternetConnection
                        : LoginResultEnum.Failed_Unknown;
                    callback(loginFailedType, errorType.ToString());
                    return;
                }

                // A literal "null" string counts as a missing id, the same as null or empty.
                if (string.IsNullOrEmpty(res.user_id) || res.user_id == "null")
                {
                    Debug.Log("ユーザーIDが未設定なのでログイン失敗、理由は「ログイン情報が不正」とする");
                    callback(LoginResultEnum.Failed_InvalidInput, null);
                    return;
                }

                UserId = res.user_id;
                Debug.Log("ログイン処理によりUserIdが確定 -> [" + UserId + "]");

                if (!res.success)
                {
                    Debug.Log("ログインAPIレスポンスの成否判定値がfalse ログイン失敗扱い");
                    var reason = res.failed_reason;
                    var failedResult = LoginResultEnum.Failed_InvalidInput;
                    // An empty reason or the login-failed reason maps to InvalidInput, and the
                    // unknown reason maps to Unknown. Any other reason is logged and also treated
                    // as InvalidInput. The raw reason is passed on in every case.
                    if (string.IsNullOrEmpty(reason) || reason == LoginResponse.FailedReason_Login_Failed)
                    {
                        failedResult = LoginResultEnum.Failed_InvalidInput;
                    }
                    else if (reason == LoginResponse.FailedReason_Unknown)
                    {
                        failedResult = LoginResultEnum.Failed_Unknown;
                    }
                    else
                    {
                        Debug.LogWarning("ログイン失敗理由の判定に失敗 reason=" + reason);
                        failedResult = LoginResultEnum.Failed_InvalidInput;
                    }

                    callback(failedResult, reason);
                    return;
                }

                //1. 予約開始時刻前判定
                var allowLoginRes = CheckAllowToLogin(res.reserved_date);
                if (allowLoginRes != LoginResultEnum.Success)
                {
                    // 1-1. 予約開始時刻前ログインNG
                    string reservedDateStr = null;
                    // Only the too-early result carries the reservation time, reformatted for
                    // display; the other failures pass null.
                    if (allowLoginRes == LoginResultEnum.Failed_TooEarlyToEnterRoom)
                    {
                        // 日付文字列のフォーマット変換
                        reservedDateStr = ConvertDateFormat(res.reserved_date);
                    }

                    callback(allowLoginRes, reservedDateStr);
                    return;
                }

                //2. ルームID確認
                if (string.IsNullOrEmpty(res.room_id) || res.room_id == "null")
                {
                    Debug.Log("ルームIDが未設定なのでログイン失敗、理由は「予約なし」とする");
                    callback(LoginResultEnum.Failed_NoReservation, null);
                    return;
                }

                RoomId = res.room_id;
                Debug.Log("ログイン処理によりRoomIDが確定 -> [" + RoomId + "]");

                // Unknown means no simulated role, so the server's is_staff flag decides between
                // Counselor and Client.
                if (Config.SimulateRole == RoleEnum.Unknown)
                {
                    CurrentRole = res.is_staff ? RoleEnum.Counselor : RoleEnum.Client;
                }
                else
                {
                    Debug.LogWarning($"デバッグ用に決め打ちの役割{Config.SimulateRole}扱いにする");
                    CurrentRole = Config.SimulateRole;
                }

                Debug.Log($"ログイン処理により役割が確定 -> [{CurrentRole}]");
                LoggedIn = true;
                callback(LoginResultEnum.Success,null);
            }));
        }

        /// <summary>
        /// 予約開始時刻前のログイン可否を判定する
        /// </summary>
        private LoginResultEnum CheckAllowToLogin(string reservedDateStr)
        {
            // Login is allowed from 10 minutes before the reservation, with no upper bound. For a
            // 14:00 reservation, 13:45 gives 15 minutes and is too early, while 13:52 gives 8
            // minutes and succeeds. Any time after 14:00 gives a negative difference and also
            // succeeds. DateTime.Parse reads the string with the current culture and compares it
            // with local time; a FormatException maps to Unknown.
            var allownToLoginMinutes = 10;

            try
            {
                if (string.IsNullOrEmpty(reservedDateStr) || reservedDateStr.ToLower() == "null")
                {
                    Debug.Log("予約時間がnullなのでログイン失敗扱い");
                    return LoginResultEnum.Failed_NoReservation;
                }

                TimeSpan timeDifference = DateTime.Parse(reservedDateStr) - DateTime.Now;

                if (timeDifference.TotalMinutes > allownToLoginMinutes)
                {
                    Debug.Log(string.Format("予約時間までの時間[{0}](min) が予約前入室可能時間[{1}](min)以上あるのでログイン失敗扱い",
                        timeDifference.Minutes, allownToLoginMinutes));
                    return LoginResultEnum.Failed_TooEarlyToEnterRoom;
                }

                Debug.Log(string.Format("予約時間までの時間[{0}](min) が予約前入室可能時間[{1}](min)未満なのでログインさせる",
                    timeDifference.Minutes, allownToLoginMinutes));
                return LoginResultEnum.Success;
            }
            catch (FormatException)
            {
                Debug.LogWarning("予約時間文字列[" + reservedDateStr + "]のフォーマットが想定外 ログイン失敗扱い");
                return LoginResultEnum.Failed_Unknown;
            }
        }

        /// <summary>
        /// Reformats a parsable date as year/month/day and 24-hour hours:minutes. It logs and
        /// returns null when the string does not parse.
        /// </summary>
        private string ConvertDateFormat(string str)
        {
            string dateFormatted = null;
            DateTime parsedDate;

            if (DateTime.TryParse(str, out parsedDate))
            {
                dateFormatted = parsedDate.ToString("yyyy/MM/dd HH:mm");
            }
            else
            {
                Debug.LogError("Invalid date format [" + str + "]");
            }

            return dateFormatted;
        }

        /// <summary>
        /// Only works in debug mode. The first call saves the room id from login, and later calls
        /// with a value override RoomId. An empty value restores the saved id. If RoomId was still
        /// empty on the first call, nothing is saved and the next call tries again.
        /// </summary>
        public void SetRoomIdAsDebug(string value)
        {
            if (!Config.DebugMode)
            {
                Debug.LogError("デバッグフラグがないのでルームID変更不可");
                return;
            }
            if (string.IsNullOrEmpty(_savedRoomId))
            {
                _savedRoomId = RoomId;
            }

            if (string.IsNullOrEmpty(value))
            {
                // nullを設定されたら退避していたルームIDで上書きする
                RoomId = _savedRoomId;
            }
            else
            {
                RoomId = value;
            }

            Debug.Log("[デバッグ]：ルームID => " + RoomId);
        }

        /// <summary>
        /// Room id saved by SetRoomIdAsDebug on its first use; empty means nothing has been saved
        /// yet.
        /// </summary>
        private string _savedRoomId;

        private void OnGUI()
        {
            if(Config.DebugMode)
            {
                // In debug mode, draws the product name and version in yellow 30 px above the
                // bottom-left corner. GUI.color is then reset so later GUI calls are not tinted.
                var appName = Application.productName;
                var version = Application.version;
                GUI.color = Color.yellow;
                GUI.Label(new Rect(10, Screen.height - 30, 500, 30), $"{appName} {version} β");
                GUI.color = Color.white;
            }
        }
    }
}
