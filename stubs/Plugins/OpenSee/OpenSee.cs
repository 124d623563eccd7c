// Stand-in for OpenSeeFace's Unity parts (OpenSee): the tracker process is a device, so these components hold
// what the app sets (camera, resolution, rate, avatar parts, calibration) and log whether tracking starts.
using UnityEngine;
using VRM;

namespace OpenSee
{
    public class OpenSeeLauncher : MonoBehaviour
    {
        public int cameraIndex;
        public Vector2Int resolution;
        public int fps;

        public string[] ListCameras() => System.Array.ConvertAll(WebCamTexture.devices, d => d.name);

        // (Re)starts the tracker on the chosen camera.
        public void StartTracker()
        {
            var cams = ListCameras();
            if (cameraIndex < cams.Length) Debug.Log($"[OpenSee] tracker started: {cams[cameraIndex]} {resolution.x}x{resolution.y} {fps}fps");
            else Debug.LogWarning($"[OpenSee] no camera at index {cameraIndex}");
        }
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
