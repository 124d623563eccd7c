// Stand-in for UnityEngine's Camera, Animator, RuntimeAnimatorController and renderers (Unity engine): hold their values; Camera projects for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>
        /// Read-only and always screen width over height here; Unity's Camera.aspect can also be
        /// set.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        public static Camera main
        {
            get
            {
                foreach (var go in Engine.Live())
                    if (go.CompareTag("MainCamera") && go.activeInHierarchy)
                        foreach (var c in go.components) if (c is Camera cam && cam.enabled) return cam;
                return null;
            }
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = transform.InverseTransformPoint(position);
            var s = transform.lossyScale;
            p = Vector3.Scale(p, s);
            float w = Screen.width, h = Screen.height, x, y;
            if (orthographic)
            {
                x = p.x / (orthographicSize * aspect);
                y = p.y / orthographicSize;
            }
            else
            {
                float t = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                float z = p.z == 0f ? 1e-6f : p.z;
                x = p.x / (z * t * aspect);
                y = p.y / (z * t);
            }
            return new Vector3((x + 1f) * 0.5f * w, (y + 1f) * 0.5f * h, p.z);
        }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        internal Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => bones.TryGetValue(humanBoneId, out var t) && t != null ? t : null;
    }

    public class Renderer : Component { }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
}
