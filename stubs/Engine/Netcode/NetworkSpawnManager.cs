// Stand-in for the netcode package (Unity.Netcode): NetworkSpawnManager, the table of spawned
// objects of a started NetworkManager, keyed by NetworkObjectId. Ids start at 1 and only
// increase within a session.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        internal readonly NetworkManager NetworkManager;
        private ulong m_LastId;

        internal NetworkSpawnManager(NetworkManager networkManager)
        {
            NetworkManager = networkManager;
        }

        internal ulong NextNetworkObjectId() => ++m_LastId;

        /// <summary>Despawns every object; destroys those not placed in the scene.</summary>
        internal void DespawnAndDestroyAll()
        {
            foreach (NetworkObject obj in new List<NetworkObject>(SpawnedObjects.Values))
            {
                if (ReferenceEquals(obj, null)) continue;
                obj.DespawnInternal(obj != null && obj.IsSceneObject != true);
            }
            SpawnedObjects.Clear();
        }

        internal void OnClientRemoved(ulong clientId)
        {
            foreach (NetworkObject obj in new List<NetworkObject>(SpawnedObjects.Values))
            {
                if (obj == null || obj.OwnerClientId != clientId) continue;
                if (obj.DontDestroyWithOwner) obj.RemoveOwnership();
                else obj.DespawnInternal(true);
            }
        }
    }
}
