/*
 * Coordinates the storefront's catalog and the signed-in account's data, and publishes the merged
 * result as an immutable PlatformDataSnapshot. Every public operation first waits on
 * operationGate. It then changes the private fields and calls Publish, which rebuilds Current and
 * raises SnapshotChanged. Session failures go through HandleSessionInvalid or SetSignedOutState,
 * and the account-level ones also raise AccountAuthorizationChanged. Account data is cached per
 * account and refreshed in two ways: all at once by RefreshAccountDataInternalAsync, or only when
 * the server's state revisions differ from the stored ones. Until InitializeAsync or a login sets
 * session, account operations report the user as signed out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.GameLibrary;
using ZalleBex.Shell.Desktop.Licensing;

namespace ZalleBex.Shell.Desktop.Platform
{
    /// <summary>
    /// All mutable state is private, so callers only read Current or subscribe to the two events.
    /// Awaits use ConfigureAwait(false), so Publish and both events can fire on a thread-pool
    /// thread, and UI subscribers need to marshal to their own dispatcher.
    /// </summary>
    internal sealed class PlatformDataCoordinator
    {
        /// <summary>
        /// Minimum gap between unforced state checks. Example: with a check stamped at 10:00:00, an
        /// unforced call at 10:00:10 returns at once, while one at 10:00:16 goes to the server.
        /// </summary>
        private static readonly TimeSpan AccountStateCheckInterval = TimeSpan.FromSeconds(15d);

        private readonly PlatformRuntimeContext runtimeContext;
        private readonly DesktopGameLibraryService catalogService;
        private readonly PlatformAccountApiClient accountApiClient;
        private readonly PlatformAccountSessionCoordinator sessionCoordinator;
        private readonly PlatformAccountDataStore accountDataStore;
        private readonly PlatformFavoriteStore favoriteStore;
        /// <summary>
        /// Serializes every public operation, since initial and maximum count 1 make it a mutex.
        /// SemaphoreSlim is not reentrant, so code that holds it must call the private Core or
        /// Internal helpers and never another gated public method, or it would wait on itself
        /// forever.
        /// </summary>
        private readonly SemaphoreSlim operationGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Null means signed out. Restores replace this reference, while ApplyAccountProfile edits
        /// the current instance in place before saving it.
        /// </summary>
        private PlatformAccountSession? session;
        private IReadOnlyList<GameLibraryProduct> products = Array.Empty<GameLibraryProduct>();
        private PlatformPurchaseLinks purchaseLinks = PlatformPurchaseLinks.Empty;
        private IReadOnlyList<PlatformAccountLibraryProduct> accountLibrary = Array.Empty<PlatformAccountLibraryProduct>();
        private IReadOnlyList<PlatformAccountEntitlement> entitlements = Array.Empty<PlatformAccountEntitlement>();
        /// <summary>
        /// Case-insensitive set. When signed out it mirrors the guest favorites in favoriteStore;
        /// when signed in it holds the server's list.
        /// </summary>
        private HashSet<string> favoriteProductIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These availability values feed each snapshot. SetSignedOutState forces all the account
        /// ones to SignedOut.
        /// </summary>
        private PlatformCatalogAvailability catalogAvailability;
        private PlatformAccountAvailability accountAvailability;
        private PlatformAccountSectionAvailability accountLibraryAvailability;
        private PlatformAccountSectionAvailability entitlementsAvailability;
        private PlatformAccountSectionAvailability favoritesAvailability;
        private string catalogMessage = string.Empty;
        private string accountMessage = string.Empty;
        /// <summary>
        /// When the account sections were last fetched or loaded from cache. Null means nothing was
        /// ever stored, which makes a failed section show Unavailable instead of Cached.
        /// </summary>
        private DateTime? accountDataUpdatedAtUtc;
        private bool isBusy;
        /// <summary>
        /// MinValue guarantees that the first unforced check runs; ResetStateRevisions sets it back
        /// to MinValue.
        /// </summary>
        private DateTime lastAccountStateCheckAtUtc = DateTime.MinValue;
        /// <summary>
        /// Last server revision token seen for each section. Empty means no baseline, which
        /// SameRevision treats as changed, so the next state check refetches everything.
        /// </summary>
        private string accountRevision = string.Empty;
        private string libraryRevision = string.Empty;
        private string entitlementsRevision = string.Empty;
        private string favoritesRevision = string.Empty;
        /// <summary>
        /// Product and variant whose authorization the caller cares about. They are used only to
        /// decide whether a library or entitlement change should raise a per-product
        /// AccountAuthorizationChanged.
        /// </summary>
        private string activeProductId = string.Empty;
        private string activeVariantId = string.Empty;

        /// <summary>
        /// Builds the service clients from the runtime context's URLs, seeds favorites from the
        /// guest store, and sets Current so readers have a snapshot before any load. No network
        /// call is made here; network work starts in InitializeAsync or a login.
        /// </summary>
        public PlatformDataCoordinator(ProductDefinition product, PlatformRuntimeContext runtimeContext)
        {
            // A null context throws immediately; the rest of the constructor reads URLs and the
            // client context from it.
            this.runtimeContext = runtimeContext ?? throw new ArgumentNullException(nameof(runtimeContext));
            catalogService = new DesktopGameLibraryService(product, runtimeContext.PublicCatalogUrl);
            accountApiClient = new PlatformAccountApiClient(runtimeContext.LicenseServiceUrl);
            sessionCoordinator = new PlatformAccountSessionCoordinator(accountApiClient, runtimeContext.CreateAccountClientContext(), new PlatformAccountSessionStore(null));
            accountDataStore = new PlatformAccountDataStore(null);
            favoriteStore = new PlatformFavoriteStore();
            favoriteProductIds = new HashSet<string>(favoriteStore.GetAll(), StringComparer.OrdinalIgnoreCase);
            Current = CreateSnapshot();
        }

        public event EventHandler? SnapshotChanged;

        public event EventHandler<PlatformAccountAuthorizationChangedEventArgs>? AccountAuthorizationChanged;

        /// <summary>
        /// Replaced as a whole by Publish. Each snapshot holds array copies of the lists, so a
        /// reader's snapshot does not change under it.
        /// </summary>
        public PlatformDataSnapshot Current { get; private set; }

        public PlatformRuntimeContext RuntimeContext => runtimeContext;

        /// <summary>
        /// Not guarded by operationGate. Values are trimmed and null becomes empty. An empty
        /// product id turns off the per-product change detection in HasActiveProductLibraryChanged
        /// and HasActiveProductEntitlementsChanged.
        /// </summary>
        public void SetActiveProductAuthorizationScope(string? productId, string? variantId)
        {
            activeProductId = (productId ?? string.Empty).Trim();
            activeVariantId = (variantId ?? string.Empty).Trim();
        }

        /// <summary>
        /// Startup order: show the cached session and cached account data at once, then fetch the
        /// catalog and restore the session in parallel, then reconcile with the server. One publish
        /// happens before any network result, so offline data can render first.
        /// </summary>
        public async Task InitializeAsync()
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                isBusy = true;
                catalogAvailability = PlatformCatalogAvailability.Loading;
                // The cached session is provisional until RestoreAsync below returns. Its
                // AccountId is kept so that its cached data can be deleted if the restore fails.
                session = sessionCoordinator.LoadCached();
                var cachedAccountId = session?.AccountId;
                if (session is not null)
                {
                    accountAvailability = PlatformAccountAvailability.Loading;
                    accountLibraryAvailability = PlatformAccountSectionAvailability.Loading;
                    entitlementsAvailability = PlatformAccountSectionAvailability.Loading;
                    favoritesAvailability = PlatformAccountSectionAvailability.Loading;
                    // Fills the library, entitlements, favorites and revision baselines from the
                    // store, so the first publish shows the last synced account data.
                    ApplyAccountCache(accountDataStore.Load(session.AccountId));
                }
                else
                {
                    SetSignedOutState();
                }

                // First publish: the catalog shows Loading, and the account shows either cached
                // data or the signed-out view.
                Publish();

                // Both tasks start before either is awaited, so the catalog download and the
                // session restore overlap.
                var catalogTask = catalogService.LoadAsync();
                var restoreTask = session is not null ? sessionCoordinator.RestoreAsync() : Task.FromResult<PlatformAccountSession?>(null);
                var catalogResult = await catalogTask.ConfigureAwait(false);
                ApplyCatalogResult(catalogResult);
                // A null result means the cached session could not be restored. The stale
                // account's cached data is then deleted and the user is shown as signed out.
                session = await restoreTask.ConfigureAwait(false);
                if (session is null)
                {
                    // Only when a cached session existed; a guest start has no account cache to
                    // delete.
                    if (!string.IsNullOrWhiteSpace(cachedAccountId))
                    {
                        accountDataStore.Clear(cachedAccountId);
                    }

                    SetSignedOutState();
                }
                else
                {
                    // Reloaded against the restored session. ApplyAccountCache resets everything
                    // if the stored cache belongs to a different AccountId.
                    ApplyAccountCache(accountDataStore.Load(session.AccountId));
                    // Forced so the 15-second throttle cannot skip it. initialLoad lets a failed
                    // state call still trigger a full refresh when no revision baseline exists,
                    // and guest favorites are offered for merging.
                    await CheckForAccountChangesCoreAsync(force: true, mergeGuestFavorites: true, initialLoad: true).ConfigureAwait(false);
                    // Runs last, so a persistence-failure message survives the account check,
                    // which may have rewritten accountMessage.
                    ApplySessionPersistenceWarning();
                }

                isBusy = false;
                Publish();
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Manual reload of the catalog and account data. Unlike the state check, it always
        /// refetches all three account sections when signed in, and it does not reload the disk
        /// cache first.
        /// </summary>
        public async Task RefreshAsync()
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                isBusy = true;
                catalogAvailability = PlatformCatalogAvailability.Loading;
                if (session is not null)
                {
                    accountAvailability = PlatformAccountAvailability.Loading;
                    accountLibraryAvailability = PlatformAccountSectionAvailability.Loading;
                    entitlementsAvailability = PlatformAccountSectionAvailability.Loading;
                    favoritesAvailability = PlatformAccountSectionAvailability.Loading;
                }

                Publish();

                var catalogTask = catalogService.LoadAsync();
                // For a guest, the restore step is a completed null task and is never awaited.
                var restoreTask = session is not null ? sessionCoordinator.RestoreAsync() : Task.FromResult<PlatformAccountSession?>(null);
                var catalogResult = await catalogTask.ConfigureAwait(false);
                ApplyCatalogResult(catalogResult);
                if (session is not null)
                {
                    // Captured before session is overwritten, so the old account's cache can still
                    // be cleared.
                    var cachedAccountId = session.AccountId;
                    session = await restoreTask.ConfigureAwait(false);
                    if (session is null)
                    {
                        accountDataStore.Clear(cachedAccountId);
                        SetSignedOutState("登录状态已失效，请重新登录。");
                        // Raised with the default arguments, which mark all products as affected.
                        NotifyAccountAuthorizationChanged();
                    }
                    else
                    {
                        // Guest favorites are not merged here; merging happens only at
                        // initialization and login.
                        await RefreshAccountDataInternalAsync(mergeGuestFavorites: false).ConfigureAwait(false);
                        ApplySessionPersistenceWarning();
                    }
                }

                isBusy = false;
                Publish();
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Throttled entry point. The first time test avoids queuing on the gate when a check ran
        /// recently. The core repeats the test after the gate is acquired, because another caller
        /// may have finished a check while this one waited.
        /// </summary>
        public async Task CheckForAccountChangesAsync(bool force = false)
        {
            if (!force && DateTime.UtcNow - lastAccountStateCheckAtUtc < AccountStateCheckInterval)
            {
                return;
            }

            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await CheckForAccountChangesCoreAsync(force: force, mergeGuestFavorites: false, initialLoad: false).ConfigureAwait(false);
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Compares the server's four revision tokens with the stored ones and refetches only when
        /// one differs or a baseline is missing. initialLoad is true only when called from
        /// InitializeAsync and AuthenticateAsync.
        /// </summary>
        private async Task CheckForAccountChangesCoreAsync(bool force, bool mergeGuestFavorites, bool initialLoad)
        {
            if (!force && DateTime.UtcNow - lastAccountStateCheckAtUtc < AccountStateCheckInterval)
            {
                return;
            }

            // Guests have no account state to check.
            if (session is null)
            {
                return;
            }

            if (!force && DateTime.UtcNow - lastAccountStateCheckAtUtc < AccountStateCheckInterval)
            {
                return;
            }

            // May refresh an expiring token. If that fails, the user is already signed out and
            // only a publish is needed.
            if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
            {
                Publish();
                return;
            }

            // Stamped before the request, so a failed or slow state call still counts toward the
            // 15-second throttle.
            lastAccountStateCheckAtUtc = DateTime.UtcNow;
            var state = await accountApiClient.GetStateAsync(session.AccessToken).ConfigureAwait(false);
            // Either the transport flagged the session or the server reported SessionValid false.
            // Both sign the user out and clear the account cache.
            if (state.SessionInvalid || state.Value?.SessionValid == false)
            {
                HandleSessionInvalid(invalid: true);
                Publish();
                return;
            }

            // Network or server failure: the data is kept, and every section shows Cached if
            // anything was ever stored, otherwise Unavailable.
            if (!state.Success || state.Value is null)
            {
                // On first load without a complete baseline, a full refresh is attempted anyway,
                // so a fresh login is not left empty just because the state endpoint failed. The
                // section availabilities set by that refresh are then replaced by the blanket
                // values below.
                if (initialLoad && HasMissingStateRevisionBaseline())
                {
                    await RefreshAccountDataInternalAsync(mergeGuestFavorites: true).ConfigureAwait(false);
                }

                accountAvailability = accountDataUpdatedAtUtc.HasValue
                    ? PlatformAccountAvailability.Cached
                    : PlatformAccountAvailability.Unavailable;
                accountLibraryAvailability = accountDataUpdatedAtUtc.HasValue
                    ? PlatformAccountSectionAvailability.Cached
                    : PlatformAccountSectionAvailability.Unavailable;
                entitlementsAvailability = accountLibraryAvailability;
                favoritesAvailability = accountLibraryAvailability;
                accountMessage = accountDataUpdatedAtUtc.HasValue
                    ? "网络暂时不可用，当前显示上次同步的账号数据。"
                    : "账号状态暂时无法同步，请检查网络后重试。";
                Publish();
                return;
            }

            var nextState = state.Value;
            // SameRevision returns false when the stored token is blank, so a missing baseline
            // also marks each section as changed.
            var baselineMissing = HasMissingStateRevisionBaseline();
            var accountChanged = !SameRevision(accountRevision, nextState.AccountRevision);
            var libraryChanged = !SameRevision(libraryRevision, nextState.LibraryRevision);
            var entitlementsChanged = !SameRevision(entitlementsRevision, nextState.EntitlementsRevision);
            var favoritesChanged = !SameRevision(favoritesRevision, nextState.FavoritesRevision);
            // Counted only when merging is requested. Any guest favorites then force a refresh so
            // that they can be uploaded.
            var hasGuestFavorites = mergeGuestFavorites && favoriteStore.GetAll().Count > 0;
            if (baselineMissing || accountChanged || libraryChanged || entitlementsChanged || favoritesChanged || hasGuestFavorites)
            {
                // Captured before the refresh replaces the lists, so the active product's
                // signature can be compared before and after.
                var previousLibrary = accountLibrary;
                var previousEntitlements = entitlements;
                var refresh = await RefreshAccountDataInternalAsync(mergeGuestFavorites).ConfigureAwait(false);
                // Profile data comes from the state response itself, not from the refresh; the
                // persisted flag is ignored here.
                if (accountChanged && nextState.Account is not null)
                {
                    ApplyAccountProfile(nextState.Account, out _);
                }

                // Each revision advances only if its section actually loaded. A section that
                // failed keeps its old token, so the next check sees it as changed and fetches it
                // again.
                if (refresh.LibraryOnline)
                {
                    libraryRevision = nextState.LibraryRevision;
                }

                if (refresh.EntitlementsOnline)
                {
                    entitlementsRevision = nextState.EntitlementsRevision;
                }

                if (refresh.FavoritesOnline)
                {
                    favoritesRevision = nextState.FavoritesRevision;
                }

                // The account revision moves only when all three sections succeeded, so any
                // partial failure leaves the whole account marked as changed for the next check.
                if (refresh.FullyOnline)
                {
                    accountRevision = nextState.AccountRevision;
                }

                // Persists the advanced revisions; RefreshAccountDataInternalAsync saved the cache
                // before they were updated.
                SaveAccountCache();

                // Only library and entitlement changes affect authorization; favorites changes
                // never do.
                var contentChanged = libraryChanged || entitlementsChanged;
                // Content is reliable when every changed section was refetched. Example: the
                // library revision changed but GetLibraryAsync failed, so contentReliable is
                // false, and a notification goes out because the client cannot tell whether access
                // was lost.
                var contentReliable = (!libraryChanged || refresh.LibraryOnline) &&
                                      (!entitlementsChanged || refresh.EntitlementsOnline);
                // True only when a changed section that was refetched successfully altered the
                // active product's signature. Ownership changes for other products are ignored.
                var activeAgentAuthorizationChanged =
                    (libraryChanged && refresh.LibraryOnline && HasActiveProductLibraryChanged(previousLibrary, accountLibrary)) ||
                    (entitlementsChanged && refresh.EntitlementsOnline && HasActiveProductEntitlementsChanged(previousEntitlements, entitlements));
                // Skipped when the baseline was missing, because then every section counts as
                // changed and there is no earlier state to compare against, as on first login or
                // after a reset.
                if (!baselineMissing && contentChanged && (!contentReliable || activeAgentAuthorizationChanged))
                {
                    // Notifies only the active product. If activeProductId is empty, the array
                    // holds an empty string.
                    NotifyAccountAuthorizationChanged(new[] { activeProductId }, affectsAllProducts: false);
                }
            }
            else
            {
                // Nothing changed, so the cached data is current and the sections are marked
                // Online without fetching.
                accountAvailability = PlatformAccountAvailability.Online;
                accountLibraryAvailability = PlatformAccountSectionAvailability.Online;
                entitlementsAvailability = PlatformAccountSectionAvailability.Online;
                favoritesAvailability = PlatformAccountSectionAvailability.Online;
                accountMessage = string.Empty;
            }

            Publish();
        }

        /// <summary>
        /// Login and registration share AuthenticateAsync, which takes the gate and installs the
        /// returned session. The client context is created inside the lambda, so it is built only
        /// once the gate is held.
        /// </summary>
        public Task<PlatformOperationResult> LoginAsync(string email, string password)
        {
            return AuthenticateAsync(() => accountApiClient.LoginAsync(
                email,
                password,
                runtimeContext.CreateAccountClientContext()));
        }

        public Task<PlatformOperationResult> RegisterAsync(string username, string email, string password, string verificationCode)
        {
            return AuthenticateAsync(() => accountApiClient.RegisterAsync(
                username,
                email,
                password,
                verificationCode,
                runtimeContext.CreateAccountClientContext()));
        }

        /// <summary>
        /// Needs no session. Success requires both a transport success and Accepted true. The
        /// server's retry delay goes back in the result alongside the formatted message.
        /// </summary>
        public async Task<PlatformOperationResult> SendRegistrationCodeAsync(string email)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var result = await accountApiClient.SendVerificationCodeAsync(
                        "register",
                        email,
                        runtimeContext.Locale)
                    .ConfigureAwait(false);
                return result.Success && result.Value?.Accepted == true
                    ? PlatformOperationResult.Succeeded(FormatVerificationSentMessage(result.Value.RetryAfterSeconds), retryAfterSeconds: result.Value.RetryAfterSeconds)
                    : PlatformOperationResult.Failed(PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message));
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Same flow as registration codes, but with the password-reset purpose.
        /// </summary>
        public async Task<PlatformOperationResult> SendPasswordResetCodeAsync(string email)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var result = await accountApiClient.SendVerificationCodeAsync(
                        "password-reset",
                        email,
                        runtimeContext.Locale)
                    .ConfigureAwait(false);
                return result.Success && result.Value?.Accepted == true
                    ? PlatformOperationResult.Succeeded(FormatVerificationSentMessage(result.Value.RetryAfterSeconds), retryAfterSeconds: result.Value.RetryAfterSeconds)
                    : PlatformOperationResult.Failed(PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message));
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// result.Value is a boolean, and false counts as failure even when the call itself
        /// succeeded. The session is not touched, since the user may be signed out.
        /// </summary>
        public async Task<PlatformOperationResult> ResetPasswordAsync(string email, string verificationCode, string newPassword)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var result = await accountApiClient.ResetPasswordAsync(email, verificationCode, newPassword).ConfigureAwait(false);
                return result.Success && result.Value
                    ? PlatformOperationResult.Succeeded("密码已重置，请使用新密码登录。", retryAfterSeconds: 0)
                    : PlatformOperationResult.Failed(PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message));
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Redeems an activation code. It is first tried as a product licence code, and only a
        /// not-found answer makes it retry as a universal code. After success, all account sections
        /// are refetched, so the outcome can say which of them are up to date.
        /// </summary>
        public async Task<PlatformOperationResult<PlatformClaimOutcome>> ClaimAsync(string code)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    return PlatformOperationResult<PlatformClaimOutcome>.Failed("请先登录账号。");
                }

                // All sections show Loading and are published before the network call.
                isBusy = true;
                accountAvailability = PlatformAccountAvailability.Loading;
                accountLibraryAvailability = PlatformAccountSectionAvailability.Loading;
                entitlementsAvailability = PlatformAccountSectionAvailability.Loading;
                favoritesAvailability = PlatformAccountSectionAvailability.Loading;
                Publish();
                // session! is non-null because EnsureAccessSessionAsync just returned true while
                // the gate was held. The device id and fingerprint from the runtime context go
                // with the claim; no product or variant scope is sent.
                var result = await accountApiClient.ClaimAsync(session!.AccessToken, "product-license-code", code, productId: null, variantId: null, deviceId: runtimeContext.DeviceId, fingerprint: runtimeContext.Fingerprint)
                    .ConfigureAwait(false);
                // Only a plain not-found failure triggers the second attempt. An invalid session
                // or any other error code is reported from the first call.
                var productCodeNotFound = !result.Success
                    && !result.SessionInvalid
                    && string.Equals(result.ErrorCode, "account.claim_not_found", StringComparison.OrdinalIgnoreCase);
                if (productCodeNotFound)
                {
                    result = await accountApiClient.ClaimAsync(session!.AccessToken, "universal-license-code", code, productId: null, variantId: null, deviceId: runtimeContext.DeviceId, fingerprint: runtimeContext.Fingerprint)
                        .ConfigureAwait(false);
                }

                if (!result.Success)
                {
                    HandleSessionInvalid(result.SessionInvalid);
                    isBusy = false;
                    // When both attempts returned not-found, a specific invalid-code message
                    // replaces the server text; otherwise the error is resolved from the last
                    // result.
                    accountMessage = productCodeNotFound
                        && string.Equals(result.ErrorCode, "account.claim_not_found", StringComparison.OrdinalIgnoreCase)
                        ? "激活码无效或已失效。"
                        : PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message);
                    Publish();
                    return PlatformOperationResult<PlatformClaimOutcome>.Failed(accountMessage);
                }

                // A success with no body is treated as an unreadable response, not as a claim.
                if (result.Value is null)
                {
                    isBusy = false;
                    accountMessage = "账号服务返回的数据无法读取，请稍后重试。";
                    Publish();
                    return PlatformOperationResult<PlatformClaimOutcome>.Failed(accountMessage);
                }
                // The claim has already succeeded, so refresh failures change only the wording
                // through the outcome flags, never the success.
                var refresh = await RefreshAccountDataInternalAsync(mergeGuestFavorites: false).ConfigureAwait(false);
                isBusy = false;
                Publish();
                // Combines the server's claim data with the per-section refresh flags; IsUniversal
                // comes from the claim value.
                var outcome = new PlatformClaimOutcome(
                    result.Value,
                    refresh.LibraryOnline,
                    refresh.EntitlementsOnline,
                    refresh.FullyOnline);
                // Universal codes report whether entitlements were refreshed; product codes report
                // whether the library was refreshed.
                if (outcome.IsUniversal)
                {
                    return PlatformOperationResult<PlatformClaimOutcome>.Succeeded(
                        outcome,
                        outcome.EntitlementsRefreshed
                            ? "通用会员权益已同步到当前账号。"
                            : "通用会员权益已绑定到当前账号，权益列表暂未刷新，请稍后重试。");
                }

                return PlatformOperationResult<PlatformClaimOutcome>.Succeeded(
                    outcome,
                    outcome.LibraryRefreshed
                        ? "激活成功，已加入或更新“我的游戏”。"
                        : "激活码已绑定到当前账号，“我的游戏”暂未刷新，请稍后重试。");
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Guests store favorites locally. Signed-in users update the server first, and the local
        /// set changes only after the server accepts.
        /// </summary>
        public async Task<PlatformOperationResult> SetFavoriteAsync(string productId, bool favorite)
        {
            // Trims the id and rejects an empty one before taking the gate.
            var normalizedProductId = (productId ?? string.Empty).Trim();
            if (normalizedProductId.Length == 0)
            {
                return PlatformOperationResult.Failed("游戏信息无效。");
            }

            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (session is null)
                {
                    // These local favorites are uploaded later by the merge in
                    // RefreshAccountDataInternalAsync when the user signs in.
                    favoriteStore.SetFavorite(normalizedProductId, favorite);
                    SetFavoriteValue(normalizedProductId, favorite);
                    Publish();
                    return PlatformOperationResult.Succeeded();
                }

                // A signed-in user whose token cannot be refreshed is signed out, and the favorite
                // is not kept locally either.
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult.Failed("登录状态已失效，请重新登录。");
                }

                var result = await accountApiClient.SetFavoriteAsync(session!.AccessToken, normalizedProductId, favorite).ConfigureAwait(false);
                if (!result.Success)
                {
                    HandleSessionInvalid(result.SessionInvalid);
                    accountMessage = PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message);
                    Publish();
                    return PlatformOperationResult.Failed(accountMessage);
                }

                // SaveAccountCache keeps the stored favorites in step without waiting for the next
                // revision check; favoritesRevision is left as it is.
                SetFavoriteValue(normalizedProductId, favorite);
                accountAvailability = PlatformAccountAvailability.Online;
                accountMessage = string.Empty;
                SaveAccountCache();
                Publish();
                return PlatformOperationResult.Succeeded();
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// If the server did not revoke the session, the user stays signed in and sees the message.
        /// If the server revoked it but local data could not be cleared, the in-memory state is
        /// still signed out and the result is a failure carrying that message.
        /// </summary>
        public async Task<PlatformOperationResult> SignOutAsync()
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var signOut = await sessionCoordinator.SignOutAsync(session).ConfigureAwait(false);
                if (!signOut.ServerRevoked)
                {
                    accountMessage = signOut.Message;
                    Publish();
                    return PlatformOperationResult.Failed(signOut.Message);
                }

                SetSignedOutState(signOut.LocalCleared ? null : signOut.Message);
                NotifyAccountAuthorizationChanged();
                Publish();
                return signOut.LocalCleared
                    ? PlatformOperationResult.Succeeded("已退出登录。")
                    : PlatformOperationResult.Failed(signOut.Message);
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Lists the account's device sessions; a null list from a successful call becomes empty.
        /// Only an explicit SessionInvalid signs the user out, and other failures just return the
        /// resolved error.
        /// </summary>
        public async Task<PlatformOperationResult<PlatformAccountSecurityData>> GetAccountSecurityAsync()
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult<PlatformAccountSecurityData>.Failed("请先登录账号。");
                }

                var result = await accountApiClient.GetSessionsAsync(session!.AccessToken).ConfigureAwait(false);
                if (result.SessionInvalid)
                {
                    HandleSessionInvalid(invalid: true);
                    Publish();
                    return PlatformOperationResult<PlatformAccountSecurityData>.Failed("登录状态已失效，请重新登录。");
                }

                return result.Success
                    ? PlatformOperationResult<PlatformAccountSecurityData>.Succeeded(new PlatformAccountSecurityData(result.Value ?? Array.Empty<PlatformAccountSessionSummary>()))
                    : PlatformOperationResult<PlatformAccountSecurityData>.Failed(PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message));
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Ends another device's session. The current device's own id is refused (compared
        /// case-insensitively), because that device goes through SignOutAsync, which also clears
        /// local data.
        /// </summary>
        public async Task<PlatformOperationResult> RevokeSessionAsync(string sessionId)
        {
            var normalizedSessionId = (sessionId ?? string.Empty).Trim();
            if (normalizedSessionId.Length == 0)
            {
                return PlatformOperationResult.Failed("登录会话无效。");
            }

            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult.Failed("请先登录账号。");
                }

                if (string.Equals(normalizedSessionId, session!.SessionId, StringComparison.OrdinalIgnoreCase))
                {
                    return PlatformOperationResult.Failed("当前设备请使用退出登录。");
                }

                var result = await accountApiClient.RevokeSessionAsync(session.AccessToken, normalizedSessionId).ConfigureAwait(false);
                // A Value of false also counts as failure. HandleSessionInvalid does nothing
                // unless the result flagged the session.
                if (!result.Success || !result.Value)
                {
                    HandleSessionInvalid(result.SessionInvalid);
                    Publish();
                    return PlatformOperationResult.Failed(PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message));
                }

                return PlatformOperationResult.Succeeded("该设备已退出登录。");
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// After the server ends every session, this device is signed out locally as well. The
        /// result fails when local cleanup failed even though the server part worked, and
        /// accountMessage carries the explanation.
        /// </summary>
        public async Task<PlatformOperationResult> LogoutAllAsync()
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult.Failed("请先登录账号。");
                }

                var result = await accountApiClient.LogoutAllAsync(session!.AccessToken).ConfigureAwait(false);
                if (!result.Success || !result.Value)
                {
                    HandleSessionInvalid(result.SessionInvalid);
                    Publish();
                    return PlatformOperationResult.Failed(PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message));
                }

                // Local clearing happens only after the server confirmed, so a server failure
                // leaves this device signed in.
                var cleared = sessionCoordinator.Clear();
                SetSignedOutState(cleared
                    ? "全部设备已退出登录。"
                    : "全部设备已退出登录，但本机登录信息清理失败；请关闭软件后检查平台数据目录权限。");
                NotifyAccountAuthorizationChanged();
                Publish();
                return cleared
                    ? PlatformOperationResult.Succeeded("全部设备已退出登录。")
                    : PlatformOperationResult.Failed(accountMessage);
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// The profile returned by the server replaces the session's profile fields only if its
        /// AccountId matches. A mismatch returns failure without publishing, which leaves the
        /// previous snapshot in place.
        /// </summary>
        public async Task<PlatformOperationResult> ChangeUsernameAsync(string newUsername)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult.Failed("请先登录账号。");
                }

                var result = await accountApiClient.ChangeUsernameAsync(session!.AccessToken, newUsername).ConfigureAwait(false);
                if (!result.Success || result.Value is null)
                {
                    HandleSessionInvalid(result.SessionInvalid);
                    Publish();
                    return PlatformOperationResult.Failed(PlatformAccountErrorText.ResolveUsernameChange(result.ErrorCode, result.Message));
                }

                if (!ApplyAccountProfile(result.Value, out var profilePersisted))
                {
                    return PlatformOperationResult.Failed("账号资料返回不一致，请重新登录后再试。");
                }

                Publish();
                // The change is live on the server either way; persisted reports only whether the
                // updated session could be written locally.
                return profilePersisted
                    ? PlatformOperationResult.Succeeded("用户名已修改。")
                    : PlatformOperationResult.Failed("用户名已修改，但本机无法保存登录状态；关闭软件后可能需要重新登录。");
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Sends a code to the current session e-mail, authenticated by the token and the current
        /// password. Errors are resolved with the current-password-specific text.
        /// </summary>
        public async Task<PlatformOperationResult> SendPasswordChangeCodeAsync(string currentPassword)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult.Failed("请先登录账号。");
                }

                var result = await accountApiClient.SendVerificationCodeAsync(
                        "password-change",
                        session!.Email,
                        runtimeContext.Locale,
                        session.AccessToken,
                        currentPassword)
                    .ConfigureAwait(false);
                if (!result.Success || result.Value?.Accepted != true)
                {
                    HandleSessionInvalid(result.SessionInvalid);
                    Publish();
                    return PlatformOperationResult.Failed(PlatformAccountErrorText.ResolveCurrentPassword(result.ErrorCode, result.Message));
                }

                return PlatformOperationResult.Succeeded(FormatVerificationSentMessage(result.Value.RetryAfterSeconds), retryAfterSeconds: result.Value.RetryAfterSeconds);
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Success signs this device out too, and the messages say other devices were signed out as
        /// well. As in LogoutAllAsync, failed local cleanup turns the result into a failure.
        /// </summary>
        public async Task<PlatformOperationResult> ChangePasswordAsync(string currentPassword, string newPassword, string verificationCode)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult.Failed("请先登录账号。");
                }

                var result = await accountApiClient.ChangePasswordAsync(session!.AccessToken, currentPassword, newPassword, verificationCode).ConfigureAwait(false);
                if (!result.Success || !result.Value)
                {
                    HandleSessionInvalid(result.SessionInvalid);
                    Publish();
                    return PlatformOperationResult.Failed(PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message));
                }

                var cleared = sessionCoordinator.Clear();
                SetSignedOutState(cleared
                    ? "密码已修改，请使用新密码重新登录。其他设备也已退出登录。"
                    : "密码已修改，其他设备也已退出登录，但本机登录信息清理失败；请关闭软件后检查平台数据目录权限。");
                Publish();
                return cleared
                    ? PlatformOperationResult.Succeeded("密码已修改，请重新登录。")
                    : PlatformOperationResult.Failed(accountMessage);
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// The code goes to the new address, not to session.Email.
        /// </summary>
        public async Task<PlatformOperationResult> SendEmailChangeCodeAsync(string newEmail, string currentPassword)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult.Failed("请先登录账号。");
                }

                var result = await accountApiClient.SendVerificationCodeAsync(
                        "email-change",
                        newEmail,
                        runtimeContext.Locale,
                        session!.AccessToken,
                        currentPassword)
                    .ConfigureAwait(false);
                if (!result.Success || result.Value?.Accepted != true)
                {
                    HandleSessionInvalid(result.SessionInvalid);
                    Publish();
                    return PlatformOperationResult.Failed(PlatformAccountErrorText.ResolveCurrentPassword(result.ErrorCode, result.Message));
                }

                return PlatformOperationResult.Succeeded(FormatVerificationSentMessage(result.Value.RetryAfterSeconds), retryAfterSeconds: result.Value.RetryAfterSeconds);
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Applies the returned profile the same way as ChangeUsernameAsync, so the session's Email
        /// is updated from the server's answer.
        /// </summary>
        public async Task<PlatformOperationResult> ChangeEmailAsync(string currentPassword, string newEmail, string verificationCode)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult.Failed("请先登录账号。");
                }

                var result = await accountApiClient.ChangeEmailAsync(session!.AccessToken, currentPassword, newEmail, verificationCode).ConfigureAwait(false);
                if (!result.Success || result.Value is null)
                {
                    HandleSessionInvalid(result.SessionInvalid);
                    Publish();
                    return PlatformOperationResult.Failed(PlatformAccountErrorText.ResolveCurrentPassword(result.ErrorCode, result.Message));
                }

                if (!ApplyAccountProfile(result.Value, out var profilePersisted))
                {
                    return PlatformOperationResult.Failed("账号资料返回不一致，请重新登录后再试。");
                }

                Publish();
                return profilePersisted
                    ? PlatformOperationResult.Succeeded("邮箱已修改。")
                    : PlatformOperationResult.Failed("邮箱已修改，但本机无法保存登录状态；关闭软件后可能需要重新登录。");
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Gets a licence ticket for the running product. It first tries a direct product ticket
        /// using a licence id, then falls back to the longest-lasting usable universal entitlement
        /// that covers the product. Authoritative refusals refresh account data and announce an
        /// authorization change.
        /// </summary>
        public async Task<PlatformOperationResult> IssueAccountProductTicketAsync(
            DesktopLicenseManager licenseManager,
            string? preferredLicenseId = null)
        {
            // Free products and a null manager succeed at once, without taking the gate.
            if (licenseManager is null || licenseManager.IsFreeProduct)
            {
                return PlatformOperationResult.Succeeded();
            }

            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await EnsureAccessSessionAsync().ConfigureAwait(false))
                {
                    Publish();
                    return PlatformOperationResult.Failed("请先登录账号。");
                }

                // An explicit licence id wins. Otherwise the id is looked up in the cached
                // library, and if nothing matches it stays empty and the code goes straight to the
                // universal path.
                var licenseId = (preferredLicenseId ?? string.Empty).Trim();
                if (licenseId.Length == 0)
                {
                    // Matches the manager's account product and variant ids case-insensitively
                    // across all library variants, and trims the first matching variant's licence
                    // id.
                    licenseId = accountLibrary
                        .Where(product => string.Equals(product.ProductId, licenseManager.AccountProductId, StringComparison.OrdinalIgnoreCase))
                        .SelectMany(product => product.Variants)
                        .FirstOrDefault(variant => string.Equals(variant.VariantId, licenseManager.AccountVariantId, StringComparison.OrdinalIgnoreCase))
                        ?.LicenseId?.Trim() ?? string.Empty;
                }

                var directFailureMessage = string.Empty;
                if (licenseId.Length > 0)
                {
                    // The request body is built by the licence manager from the chosen licence id.
                    var directTicket = await accountApiClient.IssueProductTicketJsonAsync(
                            session!.AccessToken,
                            licenseManager.CreateAccountProductTicketRequest(licenseId))
                        .ConfigureAwait(false);
                    if (directTicket.Success && !string.IsNullOrWhiteSpace(directTicket.Value))
                    {
                        // An import failure keeps its message and falls through to the universal
                        // path instead of returning.
                        var directImport = licenseManager.ImportAccountProductTicketResponse(directTicket.Value);
                        if (directImport.Success)
                        {
                            return PlatformOperationResult.Succeeded("账号权益已同步。");
                        }

                        directFailureMessage = directImport.Message;
                    }
                    else
                    {
                        // If the ticket call reported an invalid session, the user is now signed
                        // out and the method stops here.
                        HandleSessionInvalid(directTicket.SessionInvalid);
                        directFailureMessage = PlatformAccountErrorText.Resolve(directTicket.ErrorCode, directTicket.Message);
                        if (session is null)
                        {
                            Publish();
                            return PlatformOperationResult.Failed(directFailureMessage);
                        }

                        // Errors such as a revoked or expired licence mean the local view is
                        // outdated. The data is refetched and the revisions are reset, so the next
                        // state check starts from a clean baseline and runs without the throttle
                        // delay.
                        if (IsAuthoritativeEntitlementFailure(directTicket.ErrorCode))
                        {
                            await RefreshAccountDataInternalAsync(mergeGuestFavorites: false).ConfigureAwait(false);
                            ResetStateRevisions();
                            NotifyAccountAuthorizationChanged();
                        }

                        Publish();
                    }
                }

                // Picks a universal entitlement whose scope is empty or includes the product.
                // Ordering by ExpiresAtUtc descending, with null mapped to MaxValue, puts
                // non-expiring ones first. Example: entitlements expiring in 30 days, never and in
                // 10 days are ordered never, 30, 10.
                var universalEntitlement = entitlements
                    .Where(IsUsableUniversalEntitlement)
                    .Where(entitlement => entitlement.ProductScope is null ||
                        entitlement.ProductScope.Count == 0 ||
                        entitlement.ProductScope.Any(productId => string.Equals(productId, licenseManager.AccountProductId, StringComparison.OrdinalIgnoreCase)))
                    .OrderByDescending(entitlement => entitlement.ExpiresAtUtc ?? DateTime.MaxValue)
                    .FirstOrDefault();
                // When nothing qualifies, the direct-ticket error, if there is one, is more
                // specific than the generic message and is returned instead.
                if (universalEntitlement is null || string.IsNullOrWhiteSpace(universalEntitlement.EntitlementId))
                {
                    return PlatformOperationResult.Failed(string.IsNullOrWhiteSpace(directFailureMessage)
                        ? "当前账号没有该游戏的有效权益。"
                        : directFailureMessage);
                }

                // Uses the manager's universal device id and fingerprint, not the runtime
                // context's.
                var tokenResult = await accountApiClient.IssueUniversalTokenJsonAsync(
                        session!.AccessToken,
                        universalEntitlement.EntitlementId,
                        licenseManager.AccountUniversalDeviceId,
                        licenseManager.AccountUniversalFingerprint)
                    .ConfigureAwait(false);
                // Handled like the direct path: sign out on an invalid session, otherwise refetch
                // only for authoritative errors.
                if (!tokenResult.Success || string.IsNullOrWhiteSpace(tokenResult.Value))
                {
                    HandleSessionInvalid(tokenResult.SessionInvalid);
                    if (session is not null && IsAuthoritativeEntitlementFailure(tokenResult.ErrorCode))
                    {
                        await RefreshAccountDataInternalAsync(mergeGuestFavorites: false).ConfigureAwait(false);
                        ResetStateRevisions();
                        NotifyAccountAuthorizationChanged();
                    }

                    Publish();
                    return PlatformOperationResult.Failed(PlatformAccountErrorText.Resolve(tokenResult.ErrorCode, tokenResult.Message));
                }

                // The universal import is awaited, unlike the synchronous direct ticket import.
                var import = await licenseManager.ImportAccountUniversalTokenResponseAsync(tokenResult.Value).ConfigureAwait(false);
                return import.Success
                    ? PlatformOperationResult.Succeeded("会员权益已同步。")
                    : PlatformOperationResult.Failed(import.Message);
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// A universal entitlement is usable when it has not expired and its status is active,
        /// activated or generated. Expiry is compared with the current UTC time, so one expiring
        /// exactly now is rejected.
        /// </summary>
        private static bool IsUsableUniversalEntitlement(PlatformAccountEntitlement entitlement)
        {
            if (entitlement is null ||
                !string.Equals(entitlement.Kind, "universal", StringComparison.OrdinalIgnoreCase) ||
                entitlement.ExpiresAtUtc.HasValue && entitlement.ExpiresAtUtc.Value <= DateTime.UtcNow)
            {
                return false;
            }

            return string.Equals(entitlement.Status, "active", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entitlement.Status, "activated", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(entitlement.Status, "generated", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shared by login and registration. On success, the session must be saved before it
        /// becomes current. If saving fails, the new session is signed out again and the user stays
        /// signed out.
        /// </summary>
        private async Task<PlatformOperationResult> AuthenticateAsync(Func<Task<PlatformAccountApiResult<PlatformAccountSession>>> authenticate)
        {
            await operationGate.WaitAsync().ConfigureAwait(false);
            try
            {
                isBusy = true;
                accountAvailability = PlatformAccountAvailability.Loading;
                accountLibraryAvailability = PlatformAccountSectionAvailability.Loading;
                entitlementsAvailability = PlatformAccountSectionAvailability.Loading;
                favoritesAvailability = PlatformAccountSectionAvailability.Loading;
                accountMessage = string.Empty;
                Publish();
                // The gate stays held across the authentication call, so no refresh or state check
                // can run against the old session in the meantime.
                var result = await authenticate().ConfigureAwait(false);
                if (!result.Success || result.Value is null)
                {
                    isBusy = false;
                    // A failed login keeps any existing session and shows its data as Cached
                    // instead of signing it out.
                    accountAvailability = session is null ? PlatformAccountAvailability.SignedOut : PlatformAccountAvailability.Cached;
                    accountLibraryAvailability = session is null ? PlatformAccountSectionAvailability.SignedOut : PlatformAccountSectionAvailability.Cached;
                    entitlementsAvailability = accountLibraryAvailability;
                    favoritesAvailability = accountLibraryAvailability;
                    accountMessage = PlatformAccountErrorText.Resolve(result.ErrorCode, result.Message);
                    Publish();
                    return PlatformOperationResult.Failed(accountMessage);
                }

                var authenticatedSession = result.Value;
                // Refusing a session that could not be saved keeps memory and storage in agreement
                // about who is signed in.
                if (!sessionCoordinator.Save(authenticatedSession))
                {
                    await sessionCoordinator.SignOutAsync(authenticatedSession).ConfigureAwait(false);
                    SetSignedOutState("登录已完成，但本机无法安全保存登录状态；请检查磁盘空间或目录权限后重试。");
                    isBusy = false;
                    Publish();
                    return PlatformOperationResult.Failed(accountMessage);
                }

                session = authenticatedSession;
                // Loads any cache stored for this account, then forces a state check with
                // guest-favorite merging and initialLoad, the same reconciliation as at startup.
                ApplyAccountCache(accountDataStore.Load(session.AccountId));
                await CheckForAccountChangesCoreAsync(force: true, mergeGuestFavorites: true, initialLoad: true).ConfigureAwait(false);
                isBusy = false;
                Publish();
                return PlatformOperationResult.Succeeded();
            }
            finally
            {
                operationGate.Release();
            }
        }

        /// <summary>
        /// Fetches the library, entitlements and favorites in parallel. Each section keeps its
        /// previous data when its call fails and gets its own availability, and any SessionInvalid
        /// signs out and returns. Callers must publish afterwards, since no path here publishes the
        /// final state.
        /// </summary>
        private async Task<PlatformAccountRefreshResult> RefreshAccountDataInternalAsync(bool mergeGuestFavorites)
        {
            if (session is null)
            {
                SetSignedOutState();
                return PlatformAccountRefreshResult.SignedOut;
            }

            // Read before the calls, so a section that fails on the very first sync shows
            // Unavailable instead of Cached.
            var hadCachedAccountData = accountDataUpdatedAtUtc.HasValue;
            accountAvailability = PlatformAccountAvailability.Loading;
            accountLibraryAvailability = PlatformAccountSectionAvailability.Loading;
            entitlementsAvailability = PlatformAccountSectionAvailability.Loading;
            favoritesAvailability = PlatformAccountSectionAvailability.Loading;
            Publish();

            // All three requests start before any is awaited. WhenAll waits for every one, so
            // reading Result afterwards does not block.
            var libraryTask = accountApiClient.GetLibraryAsync(session.AccessToken);
            var entitlementsTask = accountApiClient.GetEntitlementsAsync(session.AccessToken);
            var favoritesTask = accountApiClient.GetFavoritesAsync(session.AccessToken);
            await Task.WhenAll(libraryTask, entitlementsTask, favoritesTask).ConfigureAwait(false);

            var libraryResult = libraryTask.Result;
            var entitlementResult = entitlementsTask.Result;
            var favoritesResult = favoritesTask.Result;
            // One invalid session among the three results is enough, and the other results are
            // discarded.
            if (libraryResult.SessionInvalid || entitlementResult.SessionInvalid || favoritesResult.SessionInvalid)
            {
                HandleSessionInvalid(invalid: true);
                accountMessage = "登录状态已失效，请重新登录。";
                return PlatformAccountRefreshResult.SessionInvalid;
            }

            if (libraryResult.Success)
            {
                // A successful call with a null list is read as empty, which clears the section.
                accountLibrary = libraryResult.Value ?? Array.Empty<PlatformAccountLibraryProduct>();
            }

            accountLibraryAvailability = ResolveSectionAvailability(libraryResult.Success, hadCachedAccountData);

            if (entitlementResult.Success)
            {
                entitlements = entitlementResult.Value ?? Array.Empty<PlatformAccountEntitlement>();
            }

            entitlementsAvailability = ResolveSectionAvailability(entitlementResult.Success, hadCachedAccountData);

            // Tracked separately because the guest-favorite upload below can mark favorites as not
            // online even when the list itself loaded.
            var favoritesOnline = favoritesResult.Success;
            if (favoritesOnline)
            {
                // The server list replaces the local set as a whole.
                favoriteProductIds = new HashSet<string>(
                    favoritesResult.Value ?? Array.Empty<string>(),
                    StringComparer.OrdinalIgnoreCase);

                // Uploads, one by one, the guest favorites that are missing on the server. The
                // first failure stops the loop. The guest store is cleared only if every upload
                // worked, so unsent favorites stay stored for a later merge.
                if (mergeGuestFavorites)
                {
                    foreach (var productId in favoriteStore.GetAll())
                    {
                        if (!favoriteProductIds.Contains(productId))
                        {
                            var favoriteResult = await accountApiClient.SetFavoriteAsync(session.AccessToken, productId, true).ConfigureAwait(false);
                            if (favoriteResult.SessionInvalid)
                            {
                                HandleSessionInvalid(invalid: true);
                                accountMessage = "登录状态已失效，请重新登录。";
                                return PlatformAccountRefreshResult.SessionInvalid;
                            }

                            if (!favoriteResult.Success)
                            {
                                favoritesOnline = false;
                                break;
                            }

                            favoriteProductIds.Add(productId);
                        }
                    }

                    if (favoritesOnline)
                    {
                        favoriteStore.Clear();
                    }
                }
            }

            favoritesAvailability = ResolveSectionAvailability(favoritesOnline, hadCachedAccountData);
            // Account availability is Online only when all three sections are online; otherwise it
            // is Cached or Unavailable, depending on whether data existed before.
            var allOnline = libraryResult.Success && entitlementResult.Success && favoritesOnline;
            accountAvailability = allOnline
                ? PlatformAccountAvailability.Online
                : hadCachedAccountData ? PlatformAccountAvailability.Cached : PlatformAccountAvailability.Unavailable;
            accountMessage = allOnline
                ? string.Empty
                : hadCachedAccountData
                    ? "网络暂时不可用，当前显示上次同步的账号数据。"
                    : "账号数据暂时无法同步，请检查网络后重试。";
            // The timestamp and the disk cache update when at least one section loaded. This uses
            // favoritesResult.Success, so a loaded favorites list counts even if a guest upload
            // failed.
            if (libraryResult.Success || entitlementResult.Success || favoritesResult.Success)
            {
                accountDataUpdatedAtUtc = DateTime.UtcNow;
                SaveAccountCache();
            }

            // Reports the online status of each section, which the caller uses to decide which
            // revisions to advance.
            return new PlatformAccountRefreshResult(
                libraryResult.Success,
                entitlementResult.Success,
                favoritesOnline);
        }

        /// <summary>
        /// Per-section outcome of RefreshAccountDataInternalAsync. SignedOut and SessionInvalid
        /// both carry all-false flags, and FullyOnline is what lets the account revision advance.
        /// </summary>
        private sealed class PlatformAccountRefreshResult
        {
            public static PlatformAccountRefreshResult SignedOut { get; } = new PlatformAccountRefreshResult(
                libraryOnline: false,
                entitlementsOnline: false,
                favoritesOnline: false);

            public static PlatformAccountRefreshResult SessionInvalid { get; } = new PlatformAccountRefreshResult(
                libraryOnline: false,
                entitlementsOnline: false,
                favoritesOnline: false);

            public PlatformAccountRefreshResult(bool libraryOnline, bool entitlementsOnline, bool favoritesOnline)
            {
                LibraryOnline = libraryOnline;
                EntitlementsOnline = entitlementsOnline;
                FavoritesOnline = favoritesOnline;
            }

            public bool LibraryOnline { get; }

            public bool EntitlementsOnline { get; }

            public bool FavoritesOnline { get; }

            public bool FullyOnline => LibraryOnline && EntitlementsOnline && FavoritesOnline;
        }

        /// <summary>
        /// Returns true when a usable access token is available. A token with more than one minute
        /// left is used as it is; otherwise RestoreAsync replaces the session. Example: with 30
        /// seconds left, now plus one minute is past expiry, so a restore runs; with 90 seconds
        /// left, the token is used.
        /// </summary>
        private async Task<bool> EnsureAccessSessionAsync()
        {
            if (session is null)
            {
                return false;
            }

            if (session.AccessTokenExpiresAtUtc > DateTime.UtcNow.AddMinutes(1d))
            {
                return true;
            }

            var previousAccountId = session.AccountId;
            session = await sessionCoordinator.RestoreAsync().ConfigureAwait(false);
            if (session is not null)
            {
                ApplySessionPersistenceWarning();
                return true;
            }

            // The AccountId was captured earlier because SetSignedOutState sets the session to
            // null.
            accountDataStore.Clear(previousAccountId);
            SetSignedOutState("登录状态已失效，请重新登录。");
            NotifyAccountAuthorizationChanged();
            return false;
        }

        /// <summary>
        /// Overwrites accountMessage only on failure and never clears a message.
        /// </summary>
        private void ApplySessionPersistenceWarning()
        {
            if (sessionCoordinator.LastPersistenceFailed)
            {
                accountMessage = "登录已恢复，但本机无法保存更新后的登录状态；关闭软件后可能需要重新登录。";
            }
        }

        /// <summary>
        /// A failed load keeps the previous products and purchase links, so a refresh failure does
        /// not empty a catalog that is already shown.
        /// </summary>
        private void ApplyCatalogResult(GameLibraryLoadResult result)
        {
            if (result.Success)
            {
                products = result.Products;
                purchaseLinks = result.PurchaseLinks ?? PlatformPurchaseLinks.Empty;
                catalogAvailability = result.FromCache
                    ? PlatformCatalogAvailability.Cached
                    : PlatformCatalogAvailability.Online;
                // FromCache marks a successful load served from the local catalog copy.
                catalogMessage = result.FromCache ? "当前处于离线状态，显示上次同步的游戏库。" : string.Empty;
            }
            else
            {
                catalogAvailability = PlatformCatalogAvailability.Unavailable;
                catalogMessage = string.IsNullOrWhiteSpace(result.Message) ? "游戏库暂时无法连接，请稍后重试。" : result.Message;
            }
        }

        /// <summary>
        /// Restores account data from the store only when the cache belongs to the current
        /// session's account. Otherwise everything, including the revision baselines, is reset so
        /// the next check refetches.
        /// </summary>
        private void ApplyAccountCache(PlatformAccountDataCache? cache)
        {
            if (session is null || cache is null || !string.Equals(cache.AccountId, session.AccountId, StringComparison.OrdinalIgnoreCase))
            {
                accountLibrary = Array.Empty<PlatformAccountLibraryProduct>();
                entitlements = Array.Empty<PlatformAccountEntitlement>();
                favoriteProductIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                accountDataUpdatedAtUtc = null;
                ResetStateRevisions();
                return;
            }

            accountLibrary = cache.Library ?? new List<PlatformAccountLibraryProduct>();
            entitlements = cache.Entitlements ?? new List<PlatformAccountEntitlement>();
            favoriteProductIds = new HashSet<string>(
                cache.FavoriteProductIds ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            // A default UpdatedAtUtc is read as never synced.
            accountDataUpdatedAtUtc = cache.UpdatedAtUtc == default ? null : cache.UpdatedAtUtc;
            accountRevision = cache.AccountRevision ?? string.Empty;
            libraryRevision = cache.LibraryRevision ?? string.Empty;
            entitlementsRevision = cache.EntitlementsRevision ?? string.Empty;
            favoritesRevision = cache.FavoritesRevision ?? string.Empty;
        }

        /// <summary>
        /// Writes the current in-memory account view for the signed-in account. Favorites are
        /// sorted so the saved list has a stable order, and if no fetch time exists the current
        /// time is stored.
        /// </summary>
        private void SaveAccountCache()
        {
            if (session is null)
            {
                return;
            }

            accountDataStore.Save(new PlatformAccountDataCache
            {
                AccountId = session.AccountId,
                Email = session.Email,
                Library = accountLibrary.ToList(),
                Entitlements = entitlements.ToList(),
                FavoriteProductIds = favoriteProductIds.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList(),
                AccountRevision = accountRevision,
                LibraryRevision = libraryRevision,
                EntitlementsRevision = entitlementsRevision,
                FavoritesRevision = favoritesRevision,
                UpdatedAtUtc = accountDataUpdatedAtUtc ?? DateTime.UtcNow,
            });
        }

        /// <summary>
        /// Resets every account field to the guest view. It does not clear stored data or raise
        /// events; callers do that where needed.
        /// </summary>
        private void SetSignedOutState(string? message = null)
        {
            session = null;
            accountLibrary = Array.Empty<PlatformAccountLibraryProduct>();
            entitlements = Array.Empty<PlatformAccountEntitlement>();
            // Guest favorites reappear after sign-out.
            favoriteProductIds = new HashSet<string>(favoriteStore.GetAll(), StringComparer.OrdinalIgnoreCase);
            accountAvailability = PlatformAccountAvailability.SignedOut;
            accountLibraryAvailability = PlatformAccountSectionAvailability.SignedOut;
            entitlementsAvailability = PlatformAccountSectionAvailability.SignedOut;
            favoritesAvailability = PlatformAccountSectionAvailability.SignedOut;
            accountMessage = message ?? string.Empty;
            accountDataUpdatedAtUtc = null;
            ResetStateRevisions();
        }

        /// <summary>
        /// Callers pass result.SessionInvalid directly, so a false flag must do nothing. When true,
        /// the stored session and this account's cached data are cleared, then the user is signed
        /// out and all products are notified.
        /// </summary>
        private void HandleSessionInvalid(bool invalid)
        {
            if (!invalid)
            {
                return;
            }

            // Read before clearing, because SetSignedOutState below sets the session to null.
            var accountId = session?.AccountId;
            sessionCoordinator.Clear();
            if (!string.IsNullOrWhiteSpace(accountId))
            {
                accountDataStore.Clear(accountId);
            }

            SetSignedOutState("登录状态已失效，请重新登录。");
            NotifyAccountAuthorizationChanged();
        }

        /// <summary>
        /// Ordinal comparison in which a blank stored revision never matches. Example: stored empty
        /// vs server "r5" is a change, "r5" vs "r5" is unchanged, and "r5" vs null is a change.
        /// </summary>
        private static bool SameRevision(string? currentRevision, string? nextRevision)
        {
            return !string.IsNullOrWhiteSpace(currentRevision) &&
                string.Equals(currentRevision, nextRevision, StringComparison.Ordinal);
        }

        /// <summary>
        /// True if any of the four baselines is blank, which happens after a reset, after a cache
        /// mismatch, or with a cache that has no stored revisions.
        /// </summary>
        private bool HasMissingStateRevisionBaseline()
        {
            return string.IsNullOrWhiteSpace(accountRevision) ||
                string.IsNullOrWhiteSpace(libraryRevision) ||
                string.IsNullOrWhiteSpace(entitlementsRevision) ||
                string.IsNullOrWhiteSpace(favoritesRevision);
        }

        /// <summary>
        /// Compares flattened signatures of the active product before and after a refresh. Without
        /// an active product, nothing counts as changed.
        /// </summary>
        private bool HasActiveProductLibraryChanged(
            IReadOnlyList<PlatformAccountLibraryProduct>? previous,
            IReadOnlyList<PlatformAccountLibraryProduct>? next)
        {
            if (string.IsNullOrWhiteSpace(activeProductId))
            {
                return false;
            }

            return !string.Equals(
                GetActiveProductLibrarySignature(previous),
                GetActiveProductLibrarySignature(next),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// The signature is the product status joined with variant data. With a variant scope, only
        /// that variant counts, and a missing variant gives a signature of empty fields. Without
        /// one, all variants are included, sorted so server ordering does not matter. An absent
        /// product yields an empty string, so gaining or losing the product registers as a change.
        /// </summary>
        private string GetActiveProductLibrarySignature(IReadOnlyList<PlatformAccountLibraryProduct>? source)
        {
            var product = (source ?? Array.Empty<PlatformAccountLibraryProduct>())
                .FirstOrDefault(item => string.Equals(item?.ProductId, activeProductId, StringComparison.OrdinalIgnoreCase));
            if (product is null)
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(activeVariantId))
            {
                var fallbackVariants = (product.Variants ?? Array.Empty<PlatformAccountLibraryVariant>())
                    .Select(GetLibraryVariantSignature)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray();
                return string.Join(
                    "|",
                    product.Status ?? string.Empty,
                    string.Join(";", fallbackVariants));
            }

            var variant = product.Variants?.FirstOrDefault(item =>
                string.Equals(item?.VariantId, activeVariantId, StringComparison.OrdinalIgnoreCase));
            return string.Join(
                "|",
                product.Status ?? string.Empty,
                GetLibraryVariantSignature(variant));
        }

        /// <summary>
        /// Joins the variant fields that affect access with '|'. Expiry becomes UTC ticks, and
        /// licence gates are filtered and sorted, so the same set in another order gives the same
        /// signature.
        /// </summary>
        private static string GetLibraryVariantSignature(PlatformAccountLibraryVariant? variant)
        {
            return string.Join(
                "|",
                variant?.VariantId ?? string.Empty,
                variant?.ClaimId ?? string.Empty,
                variant?.LicenseId ?? string.Empty,
                variant?.Status ?? string.Empty,
                variant?.LicenseTier ?? string.Empty,
                FormatRevisionDate(variant?.ExpiresAtUtc),
                string.Join(
                    ",",
                    (variant?.GrantedLicenseGates ?? Array.Empty<string>())
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)));
        }

        private bool HasActiveProductEntitlementsChanged(
            IReadOnlyList<PlatformAccountEntitlement>? previous,
            IReadOnlyList<PlatformAccountEntitlement>? next)
        {
            if (string.IsNullOrWhiteSpace(activeProductId))
            {
                return false;
            }

            return !string.Equals(
                GetActiveProductEntitlementsSignature(previous),
                GetActiveProductEntitlementsSignature(next),
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds one signature per matching universal entitlement and sorts them ordinally, so
        /// only content, not list order, decides whether something changed.
        /// </summary>
        private string GetActiveProductEntitlementsSignature(IReadOnlyList<PlatformAccountEntitlement>? source)
        {
            var signatures = (source ?? Array.Empty<PlatformAccountEntitlement>())
                .Where(IsActiveProductEntitlement)
                .Select(entitlement => string.Join(
                    "|",
                    entitlement.Kind ?? string.Empty,
                    entitlement.EntitlementId ?? string.Empty,
                    entitlement.ProductId ?? string.Empty,
                    entitlement.VariantId ?? string.Empty,
                    entitlement.Status ?? string.Empty,
                    entitlement.Tier ?? string.Empty,
                    FormatRevisionDate(entitlement.ExpiresAtUtc),
                    string.Join(
                        ",",
                        (entitlement.GrantedLicenseGates ?? Array.Empty<string>())
                            .Where(value => !string.IsNullOrWhiteSpace(value))
                            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)),
                    string.Join(
                        ",",
                        (entitlement.ProductScope ?? Array.Empty<string>())
                            .Where(value => !string.IsNullOrWhiteSpace(value))
                            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase))))
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            return string.Join(";", signatures);
        }

        /// <summary>
        /// Only universal entitlements are considered. A blank ProductId, an empty scope, or a
        /// blank variant on either side acts as a wildcard, so an unscoped membership always counts
        /// for the active product.
        /// </summary>
        private bool IsActiveProductEntitlement(PlatformAccountEntitlement? entitlement)
        {
            if (entitlement is null ||
                !string.Equals(entitlement.Kind, "universal", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var productMatches = string.IsNullOrWhiteSpace(entitlement.ProductId) ||
                string.Equals(entitlement.ProductId, activeProductId, StringComparison.OrdinalIgnoreCase);
            var scope = entitlement.ProductScope ?? Array.Empty<string>();
            var scopeMatches = scope.Count == 0 ||
                scope.Any(productId => string.Equals(productId, activeProductId, StringComparison.OrdinalIgnoreCase));
            var variantMatches = string.IsNullOrWhiteSpace(entitlement.VariantId) ||
                string.IsNullOrWhiteSpace(activeVariantId) ||
                string.Equals(entitlement.VariantId, activeVariantId, StringComparison.OrdinalIgnoreCase);
            return productMatches && scopeMatches && variantMatches;
        }

        /// <summary>
        /// UTC ticks give a plain digit string that does not depend on date formatting; null
        /// becomes empty.
        /// </summary>
        private static string FormatRevisionDate(DateTime? value)
        {
            return value?.ToUniversalTime().Ticks.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Error codes that mean the server refused the licence or membership outright, as opposed
        /// to transient failures. Only these trigger a data refresh and an authorization notice.
        /// Whitespace is trimmed and case is ignored.
        /// </summary>
        private static bool IsAuthoritativeEntitlementFailure(string? errorCode)
        {
            var normalized = (errorCode ?? string.Empty).Trim();
            return string.Equals(normalized, "account.license_not_claimed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "account.license_unavailable", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "license.revoked", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "license.blocked", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "license.expired", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "universal.revoked", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "universal.blocked", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "universal.expired", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "universal.policy_disabled", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "universal.product_not_covered", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blanking the baselines makes the next state check refetch every section, and the
        /// MinValue stamp lets it run without the throttle delay.
        /// </summary>
        private void ResetStateRevisions()
        {
            accountRevision = string.Empty;
            libraryRevision = string.Empty;
            entitlementsRevision = string.Empty;
            favoritesRevision = string.Empty;
            lastAccountStateCheckAtUtc = DateTime.MinValue;
        }

        /// <summary>
        /// With no arguments, the event reports that all products are affected.
        /// </summary>
        private void NotifyAccountAuthorizationChanged(IReadOnlyCollection<string>? affectedProductIds = null, bool affectsAllProducts = true)
        {
            AccountAuthorizationChanged?.Invoke(this, new PlatformAccountAuthorizationChangedEventArgs(affectedProductIds, affectsAllProducts));
        }

        /// <summary>
        /// Example: 60 gives the sent message with a 60-second retry note; zero or a negative value
        /// omits the note.
        /// </summary>
        private static string FormatVerificationSentMessage(int retryAfterSeconds)
        {
            return retryAfterSeconds > 0
                ? $"验证码已发送，请检查邮箱。{retryAfterSeconds} 秒后可重新获取。"
                : "验证码已发送，请检查邮箱。";
        }

        /// <summary>
        /// The set is case-insensitive, so adding an id that differs only in case does nothing.
        /// </summary>
        private void SetFavoriteValue(string productId, bool favorite)
        {
            if (favorite)
            {
                favoriteProductIds.Add(productId);
            }
            else
            {
                favoriteProductIds.Remove(productId);
            }
        }

        /// <summary>
        /// Returns false without any change if the profile belongs to another account. Otherwise
        /// the session is updated in place, saved, and the account cache is rewritten; persisted
        /// reports only the session save.
        /// </summary>
        private bool ApplyAccountProfile(PlatformAccountProfile profile, out bool persisted)
        {
            persisted = false;
            if (profile is null || session is null || !string.Equals(profile.AccountId, session.AccountId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // These are the only session fields changed; tokens and ids stay as they were.
            session.Email = profile.Email;
            session.AccountNumber = profile.AccountNumber;
            session.Username = profile.Username;
            session.AccountStatus = profile.Status;
            session.Locale = profile.Locale;
            // The session save runs before SaveAccountCache, and a failed session save does not
            // stop the cache write.
            persisted = sessionCoordinator.Save(session);
            accountDataUpdatedAtUtc = DateTime.UtcNow;
            SaveAccountCache();
            return true;
        }

        /// <summary>
        /// Copies every list into new arrays, so later field changes cannot alter a published
        /// snapshot.
        /// </summary>
        private PlatformDataSnapshot CreateSnapshot()
        {
            return new PlatformDataSnapshot(
                products.ToArray(),
                session,
                accountLibrary.ToArray(),
                entitlements.ToArray(),
                favoriteProductIds.ToArray(),
                catalogAvailability,
                accountAvailability,
                accountLibraryAvailability,
                entitlementsAvailability,
                favoritesAvailability,
                catalogMessage,
                accountMessage,
                accountDataUpdatedAtUtc,
                isBusy,
                purchaseLinks);
        }

        /// <summary>
        /// Every state change ends here. Current is replaced before the event fires, so handlers
        /// read the new snapshot.
        /// </summary>
        private void Publish()
        {
            Current = CreateSnapshot();
            SnapshotChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Online on success; on failure, Cached if data existed before the refresh, otherwise
        /// Unavailable.
        /// </summary>
        private static PlatformAccountSectionAvailability ResolveSectionAvailability(bool succeeded, bool hadCachedData)
        {
            if (succeeded)
            {
                return PlatformAccountSectionAvailability.Online;
            }

            return hadCachedData
                ? PlatformAccountSectionAvailability.Cached
                : PlatformAccountSectionAvailability.Unavailable;
        }
    }
}
