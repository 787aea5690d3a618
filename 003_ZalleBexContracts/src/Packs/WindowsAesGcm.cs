/*
 * AES-GCM with a 16-byte tag, returning ciphertext and tag separately. On .NET it is the BCL's
 * AesGcm (CNG on Windows). .NET Framework 4.8 has no AES-GCM class, so the net48 build uses
 * BouncyCastle's GCM mode, which also runs where the host runs under Mono. A wrong key, nonce,
 * associated data or tag makes Decrypt throw.
 */
using System;
#if !NET
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
#endif

namespace ZalleBex.Contracts.Packs
{
    public static class WindowsAesGcm
    {
        private const int TagByteCount = 16;

        public static byte[] Encrypt(byte[] key, byte[] nonce, byte[] plaintext, byte[] associatedData, out byte[] tag)
        {
            tag = new byte[TagByteCount];
#if NET
            var ciphertext = new byte[plaintext.Length];
            using (var aes = new System.Security.Cryptography.AesGcm(key, TagByteCount))
            {
                aes.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
            }

            return ciphertext;
#else
            byte[] output = Process(true, key, nonce, plaintext, associatedData);
            var ciphertext = new byte[output.Length - TagByteCount];
            Buffer.BlockCopy(output, 0, ciphertext, 0, ciphertext.Length);
            Buffer.BlockCopy(output, ciphertext.Length, tag, 0, TagByteCount);
            return ciphertext;
#endif
        }

        public static byte[] Decrypt(byte[] key, byte[] nonce, byte[] ciphertext, byte[] associatedData, byte[] tag)
        {
#if NET
            var plaintext = new byte[ciphertext.Length];
            using (var aes = new System.Security.Cryptography.AesGcm(key, TagByteCount))
            {
                aes.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
            }

            return plaintext;
#else
            var input = new byte[ciphertext.Length + tag.Length];
            Buffer.BlockCopy(ciphertext, 0, input, 0, ciphertext.Length);
            Buffer.BlockCopy(tag, 0, input, ciphertext.Length, tag.Length);
            return Process(false, key, nonce, input, associatedData);
#endif
        }

#if !NET
        private static byte[] Process(bool encrypt, byte[] key, byte[] nonce, byte[] input, byte[] associatedData)
        {
            var cipher = new GcmBlockCipher(new AesEngine());
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), TagByteCount * 8, nonce, associatedData));
            var output = new byte[cipher.GetOutputSize(input.Length)];
            int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, written);
            return output;
        }
#endif
    }
}
