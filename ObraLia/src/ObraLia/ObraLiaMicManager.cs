/*
 * Static helpers that coordinate the microphone between Dissonance voice chat and uLipSync lip
 * sync, and apply the chosen lip-sync mode to the current avatar. Scene components are found on
 * first use and cached in static fields; the Dissonance recorder comes from the local Mirror
 * player once one exists. Restarting or switching the microphone resets the active capture path,
 * then PlayAudioSoruce waits for a new clip on the uLipSync audio source and replays it.
 * ChangeLipSyncMethod and OnChangeAvatar enable or disable the avatar's audio-driven components
 * according to useAudioLipSync and route uLipSync updates to them.
 */
using System;
using Dissonance;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using uLipSync;
using ObraLia;

namespace ObraLia
{
    /// <summary>
    /// マイク/ボイスチャット/uLipSync周りの制御をまとめたクラス
    /// </summary>
    public class ObraLiaMicManager : MonoBehaviour
    {
        public enum ELipSyncSource { UTage_LipSync = 1, Oculus = 2 }
        /// <summary>
        /// These static lookups stay cached across calls; Unity's null check makes a destroyed
        /// component look null, so the next access searches the scene again.
        /// </summary>
        static uLipSyncMicrophone _uLipSyncMicrophone = null;
        static uLipSyncMicrophone uLipSyncMicrophone
        {
            get
            {
                if (_uLipSyncMicrophone == null)
                {
                    _uLipSyncMicrophone = FindObjectOfType<uLipSyncMicrophone>();
                }
                return _uLipSyncMicrophone;

            }
        }

        static AudioSource micInputAudioSoruce = null;
        static AudioSource MicInputAudioSource
        {
            get
            {
                if (micInputAudioSoruce == null)
                {
                    // Expects a GameObject named uLipSync with an AudioSource; if no such object
                    // exists, GetComponent is called on null and throws.
                    micInputAudioSoruce = GameObject.Find("uLipSync").GetComponent<AudioSource>();
                }
                return micInputAudioSoruce;
            }
        }

        static uLipSync.uLipSync _ulipSync = null;
        static uLipSync.uLipSync ulipSync
        {
            get
            {
                if (_ulipSync == null)
                {
                    _ulipSync = FindObjectOfType<uLipSync.uLipSync>();
                }
                return _ulipSync;
            }
        }

        static VoiceBroadcastTrigger _myRecorder;
        public static VoiceBroadcastTrigger MyRecorder
        {
            get
            {
                // Nothing is cached while there is no local player, so callers get null and each
                // access retries until one exists.
                if (_myRecorder == null)
                {
                    ObraLiaPlayerManagerMirror localPlayer = ObraLiaPlayerManagerMirror.LocalPlayer;
                    if (localPlayer == null)
                    {
                        return null;
                    }
                    _myRecorder = localPlayer.Recorder;
                }
                return _myRecorder;
            }
        }

        /// <summary>
        /// Off by default, so InitVoiceChat disables the avatar's blend shape until
        /// ChangeLipSyncMethod picks a non-zero mode.
        /// </summary>
        public static bool useAudioLipSync = false;
        public static async UniTask InitVoiceChat()
        {
            var blend = AvatarManager.instance.currentAvatarData.obj.GetComponent<uLipSyncBlendShapeVRM>();
            if (blend != null)
            {
                blend.enabled = useAudioLipSync;
            }
            // Stops uLipSync's own recording when voice chat starts; PlayAudioSoruce is started
            // without awaiting and finishes over the following frames.
            uLipSyncMicrophone?.StopRecord();

            PlayAudioSoruce();

        }

        public static void InitLipSync()
        {
            uLipSyncMicrophone?.StartRecord();
        }

        /// <summary>
        /// マイク入力を再開する
        /// </summary>
        public static async UniTask RestartMic()
        {
            // Without a local recorder the uLipSync microphone is restarted directly; with one,
            // Dissonance capture is reset instead.
            if (MyRecorder == null)
            {
                uLipSyncMicrophone?.StopRecord();
                uLipSyncMicrophone?.StartRecord();
            }
            else
            {
                ResetDissonanceMicrophone();
            }
            PlayAudioSoruce();
        }

        static void ResetDissonanceMicrophone()
        {
            DissonanceComms comms = FindObjectOfType<DissonanceComms>();
            if (comms == null)
            {
                Debug.LogError("DissonanceCommsがみつからない マイクリスタート処理失敗");
                return;
            }
            comms.ResetMicrophoneCapture();
        }

        /// <summary>
        ///  デバイスを切り替える
        /// </summary>
        /// <param name="deviceName"></param>
        public static void ChangeAudioDevice(string deviceName)
        {
            // 指定されたデバイス名で uLipSyncMicrophone.index を変更
            int newIndex = Array.FindIndex(Microphone.devices, device => device == deviceName);

            // FindIndex gives -1 for a name not in Microphone.devices, and that -1 is stored as
            // the index.
            if (uLipSyncMicrophone != null)
            {
                uLipSyncMicrophone.index = newIndex;
            }

            // Dissonanceが参照しているMicrophoneRecorder.deviceを更新する方法が思い浮かばないので、直接の変更を許容
            ObraLiaDissonanceManager.instance.DissonanceComm.MicrophoneName = deviceName;

            // Capture is reset only when a local recorder exists; otherwise only the device name
            // and index change.
            if (MyRecorder != null)
            {
                InitRecording();
            }
        }

        static void InitRecording()
        {

            ResetDissonanceMicrophone();
            PlayAudioSoruce();

        }

        /// <summary>
        /// clipがnullだと、MicInputAudioSource.Play() が効かないので必ずnullでないことを保証している
        /// </summary>
        static async UniTask PlayAudioSoruce()
        {
            // Clearing the clip first makes the loop wait, yielding each frame, for a fresh clip
            // to be assigned after the restart rather than accept the old one.
            MicInputAudioSource.clip = null;
            while (MicInputAudioSource.clip == null)
            {
                await UniTask.Yield();
            }

            // Micを最初に選択して開始したときに5フレーム程度でuLipSyncMicrophoneが取りこぼすラグがある
            await UniTask.DelayFrame(5);
            // Stop and Play a frame apart restart playback so the source plays the new clip.
            MicInputAudioSource.Stop();
            await UniTask.DelayFrame(1);
            MicInputAudioSource.Play();
        }

        /// <summary>
        /// アバターを住み替えた時に手動でAutoLipSyncを初期化する
        /// </summary>
        public static void OnChangeAvatar(uLipSyncBlendShapeVRM ulipSyncBlendShape)
        {
            if (ulipSyncBlendShape == null)
            {
                return;
            }

            // The blend shape and the optional robot controller both follow the same
            // useAudioLipSync flag.
            ulipSyncBlendShape.enabled = useAudioLipSync;

            ObraLiaRobotLipSyncController robot = ulipSyncBlendShape.gameObject.GetComponent<ObraLiaRobotLipSyncController>();
            if (robot != null)
            {
                robot.enabled = useAudioLipSync;
            }

            if (ulipSync == null)
            {
                Debug.LogWarning("ulipSyncがnull");
                return;
            }

            // Removing all listeners first means only the newest avatar's blend shape receives
            // lip-sync values, and repeated calls do not stack handlers.
            ulipSync.onLipSyncUpdate.RemoveAllListeners();
            ulipSync.onLipSyncUpdate.AddListener(ulipSyncBlendShape.OnLipSyncUpdate);
        }

        public static async void ChangeLipSyncMethod(int value)
        {
            // 0 turns audio lip sync off and any other value turns it on.
            useAudioLipSync = value == 0 ? false : true;

            if (ulipSync != null)
            {
                ulipSync.enabled = useAudioLipSync;
            }

            // Waits frame by frame until an avatar object exists before touching its components.
            while (AvatarManager.instance.currentAvatarData.obj == null)
            {
                await UniTask.Yield();
            }
            var blend = AvatarManager.instance.currentAvatarData.obj.GetComponent<uLipSyncBlendShapeVRM>();
            if (blend != null)
            {
                blend.enabled = useAudioLipSync;
            }

            var robot = AvatarManager.instance.currentAvatarData.obj.GetComponent<ObraLiaRobotLipSyncController>();
            if (robot != null)
            {
                robot.enabled = useAudioLipSync;
            }

            // Only the Male and Female options set a profile; other values leave the current
            // profile unchanged.
            switch (value)
            {
                case (int)LipSyncMethodOptions.Male:
                    SetAudioProfile(AudioProfile.Male);
                    return;

                case (int)LipSyncMethodOptions.Female:
                    SetAudioProfile(AudioProfile.Female);
                    return;
            }
        }

        /// <summary>
        /// While this stays true, SetAudioProfile loads the female profile for both options.
        /// </summary>
        static bool useOnlyFamaleProfile = true;
        static void SetAudioProfile(AudioProfile audioProfile)
        {
            Profile profile = null;

            if (useOnlyFamaleProfile)
            {
                profile = Resources.Load<Profile>("uLipSync-Profile-Female");
            }
            else if (audioProfile == AudioProfile.Male)
            {
                profile = Resources.Load<Profile>("uLipSync-Profile-Male");
            }
            else if (audioProfile == AudioProfile.Female)
            {
                profile = Resources.Load<Profile>("uLipSync-Profile-Female");
            }

            if (ulipSync != null)
            {
                ulipSync.profile = profile;
            }
        }

        public static AudioClip GetAudioClip()
        {
            if (uLipSyncMicrophone == null)
            {
                Debug.LogWarning("uLipSyncMicrophoneがnull");
                return null;
            }
            // Returns the clip uLipSyncMicrophone records into, or null with a warning when none
            // is in the scene.
            return uLipSyncMicrophone.clip;
        }
    }
}
