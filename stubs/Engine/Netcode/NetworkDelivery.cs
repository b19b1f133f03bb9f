// Stand-in for the netcode package (Unity.Netcode): the delivery kinds a message is sent with.
// The stand-in delivers every message at once and in order; the kind is recorded in the outbox.
namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        Reliable,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }
}
