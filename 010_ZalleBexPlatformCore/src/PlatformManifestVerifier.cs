/*
 * Accepts a signed platform update manifest only when it is well formed (PlatformDistributionValidator,
 * which also recomputes the canonical payload hash), signed by a trusted key over that canonical
 * payload, not expired, and not older than the release already accepted. The same release sequence
 * is accepted again only for the very same manifest bytes.
 */
using System;
using System.IO;
using ZalleBex.Contracts.Platform;

namespace ZalleBex.PlatformCore;

public sealed class PlatformManifestVerifier
{
    private readonly PlatformTrustKeyRing keyRing;

    public PlatformManifestVerifier(PlatformTrustKeyRing keyRing)
    {
        this.keyRing = keyRing ?? throw new ArgumentNullException(nameof(keyRing));
    }

    /// <summary>
    /// Throws InvalidDataException for a malformed, expired or conflicting manifest,
    /// CryptographicException for a bad signature and PlatformReleaseSequenceDowngradeException
    /// for a release older than acceptedReleaseSequence.
    /// </summary>
    public void Verify(
        PlatformUpdateManifestDocument manifest,
        string rawManifestSha256,
        DateTime nowUtc,
        long acceptedReleaseSequence,
        string acceptedManifestSha256,
        bool allowExpiredManifest = false)
    {
        PlatformDistributionValidator.Validate(manifest).ThrowIfInvalid();
        keyRing.VerifySignature(
            manifest.Signature.SigningKeyId,
            PlatformDistributionManifestCanonicalizer.SerializePayload(manifest),
            manifest.Signature.Signature);
        if (!allowExpiredManifest && nowUtc.ToUniversalTime() >= manifest.Release.ExpiresAtUtc)
        {
            throw new InvalidDataException("平台更新清单已过期（" + manifest.Release.ExpiresAtUtc.ToString("u") + "）。");
        }

        var incoming = manifest.Release.ReleaseSequence;
        if (incoming < acceptedReleaseSequence)
        {
            throw new PlatformReleaseSequenceDowngradeException(acceptedReleaseSequence, incoming);
        }

        if (incoming == acceptedReleaseSequence &&
            !string.IsNullOrWhiteSpace(acceptedManifestSha256) &&
            !string.Equals(acceptedManifestSha256, rawManifestSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("相同 releaseSequence 对应了不同 manifest，已拒绝安装。");
        }
    }
}

public sealed class PlatformReleaseSequenceDowngradeException : Exception
{
    public PlatformReleaseSequenceDowngradeException(long acceptedReleaseSequence, long incomingReleaseSequence)
        : base("平台更新的 releaseSequence " + incomingReleaseSequence + " 低于已安装的 " + acceptedReleaseSequence + "，已拒绝降级。")
    {
        AcceptedReleaseSequence = acceptedReleaseSequence;
        IncomingReleaseSequence = incomingReleaseSequence;
    }

    public long AcceptedReleaseSequence { get; }

    public long IncomingReleaseSequence { get; }
}
