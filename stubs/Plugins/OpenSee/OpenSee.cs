// Stand-in for OpenSeeFace's Unity parts (OpenSee): the tracker process is a device, so these components hold
// what the app sets (camera, resolution, rate, avatar parts, calibration) and report whether tracking runs.
using UnityEngine;
using VRM;

namespace OpenSee
{
    public class OpenSeeLauncher : MonoBehaviour
    {
        public int cameraIndex;
        public Vector2Int resolution = new Vector2Int(640, 480);
        public int fps = 30;
        public bool IsRunning { get; private set; }

        public string[] ListCameras()
        {
            var devices = WebCamTexture.devices;
            var names = new string[devices.Length];
            for (int i = 0; i < devices.Length; i++) names[i] = devices[i].name;
            return names;
        }

        public bool StartTracker()
        {
            StopTracker();
            var cams = ListCameras();
            IsRunning = cameraIndex >= 0 && cameraIndex < cams.Length;
            if (IsRunning) Debug.Log($"[OpenSee] tracker started: {cams[cameraIndex]} {resolution.x}x{resolution.y} {fps}fps");
            else Debug.LogWarning($"[OpenSee] no camera at index {cameraIndex}");
            return IsRunning;
        }

        public void StopTracker()
        {
            if (IsRunning) Debug.Log("[OpenSee] tracker stopped");
            IsRunning = false;
        }

        void OnDestroy() => StopTracker();
    }

    public class OpenSeeIKTarget : MonoBehaviour
    {
        public Vector3 neutralPosition;
        public Quaternion neutralRotation = Quaternion.identity;

        // Takes the current pose as the neutral pose.
        public void Calibrate()
        {
            neutralPosition = transform.localPosition;
            neutralRotation = transform.localRotation;
        }
    }
}

// OpenSeeFace's VRM driver lives outside the OpenSee namespace (the app uses it without that using).
public class OpenSeeVRMDriver : MonoBehaviour
{
    public static OpenSeeVRMDriver instance;
    public bool skipApply;
    public VRMBlendShapeProxy vrmBlendShapeProxy;
    public Transform vrmLeftEye, vrmRightEye;

    void Awake() => instance = this;
}
