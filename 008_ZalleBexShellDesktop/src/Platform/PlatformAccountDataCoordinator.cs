/*
 * Immutable carriers that pass account data to the rest of the client: event args naming the
 * products an authorization change touches, a snapshot of catalog and account state, success or
 * failure results, a claim outcome with refresh flags, and a list of sessions. Constructors
 * replace null collections and strings with empty ones, so consumers can enumerate and read them
 * without null checks. Nothing here loads or changes data; values are set once in constructors and
 * are only read afterwards. The shorter snapshot constructor derives all three section
 * availabilities from the single account availability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalleBex.Shell.Desktop.GameLibrary;

namespace ZalleBex.Shell.Desktop.Platform
{
    /// <summary>
    /// Tells listeners which product ids an authorization change affects, or that every product is
    /// affected.
    /// </summary>
    internal sealed class PlatformAccountAuthorizationChangedEventArgs : EventArgs
    {
        public PlatformAccountAuthorizationChangedEventArgs(
            IReadOnlyCollection<string> affectedProductIds,
            bool affectsAllProducts)
        {
            // Drops null and whitespace ids and removes case-insensitive duplicates, keeping the
            // first spelling, so {"A", "a", " ", null} becomes {"A"}. Ids are not trimmed, so " A"
            // and "A" both stay.
            AffectedProductIds = (affectedProductIds ?? Array.Empty<string>())
                .Where(productId => !string.IsNullOrWhiteSpace(productId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            AffectsAllProducts = affectsAllProducts;
        }

        public IReadOnlyCollection<string> AffectedProductIds { get; }
        public bool AffectsAllProducts { get; }

        /// <summary>
        /// Returns true for any id, even null, when AffectsAllProducts is set. Otherwise it does a
        /// case-insensitive lookup, and a null id never matches because nulls were filtered out
        /// above.
        /// </summary>
        public bool AffectsProduct(string productId)
        {
            return AffectsAllProducts || AffectedProductIds.Any(value =>
                string.Equals(value, productId, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class PlatformDataSnapshot
    {
        /// <summary>
        /// Gives the library, entitlements and favourites sections the same availability, mapped
        /// from accountAvailability. Use the full constructor when those sections can differ.
        /// </summary>
        public PlatformDataSnapshot(
            IReadOnlyList<GameLibraryProduct> products,
            PlatformAccountSession session,
            IReadOnlyList<PlatformAccountLibraryProduct> accountLibrary,
            IReadOnlyList<PlatformAccountEntitlement> entitlements,
            IReadOnlyCollection<string> favoriteProductIds,
            PlatformCatalogAvailability catalogAvailability,
            PlatformAccountAvailability accountAvailability,
            string catalogMessage,
            string accountMessage,
            DateTime? accountDataUpdatedAtUtc,
            bool isBusy,
            PlatformPurchaseLinks purchaseLinks = null)
            : this(
                products,
                session,
                accountLibrary,
                entitlements,
                favoriteProductIds,
                catalogAvailability,
                accountAvailability,
                ToSectionAvailability(accountAvailability),
                ToSectionAvailability(accountAvailability),
                ToSectionAvailability(accountAvailability),
                catalogMessage,
                accountMessage,
                accountDataUpdatedAtUtc,
                isBusy,
                purchaseLinks)
        {
        }

        public PlatformDataSnapshot(
            IReadOnlyList<GameLibraryProduct> products,
            PlatformAccountSession session,
            IReadOnlyList<PlatformAccountLibraryProduct> accountLibrary,
            IReadOnlyList<PlatformAccountEntitlement> entitlements,
            IReadOnlyCollection<string> favoriteProductIds,
            PlatformCatalogAvailability catalogAvailability,
            PlatformAccountAvailability accountAvailability,
            PlatformAccountSectionAvailability accountLibraryAvailability,
            PlatformAccountSectionAvailability entitlementsAvailability,
            PlatformAccountSectionAvailability favoritesAvailability,
            string catalogMessage,
            string accountMessage,
            DateTime? accountDataUpdatedAtUtc,
            bool isBusy,
            PlatformPurchaseLinks purchaseLinks = null)
        {
            // Lists become empty arrays when null, but Session is kept as given because IsSignedIn
            // relies on it being null.
            Products = products ?? Array.Empty<GameLibraryProduct>();
            Session = session;
            AccountLibrary = accountLibrary ?? Array.Empty<PlatformAccountLibraryProduct>();
            Entitlements = entitlements ?? Array.Empty<PlatformAccountEntitlement>();
            FavoriteProductIds = favoriteProductIds ?? Array.Empty<string>();
            CatalogAvailability = catalogAvailability;
            AccountAvailability = accountAvailability;
            AccountLibraryAvailability = accountLibraryAvailability;
            EntitlementsAvailability = entitlementsAvailability;
            FavoritesAvailability = favoritesAvailability;
            CatalogMessage = catalogMessage ?? string.Empty;
            AccountMessage = accountMessage ?? string.Empty;
            AccountDataUpdatedAtUtc = accountDataUpdatedAtUtc;
            IsBusy = isBusy;
            PurchaseLinks = purchaseLinks ?? PlatformPurchaseLinks.Empty;
        }

        public IReadOnlyList<GameLibraryProduct> Products { get; }
        public PlatformAccountSession Session { get; }
        public IReadOnlyList<PlatformAccountLibraryProduct> AccountLibrary { get; }
        public IReadOnlyList<PlatformAccountEntitlement> Entitlements { get; }
        public IReadOnlyCollection<string> FavoriteProductIds { get; }
        public PlatformCatalogAvailability CatalogAvailability { get; }
        public PlatformAccountAvailability AccountAvailability { get; }
        public PlatformAccountSectionAvailability AccountLibraryAvailability { get; }
        public PlatformAccountSectionAvailability EntitlementsAvailability { get; }
        public PlatformAccountSectionAvailability FavoritesAvailability { get; }
        public string CatalogMessage { get; }
        public string AccountMessage { get; }
        public DateTime? AccountDataUpdatedAtUtc { get; }
        public bool IsBusy { get; }
        public PlatformPurchaseLinks PurchaseLinks { get; }
        /// <summary>
        /// Depends only on Session, so a snapshot can report signed in even when
        /// AccountAvailability says otherwise.
        /// </summary>
        public bool IsSignedIn => Session != null;

        private static PlatformAccountSectionAvailability ToSectionAvailability(
            PlatformAccountAvailability availability)
        {
            // Maps members with the same names one to one; any other value falls to SignedOut.
            switch (availability)
            {
                case PlatformAccountAvailability.Loading:
                    return PlatformAccountSectionAvailability.Loading;
                case PlatformAccountAvailability.Online:
                    return PlatformAccountSectionAvailability.Online;
                case PlatformAccountAvailability.Cached:
                    return PlatformAccountSectionAvailability.Cached;
                case PlatformAccountAvailability.Unavailable:
                    return PlatformAccountSectionAvailability.Unavailable;
                default:
                    return PlatformAccountSectionAvailability.SignedOut;
            }
        }
    }

    /// <summary>
    /// Result of an account operation that has no value, with an optional message and a retry delay
    /// in seconds.
    /// </summary>
    internal sealed class PlatformOperationResult
    {
        private PlatformOperationResult(bool success, string message, int retryAfterSeconds)
        {
            Success = success;
            Message = message ?? string.Empty;
            // Negative delays are clamped, so -5 becomes 0. Failed always passes 0, so only
            // success results carry a delay.
            RetryAfterSeconds = Math.Max(0, retryAfterSeconds);
        }

        public bool Success { get; }
        public string Message { get; }
        public int RetryAfterSeconds { get; }

        public static PlatformOperationResult Succeeded(string message = null, int retryAfterSeconds = 0)
        {
            return new PlatformOperationResult(true, message, retryAfterSeconds);
        }

        public static PlatformOperationResult Failed(string message)
        {
            return new PlatformOperationResult(false, message, 0);
        }
    }

    internal sealed class PlatformOperationResult<T>
    {
        private PlatformOperationResult(
            bool success,
            T value,
            string message)
        {
            Success = success;
            Value = value;
            Message = message ?? string.Empty;
        }

        public bool Success { get; }
        public T Value { get; }
        public string Message { get; }

        public static PlatformOperationResult<T> Succeeded(T value, string message = null)
        {
            return new PlatformOperationResult<T>(true, value, message);
        }

        public static PlatformOperationResult<T> Failed(string message)
        {
            // On failure Value is default(T), which is null or zero, so callers must check Success
            // before reading it.
            return new PlatformOperationResult<T>(false, default(T), message);
        }
    }

    internal sealed class PlatformClaimOutcome
    {
        public PlatformClaimOutcome(
            PlatformAccountClaim claim,
            bool libraryRefreshed,
            bool entitlementsRefreshed,
            bool accountDataFullyRefreshed)
        {
            // A claim is required. IsUniversal reads it without a null check.
            Claim = claim ?? throw new ArgumentNullException(nameof(claim));
            LibraryRefreshed = libraryRefreshed;
            EntitlementsRefreshed = entitlementsRefreshed;
            AccountDataFullyRefreshed = accountDataFullyRefreshed;
        }

        public PlatformAccountClaim Claim { get; }
        public bool LibraryRefreshed { get; }
        public bool EntitlementsRefreshed { get; }
        public bool AccountDataFullyRefreshed { get; }
        /// <summary>
        /// Case-insensitive match of SourceType against the literal; a null SourceType gives false.
        /// </summary>
        public bool IsUniversal => string.Equals(
            Claim.SourceType,
            "universal-license-code",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps the session summaries shown for account security; a null list becomes empty.
    /// </summary>
    internal sealed class PlatformAccountSecurityData
    {
        public PlatformAccountSecurityData(IReadOnlyList<PlatformAccountSessionSummary> sessions)
        {
            Sessions = sessions ?? Array.Empty<PlatformAccountSessionSummary>();
        }

        public IReadOnlyList<PlatformAccountSessionSummary> Sessions { get; }
    }
}
