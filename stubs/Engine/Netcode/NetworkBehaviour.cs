// Stand-in for the netcode package (Unity.Netcode): NetworkBehaviour, the base of networked
// behaviours. Its network state comes from the NetworkObject on its GameObject or nearest parent.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>The NetworkObject on this GameObject or its nearest parent; null if none.</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                if (this == null) return null;
                NetworkObject own = GetComponent<NetworkObject>();
                if (own != null) return own;
                NetworkObject parent = GetComponentInParent<NetworkObject>(true);
                return parent != null ? parent : null;
            }
        }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject obj = NetworkObject;
                return obj != null ? obj.NetworkManager : NetworkManager.Singleton;
            }
        }

        public bool IsServer { get { NetworkManager m = NetworkManager; return m != null && m.IsListening && m.IsServer; } }

        public bool IsOwner { get { NetworkObject obj = NetworkObject; return obj != null && obj.IsOwner; } }
        public bool IsSpawned { get { NetworkObject obj = NetworkObject; return obj != null && obj.IsSpawned; } }
        public ulong NetworkObjectId { get { NetworkObject obj = NetworkObject; return obj != null ? obj.NetworkObjectId : 0; } }

        /// <summary>Called when the object is spawned.</summary>
        public virtual void OnNetworkSpawn() { }

        /// <summary>Called when the object is despawned.</summary>
        public virtual void OnNetworkDespawn() { }
    }
}
