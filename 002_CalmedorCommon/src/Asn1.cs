using System;
using System.Collections.Generic;
using System.Linq;

namespace Calmedor.Common
{
    /// <summary>
    /// The few DER encodings CalculatePin needs to rebuild a certificate's SubjectPublicKeyInfo.
    /// </summary>
    internal static class Asn1
    {
        /// <summary>
        /// One encoded element: its tag, its encoded length and its content bytes.
        /// </summary>
        internal class Node
        {
            private readonly byte tag;
            private readonly byte[] length;
            private readonly byte[] content;

            public Node(byte tag, byte[] length, byte[] content)
            {
                this.tag = tag;
                this.length = length;
                this.content = content;
            }

            public Node(byte tag, byte[] content)
                : this(tag, EncodeLength(content.Length), content)
            {
            }

            public byte[] GetBytes()
            {
                return new[] { tag }.Concat(length).Concat(content).ToArray();
            }
        }

        public static Node Sequence(Node[] children)
        {
            return new Node(0x30, children.SelectMany(child => child.GetBytes()).ToArray());
        }

        public static Node Null()
        {
            return new Node(0x05, new byte[0]);
        }

        public static Node BitString(byte[] data, uint unusedBits)
        {
            return new Node(0x03, new[] { (byte)unusedBits }.Concat(data).ToArray());
        }

        /// <summary>
        /// An object identifier in dotted form, such as "1.2.840.113549.1.1.1".
        /// </summary>
        public static Node AlgoId(string oid)
        {
            var arcs = oid.Split('.').Select(ulong.Parse).ToArray();
            var bytes = new List<byte> { (byte)(arcs[0] * 40 + arcs[1]) };
            foreach (var arc in arcs.Skip(2))
            {
                // Base 128, most significant group first, the high bit set on all but the last.
                var groups = new Stack<byte>();
                var value = arc;
                groups.Push((byte)(value & 0x7F));
                while ((value >>= 7) != 0)
                    groups.Push((byte)(0x80 | (value & 0x7F)));
                bytes.AddRange(groups);
            }
            return new Node(0x06, bytes.ToArray());
        }

        private static byte[] EncodeLength(int length)
        {
            if (length < 0x80)
                return new[] { (byte)length };
            var bytes = BitConverter.GetBytes(length).Reverse().SkipWhile(b => b == 0).ToArray();
            return new[] { (byte)(0x80 | bytes.Length) }.Concat(bytes).ToArray();
        }
    }
}
