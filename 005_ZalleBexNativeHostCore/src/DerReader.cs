/*
 * Reads the few DER elements a SubjectPublicKeyInfo needs: SEQUENCE, OBJECT IDENTIFIER and BIT
 * STRING. Each read consumes one element from the front; a SEQUENCE read returns a reader over its
 * contents. Malformed input throws InvalidOperationException.
 */
using System;
using System.Globalization;
using System.Text;

namespace ZalleBex.Native.HostCore
{
    internal sealed class DerReader
    {
        private readonly byte[] data;
        private int offset;

        public DerReader(byte[] data)
        {
            this.data = data ?? Array.Empty<byte>();
        }

        public bool HasData => offset < data.Length;

        /// <summary>
        /// True when bytes remain after the elements the caller has read.
        /// </summary>
        public bool HasTrailingData => HasData;

        public DerReader ReadSequence()
        {
            return new DerReader(ReadElement(0x30));
        }

        public string ReadObjectIdentifier()
        {
            byte[] content = ReadElement(0x06);
            if (content.Length == 0)
            {
                throw new InvalidOperationException("DER object identifier is empty.");
            }

            StringBuilder builder = new StringBuilder();
            builder.Append((content[0] / 40).ToString(CultureInfo.InvariantCulture))
                .Append('.')
                .Append((content[0] % 40).ToString(CultureInfo.InvariantCulture));
            long value = 0;
            for (int index = 1; index < content.Length; index++)
            {
                value = (value << 7) | (long)(content[index] & 0x7F);
                if ((content[index] & 0x80) == 0)
                {
                    builder.Append('.').Append(value.ToString(CultureInfo.InvariantCulture));
                    value = 0;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Only bit strings without unused bits are accepted; the leading unused-bits byte is dropped.
        /// </summary>
        public byte[] ReadBitString()
        {
            byte[] content = ReadElement(0x03);
            if (content.Length == 0 || content[0] != 0)
            {
                throw new InvalidOperationException("DER bit string has unused bits.");
            }

            byte[] bits = new byte[content.Length - 1];
            Buffer.BlockCopy(content, 1, bits, 0, bits.Length);
            return bits;
        }

        private byte[] ReadElement(byte expectedTag)
        {
            if (offset + 2 > data.Length || data[offset] != expectedTag)
            {
                throw new InvalidOperationException("unexpected DER tag.");
            }

            offset++;
            int length = data[offset++];
            if ((length & 0x80) != 0)
            {
                int lengthBytes = length & 0x7F;
                if (lengthBytes == 0 || lengthBytes > 3 || offset + lengthBytes > data.Length)
                {
                    throw new InvalidOperationException("unsupported DER length.");
                }

                length = 0;
                for (int index = 0; index < lengthBytes; index++)
                {
                    length = (length << 8) | data[offset++];
                }
            }

            if (length > data.Length - offset)
            {
                throw new InvalidOperationException("DER element exceeds input.");
            }

            byte[] content = new byte[length];
            Buffer.BlockCopy(data, offset, content, 0, length);
            offset += length;
            return content;
        }
    }
}
