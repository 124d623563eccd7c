// Stand-in for UniVRM 0.x (VRM): meta, blend shape proxy and look-at bones; holds values, no rendering.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRM
{
    public enum BlendShapePreset
    {
        Unknown, Neutral, A, I, U, E, O, Blink, Joy, Angry, Sorrow, Fun, Blink_L, Blink_R
    }

    // Only preset keys are used, so the preset is the whole key (equality and hash are the struct's own).
    public readonly struct BlendShapeKey
    {
        readonly BlendShapePreset preset;
        BlendShapeKey(BlendShapePreset preset) => this.preset = preset;
        public static BlendShapeKey CreateFromPreset(BlendShapePreset preset) => new BlendShapeKey(preset);
        public override string ToString() => preset.ToString();
    }

    public class VRMMetaObject : ScriptableObject
    {
        public Texture2D Thumbnail;
    }

    public class VRMMeta : MonoBehaviour
    {
        public VRMMetaObject Meta;
    }

    public class VRMBlendShapeProxy : MonoBehaviour
    {
        [NonSerialized] Dictionary<BlendShapeKey, float> values;
        Dictionary<BlendShapeKey, float> Values => values ??= new Dictionary<BlendShapeKey, float>();

        void Set(BlendShapeKey key, float value) => Values[key] = Mathf.Clamp01(value);
        public void SetValue(BlendShapePreset preset, float value) => Set(BlendShapeKey.CreateFromPreset(preset), value);
        public void SetValues(IEnumerable<KeyValuePair<BlendShapeKey, float>> pairs) { foreach (var p in pairs) Set(p.Key, p.Value); }
        public IEnumerable<KeyValuePair<BlendShapeKey, float>> GetValues() => Values;
    }

    [Serializable]
    public class OffsetOnTransform
    {
        public Transform Transform;
    }

    public class VRMLookAtBoneApplyer : MonoBehaviour
    {
        public OffsetOnTransform LeftEye = new OffsetOnTransform();
        public OffsetOnTransform RightEye = new OffsetOnTransform();
    }
}
