/*
 * Checks the RSA-SHA256-PKCS1 signature of product-install.manifest. The signed payload is the
 * canonical manifest JSON without its signature node (PlatformDistributionManifestCanonicalizer),
 * and the signing key must be the one whose SHA-256, taken over the UTF-8 bytes of PublicKeyXml,
 * the caller expects; the PublicKeySha256 that the signature node states is not trusted for that.
 * The trust anchor is the key hash embedded in this release, which exec.pack also declares.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.Contracts.Packs
{
    public static class ProductInstallManifestSignature
    {
        private const string SignatureSchemaVersion = "zallebex.product-install-manifest-signature.v1";
        private const string SignatureAlgorithm = "RSA-SHA256-PKCS1";

        public static ProductInstallIntegrityVerificationResult Verify(
            ProductInstallManifestDocument manifest,
            string expectedPublicKeySha256)
        {
            var signature = manifest?.Signature;
            if (signature == null
                || string.IsNullOrWhiteSpace(signature.Signature)
                || string.IsNullOrWhiteSpace(signature.PublicKeyXml))
            {
                return Fail("integrity_manifest_signature_missing", "product-install.manifest 缺少签名。");
            }

            if (!string.Equals(signature.SchemaVersion, SignatureSchemaVersion, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(signature.Algorithm, SignatureAlgorithm, StringComparison.OrdinalIgnoreCase))
            {
                return Fail("integrity_manifest_signature_invalid", "product-install.manifest 签名格式非预期。");
            }

            if (string.IsNullOrWhiteSpace(expectedPublicKeySha256)
                || !string.Equals(
                    Sha256Hex(Encoding.UTF8.GetBytes(signature.PublicKeyXml)),
                    expectedPublicKeySha256.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return Fail("integrity_manifest_signature_untrusted", "product-install.manifest 签名公钥不受信任。");
            }

            byte[] payload = PlatformDistributionManifestCanonicalizer.SerializePayload(manifest);
            if (!string.Equals(Sha256Hex(payload), signature.PayloadSha256 ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return Fail("integrity_manifest_signature_invalid", "product-install.manifest payloadSha256 不一致。");
            }

            bool valid;
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(signature.PublicKeyXml);
                    valid = rsa.VerifyData(
                        payload,
                        Convert.FromBase64String(signature.Signature),
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception exception) when (exception is CryptographicException || exception is FormatException)
            {
                valid = false;
            }

            return valid
                ? new ProductInstallIntegrityVerificationResult(true, string.Empty, string.Empty, string.Empty, 0, null)
                : Fail("integrity_manifest_signature_invalid", "product-install.manifest 签名校验失败。");
        }

        private static ProductInstallIntegrityVerificationResult Fail(string errorCode, string message)
        {
            return new ProductInstallIntegrityVerificationResult(false, errorCode, message, string.Empty, 0, null);
        }

        private static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// The manifest signing key that this release trusts, named by the SHA-256 of its public key.
    /// </summary>
    public static class ProductInstallManifestTrustAnchor
    {
        private const string EmbeddedPublicKeySha256 = "913e0cc98d9b71c4eeb5a5c756174b0ad3ff49c4c2dc5336f1ec3e4d266614b2";

        /// <summary>
        /// Always the embedded anchor: a declared value can only agree with it, never replace it.
        /// </summary>
        public static string ResolveExpectedPublicKeySha256(string declaredManifestPublicKeySha256)
        {
            return EmbeddedPublicKeySha256;
        }

        public static bool IsDeclaredAnchorConsistent(string declaredManifestPublicKeySha256)
        {
            return string.Equals(
                (declaredManifestPublicKeySha256 ?? string.Empty).Trim(),
                EmbeddedPublicKeySha256,
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
