/*
 * Plain carriers of the account service's replies, as PlatformAccountApiClient projects them, and
 * of the per-account data cache. Dates are UTC. The classes have public setters so that the
 * session store and the account data store can write and read them as JSON.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Shell.Desktop.Platform
{
    /// <summary>
    /// Outcome of one account API call. ErrorCode and Message are empty on success.
    /// </summary>
    internal sealed class PlatformAccountApiResult<T>
    {
        private PlatformAccountApiResult(bool success, T value, string errorCode, string message, bool sessionInvalid)
        {
            Success = success;
            Value = value;
            ErrorCode = errorCode ?? string.Empty;
            Message = message ?? string.Empty;
            SessionInvalid = sessionInvalid;
        }

        public bool Success { get; }
        public T Value { get; }
        public string ErrorCode { get; }
        public string Message { get; }
        /// <summary>
        /// True when the service refused the access token, so the caller must sign out.
        /// </summary>
        public bool SessionInvalid { get; }

        public static PlatformAccountApiResult<T> Succeeded(T value)
        {
            return new PlatformAccountApiResult<T>(true, value, string.Empty, string.Empty, false);
        }

        public static PlatformAccountApiResult<T> Failed(string errorCode, string message, bool sessionInvalid)
        {
            return new PlatformAccountApiResult<T>(false, default(T), errorCode, message, sessionInvalid);
        }
    }

    internal enum PlatformCatalogAvailability
    {
        Loading,
        Online,
        Cached,
        Unavailable
    }

    internal enum PlatformAccountAvailability
    {
        Loading,
        Online,
        Cached,
        Unavailable,
        SignedOut
    }

    internal enum PlatformAccountSectionAvailability
    {
        Loading,
        Online,
        Cached,
        Unavailable,
        SignedOut
    }

    internal enum PlatformProductAccountAuthorizationMode
    {
        None,
        Optional,
        RequiredBeforeEntry
    }

    /// <summary>
    /// The signed-in account and its tokens. ApplyAccountProfile edits the profile fields in place.
    /// </summary>
    internal sealed class PlatformAccountSession
    {
        public string AccountId { get; set; } = string.Empty;
        public long AccountNumber { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string AccountStatus { get; set; } = string.Empty;
        public string Locale { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
        public string SessionId { get; set; } = string.Empty;
        public string AccessToken { get; set; } = string.Empty;
        public DateTime AccessTokenExpiresAtUtc { get; set; }
        public string RefreshToken { get; set; } = string.Empty;
        public DateTime RefreshTokenExpiresAtUtc { get; set; }
    }

    internal sealed class PlatformAccountProfile
    {
        public string AccountId { get; set; } = string.Empty;
        public long AccountNumber { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Locale { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
    }

    /// <summary>
    /// One revision token per account section; a changed token means that section must be fetched.
    /// </summary>
    internal sealed class PlatformAccountState
    {
        public bool SessionValid { get; set; }
        public PlatformAccountProfile Account { get; set; }
        public string AccountRevision { get; set; } = string.Empty;
        public string LibraryRevision { get; set; } = string.Empty;
        public string EntitlementsRevision { get; set; } = string.Empty;
        public string FavoritesRevision { get; set; } = string.Empty;
        public DateTime ServerTimeUtc { get; set; }
    }

    internal sealed class PlatformAccountVerificationResult
    {
        public bool Accepted { get; set; }
        public int RetryAfterSeconds { get; set; }
    }

    internal sealed class PlatformAccountSessionSummary
    {
        public string SessionId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string PlatformVersion { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; set; }
        public DateTime LastSeenAtUtc { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        public bool Current { get; set; }
    }

    internal sealed class PlatformAccountLibraryProduct
    {
        public string ProductId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public IReadOnlyList<PlatformAccountLibraryVariant> Variants { get; set; } = Array.Empty<PlatformAccountLibraryVariant>();
    }

    internal sealed class PlatformAccountLibraryVariant
    {
        public string ClaimId { get; set; } = string.Empty;
        public string LicenseId { get; set; } = string.Empty;
        public string VariantId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string LicenseTier { get; set; } = string.Empty;
        public DateTime? ExpiresAtUtc { get; set; }
        public IReadOnlyList<string> GrantedLicenseGates { get; set; } = Array.Empty<string>();
    }

    internal sealed class PlatformAccountEntitlement
    {
        /// <summary>
        /// The service's entitlementKind, for example "universal".
        /// </summary>
        public string Kind { get; set; } = string.Empty;
        public string EntitlementId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string VariantId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Tier { get; set; } = string.Empty;
        public DateTime? ExpiresAtUtc { get; set; }
        public IReadOnlyList<string> GrantedLicenseGates { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Empty means the entitlement covers every product.
        /// </summary>
        public IReadOnlyList<string> ProductScope { get; set; } = Array.Empty<string>();
        public DateTime? ActivatedAtUtc { get; set; }
    }

    internal sealed class PlatformAccountClaim
    {
        public string ClaimId { get; set; } = string.Empty;
        public string SourceType { get; set; } = string.Empty;
        public string SourceLicenseId { get; set; } = string.Empty;
        public string ProductId { get; set; } = string.Empty;
        public string VariantId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime? ExpiresAtUtc { get; set; }
    }

    internal sealed class PlatformAccountLicenseDevice
    {
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public DateTime FirstBoundAtUtc { get; set; }
        public DateTime LastSeenAtUtc { get; set; }
        public bool Current { get; set; }
    }

    internal sealed class PlatformAccountLicenseDeviceList
    {
        public string LicenseId { get; set; } = string.Empty;
        public IReadOnlyList<PlatformAccountLicenseDevice> Devices { get; set; } = Array.Empty<PlatformAccountLicenseDevice>();
        public PlatformAccountLicenseDeviceUnbindPolicy UnbindPolicy { get; set; } = new PlatformAccountLicenseDeviceUnbindPolicy();
        public DateTime ServerTimeUtc { get; set; }
    }

    internal sealed class PlatformAccountLicenseDeviceUnbindPolicy
    {
        public int DailyLimit { get; set; }
        public int UsedCount { get; set; }
        public int RemainingCount { get; set; }
        public DateTime WindowStartUtc { get; set; }
        public DateTime NextResetAtUtc { get; set; }
        public string TimeZoneId { get; set; } = string.Empty;
        public int ResetHour { get; set; }
    }

    internal sealed class PlatformAccountLicenseUnbindResult
    {
        public string LicenseId { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public PlatformAccountLicenseDeviceUnbindPolicy UnbindPolicy { get; set; } = new PlatformAccountLicenseDeviceUnbindPolicy();
        public DateTime ServerTimeUtc { get; set; }
    }

    /// <summary>
    /// Describes this installation to the account service; sent as the "client" member of the
    /// sign-in, registration and refresh bodies.
    /// </summary>
    internal sealed class PlatformAccountClientContext
    {
        public string InstallationId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string PlatformVersion { get; set; } = string.Empty;
        public string Locale { get; set; } = string.Empty;

        public Dictionary<string, object> ToRequest()
        {
            return new Dictionary<string, object>
            {
                ["installationId"] = InstallationId ?? string.Empty,
                ["deviceName"] = DeviceName ?? string.Empty,
                ["platformVersion"] = PlatformVersion ?? string.Empty,
                ["locale"] = Locale ?? string.Empty
            };
        }
    }

    /// <summary>
    /// The last synced account sections and their revision tokens, stored per account.
    /// </summary>
    internal sealed class PlatformAccountDataCache
    {
        public string AccountId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public List<PlatformAccountLibraryProduct> Library { get; set; } = new List<PlatformAccountLibraryProduct>();
        public List<PlatformAccountEntitlement> Entitlements { get; set; } = new List<PlatformAccountEntitlement>();
        public List<string> FavoriteProductIds { get; set; } = new List<string>();
        public string AccountRevision { get; set; } = string.Empty;
        public string LibraryRevision { get; set; } = string.Empty;
        public string EntitlementsRevision { get; set; } = string.Empty;
        public string FavoritesRevision { get; set; } = string.Empty;
        public DateTime? UpdatedAtUtc { get; set; }
    }
}
