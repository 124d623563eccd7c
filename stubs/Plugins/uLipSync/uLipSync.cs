// Stand-in for uLipSync (lip sync from audio): the analysis reads the microphone device's level and vowel
// (Microphone.hostLevel / hostVowel) instead of computing MFCCs; blend shape components turn it into weights.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using VRM;

namespace uLipSync
{
    public struct LipSyncInfo
    {
        public float volume;
        public Dictionary<string, float> phonemeRatios;
    }

    [Serializable] public class LipSyncUpdateEvent : UnityEvent<LipSyncInfo> { }

    public class Profile : ScriptableObject { }

    public class uLipSync : MonoBehaviour
    {
        public Profile profile;
        public LipSyncUpdateEvent onLipSyncUpdate = new LipSyncUpdateEvent();

        void Update()
        {
            var mic = GetComponent<uLipSyncMicrophone>();
            float level = mic != null && mic.isRecording ? Mathf.Clamp01(Microphone.hostLevel) : 0f;
            string vowel = profile != null && level > 0f ? Microphone.hostVowel ?? "" : "";
            var ratios = new Dictionary<string, float>();
            if (vowel != "") ratios[vowel] = 1f;
            onLipSyncUpdate?.Invoke(new LipSyncInfo { volume = level, phonemeRatios = ratios });
        }
    }

    public class uLipSyncMicrophone : MonoBehaviour
    {
        const int Frequency = 48000;
        int _index = -1;
        public bool isRecording { get; private set; }
        public AudioClip clip { get; private set; }
        AudioSource source => GetComponent<AudioSource>();
        string deviceName => _index >= 0 && _index < Microphone.devices.Length ? Microphone.devices[_index] : null;

        public int index
        {
            get => _index;
            set { if (value == _index) return; bool was = isRecording; StopRecord(); _index = value; if (was) StartRecord(); }
        }

        public void StartRecord()
        {
            if (isRecording) return;
            clip = Microphone.Start(deviceName, true, 10, Frequency);
            if (clip == null) return;
            isRecording = true;
            source.clip = clip;
            source.loop = true;
            source.Play();
        }

        public void StopRecord()
        {
            if (!isRecording) return;
            source.Stop();
            Microphone.End(deviceName);
            isRecording = false;
        }

        void Update()
        {
            // keeps the source fed with the recording when something else cleared its clip
            if (isRecording && source.clip == null) source.clip = clip;
        }

        void OnDestroy() => StopRecord();
    }

    public class uLipSyncBlendShape : MonoBehaviour
    {
        [Serializable]
        public class BlendShapeInfo
        {
            public string phoneme;
            public float weight;
        }

        public List<BlendShapeInfo> blendShapes = new List<BlendShapeInfo>();

        public void OnLipSyncUpdate(LipSyncInfo info)
        {
            foreach (var bs in blendShapes)
            {
                float ratio = info.phonemeRatios.TryGetValue(bs.phoneme, out var r) ? r : 0f;
                // The weight is the phoneme ratio times the raw level, with no smoothing and no
                // min/max volume mapping, both of which uLipSync's blend shape component applies.
                bs.weight = ratio * info.volume;
            }
        }

        protected void Update() => OnApplyBlendShapes();

        // Base: no skinned mesh here, the weights in blendShapes are the result.
        protected virtual void OnApplyBlendShapes() { }
    }

    public class uLipSyncBlendShapeVRM : uLipSyncBlendShape
    {
        static readonly Dictionary<string, BlendShapePreset> vowels = new Dictionary<string, BlendShapePreset>
        {
            { "A", BlendShapePreset.A }, { "I", BlendShapePreset.I }, { "U", BlendShapePreset.U },
            { "E", BlendShapePreset.E }, { "O", BlendShapePreset.O },
        };

        protected override void OnApplyBlendShapes()
        {
            var proxy = GetComponent<VRMBlendShapeProxy>();
            foreach (var bs in blendShapes)
                if (vowels.TryGetValue(bs.phoneme, out var preset)) proxy.SetValue(preset, bs.weight);
        }
    }
}
