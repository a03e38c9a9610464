// Stand-in for Unity's FixedString64Bytes (Unity.Collections): a string of at most 61 UTF-8 bytes.
using System;
using System.Text;

namespace Unity.Collections
{
    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        /// The bytes of text it holds: 64 less the length and the terminator.
        public const int UTF8MaxLengthInBytes = 61;

        private string m_Value;

        /// Throws when the text does not fit, as Unity's checks do.
        public FixedString64Bytes(string source)
        {
            source = source ?? "";
            if (Encoding.UTF8.GetByteCount(source) > UTF8MaxLengthInBytes)
                throw new ArgumentException($"'{source}' is longer than {UTF8MaxLengthInBytes} UTF-8 bytes.");
            m_Value = source;
        }

        public bool IsEmpty => string.IsNullOrEmpty(m_Value);

        /// Takes as many whole characters of the text as fit.
        public void CopyFromTruncated(string source)
        {
            var kept = new StringBuilder();
            int bytes = 0;
            foreach (Rune rune in (source ?? "").EnumerateRunes())
            {
                bytes += rune.Utf8SequenceLength;
                if (bytes > UTF8MaxLengthInBytes)
                    break;
                kept.Append(rune.ToString());
            }
            m_Value = kept.ToString();
        }

        public override string ToString() => m_Value ?? "";

        public bool Equals(FixedString64Bytes other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
