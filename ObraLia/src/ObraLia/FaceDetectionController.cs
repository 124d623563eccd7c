/*
 * Opens the first webcam at the requested size and frame rate on Start, reopens it on Restart and
 * stops it on destroy; the static Instance lets other code call Restart.
 */
using UnityEngine;

namespace ObraLia
{
    /// <summary>
    /// モバイルの顔検出(ML Kitプラグイン)が使うカメラを起動・再起動する
    /// </summary>
    public class FaceDetectionController : MonoBehaviour
    {
        public static FaceDetectionController Instance;

        [SerializeField] private int requestedWidth = 640;
        [SerializeField] private int requestedHeight = 480;
        [SerializeField] private int requestedFPS = 30;

        private WebCamTexture cameraTexture;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            Restart();
        }

        /// <summary>
        /// カメラを止めて、先頭のカメラで開き直す
        /// </summary>
        public void Restart()
        {
            // Stops the previous texture first, so two textures are never left playing.
            cameraTexture?.Stop();
            var devices = WebCamTexture.devices;
            if (devices.Length == 0)
            {
                Debug.LogWarning("カメラが見つからないので顔検出を開始できない");
                return;
            }

            // Always uses the first listed device; when there is none, the old texture stays
            // stopped.
            var device = devices[0];
            cameraTexture = new WebCamTexture(device.name, requestedWidth, requestedHeight, requestedFPS);
            cameraTexture.Play();
            Debug.Log($"顔検出カメラ再起動 -> {device.name} playing={cameraTexture.isPlaying}");
        }

        private void OnDestroy()
        {
            cameraTexture?.Stop();
        }
    }
}
