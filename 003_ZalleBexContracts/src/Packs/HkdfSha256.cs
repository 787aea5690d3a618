/*
 * Implements HKDF over HMAC-SHA256. The extract step turns the salt and input key material into a
 * pseudorandom key. The expand step chains HMAC blocks over the previous block, the info bytes and
 * a one-byte counter until the requested length is filled. Intermediate keys and blocks are
 * zeroed, and the returned output belongs to the caller.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ZalleBex.Contracts.Packs
{
    internal static class HkdfSha256
    {
        private const int HashLength = 32;

        public static byte[] DeriveKey(byte[] inputKeyMaterial, byte[] salt, byte[] info, int outputLength)
        {
            if (inputKeyMaterial == null || inputKeyMaterial.Length == 0)
            {
                throw new ArgumentException("HKDF input key material 不能为空。", "inputKeyMaterial");
            }

            // The counter is a single byte, so at most 255 blocks of 32 bytes, 8,160 bytes in
            // total, can be produced.
            if (outputLength <= 0 || outputLength > 255 * HashLength)
            {
                throw new ArgumentOutOfRangeException("outputLength");
            }

            byte[] effectiveSalt = salt == null || salt.Length == 0
                ? new byte[HashLength]
                : salt;
            byte[] effectiveInfo = info ?? Array.Empty<byte>();
            byte[] pseudoRandomKey = null;
            byte[] previous = Array.Empty<byte>();
            try
            {
                using (var extractor = new HMACSHA256(effectiveSalt))
                {
                    pseudoRandomKey = extractor.ComputeHash(inputKeyMaterial);
                }

                var output = new byte[outputLength];
                int written = 0;
                int counter = 1;
                // Example: outputLength 32 needs one block with counter 1; 40 needs two, copying
                // all 32 bytes of the first and 8 of the second.
                while (written < outputLength)
                {
                    using (var expander = new HMACSHA256(pseudoRandomKey))
                    using (var buffer = new MemoryStream())
                    {
                        buffer.Write(previous, 0, previous.Length);
                        buffer.Write(effectiveInfo, 0, effectiveInfo.Length);
                        buffer.WriteByte(unchecked((byte)counter));
                        byte[] next = expander.ComputeHash(buffer.ToArray());
                        // Each block is zeroed once the next one replaces it, and the last is
                        // cleared in the finally block.
                        Clear(previous);
                        previous = next;
                        int copied = Math.Min(previous.Length, outputLength - written);
                        Buffer.BlockCopy(previous, 0, output, written, copied);
                        written += copied;
                        counter++;
                    }
                }

                return output;
            }
            finally
            {
                Clear(pseudoRandomKey);
                Clear(previous);
            }
        }

        private static void Clear(byte[] value)
        {
            if (value != null)
            {
                Array.Clear(value, 0, value.Length);
            }
        }
    }
}
