/*
 * Drives a settings panel that mirrors camera-tracking options held by OpenSeeFaceManager, and
 * microphone, lip-sync and window-size choices kept in PlayerPrefs. Start fills the dropdowns and
 * wires their handlers, and each handler forwards the change to OpenSeeFaceManager or
 * ObraLiaMicManager. The microphone, lip-sync and window-size handlers also save the choice.
 * Changes raised by OpenSeeFaceManager, and microphone changes made on any panel through a static
 * event, are copied back into this panel. Each time the panel is enabled, SyncDropdowns waits for
 * Start to finish and then re-copies that state with the handlers detached. With simpleVersion
 * set, the window-size, close, tracking-resolution and frame-rate controls are left unwired and
 * the lip-sync options are not built.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ObraLia
{
    public class ObraLiaSettingsUIManager : MonoBehaviour
    {
        /// <summary>
        /// Read in Awake, Start, Initialize* and SyncDropdowns; the fields headed as unused in
        /// simple mode are touched only on the non-simple branches, apart from the lip-sync
        /// dropdown, which SyncDropdowns and UpdateLipSyncDropdown null-check.
        /// </summary>
        [SerializeField, Header("シンプル版=カメラ機器、マイク機器、再起動、キャリブレーションのみ")]
        private bool simpleVersion;

        [SerializeField, Header("シンプル版では未使用")] private Button closeButton;
        [SerializeField, Header("シンプル版では未使用")] private TMP_Dropdown windowSizeDropdown;
        [SerializeField] public TMP_Dropdown cameraDeviceDropdown;
        [SerializeField, Header("シンプル版では未使用")] public TMP_Dropdown trackingResolutionDropdown;
        [SerializeField, Header("シンプル版では未使用")] public TMP_Dropdown trackingFrameRateDropdown;
        [SerializeField] private Button cameraCalibrationButton;
        [SerializeField] private Button cameraRestartButton;
        /// <summary>
        /// Loaded from the OpenSeeFaceManager.CameraKey preference in InitializeCameraSettings and
        /// replaced by the selected option text on each change; nothing here writes it back to
        /// PlayerPrefs.
        /// </summary>
        private string selectedCamera = null;

        [SerializeField] private TMP_Dropdown microphoneDropdown;
        [SerializeField, Header("シンプル版では未使用")] private TMP_Dropdown lipSyncTypeDropdown;
        [SerializeField] private Button microphoneRestartButton;

        /// <summary>
        /// Set as the last step of Start; SyncDropdowns polls it once per frame, so its copy never
        /// runs on dropdowns that Start has not yet filled.
        /// </summary>
        private bool endOfStart; // startの終了状況
        private readonly int[] trackingFrameRates = new int[] { 15, 30, 45, 60 };
        /// <summary>
        /// The position of each label is the index passed to ObraLiaMicManager.ChangeLipSyncMethod
        /// and saved under LipSyncMethodKey.
        /// </summary>
        private readonly string[] lipSyncTypes = new string[] { "画像認識", "音声認識" };

        // 解像度のリスト
        public static readonly Vector2Int[] resolutions = new Vector2Int[]
        {
            new Vector2Int(800, 450),
            new Vector2Int(960, 540),
            new Vector2Int(1280, 720),
            new Vector2Int(1600, 900),
            new Vector2Int(1920, 1080)
        };

        private OpenSeeFaceManager OSFManager => OpenSeeFaceManager.instance;
        /// <summary>
        /// These keys are shared by the static startup hook and the instance handlers, so a device
        /// and method chosen in the panel are applied again at the next launch.
        /// </summary>
        private static string MicDeviceKey = "SelectedMicrophone";
        private static string LipSyncMethodKey = "LipSyncDropdown";

        private static string _selectedMicrophone;

        /// <summary>
        /// Backed by PlayerPrefs: the getter re-reads the saved name and replaces the cached field
        /// whenever the two differ, so a value saved under MicDeviceKey wins over the cache, and
        /// the setter writes both.
        /// </summary>
        private static string selectedMicrophone
        {
            get
            {
                if (_selectedMicrophone != PlayerPrefs.GetString(MicDeviceKey))
                {
                    _selectedMicrophone = PlayerPrefs.GetString(MicDeviceKey);
                }

                return _selectedMicrophone;
            }
            set
            {
                _selectedMicrophone = value;
                PlayerPrefs.SetString(MicDeviceKey, value);
            }
        }

        /// <summary>
        /// Static, so a microphone change made on one panel reaches every instance that subscribed
        /// in Awake, and each of them re-selects the option by name.
        /// </summary>
        private static event System.Action<TMP_Dropdown> OnChangedMicrophoneDevice;
        /// <summary>
        /// Assigned in Awake; when several panels exist, the one awakened last is kept.
        /// </summary>
        public static ObraLiaSettingsUIManager Instance;

        void Awake()
        {
            Instance = this;

            // Resolution and frame-rate events are subscribed only outside simple mode, because
            // their handlers write to the tracking dropdowns headed as unused there; camera-device
            // and microphone events are always subscribed.
            if (!simpleVersion)
            {
                OSFManager.OnChangedCameraResolution += UpdateTrackingResolutionDropDown;
                OSFManager.OnChangedCameraFPS += UpdateTrackingFrameRateDropDown;
            }

            OSFManager.OnChangedCameraDevice += UpdateCameraDeviceDropDown;
            OnChangedMicrophoneDevice += UpdateMicrophoneDeviceDropDown;
        }

        void OnEnable()
        {
            // On first enable this runs before Start; the UniTask is not awaited, so the method
            // continues on later frames after OnEnable has returned.
            SyncDropdowns();
        }

        void OnDestroy()
        {
            // Removes all three OpenSeeFaceManager handlers even in simple mode; removing a
            // handler that was never added leaves a C# event unchanged.
            OSFManager.OnChangedCameraResolution -= UpdateTrackingResolutionDropDown;
            OSFManager.OnChangedCameraFPS -= UpdateTrackingFrameRateDropDown;
            OSFManager.OnChangedCameraDevice -= UpdateCameraDeviceDropDown;
            OnChangedMicrophoneDevice -= UpdateMicrophoneDeviceDropDown;
        }

        /// <summary>
        /// Unity calls this once after the first scene loads (the attribute's default timing), with
        /// no panel instance, so saved microphone and lip-sync choices are applied even when no
        /// settings panel exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void OnSceneLoaded()
        {
            if (ObraLiaGameManager.Instance == null)
            {
                Debug.LogWarning("GameManagerがnullなのでOnSceneLoadedの処理を実行しない");
                return;
            }

            // With no microphone present there is no first device, and none is chosen.
            selectedMicrophone = PlayerPrefs.GetString(MicDeviceKey, Microphone.devices.FirstOrDefault());
            // The setter saves the name, and the mic manager receives it; the lip-sync method
            // below falls back to index 0 when nothing is saved.
            ObraLiaMicManager.ChangeAudioDevice(selectedMicrophone);

            var lipSyncMethod = PlayerPrefs.GetInt(LipSyncMethodKey, 0);
            ObraLiaMicManager.ChangeLipSyncMethod(lipSyncMethod);
        }

        

        void Start()
        {
            // Fills every dropdown and adds the handlers; endOfStart is set only after this call,
            // which releases any waiting SyncDropdowns.
            InitializeSettings();

            if (!simpleVersion)
            {
                // Only hides the panel; the next enable runs SyncDropdowns again.
                closeButton.onClick.AddListener(() => this.gameObject.SetActive(false));
            }

            endOfStart = true;
        }

        void Update()
        {
            UpdateRecorderMicrophone();
        }

        void UpdateRecorderMicrophone()
        {
        }

        /// <summary>
        /// The do-while yields at least one frame even when Start has already run, then keeps
        /// yielding until endOfStart is true. Each tracking and camera dropdown is copied from
        /// OpenSeeFaceManager's dropdown only when the index differs or the options list is a
        /// different object. This panel's handler is removed first, so assigning the value is not
        /// echoed back into OpenSeeFaceManager as a user change.
        /// </summary>
        private async UniTask SyncDropdowns()
        {
            // 次のフレームで実行
            do
            {
                await UniTask.Yield();
            } while (!endOfStart);

            if (!simpleVersion)
            {
                // トラッキング解像度ドロップダウン
                if (OSFManager.CameraResolutionDropdown.value != trackingResolutionDropdown.value ||
                    OSFManager.CameraResolutionDropdown.options != trackingResolutionDropdown.options)
                {
                    trackingResolutionDropdown.onValueChanged.RemoveListener(OnTrackingResolutionDropDownValueChanged);
                    UpdateTrackingResolutionDropDown(OSFManager.CameraResolutionDropdown);
                    trackingResolutionDropdown.onValueChanged.AddListener(OnTrackingResolutionDropDownValueChanged);
                }

                // トラッキングフレームレートドロップダウン
                if (OSFManager.FPSSelectDropDown.value != trackingFrameRateDropdown.value ||
                    OSFManager.FPSSelectDropDown.options != trackingFrameRateDropdown.options)
                {
                    trackingFrameRateDropdown.onValueChanged.RemoveListener(OnTrackingFrameRateDropDownValueChanged);
                    UpdateTrackingFrameRateDropDown(OSFManager.FPSSelectDropDown);
                    trackingFrameRateDropdown.onValueChanged.AddListener(OnTrackingFrameRateDropDownValueChanged);
                }
            }

            // カメラ機器ドロップダウン
            if (OSFManager.CameraDeviceDropDown.value != cameraDeviceDropdown.value ||
                    OSFManager.CameraDeviceDropDown.options != cameraDeviceDropdown.options)
            {
                cameraDeviceDropdown.onValueChanged.RemoveListener(OnCameraDeviceDropDownValueChanged);
                UpdateCameraDeviceDropDown(OSFManager.CameraDeviceDropDown);
                cameraDeviceDropdown.onValueChanged.AddListener(OnCameraDeviceDropDownValueChanged);
            }

            // マイク機器ドロップダウン
            microphoneDropdown.onValueChanged.RemoveListener(OnMicrophoneDeviceDropDownValueChanged);
            // The microphone is re-selected every time, by the saved name rather than by
            // comparison with another dropdown.
            UpdateMicrophoneDeviceDropDown(microphoneDropdown);
            microphoneDropdown.onValueChanged.AddListener(OnMicrophoneDeviceDropDownValueChanged);

            // リップシンクタイプ
            lipSyncTypeDropdown?.onValueChanged?.RemoveListener(OnLipSyncTypeDropDownValueChanged);
            // The null-conditional calls and the null check inside UpdateLipSyncDropdown let
            // simple-mode panels without this dropdown pass through.
            UpdateLipSyncDropdown(lipSyncTypeDropdown);
            lipSyncTypeDropdown?.onValueChanged.AddListener(OnLipSyncTypeDropDownValueChanged);
        }

        void InitializeSettings()
        {
            InitializeWindowSizeSettings();
            InitializeCameraSettings();
            InitializeMicrophoneSettings();
        }

        void InitializeWindowSizeSettings()
        {
            if (simpleVersion)
            {
                return;
            }

            windowSizeDropdown.options.Clear();

            foreach (var res in resolutions)
            {
                windowSizeDropdown.options.Add(new TMP_Dropdown.OptionData($"{res.x} x {res.y}"));
            }

            windowSizeDropdown.RefreshShownValue();

            // The saved index defaults to 2, which ChangeResolution maps to resolutions[2] = 1280
            // x 720 in a window.
            var presetIndex = PlayerPrefs.GetInt("resolution", 2);
            // Assigned before the handler is added, so nothing is saved here; ChangeResolution
            // applies the size directly.
            windowSizeDropdown.value = presetIndex;
            ChangeResolution(presetIndex);

            windowSizeDropdown.onValueChanged.AddListener(OnWindowSizeDropdownValueChanged);
        }

        void InitializeCameraSettings()
        {
            // Options follow WebCamTexture device order, so an option index equals the device's
            // position in WebCamTexture.devices.
            string[] deviceList = WebCamTexture.devices.Select(device => device.name).ToArray();
            cameraDeviceDropdown.ClearOptions();
            cameraDeviceDropdown.AddOptions(deviceList.ToList());
            // The saved camera name is preferred, and the first device is used when none is saved;
            // IndexOf returns -1 when the saved name is not among the current devices. The value
            // is set before the handler is attached below.
            selectedCamera = PlayerPrefs.GetString(OpenSeeFaceManager.CameraKey, deviceList[0]);
            cameraDeviceDropdown.value = deviceList.ToList().IndexOf(selectedCamera);

            cameraDeviceDropdown.onValueChanged.AddListener(OnCameraDeviceDropDownValueChanged);
            cameraCalibrationButton.onClick.AddListener(OnCalibrationButtonClicked);
            cameraRestartButton.onClick.AddListener(OnRestartCameraButtonClicked);

            if (simpleVersion)
            {
                return;
            }

            trackingResolutionDropdown.onValueChanged.AddListener(OnTrackingResolutionDropDownValueChanged);
            trackingFrameRateDropdown.onValueChanged.AddListener(OnTrackingFrameRateDropDownValueChanged);
        }

        void InitializeMicrophoneSettings()
        {
            var deviceList = Microphone.devices.ToList();

            microphoneDropdown.ClearOptions();
            microphoneDropdown.AddOptions(deviceList);
            // Same pattern as the camera: the saved name first, otherwise the first device, or
            // null when the list is empty.
            selectedMicrophone = PlayerPrefs.GetString(MicDeviceKey, deviceList.FirstOrDefault());
            microphoneDropdown.value = deviceList.IndexOf(selectedMicrophone);

            microphoneDropdown.onValueChanged.AddListener(OnMicrophoneDeviceDropDownValueChanged);
            // Setting value above happened before AddListener and raised no event. This call
            // pushes the chosen device to the mic manager at startup, when there is one.
            if (deviceList.Count > 0) OnMicrophoneDeviceDropDownValueChanged(microphoneDropdown.value);

            microphoneRestartButton.onClick.AddListener(OnRestartMicrophoneButtonClicked);

            if (simpleVersion)
            {
                return;
            }

            lipSyncTypeDropdown.options.Clear();

            foreach (var type in lipSyncTypes)
            {
                lipSyncTypeDropdown.options.Add(new TMP_Dropdown.OptionData(type));
            }

            lipSyncTypeDropdown.RefreshShownValue();
            lipSyncTypeDropdown.onValueChanged.AddListener(OnLipSyncTypeDropDownValueChanged);

            // The handler is already attached, so assigning the saved index can run
            // OnLipSyncTypeDropDownValueChanged, which applies the index to ObraLiaMicManager and
            // writes it back; with nothing saved the index is 1.
            lipSyncTypeDropdown.value = PlayerPrefs.GetInt(LipSyncMethodKey, 1);
        }

        /// <summary>
        /// Saves under "resolution" with an immediate PlayerPrefs.Save;
        /// InitializeWindowSizeSettings reads that key on the next start.
        /// </summary>
        public void OnWindowSizeDropdownValueChanged(int value)
        {
            ChangeResolution(value);
            PlayerPrefs.SetInt("resolution", value);
            PlayerPrefs.Save();
        }

        void ChangeResolution(int value)
        {
            // Indices outside the table are ignored; for example, a saved 5 with five entries
            // leaves the window as it is. The false argument keeps it windowed.
            if (value >= 0 && value < resolutions.Length)
            {
                var res = resolutions[value];
                Screen.SetResolution(res.x, res.y, false);
            }
        }

        void OnCameraDeviceDropDownValueChanged(int value)
        {
            // Reads the label at the dropdown's current value rather than at the argument; the
            // index itself is what SelectTrackingOptions receives.
            selectedCamera = cameraDeviceDropdown.options[cameraDeviceDropdown.value].text;
            UpdateCameraDevice(selectedCamera);
            Debug.Log("Camera device changed to: " + selectedCamera);

            OSFManager.SelectTrackingOptions(value);
        }

        void UpdateCameraDevice(string deviceName)
        {
            Debug.Log("カメラ機器更新 -> " + deviceName);
        }

        /// <summary>
        /// Assigns the source dropdown's options list and index, then refreshes the caption; the
        /// next two methods do the same for resolution and frame rate.
        /// </summary>
        void UpdateCameraDeviceDropDown(TMP_Dropdown dropdown)
        {
            cameraDeviceDropdown.options = dropdown.options;
            cameraDeviceDropdown.value = dropdown.value;
            cameraDeviceDropdown.RefreshShownValue();
        }

        void UpdateTrackingResolutionDropDown(TMP_Dropdown dropdown)
        {
            trackingResolutionDropdown.options = dropdown.options;
            trackingResolutionDropdown.value = dropdown.value;
            trackingResolutionDropdown.RefreshShownValue();
        }

        void UpdateTrackingFrameRateDropDown(TMP_Dropdown dropdown)
        {
            trackingFrameRateDropdown.options = dropdown.options;
            trackingFrameRateDropdown.value = dropdown.value;
            trackingFrameRateDropdown.RefreshShownValue();
        }

        /// <summary>
        /// Ignores its argument and selects the option whose text equals the saved microphone name;
        /// FindIndex yields -1 when no option has that name.
        /// </summary>
        void UpdateMicrophoneDeviceDropDown(TMP_Dropdown dropdown)
        {
            microphoneDropdown.value =
                microphoneDropdown.options.FindIndex(option => option.text == selectedMicrophone);
            microphoneDropdown.RefreshShownValue();
        }

        /// <summary>
        /// Passes the option index to OpenSeeFaceManager unchanged.
        /// </summary>
        void OnTrackingResolutionDropDownValueChanged(int value)
        {
            Debug.Log($"トラッキング解像度ドロップダウン値更新 -> {value}");
            OSFManager.OnClickResolutionSelectDropDown(value);
        }

        void OnTrackingFrameRateDropDownValueChanged(int value)
        {
            Debug.Log($"トラッキングフレームレートドロップダウン値更新 -> {value}");
            OSFManager.OnClickFPSSelectDropDown(value);
        }

        void OnCalibrationButtonClicked()
        {
            Debug.Log("キャリブレーションボタンを押した");

            OSFManager.ExecBodyCalibration();
        }

        void OnRestartCameraButtonClicked()
        {
            Debug.Log("カメラ再起動ボタンを押した");

            OSFManager.OnClickReStartCameraButton();
        }

        /// <summary>
        /// The name is saved first, so every panel that the static event reaches selects that name;
        /// after that, ObraLiaMicManager switches the device.
        /// </summary>
        void OnMicrophoneDeviceDropDownValueChanged(int value)
        {
            Debug.Log($"マイク機器ドロップダウン更新 -> {value}");
            selectedMicrophone = microphoneDropdown.options[value].text;

            OnChangedMicrophoneDevice?.Invoke(microphoneDropdown);
            UpdateMicrophoneDevice(selectedMicrophone);
        }

        /// <summary>
        /// Saves without calling PlayerPrefs.Save, unlike the window-size handler.
        /// </summary>
        private void OnLipSyncTypeDropDownValueChanged(int value)
        {
            Debug.Log($"リップシンク方式ドロップダウン更新 -> {value}");
            ObraLiaMicManager.ChangeLipSyncMethod(value);
            PlayerPrefs.SetInt(LipSyncMethodKey, value);
        }

        /// <summary>
        /// Uses the field rather than the argument. A saved Oculus value is shown as UTage_LipSync,
        /// which is also the default when nothing is saved.
        /// </summary>
        private void UpdateLipSyncDropdown(TMP_Dropdown dropdown)
        {
            if (lipSyncTypeDropdown == null)
            {
                return;
            }

            int value = PlayerPrefs.GetInt(LipSyncMethodKey, (int)ObraLiaMicManager.ELipSyncSource.UTage_LipSync);
            if (value == (int)ObraLiaMicManager.ELipSyncSource.Oculus)
            {
                value = (int)ObraLiaMicManager.ELipSyncSource.UTage_LipSync;
            }

            lipSyncTypeDropdown.value = value;

            lipSyncTypeDropdown.RefreshShownValue();
        }

        void UpdateMicrophoneDevice(string deviceName)
        {
            Debug.Log("マイク機器更新 -> " + deviceName);
            ChangeRecorderMic(deviceName);
        }

        void OnRestartMicrophoneButtonClicked()
        {
            Debug.Log("マイク再起動ボタンを押した");

            ObraLiaMicManager.RestartMic();
        }

        void ChangeRecorderMic(string deviceName)
        {
            ObraLiaMicManager.ChangeAudioDevice(deviceName);
        }
    }
}
