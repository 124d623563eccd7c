/*
 * On Awake, fills the camera, resolution and frame-rate dropdowns from the OpenSee launcher and
 * saved PlayerPrefs; on Start, starts the tracker. Any dropdown change, from the UI or from the
 * public setters, saves all three choices, restarts the tracker with them and raises the matching
 * event. It also forwards calibration to the IK target and hands a new avatar's blend shape proxy
 * and eyes to the VRM driver.
 */
using System;
using System.Linq;
using OpenSee;
using TMPro;
using UnityEngine;
using VRM;

namespace ObraLia
{
    /// <summary>
    /// デスクトップのOpenSeeFaceトラッキング設定（カメラ機器・解像度・フレームレート）と、トラッカーの再起動、キャリブレーション、アバターの受け渡し
    /// </summary>
    public class OpenSeeFaceManager : MonoBehaviour
    {
        public static OpenSeeFaceManager instance;

        [SerializeField] private TMP_Dropdown cameraDeviceDropDown;
        [SerializeField] private TMP_Dropdown cameraResolutionDropdown;
        [SerializeField] private TMP_Dropdown fpsSelectDropDown;
        [SerializeField] private OpenSeeLauncher launcher;
        [SerializeField] private OpenSeeIKTarget ikTarget;
        [SerializeField] private OpenSeeVRMDriver vrmDriver;

        public TMP_Dropdown CameraDeviceDropDown => cameraDeviceDropDown;
        public TMP_Dropdown CameraResolutionDropdown => cameraResolutionDropdown;
        public TMP_Dropdown FPSSelectDropDown => fpsSelectDropDown;

        public event Action<TMP_Dropdown> OnChangedCameraDevice;
        public event Action<TMP_Dropdown> OnChangedCameraResolution;
        public event Action<TMP_Dropdown> OnChangedCameraFPS;

        private static readonly Vector2Int[] Resolutions = { new Vector2Int(320, 240), new Vector2Int(640, 480), new Vector2Int(1280, 720) };
        private static readonly int[] FrameRates = { 15, 30, 45, 60 };

        public const string CameraKey = "OpenSeeCamera";
        private const string ResolutionKey = "OpenSeeResolution";
        private const string FPSKey = "OpenSeeFPS";

        private void Awake()
        {
            instance = this;
            var cameras = launcher.ListCameras().ToList();
            // The camera is remembered by name; a missing name gives IndexOf -1, which Math.Max
            // turns into the first camera.
            Fill(cameraDeviceDropDown, cameras, Math.Max(0, cameras.IndexOf(PlayerPrefs.GetString(CameraKey, cameras.FirstOrDefault()))));
            // Default index 1 selects 640 x 480 here and 30 fps below.
            Fill(cameraResolutionDropdown, Resolutions.Select(r => $"{r.x} x {r.y}").ToList(), PlayerPrefs.GetInt(ResolutionKey, 1));
            Fill(fpsSelectDropDown, FrameRates.Select(f => f.ToString()).ToList(), PlayerPrefs.GetInt(FPSKey, 1));

            // Listeners are added after the first values are set, so restoring saved choices
            // neither saves nor restarts anything.
            cameraDeviceDropDown.onValueChanged.AddListener(v => OnChanged(cameraDeviceDropDown, OnChangedCameraDevice));
            cameraResolutionDropdown.onValueChanged.AddListener(v => OnChanged(cameraResolutionDropdown, OnChangedCameraResolution));
            fpsSelectDropDown.onValueChanged.AddListener(v => OnChanged(fpsSelectDropDown, OnChangedCameraFPS));
        }

        private void Start()
        {
            RestartTracker();
        }

        private static void Fill(TMP_Dropdown dropdown, System.Collections.Generic.List<string> options, int value)
        {
            dropdown.ClearOptions();
            dropdown.AddOptions(options);
            dropdown.value = value;
        }

        private void OnChanged(TMP_Dropdown dropdown, Action<TMP_Dropdown> changed)
        {
            // Notifies last, after the new settings are stored and passed to the launcher.
            Save();
            RestartTracker();
            changed?.Invoke(dropdown);
        }

        private void Save()
        {
            // With no cameras there is no option to read, so the saved name is left as it was.
            if (cameraDeviceDropDown.options.Count > 0)
            {
                PlayerPrefs.SetString(CameraKey, cameraDeviceDropDown.options[cameraDeviceDropDown.value].text);
            }
            PlayerPrefs.SetInt(ResolutionKey, cameraResolutionDropdown.value);
            PlayerPrefs.SetInt(FPSKey, fpsSelectDropDown.value);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// カメラ機器を選択する
        /// </summary>
        public void SelectTrackingOptions(int cameraIndex)
        {
            // Setting the dropdown value fires onValueChanged, so the change is saved and the
            // tracker restarted, unless that index is already selected.
            cameraDeviceDropDown.value = cameraIndex;
        }

        public void OnClickResolutionSelectDropDown(int value)
        {
            cameraResolutionDropdown.value = value;
        }

        public void OnClickFPSSelectDropDown(int value)
        {
            fpsSelectDropDown.value = value;
        }

        public void OnClickReStartCameraButton()
        {
            RestartTracker();
        }

        /// <summary>
        /// 選択中のカメラ・解像度・フレームレートでトラッカーを起動し直す
        /// </summary>
        private void RestartTracker()
        {
            // Dropdown indices point straight into the camera list and into the Resolutions and
            // FrameRates arrays, whose order must match the options built in Awake.
            launcher.cameraIndex = cameraDeviceDropDown.value;
            launcher.resolution = Resolutions[cameraResolutionDropdown.value];
            launcher.fps = FrameRates[fpsSelectDropDown.value];
            launcher.StartTracker();
        }

        /// <summary>
        /// 現在の頭の位置・向きを正面にする
        /// </summary>
        public void ExecBodyCalibration()
        {
            ikTarget.Calibrate();
            Debug.Log("キャリブレーション実行");
        }

        public void OnChangeAvatar(VRMBlendShapeProxy blendShapeProxy, Transform leftEye, Transform rightEye)
        {
            // Points the driver at the new avatar's proxy and eye bones.
            vrmDriver.vrmBlendShapeProxy = blendShapeProxy;
            vrmDriver.vrmLeftEye = leftEye;
            vrmDriver.vrmRightEye = rightEye;
        }
    }
}
