// Stand-in for the netcode package (Unity.Netcode): NetworkObject, the component that makes a
// GameObject a networked object. Spawn (server only) gives it the next NetworkObjectId, enters it
// in SpawnManager.SpawnedObjects and calls OnNetworkSpawn on its NetworkBehaviours (on a session run
// as a client, SpawnFromServer, stand-in only, does the same with the server's id); Despawn calls
// OnNetworkDespawn, removes it and (by default) destroys the GameObject. Destroying a spawned
// object despawns it. The spawn state is kept per instance outside the component's fields, so a
// copy made by Instantiate starts unspawned, as a copy of the package's component does.
// IsSceneObject marks an object placed in the scene; its setter is stand-in only (the level the
// game stand-in builds sets it, where the package knows it from the scene file).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        private sealed class SpawnState
        {
            internal ulong NetworkObjectId;
            internal ulong OwnerClientId = NetworkManager.ServerClientId;
            internal NetworkManager Manager;
            internal bool Spawned;
            internal bool? IsSceneObject;
        }

        private static readonly ConditionalWeakTable<NetworkObject, SpawnState> s_States = new ConditionalWeakTable<NetworkObject, SpawnState>();

        /// <summary>When set, the object stays (owned by the server) when its owner disconnects.</summary>
        public bool DontDestroyWithOwner;

        /// <summary>When set, parenting changes of the spawned object are synchronised (TryRemoveParent works).</summary>
        public bool AutoObjectParentSync = true;

        private SpawnState State => s_States.GetValue(this, _ => new SpawnState());

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkManager manager = State.Manager;
                return manager != null ? manager : NetworkManager.Singleton;
            }
        }

        /// <summary>The id given at spawn; 0 before the first spawn.</summary>
        public ulong NetworkObjectId => State.NetworkObjectId;

        public ulong OwnerClientId => State.OwnerClientId;

        /// <summary>Placed in the scene: kept (despawned) when the session shuts down, spawned when the host starts.</summary>
        public bool? IsSceneObject { get => State.IsSceneObject; set => State.IsSceneObject = value; }

        public bool IsSpawned
        {
            get
            {
                SpawnState s = State;
                if (!s.Spawned) return false;
                NetworkManager manager = s.Manager;
                return manager != null && manager.SpawnManager != null
                    && manager.SpawnManager.SpawnedObjects.TryGetValue(s.NetworkObjectId, out NetworkObject o)
                    && ReferenceEquals(o, this);
            }
        }

        public bool IsOwner
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null && OwnerClientId == manager.LocalClientId;
            }
        }

        /// <summary>Spawns the object across the network, owned by the server.</summary>
        public void Spawn(bool destroyWithScene = false)
        {
            SpawnAs(NetworkManager.ServerClientId);
        }

        /// <summary>Despawns the object; destroys its GameObject when <paramref name="destroy"/> is true.</summary>
        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                Debug.LogError("[Netcode] Object is not spawned!");
                return;
            }
            RequireServer();
            DespawnInternal(destroy);
        }

        /// <summary>Gives ownership back to the server (server only).</summary>
        public void RemoveOwnership()
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            RequireServer();
            State.OwnerClientId = NetworkManager.ServerClientId;
        }

        /// <summary>Makes the client the owner (server only).</summary>
        public void ChangeOwnership(ulong newOwnerClientId)
        {
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            RequireServer();
            State.OwnerClientId = newOwnerClientId;
        }

        /// <summary>Unparents the spawned object (server only, with AutoObjectParentSync); returns whether it did.</summary>
        public bool TryRemoveParent(bool worldPositionStays = true)
        {
            if (!AutoObjectParentSync) return false;
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsListening || !manager.IsServer) return false;
            if (!IsSpawned) return false;
            transform.SetParent(null, worldPositionStays);
            return true;
        }

        private void SpawnAs(ulong ownerClientId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.SpawnManager == null)
                throw new NotListeningException("NetworkManager is not listening, start a server or host before spawning objects");
            if (!manager.IsServer)
                throw new NotServerException("Only server can spawn NetworkObjects");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            Enter(manager, manager.SpawnManager.NextNetworkObjectId(), ownerClientId);
        }

        /// <summary>Stand-in only: on a session run as a client, the server's spawn of this object
        /// arrives: it is spawned with the server's id, owned by the server.</summary>
        public void SpawnFromServer(ulong networkObjectId)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.SpawnManager == null)
                throw new NotListeningException("NetworkManager is not listening");
            if (manager.IsServer) throw new InvalidOperationException("The server spawns with Spawn; run as a client first.");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned");
            Enter(manager, networkObjectId, NetworkManager.ServerClientId);
        }

        private void Enter(NetworkManager manager, ulong networkObjectId, ulong ownerClientId)
        {
            SpawnState s = State;
            s.Manager = manager;
            s.NetworkObjectId = networkObjectId;
            s.OwnerClientId = ownerClientId;
            s.Spawned = true;
            manager.SpawnManager.SpawnedObjects[s.NetworkObjectId] = this;

            foreach (NetworkBehaviour behaviour in ChildBehaviours())
            {
                try { behaviour.OnNetworkSpawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void DespawnInternal(bool destroy)
        {
            SpawnState s = State;
            if (!s.Spawned) return;
            NetworkManager manager = s.Manager;
            if (manager != null && manager.SpawnManager != null
                && manager.SpawnManager.SpawnedObjects.TryGetValue(s.NetworkObjectId, out NetworkObject o)
                && ReferenceEquals(o, this))
                manager.SpawnManager.SpawnedObjects.Remove(s.NetworkObjectId);
            s.Spawned = false;

            foreach (NetworkBehaviour behaviour in ChildBehaviours())
            {
                try { behaviour.OnNetworkDespawn(); }
                catch (Exception e) { Debug.LogException(e); }
            }

            if (destroy && this != null) Destroy(gameObject);
        }

        /// <summary>The NetworkBehaviours on this object and its children that belong to this
        /// NetworkObject (not to a nested one).</summary>
        private List<NetworkBehaviour> ChildBehaviours()
        {
            List<NetworkBehaviour> list = new List<NetworkBehaviour>();
            NetworkBehaviour[] all;
            try { all = GetComponentsInChildren<NetworkBehaviour>(true); }
            catch (Exception) { return list; }
            if (all == null) return list;
            foreach (NetworkBehaviour behaviour in all)
            {
                if (ReferenceEquals(behaviour, null)) continue;
                if (ReferenceEquals(behaviour.NetworkObject, this)) list.Add(behaviour);
            }
            return list;
        }

        private void RequireServer()
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsServer) throw new NotServerException("Only the server can do this");
        }

        private void OnDestroy()
        {
            // A spawned object that is destroyed is despawned first (without a second destroy).
            if (State.Spawned) DespawnInternal(false);
        }
    }
}
