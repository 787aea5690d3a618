/*
 * Opens or creates a persisted, non-exportable RSA key in the Windows software key storage
 * provider, names it from the product and variant, and exposes its public half as RSA key XML.
 * OpenOrCreate tries version 1 of the name first. When that key cannot be opened or has an
 * unacceptable size, it walks versions 2 to 16 until one opens or can be created. A creation race
 * with another caller is handled by reopening the key that appeared. The returned binding owns its
 * CngKey and must be disposed to release the handle.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace ZalleBex.Shell.Desktop.Licensing
{
        internal sealed class DesktopExecutionKeyBinding : IDisposable
        {
            /// <summary>
            /// Size requested for new keys; it must stay inside the accepted range below, or
            /// CreateKey rejects its own key.
            /// </summary>
            private const int ExecutionKeySizeBits = 2048;
            private const int MinimumAcceptedKeySizeBits = 2048;
            private const int MaximumAcceptedKeySizeBits = 4096;
            /// <summary>
            /// Highest version suffix tried. Version 1 is handled by OpenOrCreate, so the migration
            /// loop has 15 candidates, v2 to v16.
            /// </summary>
            private const int MaximumKeyVersion = 16;
            private readonly string keyName;
            private readonly CngKey key;

            private DesktopExecutionKeyBinding(string keyName, CngKey key)
            {
                this.keyName = keyName;
                this.key = key;
            }

            public string KeyName
            {
                get { return keyName; }
            }

            /// <summary>
            /// Example: product "Trainer Pro" with a null variant gives the prefix
            /// "Trainer_Pro.default.execution.v" and the first name ending in "v1". A v1 key that
            /// exists but fails to open or has the wrong size is left in place, and the search
            /// moves on to later versions.
            /// </summary>
            public static DesktopExecutionKeyBinding OpenOrCreate(string productId, string variantId)
            {
                string keyNamePrefix = Normalize(productId) + "." + Normalize(variantId) + ".execution.v";
                string keyName = keyNamePrefix + "1";
                CngProvider provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
                if (CngKey.Exists(keyName, provider))
                {
                    DesktopExecutionKeyBinding existing;
                    if (TryOpenAcceptedKey(keyName, provider, out existing))
                    {
                        return existing;
                    }

                    return OpenOrCreateMigratedKey(keyNamePrefix, provider);
                }

                // If creation throws and the key now exists, another caller created it between the
                // Exists check and Create, so that key is reopened. If the key still does not
                // exist, the exception filter is false and the error propagates.
                try
                {
                    return CreateKey(keyName, provider);
                }
                catch (CryptographicException) when (CngKey.Exists(keyName, provider))
                {
                    DesktopExecutionKeyBinding created;
                    if (TryOpenAcceptedKey(keyName, provider, out created))
                    {
                        return created;
                    }

                    return OpenOrCreateMigratedKey(keyNamePrefix, provider);
                }
            }

            private static DesktopExecutionKeyBinding OpenOrCreateMigratedKey(
                string keyNamePrefix,
                CngProvider provider)
            {
                // Rejected keys are skipped, never deleted, so each failed version stays occupied
                // and every later call resumes at the first acceptable or free name.
                for (int version = 2; version <= MaximumKeyVersion; version++)
                {
                    string keyName = keyNamePrefix + version.ToString();
                    if (CngKey.Exists(keyName, provider))
                    {
                        DesktopExecutionKeyBinding binding;
                        if (TryOpenAcceptedKey(keyName, provider, out binding))
                        {
                            return binding;
                        }

                        continue;
                    }

                    try
                    {
                        return CreateKey(keyName, provider);
                    }
                    catch (CryptographicException) when (CngKey.Exists(keyName, provider))
                    {
                        // If the key that won the race is also unusable, control falls through to
                        // the next version instead of throwing.
                        DesktopExecutionKeyBinding raced;
                        if (TryOpenAcceptedKey(keyName, provider, out raced))
                        {
                            return raced;
                        }
                    }
                }

                // Reached only when every version from 2 to 16 exists but is unusable, or lost a
                // creation race to an unusable key.
                throw new CryptographicException("无法创建有效的执行授权设备密钥。");
            }

            private static DesktopExecutionKeyBinding CreateKey(string keyName, CngProvider provider)
            {
                // No export policy is set, so the private key stays inside the provider, and the
                // usage is limited to decryption. With no creation options, the key is stored for
                // the current user.
                var parameters = new CngKeyCreationParameters
                {
                    Provider = provider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Decryption,
                };
                // The provider reads "Length" as a 32-bit integer in machine byte order, which is
                // what BitConverter produces.
                parameters.Parameters.Add(
                    new CngProperty(
                        "Length",
                        BitConverter.GetBytes(ExecutionKeySizeBits),
                        CngPropertyOptions.None));

                var key = CngKey.Create(CngAlgorithm.Rsa, keyName, parameters);
                // The size is checked after creation too, so a provider that ignores the requested
                // length cannot yield a binding outside the accepted range. The rejected key
                // handle is disposed, but the key stays persisted under its name.
                if (!IsAcceptedKey(key))
                {
                    key.Dispose();
                    throw new CryptographicException("创建的执行授权设备密钥长度无效。");
                }

                return new DesktopExecutionKeyBinding(keyName, key);
            }

            /// <summary>
            /// On success the new binding owns the opened key. On any false result the handle is
            /// disposed and binding stays null.
            /// </summary>
            private static bool TryOpenAcceptedKey(
                string keyName,
                CngProvider provider,
                out DesktopExecutionKeyBinding binding)
            {
                binding = null;
                CngKey key = null;
                try
                {
                    key = CngKey.Open(keyName, provider);
                    if (!IsAcceptedKey(key))
                    {
                        key.Dispose();
                        return false;
                    }

                    binding = new DesktopExecutionKeyBinding(keyName, key);
                    return true;
                }
                catch (CryptographicException)
                {
                    if (key != null)
                    {
                        key.Dispose();
                    }

                    return false;
                }
            }

            /// <summary>
            /// Accepts keys from 2048 to 4096 bits inclusive, so a 1024-bit or 8192-bit key is
            /// rejected. A cryptographic error while reading the size also counts as rejection.
            /// </summary>
            private static bool IsAcceptedKey(CngKey candidate)
            {
                try
                {
                    using (var rsa = new RSACng(candidate))
                    {
                        return rsa.KeySize >= MinimumAcceptedKeySizeBits
                            && rsa.KeySize <= MaximumAcceptedKeySizeBits;
                    }
                }
                catch (CryptographicException)
                {
                    return false;
                }
            }

            /// <summary>
            /// ExportParameters(false) excludes the private parts, so only the modulus and exponent
            /// leave the key.
            /// </summary>
            public string ExportPublicKeyXml()
            {
                using (var rsa = new RSACng(key))
                {
                    return BuildPublicKeyXml(rsa.ExportParameters(false));
                }
            }

            public void Dispose()
            {
                key.Dispose();
            }

            /// <summary>
            /// Builds an RSAKeyValue element holding base64 Modulus and Exponent children, written
            /// on one line with no indentation or whitespace between elements.
            /// </summary>
            private static string BuildPublicKeyXml(RSAParameters parameters)
            {
                var document = new XDocument(
                    new XElement(
                        "RSAKeyValue",
                        new XElement("Modulus", Convert.ToBase64String(parameters.Modulus)),
                        new XElement("Exponent", Convert.ToBase64String(parameters.Exponent))));
                return document.ToString(SaveOptions.DisableFormatting);
            }

            /// <summary>
            /// Null becomes empty, then every character other than a letter, digit, '.', '-' or '_'
            /// becomes '_', so "My Game:1" becomes "My_Game_1". An empty result becomes "default".
            /// Non-ASCII letters pass through because IsLetterOrDigit accepts any Unicode letter.
            /// </summary>
            private static string Normalize(string value)
            {
                string safe = new string((value ?? string.Empty).ToCharArray());
                var builder = new StringBuilder(safe.Length);
                foreach (char c in safe)
                {
                    builder.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_');
                }

                return builder.Length == 0 ? "default" : builder.ToString();
            }
        }
}
