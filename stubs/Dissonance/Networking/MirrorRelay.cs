// Stand-in for Dissonance's Mirror network integration: player levels and text messages relayed by the Mirror server.
using System.Collections.Generic;
using System.Globalization;
using Mirror;
using UnityEngine;

namespace Dissonance.Networking
{
    internal static class MirrorRelay
    {
        const string VoiceKind = "dissonance.voice", TextKind = "dissonance.text";
        const char Sep = '\u001f';
        const float Heartbeat = 0.5f;
        static readonly Dictionary<string, NetworkConnectionToClient> connections = new Dictionary<string, NetworkConnectionToClient>();
        static bool registered, wasConnected;
        static float lastSent = -1, lastLevel = -1;

        internal static void Register()
        {
            if (registered) return;
            registered = true;
            // Server: remember which connection speaks for which player, relay levels to all, texts to their recipients.
            StandInMessages.RegisterServer(VoiceKind, (conn, payload) =>
            {
                // Only a level string is relayed, with no audio. The name-to-connection map fills
                // only from voice reports, so a whisper to a player who has not yet reported a
                // level is dropped with a warning.
                connections[payload.Split(Sep)[0]] = conn;
                StandInMessages.SendToAll(VoiceKind, payload);
            });
            StandInMessages.RegisterServer(TextKind, (conn, payload) =>
            {
                var f = payload.Split(Sep, 4);
                if (f.Length < 4) return;
                if (f[0] == "R") StandInMessages.SendToAll(TextKind, payload);
                else if (connections.TryGetValue(f[2], out var target)) StandInMessages.SendToClient(target, TextKind, payload);
                else Debug.LogWarning("Dissonance: whisper to unknown player " + f[2]);
            });
            StandInMessages.RegisterClient(VoiceKind, payload =>
            {
                var f = payload.Split(Sep);
                if (f.Length == 2 && float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var level))
                    DissonanceComms.current?.HeardPlayer(f[0], level, Time.realtimeSinceStartup);
            });
            StandInMessages.RegisterClient(TextKind, payload =>
            {
                var f = payload.Split(Sep, 4);
                if (f.Length == 4)
                    DissonanceComms.current?.Text.Deliver(new TextMessage(f[1], f[0] == "P" ? ChannelType.Player : ChannelType.Room, f[2], f[3]));
            });
        }

        internal static void SendText(ChannelType type, string sender, string recipient, string message)
        {
            if (!NetworkClient.isConnected) { Debug.LogWarning("Dissonance: not in a session, text not sent"); return; }
            StandInMessages.SendToServer(TextKind, string.Join(Sep, type == ChannelType.Player ? "P" : "R", sender, recipient, message));
        }

        // Each frame: report the local level when it changes and as a heartbeat; forget the others after a disconnect.
        internal static void Tick(DissonanceComms comms, float now)
        {
            if (!NetworkClient.isConnected)
            {
                if (wasConnected) comms.ForgetRemotePlayers();
                wasConnected = false;
                lastSent = -1;
                return;
            }
            wasConnected = true;
            float level = comms.Local.Amplitude;
            if (level == lastLevel && now - lastSent < Heartbeat && lastSent >= 0) return;
            lastLevel = level; lastSent = now;
            StandInMessages.SendToServer(VoiceKind, comms.LocalPlayerName + Sep + level.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
