// Stand-in for the netcode package (Unity.Netcode): NetworkManager in host mode. StartHost
// makes it listening as server and client at once, with local client id 0. Remote clients
// exist only as ids that a run adds (AddRemoteClient, stand-in only); what is sent to them
// lands in CustomMessagingManager.Outbox; their connecting and leaving raise OnClientConnectedCallback
// and OnClientDisconnectCallback. A run may turn the session to a remote client's side
// (RunAsClient, stand-in only), as the game is when it joined a lobby, and back (RunAsHost); each
// raises OnClientConnectedCallback for the local client's own id, as netcode does on a client that connects.
// Shutdown on the server disconnects the remote clients (the callback for each) and keeps the
// in-scene placed objects (despawned); the next StartHost spawns them again.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>A connected client as the server sees it.</summary>
    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkManager : MonoBehaviour
    {
        /// <summary>The client id of the server (the host's own client).</summary>
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        private readonly List<ulong> m_ConnectedClientIds = new List<ulong>();
        private readonly Dictionary<ulong, NetworkClient> m_ConnectedClients = new Dictionary<ulong, NetworkClient>();

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds => m_ConnectedClientIds;
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => m_ConnectedClients;

        /// <summary>On the server: a client connected (its id); on a client: itself, when it connected.</summary>
        public event Action<ulong> OnClientConnectedCallback;

        /// <summary>On the server: a client disconnected (its id), raised before its objects are dropped.</summary>
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>The server started: raised at the end of StartHost.</summary>
        public event Action OnServerStarted;

        /// <summary>Named messages; null until started and after Shutdown.</summary>
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// <summary>Spawned objects; null until started and after Shutdown.</summary>
        public NetworkSpawnManager SpawnManager { get; private set; }

        private void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Starts as host: server and client, local client id 0; the in-scene placed objects are
        /// spawned, then OnServerStarted is raised. Returns false if already running.</summary>
        public bool StartHost()
        {
            if (IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start host while an instance is already running");
                return false;
            }
            Singleton = this;
            LocalClientId = ServerClientId;
            SpawnManager = new NetworkSpawnManager(this);
            CustomMessagingManager = new CustomMessagingManager(this);
            m_ConnectedClientIds.Clear();
            m_ConnectedClients.Clear();
            IsServer = true;
            IsClient = true;
            IsListening = true;
            AddClient(ServerClientId);
            IsConnectedClient = true;
            foreach (NetworkObject obj in FindObjectsOfType<NetworkObject>())
                if (obj.IsSceneObject == true) obj.Spawn();
            OnServerStarted?.Invoke();
            return true;
        }

        /// <summary>Stops the session: on the server, each remote client disconnects (the callback is raised
        /// for it); every spawned object is despawned, and destroyed unless placed in the scene; the clients
        /// are dropped, and the messaging and spawn managers are released.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening && SpawnManager == null) return;
            if (IsServer) foreach (ulong clientId in m_ConnectedClientIds.ToArray()) if (clientId != LocalClientId) OnClientDisconnectCallback?.Invoke(clientId);
            if (SpawnManager != null) SpawnManager.DespawnAndDestroyAll();
            IsListening = false;
            IsServer = false;
            IsClient = false;
            IsConnectedClient = false;
            m_ConnectedClientIds.Clear();
            m_ConnectedClients.Clear();
            SpawnManager = null;
            CustomMessagingManager = null;
        }

        /// <summary>Stand-in only: a remote client with this id connects to the host.</summary>
        public void AddRemoteClient(ulong clientId)
        {
            if (!IsListening) throw new NotListeningException("Start the host before adding clients.");
            if (m_ConnectedClients.ContainsKey(clientId)) throw new ArgumentException("Client " + clientId + " is already connected.", nameof(clientId));
            AddClient(clientId);
            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>Stand-in only: a remote client disconnects. Objects it owned are destroyed, or
        /// handed back to the server when their DontDestroyWithOwner is set.</summary>
        public void RemoveRemoteClient(ulong clientId)
        {
            if (clientId == LocalClientId) throw new ArgumentException("The host's own client cannot be removed.", nameof(clientId));
            if (!m_ConnectedClients.Remove(clientId)) return;
            m_ConnectedClientIds.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
            if (SpawnManager != null) SpawnManager.OnClientRemoved(clientId);
        }

        /// <summary>Stand-in only: the running session is seen from a remote client's side, as when the
        /// game joined a lobby: not the server, local client id <paramref name="clientId"/>. The spawned
        /// objects, handlers and outbox stay; what it sends to the server goes to the outbox. The client's
        /// connect callback is raised for its own id.</summary>
        public void RunAsClient(ulong clientId)
        {
            if (!IsListening) throw new NotListeningException("Start the host before running as a client.");
            IsServer = false;
            LocalClientId = clientId;
            OnClientConnectedCallback?.Invoke(clientId);
        }

        /// <summary>Stand-in only: the session is the host's again (server and client 0); the connect
        /// callback is raised for the host's own id.</summary>
        public void RunAsHost()
        {
            if (!IsListening) throw new NotListeningException("Start the host before running as the host.");
            IsServer = true;
            LocalClientId = ServerClientId;
            OnClientConnectedCallback?.Invoke(ServerClientId);
        }

        private void AddClient(ulong clientId)
        {
            m_ConnectedClientIds.Add(clientId);
            m_ConnectedClients[clientId] = new NetworkClient { ClientId = clientId };
        }
    }
}
