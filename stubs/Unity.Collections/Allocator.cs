// Stand-in for Unity's Allocator (Unity.Collections): named by the Netcode buffers; memory is managed here.
namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }
}
