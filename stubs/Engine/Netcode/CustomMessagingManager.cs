// Stand-in for the netcode package (Unity.Netcode): CustomMessagingManager, the named-message
// channel of a started NetworkManager. Messages are really serialised: the writer's bytes are
// copied and a reader over the copy is handed to the receiving handler.
// - To the local client (the host, client 0) the host's own handler runs at once, with the
//   local client id as sender (as the package does for a host).
// - To any other connected client the message goes to Outbox (stand-in only), where a run can
//   read it. Messages for ids that are not connected are dropped.
// - DeliverFromClient (stand-in only) hands the host a message as if a remote client sent it;
//   DeliverFromServer (stand-in only) hands a session run as a client a message from the server.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        /// <summary>Stand-in only: one message sent to a remote client.</summary>
        public sealed class OutboxMessage
        {
            public string MessageName;
            public ulong ClientId;
            public byte[] Payload;
            public NetworkDelivery Delivery;

            public override string ToString() => MessageName + " -> " + ClientId + " (" + Payload.Length + " bytes, " + Delivery + ")";
        }

        private readonly NetworkManager m_NetworkManager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>Stand-in only: messages sent to remote clients, in send order. A run may read and clear it.</summary>
        public readonly List<OutboxMessage> Outbox = new List<OutboxMessage>();

        internal CustomMessagingManager(NetworkManager networkManager)
        {
            m_NetworkManager = networkManager;
        }

        /// <summary>Registers the handler for a message name, replacing any earlier one.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            m_Handlers[name] = callback;
        }

        /// <summary>Removes the handler for a message name, if any.</summary>
        public void UnregisterNamedMessageHandler(string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            m_Handlers.Remove(name);
        }

        /// <summary>Sends the writer's bytes as a named message to one client.</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (messageName == null) throw new ArgumentNullException(nameof(messageName));
            RequireListening();
            byte[] bytes = messageStream.ToArray();
            Route(messageName, clientId, bytes, networkDelivery);
        }

        /// <summary>Sends the writer's bytes as a named message to every connected client (the host's
        /// own handler included).</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (messageName == null) throw new ArgumentNullException(nameof(messageName));
            RequireListening();
            byte[] bytes = messageStream.ToArray();
            foreach (ulong clientId in new List<ulong>(m_NetworkManager.ConnectedClientsIds))
                Route(messageName, clientId, bytes, networkDelivery);
        }

        /// <summary>Stand-in only: the host receives a named message from a connected remote client,
        /// as the transport would hand it over. A handler's exception is logged, as the package
        /// does for received messages. Returns whether a handler was registered for the name.</summary>
        public bool DeliverFromClient(ulong senderClientId, string messageName, byte[] payload)
        {
            if (messageName == null) throw new ArgumentNullException(nameof(messageName));
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            RequireListening();
            if (!m_NetworkManager.ConnectedClients.ContainsKey(senderClientId))
                throw new ArgumentException("Client " + senderClientId + " is not connected.", nameof(senderClientId));
            return Receive(senderClientId, messageName, payload);
        }

        /// <summary>Stand-in only: a session run as a client receives a named message from the server
        /// (sender <see cref="NetworkManager.ServerClientId"/>), as the transport would hand it over.
        /// Returns whether a handler was registered for the name.</summary>
        public bool DeliverFromServer(string messageName, byte[] payload)
        {
            if (messageName == null) throw new ArgumentNullException(nameof(messageName));
            if (payload == null) throw new ArgumentNullException(nameof(payload));
            RequireListening();
            if (m_NetworkManager.IsServer) throw new InvalidOperationException("The server's own messages reach it at once; run as a client first.");
            return Receive(NetworkManager.ServerClientId, messageName, payload);
        }

        // A handler's exception is logged, as the package does for received messages.
        private bool Receive(ulong senderClientId, string messageName, byte[] payload)
        {
            if (!m_Handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler) || handler == null) return false;
            try
            {
                handler(senderClientId, new FastBufferReader(payload, Allocator.Temp));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return true;
        }

        /// <summary>Stand-in only: <see cref="DeliverFromClient(ulong, string, byte[])"/> with the bytes of a writer.</summary>
        public bool DeliverFromClient(ulong senderClientId, string messageName, FastBufferWriter payload)
        {
            return DeliverFromClient(senderClientId, messageName, payload.ToArray());
        }

        private void Route(string messageName, ulong clientId, byte[] bytes, NetworkDelivery delivery)
        {
            if (clientId == m_NetworkManager.LocalClientId)
            {
                // The host's loopback: its own handler runs now, with itself as the sender.
                if (m_Handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler) && handler != null)
                    handler(m_NetworkManager.LocalClientId, new FastBufferReader(bytes, Allocator.Temp));
                return;
            }
            if (!m_NetworkManager.ConnectedClients.ContainsKey(clientId)) return;
            Outbox.Add(new OutboxMessage { MessageName = messageName, ClientId = clientId, Payload = (byte[])bytes.Clone(), Delivery = delivery });
        }

        private void RequireListening()
        {
            if (m_NetworkManager == null || !m_NetworkManager.IsListening)
                throw new NotListeningException("The NetworkManager is not listening; start a host before sending messages.");
        }
    }
}
