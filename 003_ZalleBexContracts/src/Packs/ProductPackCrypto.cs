/*
 * Shared primitives of the sealed product packs. A pack's keys come from PBKDF2 over its secret
 * joined with product id, variant id and product version, salted per pack: 64 bytes, split into an
 * AES-256 key and an HMAC-SHA256 key. Payloads are JSON, gzipped, then AES-256-CBC encrypted and
 * Base64 encoded; the MAC is HMAC-SHA256 over UTF-8 text, also Base64.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZalleBex.Contracts.Packs
{
    public sealed class ProductPackKeys
    {
        public ProductPackKeys(byte[] encryptionKey, byte[] macKey)
        {
            EncryptionKey = encryptionKey;
            MacKey = macKey;
        }

        public byte[] EncryptionKey { get; }

        public byte[] MacKey { get; }
    }

    public static class ProductPackCrypto
    {
        private const int KeyByteCount = 32;
        private static readonly Encoding Utf8Encoding = new UTF8Encoding(false);

        public static byte[] CreateRandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }

            return bytes;
        }

        /// <summary>
        /// PBKDF2 with HMAC-SHA1 and 10000 iterations, the pbkdf2-hmacsha1-10000 label of the pack
        /// headers.
        /// </summary>
        public static ProductPackKeys DeriveKeys(
            string secret,
            string productId,
            string variantId,
            string productVersion,
            string saltBase64)
        {
            return DeriveKeys(secret, productId, variantId, productVersion, saltBase64, 10000, HashAlgorithmName.SHA1);
        }

        /// <summary>
        /// A salt that is not Base64 or shorter than 8 bytes is refused as invalid pack data.
        /// </summary>
        public static ProductPackKeys DeriveKeys(
            string secret,
            string productId,
            string variantId,
            string productVersion,
            string saltBase64,
            int iterations,
            HashAlgorithmName hashAlgorithm)
        {
            string password = string.Join(
                "|",
                secret ?? string.Empty,
                productId ?? string.Empty,
                variantId ?? string.Empty,
                productVersion ?? string.Empty);
            byte[] salt = DecodeBase64(saltBase64, "salt");
            if (salt.Length < 8)
            {
                throw new InvalidDataException("pack salt 长度非法。");
            }

#if NET
            byte[] keyMaterial = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, hashAlgorithm, KeyByteCount * 2);
#else
            byte[] keyMaterial;
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm))
            {
                keyMaterial = pbkdf2.GetBytes(KeyByteCount * 2);
            }
#endif
            var encryptionKey = new byte[KeyByteCount];
            var macKey = new byte[KeyByteCount];
            Buffer.BlockCopy(keyMaterial, 0, encryptionKey, 0, KeyByteCount);
            Buffer.BlockCopy(keyMaterial, KeyByteCount, macKey, 0, KeyByteCount);
            Array.Clear(keyMaterial, 0, keyMaterial.Length);
            return new ProductPackKeys(encryptionKey, macKey);
        }

        public static string EncodeCompressedEncryptedJson<TDocument>(
            TDocument document,
            JsonSerializerOptions serializerOptions,
            byte[] encryptionKey,
            byte[] iv)
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(document, serializerOptions);
            byte[] compressed;
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    gzip.Write(json, 0, json.Length);
                }

                compressed = output.ToArray();
            }

            using (var aes = CreateAes(encryptionKey, iv))
            using (var encryptor = aes.CreateEncryptor())
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(compressed, 0, compressed.Length));
            }
        }

        public static string DecodeCompressedEncryptedJson(string payloadBase64, byte[] encryptionKey, string ivBase64)
        {
            byte[] ciphertext = DecodeBase64(payloadBase64, "payload");
            byte[] compressed;
            using (var aes = CreateAes(encryptionKey, DecodeBase64(ivBase64, "iv")))
            using (var decryptor = aes.CreateDecryptor())
            {
                compressed = decryptor.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
            }

            using (var input = new MemoryStream(compressed, false))
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Utf8Encoding))
            {
                return reader.ReadToEnd();
            }
        }

        public static string ComputeMac(string data, byte[] macKey)
        {
            using (var hmac = new HMACSHA256(macKey))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Utf8Encoding.GetBytes(data ?? string.Empty)));
            }
        }

        /// <summary>
        /// Compares the decoded bytes in time that does not depend on where they differ. A value
        /// that is not Base64 never matches.
        /// </summary>
        public static bool FixedTimeEqualsBase64(string expected, string actual)
        {
            byte[] left;
            byte[] right;
            try
            {
                left = Convert.FromBase64String(expected ?? string.Empty);
                right = Convert.FromBase64String(actual ?? string.Empty);
            }
            catch (FormatException)
            {
                return false;
            }

            if (left.Length == 0 || left.Length != right.Length)
            {
                return false;
            }

            int difference = 0;
            for (int index = 0; index < left.Length; index++)
            {
                difference |= left[index] ^ right[index];
            }

            return difference == 0;
        }

        private static Aes CreateAes(byte[] key, byte[] iv)
        {
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV = iv;
            return aes;
        }

        private static byte[] DecodeBase64(string value, string label)
        {
            try
            {
                return Convert.FromBase64String(value ?? string.Empty);
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("pack " + label + " 不是有效 Base64。", exception);
            }
        }
    }
}
