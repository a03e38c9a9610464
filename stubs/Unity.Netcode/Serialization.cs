// Stand-in for Netcode's serialization (Unity.Netcode): what the game's INetworkSerializable structs are written against; nothing serializes here.
namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// Reads into or writes from the given fields, depending on the side.
    public interface IReaderWriter
    {
        void SerializeValue(ref byte value);
        void SerializeValue(ref short value);
        void SerializeValue(ref ushort value);
    }

    public ref struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter m_Implementation;

        public void SerializeValue(ref byte value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref short value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref ushort value) => m_Implementation.SerializeValue(ref value);
    }
}
