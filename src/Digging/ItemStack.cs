using System;
using Unity.Collections;
using Unity.Netcode;

namespace WeldeRia.Digging
{
    /// <summary>
    /// A carryable stack: an item, its rock, its tier and its count. A struct
    /// so it is network serializable and can sit in a NetworkList.
    /// </summary>
    public struct ItemStack : INetworkSerializable, IEquatable<ItemStack>
    {
        public byte ItemId;
        public byte RockId;
        public byte Tier;
        /// <summary>
        /// Of casts MaxCount to ushort without clamping, so values above 65535 would wrap.
        /// </summary>
        public ushort Count;

        public ItemType Item => (ItemType)ItemId;
        public RockType Rock => (RockType)RockId;
        /// <summary>
        /// An id of 0 means empty whatever the rock, tier or count hold.
        /// </summary>
        public bool IsEmpty => ItemId == 0;
        public int MaxCount => Item.MaxCount(Tier);

        /// <summary>A fresh stack of an item at the given tier. Items that dig
        /// start at their full count, all others at zero.</summary>
        public static ItemStack Of(ItemType item, int tier = 0) => new ItemStack
        {
            ItemId = (byte)item,
            Tier = (byte)tier,
            Count = item.Digs() ? (ushort)item.MaxCount(tier) : (ushort)0
        };

        /// <summary>
        /// Field order is the wire format, so reader and writer must agree.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref ItemId);
            serializer.SerializeValue(ref RockId);
            serializer.SerializeValue(ref Tier);
            serializer.SerializeValue(ref Count);
        }

        public bool Equals(ItemStack other) =>
            ItemId == other.ItemId && RockId == other.RockId && Tier == other.Tier && Count == other.Count;

        public override bool Equals(object obj) => obj is ItemStack other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(ItemId, RockId, Tier, Count);
    }
}
