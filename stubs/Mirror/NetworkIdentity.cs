// Stand-in for Mirror's NetworkIdentity, NetworkBehaviour, NetworkTransform and connections (Mirror networking library).
using UnityEngine;

namespace Mirror
{
    public class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
        public bool isOwned { get; internal set; }
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        NetworkBehaviour[] bs;
        internal NetworkBehaviour[] behaviours => bs ?? Bind();

        internal NetworkBehaviour[] Bind()
        {
            bs = GetComponentsInChildren<NetworkBehaviour>(true);
            foreach (var b in bs) b.identity = this;
            return bs;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public float syncInterval = 0.1f;
        internal NetworkIdentity identity;
        internal string[] syncState;
        public NetworkIdentity netIdentity => identity != null ? identity : (identity = GetComponentInParent<NetworkIdentity>());
        public uint netId => netIdentity != null ? netIdentity.netId : 0;
        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isServerOnly => isServer && !isClient;
        public bool isClientOnly => isClient && !isServer;
        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;
        /// <summary>
        /// These are the only lifecycle hooks in this stub; Mirror also has OnStartClient,
        /// OnStopServer and others.
        /// </summary>
        public virtual void OnStartServer() { }      // Mirror: hook, no-op by default
        public virtual void OnStartLocalPlayer() { } // Mirror: hook, no-op by default
    }

    // Snaps the target's local position/rotation/scale from the authority side to the others every syncInterval.
    public class NetworkTransform : NetworkBehaviour
    {
        public SyncDirection syncDirection = SyncDirection.ServerToClient;
        internal string last;
        internal float next;
    }

    /// <summary>
    /// This stub has no Send or Disconnect, unlike Mirror's NetworkConnection.
    /// </summary>
    public abstract class NetworkConnection
    {
        public int connectionId { get; internal set; }
        public NetworkIdentity identity { get; internal set; }
        public bool isReady { get; internal set; }
        internal Link link; // null: the host's in-process connection
        public override string ToString() => $"connection({connectionId})";
    }

    public class NetworkConnectionToClient : NetworkConnection { }

    public class NetworkConnectionToServer : NetworkConnection { }
}
