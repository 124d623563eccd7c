using UnityEngine;
using UnityEngine.UI;
using TMPro;
namespace ObraLia
{
    /// <summary>
    /// Connects the face-tracking settings UI to FaceTrackingManager and shows debug-only objects
    /// according to two config flags. Start wires every button and slider, hides the settings panel
    /// and the face-detection warning, and then sets the debug visibility. Update re-applies that
    /// visibility only when the combined flag changes. Other code reports tracking state through
    /// FailedFaceDetection and UpdateFaceDistance.
    /// </summary>
    public class TrackingUIManager : MonoBehaviour
    {
        /// <summary>
        /// キャリブレーションボタンの参照
        /// </summary>
        [SerializeField, Header("キャリブレーションボタン")] Button calibrationButton;

        /// <summary>
        /// キャリブレーションボタン（長押し）の参照
        /// </summary>
        [SerializeField, Header("キャリブレーション長押しボタン")] LongPressButton calibrationLongPressButton;
        /// <summary>
        /// ミラーボタンの参照
        /// </summary>
        [SerializeField, Header("ミラーボタン")] Button mirrorButton;
        /// <summary>
        /// Web Camera再起動用
        /// </summary>
        [SerializeField, Header("カメラ再起動ボタン")] Button restartCamera;
        /// <summary>
        /// 60fpsに設定の参照
        /// </summary>
        [SerializeField, Header("60FPSに設定ボタン")] Button set60fps;
        /// <summary>
        /// 30FPSに設定の参照
        /// </summary>
        [SerializeField, Header("30FPSに設定ボタン")] Button set30fps;

        /// <summary>
        /// SettingPanelの開閉
        /// </summary>
        [SerializeField, Header("設定パネル開閉ボタン")] Button SettingPanelButton;
        /// <summary>
        /// 設定パネルの参照
        /// </summary>
        [SerializeField, Header("設定パネル")] GameObject SettingPanel;

        /// <summary>
        /// 設定値を適用するFaceTrackingManager
        /// </summary>
        [SerializeField] FaceTrackingManager faceTrackingManager;

        /// <summary>
        /// eyeOpenThresholdSlider
        /// </summary>
        [SerializeField] Slider eyeOpenThresholdSlider;

        /// <summary>
        /// eyeCloseThresholdSlider
        /// </summary>
        [SerializeField] Slider eyeCloseThresholdSlider;

        /// <summary>
        /// mouthOpenThresholdSlider
        /// </summary>
        [SerializeField] Slider mouthOpenThresholdSlider;

        /// <summary>
        /// mouthCloseThresholdSkider
        /// </summary>
        [SerializeField] Slider mouthCloseThresholdSkider;

        /// <summary>
        /// smoothSlider
        /// </summary>
        [SerializeField] Slider smoothSlider;

        /// <summary>
        /// eyeSmoothSlider
        /// </summary>
        [SerializeField] Slider eyeSmoothSlider;

        /// <summary>
        /// movementMultiplierSlider
        /// </summary>
        [SerializeField] Slider movementMultiplierSlider;

        /// <summary>
        /// faceDistanceText
        /// </summary>
        [SerializeField] TMP_Text faceDistanceText;

        /// <summary>
        /// 顔の追跡に失敗した時に表示するオブジェクト
        /// </summary>
        [SerializeField] GameObject _failedFaceDetection;

        /// <summary>
        /// Debug用のオブジェクト
        /// </summary>
        [SerializeField] GameObject debugObjects;

        /// <summary>
        /// 画面に表示するコンソール
        /// </summary>
        [SerializeField] GameObject lunarConsole;

        /// <summary>
        /// _displayDebugItemsFlagの直前の状態
        /// </summary>
        bool _displayDebugItemsFlagPrev = false;

        /// <summary>
        /// デバッグ項目の表示を行うかを提示
        /// </summary>
        bool DisplayDebugItemsFlag 
        {
            // Read fresh on every access; it needs both DebugMode and IsDisplayDetailedDebugItems
            // to be true.
            get
            {
                return ObraLiaGameManager.Instance.Config.DebugMode
                    && ObraLiaGameManager.Instance.Config.IsDisplayDetailedDebugItems;
            }
        }

        /// <summary>
        /// Mirrors the warning object's state. The getter reads activeSelf, the object's own flag
        /// regardless of its parents.
        /// </summary>
        public bool FailedFaceDetection
        {
            set => _failedFaceDetection.SetActive(value);
            get => _failedFaceDetection.activeSelf;
        }

        void Start()
        {
            // Listeners are wired before visibility is set. They respond only to later clicks and
            // value changes.
            InitUIElements();
            // _displayDebugItemsFlagPrev is not updated here. When the flag starts true, the first
            // Update sees a change and applies the same state again.
            debugObjects.SetActive(DisplayDebugItemsFlag);
            lunarConsole.SetActive(DisplayDebugItemsFlag);
        }

        void Update()
        {
            // With DebugMode off, the debug objects keep whatever state was last applied, and the
            // stored previous value stays unchanged.
            if (!ObraLiaGameManager.Instance.Config.DebugMode)
            {
                // DebugModeが無効な場合は中止
                return;
            }
            
            // Read once per frame, so the objects and the stored value always agree.
            var f = DisplayDebugItemsFlag;
            
            // フラグが変化していた場合
            if (f != _displayDebugItemsFlagPrev)
            {
                debugObjects.SetActive(f);
                lunarConsole.SetActive(f);
            }

            // Kept for the next frame's comparison.
            _displayDebugItemsFlagPrev = f;
        }

        void OnDestroy()
        {
            if (calibrationLongPressButton != null)
            {
                // Removes the long-press handler added in InitUIElements, behind the same null
                // check.
                calibrationLongPressButton.OnLongPress -= faceTrackingManager.Calibration;
            }
        }

        /// <summary>
        /// UI要素を初期化
        /// </summary>
        private void InitUIElements()
        {
            // AddListener does not invoke the handler. The current slider positions therefore
            // reach faceTrackingManager only after the user moves them.
            calibrationButton?.onClick.AddListener(faceTrackingManager.Calibration);
            mirrorButton?.onClick.AddListener(faceTrackingManager.SwitchMirror);
            // The delegate binds to the FaceDetectionController.Instance present at this moment,
            // so a later replacement of Instance is not followed.
            restartCamera?.onClick.AddListener(FaceDetectionController.Instance.Restart);
            set30fps?.onClick.AddListener(OnClickSet30fpsButton);
            set60fps?.onClick.AddListener(OnClickSet60fpsButton);
            SettingPanelButton?.onClick.AddListener(OnClickSettingPanelButton);
            if (calibrationLongPressButton != null)
            {
                // A long press runs the same Calibration as calibrationButton.
                calibrationLongPressButton.OnLongPress += faceTrackingManager.Calibration;
            }

            eyeOpenThresholdSlider?.onValueChanged.AddListener(OnValueChangedEyeOpenThresholdSlider);
            eyeCloseThresholdSlider?.onValueChanged.AddListener(OnValueChangedEyeCloseThresholdSlider);
            mouthOpenThresholdSlider?.onValueChanged.AddListener(OnValueChangedMouthOpenThresholdSlider);
            mouthCloseThresholdSkider?.onValueChanged.AddListener(OnValueChangedMouthCloseThresholdSlider);
            smoothSlider?.onValueChanged.AddListener(OnValueChangedSmoothSlider);
            eyeSmoothSlider?.onValueChanged.AddListener(OnValueChangedEyeSmoothSlider);
            movementMultiplierSlider?.onValueChanged.AddListener(OnValueChangedMovementMultiplierSlider);

            if (SettingPanel != null)
            {
                // The panel starts hidden, so the first press of its toggle button opens it.
                SettingPanel.SetActive(false);
            }

            // The warning stays hidden until tracking code sets this property to true.
            FailedFaceDetection = false;
        }

        /// <summary>
        /// 目の開き具合のスライダーを動かした際の処理
        /// </summary>
        /// <param name="value">スライダーの値</param>
        void OnValueChangedEyeOpenThresholdSlider(float value)
        {
            // Slider values pass through unchanged; the slider's own min and max are the only
            // range limit.
            faceTrackingManager.EyeOpenThreshold = value;
        }

        /// <summary>
        /// 目の閉じ具合のスライダーを動かした際の処理
        /// </summary>
        /// <param name="value">スライダーの値</param>
        void OnValueChangedEyeCloseThresholdSlider(float value)
        {
            // Passed through as is, within the slider's range.
            faceTrackingManager.EyeCloseThreshold = value;
        }

        /// <summary>
        /// 口の開き具合のスライダーを動かした際の処理
        /// </summary>
        /// <param name="value">スライダーの値</param>
        void OnValueChangedMouthOpenThresholdSlider(float value)
        {
            // Passed through as is, like the eye thresholds.
            faceTrackingManager.MouthOpenThreshold = value;
        }

        /// <summary>
        /// 口の閉じ具合のスライダーを動かした際の処理
        /// </summary>
        /// <param name="value">スライダーの値</param>
        void OnValueChangedMouthCloseThresholdSlider(float value)
        {
            // Passed through as is, like the other thresholds.
            faceTrackingManager.MouthCloseThreshold = value;
        }


        /// <summary>
        /// 口の動きのなめらかさのスライダーを動かした際の処理
        /// </summary>
        /// <param name="value">スライダーの値</param>
        void OnValueChangedSmoothSlider(float value)
        {
            // Passed straight to Smooth with no scaling.
            faceTrackingManager.Smooth = value;
        }


        /// <summary>
        /// 目の動きのなめらかさのスライダーを動かした際の処理
        /// </summary>
        /// <param name="value">スライダーの値</param>
        void OnValueChangedEyeSmoothSlider(float value)
        {
            // Passed straight to EyeSmooth with no scaling.
            faceTrackingManager.EyeSmooth = value;
        }

        /// <summary>
        /// アバターの動きの倍率のスライダーを動かした際の処理
        /// </summary>
        /// <param name="value">スライダーの値</param>
        void OnValueChangedMovementMultiplierSlider(float value)
        {
            // Set before Calibration so that recalibration uses the new multiplier. This runs on
            // every value change, including each step of a drag.
            faceTrackingManager.MovementMultiplier = value;
            faceTrackingManager.Calibration();
        }

        /// <summary>
        /// Set30fpsを押した時に呼ばれるメソッド
        /// </summary>

        void OnClickSet30fpsButton()
        {
            // Takes effect app-wide and stays until another value is assigned.
            Application.targetFrameRate = 30;
        }

        /// <summary>
        /// Set60fpsを押した時に呼ばれるメソッド
        /// </summary>

        void OnClickSet60fpsButton()
        {
            // Same as the 30 fps handler but with 60, so the last button pressed wins.
            Application.targetFrameRate = 60;
        }

        /// <summary>
        /// 設定パネル開閉ボタンを押した時に呼ばれるメソッド
        /// </summary>
        void OnClickSettingPanelButton()
        {
            // Flips the panel's own active flag: a hidden panel opens and a shown panel closes.
            SettingPanel.SetActive(!SettingPanel.activeSelf);
        }

        public void UpdateFaceDistance(float faceDistance)
        {
            // Writes the heading and the value on two lines; for example, 42.5 shows the heading
            // above "42.5". ToString follows the current culture, so the decimal separator can
            // vary.
            faceDistanceText.text = "顔の距離\n" + faceDistance.ToString();
        }
    }
}
