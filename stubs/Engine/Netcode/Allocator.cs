// Stand-in for Unity.Collections (the collections package): the allocator labels that the
// netcode buffers take. The stand-in buffers live on the managed heap whatever the label.
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
    }
}
