// Stand-in for Dissonance voice chat's DissonanceComms, VoicePlayerState and text chat: voice is the host's `mic` level,
// players' levels and texts travel over the Mirror stand-in (see Networking/MirrorRelay.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Dissonance.Networking;
using UnityEngine;

namespace Dissonance
{
    public enum ChannelType { Player, Room }

    public struct TextMessage
    {
        public string Sender { get; }
        public ChannelType RecipientType { get; }
        public string Recipient { get; }
        public string Message { get; }
        public TextMessage(string sender, ChannelType recipientType, string recipient, string message)
        {
            Sender = sender; RecipientType = recipientType; Recipient = recipient; Message = message;
        }
    }

    public class VoicePlayerState
    {
        const float SpeakingThreshold = 0.01f;
        public string Name { get; }
        public float Amplitude { get; internal set; }
        public bool IsSpeaking => Amplitude > SpeakingThreshold;
        internal float lastHeard;
        internal VoicePlayerState(string name) { Name = name; }
    }

    public class TextChat
    {
        readonly DissonanceComms comms;
        public event Action<TextMessage> MessageReceived;
        internal TextChat(DissonanceComms comms) { this.comms = comms; }

        public void Send(string roomName, string message) => MirrorRelay.SendText(ChannelType.Room, comms.LocalPlayerName, roomName, message);
        public void Whisper(string playerName, string message) => MirrorRelay.SendText(ChannelType.Player, comms.LocalPlayerName, playerName, message);

        internal void Deliver(TextMessage message)
        {
            if (message.Sender == comms.LocalPlayerName) return; // Dissonance does not echo one's own messages
            if (message.RecipientType == ChannelType.Player && message.Recipient != comms.LocalPlayerName) return;
            MessageReceived?.Invoke(message);
        }
    }

    public class DissonanceComms : MonoBehaviour
    {
        const float RemoteTimeout = 3f;
        internal static DissonanceComms current;
        VoicePlayerState local;
        string captureDevice;
        readonly Dictionary<string, VoicePlayerState> remote = new Dictionary<string, VoicePlayerState>();
        TextChat text;

        /// <summary>
        /// Fixed at creation to eight hex characters of a new GUID and read-only in this stub,
        /// whereas Dissonance lets the local player name be set.
        /// </summary>
        public string LocalPlayerName { get; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        public bool IsMuted { get; set; }
        public string MicrophoneName { get; set; }
        public TextChat Text => text ??= new TextChat(this);

        internal VoicePlayerState Local => local ??= new VoicePlayerState(LocalPlayerName);

        // The level this player sends: silent while muted or without a working capture device.
        internal float CapturedLevel => !IsMuted && captureDevice != null ? Mathf.Clamp01(Microphone.hostLevel) : 0f;

        void Awake()
        {
            current = this;
            MirrorRelay.Register();
        }

        void Start() => ResetMicrophoneCapture();

        void OnDestroy() { if (current == this) current = null; }

        // Re-opens capture with MicrophoneName (null or empty: the default device).
        public void ResetMicrophoneCapture()
        {
            var devices = Microphone.devices;
            var wanted = string.IsNullOrEmpty(MicrophoneName) ? devices.FirstOrDefault() : MicrophoneName;
            captureDevice = wanted != null && devices.Contains(wanted) ? wanted : null;
            if (captureDevice == null) Debug.LogError("Dissonance: no microphone named '" + MicrophoneName + "'");
            else Debug.Log("Dissonance: capturing from " + captureDevice);
        }

        public VoicePlayerState FindPlayer(string playerId)
        {
            if (playerId == null) return null;
            if (playerId == LocalPlayerName) return Local;
            return remote.TryGetValue(playerId, out var state) ? state : null;
        }

        void Update()
        {
            Local.Amplitude = CapturedLevel;
            float now = Time.realtimeSinceStartup;
            MirrorRelay.Tick(this, now);
            // Players not heard for more than 3 seconds are zeroed and dropped; with the 0.5 s
            // heartbeat, that is about six missed reports.
            foreach (var gone in remote.Values.Where(p => now - p.lastHeard > RemoteTimeout).ToList())
            {
                gone.Amplitude = 0;
                remote.Remove(gone.Name);
            }
        }

        internal void HeardPlayer(string name, float level, float now)
        {
            if (name == LocalPlayerName) return;
            if (!remote.TryGetValue(name, out var state)) remote[name] = state = new VoicePlayerState(name);
            state.Amplitude = level;
            state.lastHeard = now;
        }

        internal void ForgetRemotePlayers() => remote.Clear();
    }

    /// <summary>
    /// Empty here: Tick reports the level whenever connected, so nothing gates transmission the way
    /// Dissonance's broadcast trigger does.
    /// </summary>
    public class VoiceBroadcastTrigger : MonoBehaviour { }
}
