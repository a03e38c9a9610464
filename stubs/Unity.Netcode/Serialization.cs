// Stand-in for Netcode's serialization (Unity.Netcode): INetworkSerializable to a byte buffer and back, in field order.
using System;
using System.IO;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// Reads into or writes from the given fields, depending on the side.
    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref short value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref int value);
        void SerializeValue(ref uint value);
        void SerializeValue(ref ulong value);
        void SerializeValue(ref float value);
        void SerializeValue(ref double value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref string value);
        void SerializeValue(ref Vector3 value);
        void SerializeValue(ref Quaternion value);
    }

    public ref struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter m_Implementation;

        internal BufferSerializer(TReaderWriter implementation)
        {
            m_Implementation = implementation;
        }

        public bool IsReader => m_Implementation.IsReader;
        public bool IsWriter => m_Implementation.IsWriter;

        public void SerializeValue(ref byte value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref short value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref ushort value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref int value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref uint value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref ulong value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref float value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref double value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref bool value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref string value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref Vector3 value) => m_Implementation.SerializeValue(ref value);
        public void SerializeValue(ref Quaternion value) => m_Implementation.SerializeValue(ref value);

        /// A nested serializable, written or read field by field.
        public void SerializeValue<T>(ref T value) where T : INetworkSerializable, new()
        {
            if (IsReader)
                value = new T();
            value.NetworkSerialize(this);
        }
    }

    /// Appends what it is given to a growing buffer.
    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream m_Stream;
        internal BinaryWriter Writer;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            m_Stream = new MemoryStream(Math.Max(0, size));
            Writer = new BinaryWriter(m_Stream, Encoding.UTF8, true);
        }

        public int Length => (int)m_Stream.Length;

        public void WriteNetworkSerializable<T>(in T value) where T : INetworkSerializable
        {
            T copy = value;
            copy.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(Writer)));
        }

        public byte[] ToArray() => m_Stream.ToArray();

        public void Dispose()
        {
            Writer?.Dispose();
            m_Stream?.Dispose();
        }
    }

    /// Reads back, in order, what a writer wrote.
    public struct FastBufferReader : IDisposable
    {
        private MemoryStream m_Stream;
        internal BinaryReader Reader;

        public FastBufferReader(byte[] buffer, Allocator copyAllocator)
        {
            m_Stream = new MemoryStream((byte[])buffer.Clone(), false);
            Reader = new BinaryReader(m_Stream, Encoding.UTF8, true);
        }

        public FastBufferReader(FastBufferWriter writer, Allocator copyAllocator)
            : this(writer.ToArray(), copyAllocator)
        {
        }

        public int Position => (int)m_Stream.Position;
        public int Length => (int)m_Stream.Length;

        public void ReadNetworkSerializable<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(Reader)));
        }

        public void Dispose()
        {
            Reader?.Dispose();
            m_Stream?.Dispose();
        }
    }

    internal readonly struct BufferSerializerWriter : IReaderWriter
    {
        private readonly BinaryWriter m_Writer;

        public BufferSerializerWriter(BinaryWriter writer)
        {
            m_Writer = writer;
        }

        public bool IsReader => false;
        public bool IsWriter => true;
        public void SerializeValue(ref byte value) => m_Writer.Write(value);
        public void SerializeValue(ref short value) => m_Writer.Write(value);
        public void SerializeValue(ref ushort value) => m_Writer.Write(value);
        public void SerializeValue(ref int value) => m_Writer.Write(value);
        public void SerializeValue(ref uint value) => m_Writer.Write(value);
        public void SerializeValue(ref ulong value) => m_Writer.Write(value);
        public void SerializeValue(ref float value) => m_Writer.Write(value);
        public void SerializeValue(ref double value) => m_Writer.Write(value);
        public void SerializeValue(ref bool value) => m_Writer.Write(value);
        public void SerializeValue(ref string value) => m_Writer.Write(value ?? "");

        public void SerializeValue(ref Vector3 value)
        {
            m_Writer.Write(value.x);
            m_Writer.Write(value.y);
            m_Writer.Write(value.z);
        }

        public void SerializeValue(ref Quaternion value)
        {
            m_Writer.Write(value.x);
            m_Writer.Write(value.y);
            m_Writer.Write(value.z);
            m_Writer.Write(value.w);
        }
    }

    internal readonly struct BufferSerializerReader : IReaderWriter
    {
        private readonly BinaryReader m_Reader;

        public BufferSerializerReader(BinaryReader reader)
        {
            m_Reader = reader;
        }

        public bool IsReader => true;
        public bool IsWriter => false;
        public void SerializeValue(ref byte value) => value = m_Reader.ReadByte();
        public void SerializeValue(ref short value) => value = m_Reader.ReadInt16();
        public void SerializeValue(ref ushort value) => value = m_Reader.ReadUInt16();
        public void SerializeValue(ref int value) => value = m_Reader.ReadInt32();
        public void SerializeValue(ref uint value) => value = m_Reader.ReadUInt32();
        public void SerializeValue(ref ulong value) => value = m_Reader.ReadUInt64();
        public void SerializeValue(ref float value) => value = m_Reader.ReadSingle();
        public void SerializeValue(ref double value) => value = m_Reader.ReadDouble();
        public void SerializeValue(ref bool value) => value = m_Reader.ReadBoolean();
        public void SerializeValue(ref string value) => value = m_Reader.ReadString();
        public void SerializeValue(ref Vector3 value) => value = new Vector3(m_Reader.ReadSingle(), m_Reader.ReadSingle(), m_Reader.ReadSingle());

        public void SerializeValue(ref Quaternion value)
            => value = new Quaternion(m_Reader.ReadSingle(), m_Reader.ReadSingle(), m_Reader.ReadSingle(), m_Reader.ReadSingle());
    }
}
