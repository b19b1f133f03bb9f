// Stand-in for the netcode package (Unity.Netcode): the exceptions its spawn calls throw.
using System;

namespace Unity.Netcode
{
    /// <summary>Thrown when a call needs a started NetworkManager.</summary>
    public class NotListeningException : Exception
    {
        public NotListeningException() { }
        public NotListeningException(string message) : base(message) { }
    }

    /// <summary>Thrown when a server-only call is made elsewhere.</summary>
    public class NotServerException : Exception
    {
        public NotServerException() { }
        public NotServerException(string message) : base(message) { }
    }

    /// <summary>Thrown when an object is spawned twice or changed while not spawned.</summary>
    public class SpawnStateException : Exception
    {
        public SpawnStateException() { }
        public SpawnStateException(string message) : base(message) { }
    }
}
