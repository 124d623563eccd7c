// Stand-in for Mirror's attributes, enums and Transport, kcp2k's KcpTransport (Mirror networking library): what the app names.
using System;
using UnityEngine;

namespace Mirror
{
    [AttributeUsage(AttributeTargets.Method)] public class CommandAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class TargetRpcAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class SyncVarAttribute : Attribute { public string hook; }
    public interface NetworkMessage { }
    public enum TransportError { DnsResolve, Refused, Timeout, InvalidReceive, Unexpected }
    public enum SyncDirection { ServerToClient, ClientToServer }

    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;
        internal abstract ushort port { get; set; }
    }
}

namespace kcp2k
{
    // The wire is TCP on loopback (one JSON message per line), see Link in NetworkServer.cs.
    public class KcpTransport : Mirror.Transport
    {
        public ushort Port = 7777;
        internal override ushort port { get => Port; set => Port = value; }
    }
}
