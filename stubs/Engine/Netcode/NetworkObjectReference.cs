// Stand-in for the netcode package (Unity.Netcode): NetworkObjectReference, a spawned object named by its id.
namespace Unity.Netcode
{
    public struct NetworkObjectReference
    {
        private ulong m_NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject) { m_NetworkObjectId = networkObject.NetworkObjectId; }

        /// <summary>The spawned object with the id, if there is one.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            NetworkManager manager = networkManager != null ? networkManager : NetworkManager.Singleton;
            networkObject = null;
            return manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(m_NetworkObjectId, out networkObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public static implicit operator NetworkObject(NetworkObjectReference networkObjectRef) => networkObjectRef.TryGet(out NetworkObject networkObject) ? networkObject : null;
    }
}
