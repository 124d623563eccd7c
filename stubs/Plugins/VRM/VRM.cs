// Stand-in for UniVRM 0.x (VRM): meta, blend shape proxy and look-at bones; holds values, no rendering.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRM
{
    public enum BlendShapePreset
    {
        Unknown, Neutral, A, I, U, E, O, Blink, Joy, Angry, Sorrow, Fun, LookUp, LookDown, LookLeft, LookRight, Blink_L, Blink_R
    }

    public readonly struct BlendShapeKey : IEquatable<BlendShapeKey>
    {
        public readonly string Name;
        public readonly BlendShapePreset Preset;
        BlendShapeKey(string name, BlendShapePreset preset) { Name = name; Preset = preset; }
        public static BlendShapeKey CreateFromPreset(BlendShapePreset preset) => new BlendShapeKey(preset.ToString(), preset);
        public bool Equals(BlendShapeKey other) => Preset == other.Preset && Name == other.Name;
        public override bool Equals(object obj) => obj is BlendShapeKey k && Equals(k);
        public override int GetHashCode() => HashCode.Combine(Name, Preset);
        public override string ToString() => Name;
    }

    public class VRMMetaObject : ScriptableObject
    {
        public string Title;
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

        public void ImmediatelySetValue(BlendShapeKey key, float value) => Values[key] = Mathf.Clamp01(value);
        public void SetValue(BlendShapePreset preset, float value) => ImmediatelySetValue(BlendShapeKey.CreateFromPreset(preset), value);
        public void SetValues(IEnumerable<KeyValuePair<BlendShapeKey, float>> pairs) { foreach (var p in pairs) ImmediatelySetValue(p.Key, p.Value); }
        public float GetValue(BlendShapeKey key) => Values.TryGetValue(key, out var v) ? v : 0f;
        public float GetValue(BlendShapePreset preset) => GetValue(BlendShapeKey.CreateFromPreset(preset));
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
