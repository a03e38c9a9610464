using System;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Digging
{
    /// <summary>
    /// A single dig operation: a quantized local-space sphere and the rock it
    /// removes. Three shorts and two bytes (8 bytes) on the wire, so batched
    /// edits stay small and every peer applies exactly the same values.
    /// </summary>
    public struct DigOp : INetworkSerializable, IEquatable<DigOp>
    {
        // Positions travel as shorts in steps of 1/PositionScale metre, radii as
        // a byte in steps of 1/RadiusScale metre.
        const float PositionScale = 64f;
        const float RadiusScale = 16f;

        /// <summary>
        /// Byte 255 is reserved as the wildcard, so a RockType with value 255 would read as "any
        /// rock".
        /// </summary>
        public const byte AnyRockId = byte.MaxValue;

        public short X, Y, Z;   // local space, metres = value / PositionScale
        public byte R;          // radius = value / RadiusScale
        public byte RockId;     // AnyRockId, or the RockType this dig removes

        public Vector3 Center => new Vector3(X, Y, Z) / PositionScale;
        public float Radius => R / RadiusScale;
        public RockType Rock => (RockType)RockId;

        public bool AnyRock => RockId == AnyRockId;
        public RockType? RockFilter => AnyRock ? null : Rock;

        public static DigOp Create(Vector3 localCenter, float radius, RockType rock)
        {
            return new DigOp
            {
                X = Quantize(localCenter.x),
                Y = Quantize(localCenter.y),
                Z = Quantize(localCenter.z),
                R = (byte)Mathf.Clamp(Mathf.RoundToInt(radius * RadiusScale), 1, 255),
                RockId = (byte)rock
            };
        }

        public static DigOp CreateAny(Vector3 localCenter, float radius)
        {
            // The rock passed here is overwritten, so only the position and radius quantization of
            // Create matter.
            var op = Create(localCenter, radius, RockType.Earth);
            op.RockId = AnyRockId;
            return op;
        }

        /// <summary>
        /// Saturates instead of wrapping, giving about ±512 m of range; 1.3 m becomes 83, which
        /// reads back as 1.296875 m.
        /// </summary>
        static short Quantize(float value) =>
            (short)Mathf.Clamp(Mathf.RoundToInt(value * PositionScale), short.MinValue, short.MaxValue);

        /// <summary>
        /// Every peer must read and write these fields in this same order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref X);
            serializer.SerializeValue(ref Y);
            serializer.SerializeValue(ref Z);
            serializer.SerializeValue(ref R);
            serializer.SerializeValue(ref RockId);
        }

        public bool Equals(DigOp other) =>
            X == other.X && Y == other.Y && Z == other.Z && R == other.R && RockId == other.RockId;

        public override bool Equals(object obj) => obj is DigOp other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, R, RockId);
    }
}
