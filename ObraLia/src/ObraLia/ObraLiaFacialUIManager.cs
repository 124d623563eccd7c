/*
 * Sets the local avatar's VRM facial expression from on-screen buttons or Shift+1 to Shift+5, then
 * briefly zooms the orthographic camera tagged MyAvatarCamera. Each change starts a coroutine that
 * applies the zoomed size, waits cameraZoomDurationSec, eases back over cameraZoomOutDurationSec,
 * and resets the expression to Neutral. A new change stops the running coroutine first. Mobile
 * mode applies when both the toggle button and the panel are assigned, and it hides the panel
 * after each pick.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VRM;

namespace ObraLia
{
    public class ObraLiaFacialUIManager : MonoBehaviour
    {
        readonly string MyAvatarCameraTagName = "MyAvatarCamera";

        /// <summary>
        /// Index-aligned with BlendShapePresetList: Alpha5 maps to Angry, Alpha4 to Sorrow, and on
        /// down to Alpha1 for Neutral. facialButtons also indexes this list by array order, so it
        /// should hold at most five buttons.
        /// </summary>
        List<KeyCode> FacialKeys = new List<KeyCode>() { KeyCode.Alpha5, KeyCode.Alpha4, KeyCode.Alpha3, KeyCode.Alpha2, KeyCode.Alpha1, };
        List<BlendShapePreset> BlendShapePresetList = new List<BlendShapePreset>() { BlendShapePreset.Angry, BlendShapePreset.Sorrow, BlendShapePreset.Fun, BlendShapePreset.Joy, BlendShapePreset.Neutral };

        [SerializeField] private Button[] facialButtons;

        [Header("PC版は使わない モバイルシーンでは必須")]
        [SerializeField] private Button toggleButton;
        [Header("PC版は使わない モバイルシーンでは必須")]
        [SerializeField] private RectTransform facialPanel;

        Camera _myAvatarCamera;
        bool InZoom;
        [SerializeField] float cameraZoomDurationSec = 2.0f;

        Coroutine _cameraZoomCo;

        // ズーム解除にかける時間
        [SerializeField] float cameraZoomOutDurationSec = 0.2f;

        bool MobileMode => toggleButton != null && facialPanel != null;

        /// <summary>
        /// Requires an object with this tag to exist; otherwise GetComponent is called on null and
        /// throws. The result is cached after the first lookup.
        /// </summary>
        Camera MyAvatarCamera => _myAvatarCamera ??= GameObject.FindWithTag(MyAvatarCameraTagName).GetComponent<Camera>();

        /// <summary>
        /// Returns the orthographic size: on desktop 0.3 when zoomed and 0.4 otherwise, and on
        /// other platforms 0.5 and 0.7. A smaller size shows the avatar closer.
        /// </summary>
        private float GetCameraSize()
        {
            if (ObraLiaGameManager.Instance.Config.Platform == PlatformEnum.Desktop)
            {
                return InZoom ? 0.3f : 0.4f;
            }

            return InZoom ? 0.5f : 0.7f;
        }

        private void ZoomAvatarCamera()
        {
            // An interrupted run never reaches its Neutral reset, so the newest expression holds
            // for the full zoom period.
            if (_cameraZoomCo != null)
            {
                StopCoroutine(_cameraZoomCo);
                _cameraZoomCo = null;
            }
            _cameraZoomCo = StartCoroutine(ZoomAvatarCameraCoroutine());
        }

        IEnumerator ZoomOut()
        {
            Debug.Log("カメラズーム解除");
            float elapsedTime = 0f;
            float startOrthographicSize = MyAvatarCamera.orthographicSize;
            float targetOrthographicSize = GetCameraSize();

            while (elapsedTime < cameraZoomOutDurationSec)
            {
                // Interpolates by elapsed fraction. With 0.2 s at 60 fps this takes about 12
                // steps, and the assignment after the loop snaps exactly to the target.
                MyAvatarCamera.orthographicSize = Mathf.Lerp(startOrthographicSize, targetOrthographicSize, elapsedTime / cameraZoomOutDurationSec);
                elapsedTime += Time.deltaTime;
                yield return null;
            }
            MyAvatarCamera.orthographicSize = targetOrthographicSize;
        }

        private void OnEnable()
        {
            InZoom = false;
            // Enabling and disabling both reset to the unzoomed size.
            MyAvatarCamera.orthographicSize = GetCameraSize();
        }

        private void OnDisable()
        {
            InZoom = false;
            MyAvatarCamera.orthographicSize = GetCameraSize();
        }

        private void Start()
        {
            if (toggleButton != null)
            {
                toggleButton.onClick.AddListener(() =>
                {
                    facialPanel.gameObject.SetActive(!facialPanel.gameObject.activeSelf);
                });
            }

            int i = 0;
            foreach (var button in facialButtons)
            {
                // Copies the counter so each listener captures its own index rather than the final
                // value of i.
                var index = i;
                button.onClick.AddListener(() =>
                {
                    ChangeFacialExpression(index);
                });
                i++;
            }

            if (MobileMode)
            {
                facialPanel.gameObject.SetActive(false);
            }
        }

        private void ChangeFacialExpression(int index)
        {
            // 表情を更新する
            var preset = BlendShapePresetList[index];
            Debug.Log($"表情変更入力を検出 [{preset}(index={index})]");
            AvatarManager.instance.UpdateFacial(preset);

            // モバイル版の場合はボタンを非表示にする
            if (MobileMode)
            {
                facialPanel.gameObject.SetActive(false);
            }
            // カメラをズームする
            ZoomAvatarCamera();

        }

        private void Update()
        {
            // Shift must be held. The loop handles only the first matching key per frame because
            // of break.
            var isPressedShift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            if (!isPressedShift)
            {
                return;
            }

            for (int key = 0; key < FacialKeys.Count; key++)
            {
                if (Input.GetKeyDown(FacialKeys[key]))
                {
                    ChangeFacialExpression(key);
                    break;
                }

            }
        }

        IEnumerator ZoomAvatarCameraCoroutine()
        {
            InZoom = true;
            Debug.Log("カメラズーム");
            MyAvatarCamera.orthographicSize = GetCameraSize();
            yield return new WaitForSeconds(cameraZoomDurationSec); // ズーム完了後の時間
            // InZoom is cleared before ZoomOut so GetCameraSize returns the unzoomed target.
            InZoom = false;

            yield return ZoomOut();

            AvatarManager.instance.UpdateFacial(BlendShapePreset.Neutral);
            // Clearing the handle after Neutral means ZoomAvatarCamera only stops a coroutine that
            // is still running.
            _cameraZoomCo = null;
        }
    }

}
