/*
 * Holds the release-signing public keys the platform trusts, by signing key id. VerifySignature
 * checks a base64 RSA-SHA256 signature with PKCS#1 v1.5 padding and throws CryptographicException
 * for an unknown key id, malformed base64 or a signature that does not match.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ZalleBex.PlatformCore;

/// <summary>
/// The release-signing public keys the platform trusts, by signing key id. Signatures are
/// RSA-SHA256 with PKCS#1 v1.5 padding, the algorithm the signed manifests name.
/// </summary>
public sealed class PlatformTrustKeyRing
{
    private readonly Dictionary<string, byte[]> publicKeys;

    internal PlatformTrustKeyRing(IDictionary<string, byte[]> subjectPublicKeyInfos)
    {
        publicKeys = new Dictionary<string, byte[]>(subjectPublicKeyInfos, StringComparer.Ordinal);
    }

    /// <summary>
    /// Throws CryptographicException when the key id is unknown or the signature does not match.
    /// </summary>
    public void VerifySignature(string signingKeyId, byte[] payload, string signatureBase64)
    {
        if (!publicKeys.TryGetValue(signingKeyId ?? string.Empty, out var subjectPublicKeyInfo))
        {
            throw new CryptographicException("签名密钥不受信任: " + signingKeyId);
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64 ?? string.Empty);
        }
        catch (FormatException exception)
        {
            throw new CryptographicException("签名值不是有效 base64。", exception);
        }

        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("签名校验失败。");
        }
    }
}
