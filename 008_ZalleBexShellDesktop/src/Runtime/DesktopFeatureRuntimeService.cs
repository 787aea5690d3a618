/*
 * Gates and runs game features through a background host, and caches the item lists the host reads
 * from the game. Every apply, toggle or read passes the same checks in a fixed order: runtime
 * readiness, the compatibility verdict from warmup, the license gate, then process attach. Only
 * after all of them pass does the host call run, on the thread pool. Response handling turns host
 * error codes, dispatch results and failure categories into one user-facing message, a
 * notification and a status refresh. Two case-insensitive caches hold cloned catalog groups and
 * items until they are invalidated or the service is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalleBex.Contracts;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Licensing;

namespace ZalleBex.Shell.Desktop.Runtime;

/// <summary>
/// Dispose cancels every host call still running under the lifetime token and empties all caches;
/// later catalog loads return null instead of refilling them.
/// </summary>
internal sealed class DesktopFeatureRuntimeService : IDisposable
{
    /// <summary>
    /// Used as the lock text when there is no license manager, or when the manager supplies no
    /// message of its own.
    /// </summary>
    public const string LicenseActivationRequiredMessage = "请前往左下角设置激活后使用该功能。";
    /// <summary>
    /// Default warning when a catalog group cannot be read; ReportCatalogFailureAsync also falls
    /// back to it when the fallback it is given is blank.
    /// </summary>
    private const string DynamicCatalogListReadFailedMessage = "读取列表失败，请确认游戏已进入可操作场景后重试。";

    private readonly ProductRuntimeContext runtimeContext;
    private readonly DesktopHostInteractionService hostInteractionService;
    private readonly DesktopNotificationService notificationService;
    /// <summary>
    /// Optional. When it is null, EnsureFeatureLicenseGranted and the presentation state treat
    /// every license gate as granted, and host requests carry a null license context.
    /// </summary>
    private readonly DesktopLicenseManager? licenseManager;
    private readonly ExecPackHostRouteProjection routeProjection;
    /// <summary>
    /// Feature ids already warned as suspect. The set is case-insensitive, so "Foo" and "foo"
    /// produce a single warning, and only Dispose clears it.
    /// </summary>
    private readonly HashSet<string> warnedSuspectFeatures;
    /// <summary>
    /// Cloned catalog groups keyed by catalog id, with null stored under the empty key. Callers
    /// always get a fresh clone, so they cannot change what is cached.
    /// </summary>
    private readonly Dictionary<string, HostDynamicCatalogGroupDto> cachedCatalogGroupsById;
    /// <summary>
    /// Cloned catalog items keyed by BuildCatalogItemCacheKey, which starts with the catalog id and
    /// a '|'. InvalidateDynamicCatalogCache relies on that prefix, and
    /// UpdateDynamicCatalogItemCache edits these entries in place.
    /// </summary>
    private readonly Dictionary<string, HostDynamicCatalogItemDto> cachedCatalogItemsByKey;
    /// <summary>
    /// Linked into every host call and catalog request, so Dispose can abort all of them at once.
    /// </summary>
    private readonly CancellationTokenSource lifetimeCancellation;
    /// <summary>
    /// Checked before and after the awaits in the catalog loaders, so a load that finishes after
    /// Dispose does not put entries back into the cleared caches.
    /// </summary>
    private bool disposed;

    public DesktopFeatureRuntimeService(
        ProductRuntimeContext runtimeContext,
        DesktopHostInteractionService hostInteractionService,
        DesktopNotificationService notificationService,
        DesktopLicenseManager? licenseManager)
    {
        this.runtimeContext = runtimeContext ?? throw new ArgumentNullException(nameof(runtimeContext));
        this.hostInteractionService = hostInteractionService ?? throw new ArgumentNullException(nameof(hostInteractionService));
        this.notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
        this.licenseManager = licenseManager;
        // Falls back to the Empty projection, so ResolveFeatureRoute and
        // EnsureDynamicCatalogLicenseGranted never need a null check on it.
        routeProjection = this.runtimeContext.RouteProjection ?? ExecPackHostRouteProjection.Empty;
        warnedSuspectFeatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        cachedCatalogGroupsById = new Dictionary<string, HostDynamicCatalogGroupDto>(StringComparer.OrdinalIgnoreCase);
        cachedCatalogItemsByKey = new Dictionary<string, HostDynamicCatalogItemDto>(StringComparer.OrdinalIgnoreCase);
        lifetimeCancellation = new CancellationTokenSource();
    }

    /// <summary>
    /// The manager's own text is preferred; the constant covers a missing manager or a null
    /// message.
    /// </summary>
    public string LicenseRequiredMessage => licenseManager?.LicenseRequiredMessage ?? LicenseActivationRequiredMessage;

    /// <summary>
    /// Picks the badge, tooltip and flags for one feature, with precedence unavailable &gt; not
    /// suspect &gt; suspect. An unavailable verdict hides any license lock. Example: a feature
    /// "god-mode" whose warmup is "suspect" and whose gate is not granted gets IsSuspect and
    /// IsLicenseLocked, the license tooltip, an empty indicator and the id
    /// "FeatureLicenseBadge_god_mode".
    /// </summary>
    public UiFeaturePresentationState ResolveFeaturePresentationState(string featureId)
    {
        // No route or an empty gate means the feature is not license-locked.
        var licenseGate = ResolveFeatureRoute(featureId)?.LicenseGate ?? string.Empty;
        var hasUnavailableLicense = !string.IsNullOrWhiteSpace(licenseGate)
            && licenseManager is not null
            && !licenseManager.IsGateGranted(licenseGate);
        var warmupResult = ResolveFeatureWarmupResult(featureId);
        // An "unavailable" warmup verdict wins over everything else; EnsureFeatureAvailable reads
        // only this IsUnavailable flag.
        if (string.Equals(warmupResult?.Status, "unavailable", StringComparison.OrdinalIgnoreCase))
        {
            var unavailableWarning = $"{ResolveFeatureDisplayName(featureId)} 暂未适配当前游戏版本。";
            return new UiFeaturePresentationState
            {
                IsUnavailable = true,
                Tooltip = unavailableWarning,
                WarningMessage = unavailableWarning,
                IndicatorText = "!",
                IndicatorAutomationId = BuildWarmupBadgeAutomationId(featureId)
            };
        }

        // Covers features with no warmup entry and any status other than "suspect", such as an ok
        // verdict: only the license lock can change their appearance.
        if (warmupResult is null || !string.Equals(warmupResult.Status, "suspect", StringComparison.OrdinalIgnoreCase))
        {
            return hasUnavailableLicense
                ? new UiFeaturePresentationState
                {
                    IsLicenseLocked = true,
                    Tooltip = LicenseRequiredMessage,
                    IndicatorText = string.Empty,
                    IndicatorAutomationId = BuildLicenseBadgeAutomationId(featureId)
                }
                : UiFeaturePresentationState.Normal;
        }

        var displayName = ResolveFeatureDisplayName(featureId);
        // The host's warmup message, when present, is appended on a second line after the generic
        // "may not work in this version" text.
        var warning = string.IsNullOrWhiteSpace(warmupResult.Message)
            ? $"{displayName} 当前版本可能失效，仍可继续尝试。"
            : $"{displayName} 当前版本可能失效，仍可继续尝试。\n{warmupResult.Message}";
        // A suspect feature can still be license-locked. In that case the license tooltip and
        // license badge replace the "!" warmup indicator, but WarningMessage keeps the
        // compatibility text.
        return new UiFeaturePresentationState
        {
            IsSuspect = true,
            IsLicenseLocked = hasUnavailableLicense,
            Tooltip = hasUnavailableLicense
                ? LicenseRequiredMessage
                : "当前版本可能失效",
            WarningMessage = warning,
            IndicatorText = hasUnavailableLicense ? string.Empty : "!",
            IndicatorAutomationId = hasUnavailableLicense
                ? BuildLicenseBadgeAutomationId(featureId)
                : BuildWarmupBadgeAutomationId(featureId)
        };
    }

    /// <summary>
    /// Shows the suspect-version warning at most once per feature id for the life of the service.
    /// Features that are unavailable or normal are never recorded, so they can warn later if their
    /// status becomes suspect.
    /// </summary>
    public void NotifyFeatureWarmupRiskOnce(string featureId)
    {
        var presentation = ResolveFeaturePresentationState(featureId);
        if (!presentation.IsSuspect || string.IsNullOrWhiteSpace(featureId))
        {
            return;
        }

        // HashSet.Add returns false for an id already present (case-insensitive), which suppresses
        // the repeat.
        if (!warnedSuspectFeatures.Add(featureId))
        {
            return;
        }

        notificationService.ShowWarning(string.IsNullOrWhiteSpace(presentation.WarningMessage)
            ? $"{ResolveFeatureDisplayName(featureId)} 当前版本可能失效，仍可继续尝试。"
            : presentation.WarningMessage);
    }

    public void NotifyLicenseActivationRequired()
    {
        notificationService.ShowWarning(LicenseRequiredMessage);
    }

    /// <summary>
    /// Same gates and host call as the silent variant, but the checks show warnings and the result
    /// shows a success or failure notification.
    /// </summary>
    public async Task<HostResponseDto> ExecuteApplyAsync(
        string featureId,
        HostArgumentMap inputValues,
        HostDynamicCatalogItemDto? selectedRecord = null)
    {
        return await ExecuteApplyCoreAsync(featureId, inputValues, selectedRecord, notifyUser: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Reduces the silent response to IsExecutionSuccessful. Gate failures return synthetic error
    /// responses, which count as false.
    /// </summary>
    public async Task<bool> TryExecuteApplySilentlyAsync(
        string featureId,
        HostArgumentMap inputValues,
        HostDynamicCatalogItemDto? selectedRecord = null)
    {
        var response = await ExecuteApplySilentlyAsync(featureId, inputValues, selectedRecord).ConfigureAwait(true);
        return IsExecutionSuccessful(response);
    }

    /// <summary>
    /// Nothing is shown to the user; the status bar is still updated through
    /// ReportFeatureResponseAsync.
    /// </summary>
    public async Task<HostResponseDto> ExecuteApplySilentlyAsync(
        string featureId,
        HostArgumentMap inputValues,
        HostDynamicCatalogItemDto? selectedRecord = null)
    {
        return await ExecuteApplyCoreAsync(featureId, inputValues, selectedRecord, notifyUser: false).ConfigureAwait(true);
    }

    /// <summary>
    /// Reads a value by sending the same apply request as ExecuteApplyAsync and taking the first
    /// non-null Observed value from the dispatch command results. It never notifies the user, and
    /// each gate failure becomes a Failed result carrying a synthetic error response.
    /// </summary>
    public async Task<HostFeatureReadValueResult> TryReadFeatureValueAsync(
        string featureId,
        HostArgumentMap inputValues,
        HostDynamicCatalogItemDto? selectedRecord = null)
    {
        if (!EnsureRuntimeAvailableForFeatureExecution(notifyUser: false))
        {
            return HostFeatureReadValueResult.Failed(CreateClientError("runtime_not_ready", "请先完成初始化。"));
        }

        if (!EnsureFeatureAvailable(featureId, notifyUser: false))
        {
            return HostFeatureReadValueResult.Failed(CreateClientError(
                "compatibility_plan_no_match",
                ResolveFeatureUnavailableMessage(featureId)));
        }

        if (!EnsureFeatureLicenseGranted(featureId, notifyUser: false))
        {
            return HostFeatureReadValueResult.Failed(CreateClientError("license_required", LicenseRequiredMessage));
        }

        var route = ResolveFeatureRoute(featureId);
        if (!await hostInteractionService.EnsureAttachedAsync(route).ConfigureAwait(true))
        {
            return HostFeatureReadValueResult.Failed(CreateClientError("attach_required", "未检测到正在运行的游戏。"));
        }

        // Runs off the UI thread through RunHostClientOperationAsync; ConfigureAwait(true) brings
        // the continuation back to the caller's context. A null input map is replaced by an empty
        // one.
        var response = await RunHostClientOperationAsync(() => runtimeContext.Client.ApplyFeatureAsync(
            featureId,
            inputValues ?? new HostArgumentMap(),
            lifetimeCancellation.Token,
            selectedRecord)).ConfigureAwait(true);
        if (!IsExecutionSuccessful(response))
        {
            return HostFeatureReadValueResult.Failed(response);
        }

        // Null command results are skipped. A successful response with no observed value still
        // counts as a failure, with the response kept for message building.
        var observedValue = GetDispatchResult(response)?.CommandResults
            ?.Where(result => result is not null)
            .Select(result => result.Observed)
            .FirstOrDefault(value => value is not null);
        return observedValue is null
            ? HostFeatureReadValueResult.Failed(response)
            : HostFeatureReadValueResult.Succeeded(observedValue, response);
    }

    /// <summary>
    /// Stricter than the per-feature checks: it requires InitializationReady even when automatic
    /// initialization is turned off.
    /// </summary>
    public bool CanExecuteNow(bool notifyUser)
    {
        return EnsureRuntimeReadyForExecution(notifyUser);
    }

    /// <summary>
    /// The same three checks ExecuteApplyCoreAsync runs, in the same order, without attaching or
    /// calling the host. The &amp;&amp; chain stops at the first failure, so at most one warning is
    /// shown.
    /// </summary>
    public bool CanExecuteFeatureNow(string featureId, bool notifyUser)
    {
        return EnsureRuntimeAvailableForFeatureExecution(notifyUser)
            && EnsureFeatureAvailable(featureId, notifyUser)
            && EnsureFeatureLicenseGranted(featureId, notifyUser);
    }

    /// <summary>
    /// Uses the stricter readiness check of CanExecuteNow, then checks availability for every
    /// feature before checking any license.
    /// </summary>
    public bool CanExecuteFeatureSetNow(IEnumerable<string> featureIds, bool notifyUser)
    {
        return EnsureRuntimeReadyForExecution(notifyUser)
            && EnsureFeatureSetAvailable(featureIds, notifyUser)
            && EnsureFeatureSetLicenseGranted(featureIds, notifyUser);
    }

    public bool IsFeatureAvailable(string featureId, bool notifyUser)
    {
        return EnsureFeatureAvailable(featureId, notifyUser);
    }

    public bool IsFeatureSetAvailable(IEnumerable<string> featureIds, bool notifyUser)
    {
        return EnsureFeatureSetAvailable(featureIds, notifyUser);
    }

    /// <summary>
    /// A catalog is allowed when the runtime is ready and every feature its route lists has its
    /// license gate granted.
    /// </summary>
    public bool CanLoadDynamicCatalogNow(string catalogId, bool notifyUser)
    {
        return EnsureRuntimeReadyForExecution(notifyUser)
            && EnsureDynamicCatalogLicenseGranted(catalogId, notifyUser);
    }

    public bool IsFeatureSetLicenseGranted(IEnumerable<string> featureIds, bool notifyUser)
    {
        return EnsureFeatureSetLicenseGranted(featureIds, notifyUser);
    }

    public bool IsDynamicCatalogLicenseGranted(string catalogId, bool notifyUser)
    {
        return EnsureDynamicCatalogLicenseGranted(catalogId, notifyUser);
    }

    /// <summary>
    /// Runs the gates in order: runtime available, compatible, licensed, attached. Each failure
    /// returns a client-built error whose code ResolveExecutionFailureMessageForPresentation can
    /// map, for example "attach_required" mapping to the "no running game" text. If notifyUser is
    /// set, the Ensure methods have already warned the user, so these early returns skip
    /// ReportFeatureResponseAsync.
    /// </summary>
    private async Task<HostResponseDto> ExecuteApplyCoreAsync(
        string featureId,
        HostArgumentMap inputValues,
        HostDynamicCatalogItemDto? selectedRecord,
        bool notifyUser)
    {
        if (!EnsureRuntimeAvailableForFeatureExecution(notifyUser))
        {
            return CreateClientError("runtime_not_ready", "请先完成初始化。");
        }

        if (!EnsureFeatureAvailable(featureId, notifyUser))
        {
            return CreateClientError(
                "compatibility_plan_no_match",
                ResolveFeatureUnavailableMessage(featureId));
        }

        if (!EnsureFeatureLicenseGranted(featureId, notifyUser))
        {
            return CreateClientError("license_required", LicenseRequiredMessage);
        }

        var route = ResolveFeatureRoute(featureId);
        if (!await hostInteractionService.EnsureAttachedAsync(route).ConfigureAwait(true))
        {
            return CreateClientError("attach_required", "未检测到正在运行的游戏。");
        }

        // The route is resolved only to choose how to attach; the host receives just the feature
        // id, inputs and the optional selected record.
        var response = await RunHostClientOperationAsync(() => runtimeContext.Client.ApplyFeatureAsync(
            featureId,
            inputValues ?? new HostArgumentMap(),
            lifetimeCancellation.Token,
            selectedRecord)).ConfigureAwait(true);
        // notifyUser is passed through, so the silent path still refreshes the status bar with the
        // result message.
        await ReportFeatureResponseAsync(featureId, response, "已应用", notifyUser).ConfigureAwait(true);
        return response;
    }

    /// <summary>
    /// Same gate order as ExecuteApplyCoreAsync, but it always notifies the user. The desired state
    /// goes to the host, which may keep it as a pending intent; ReportFeatureResponseAsync then
    /// reports "will recover automatically" rather than an error.
    /// </summary>
    public async Task<HostResponseDto> ExecuteToggleAsync(
        string featureId,
        bool enabled,
        HostArgumentMap inputValues,
        HostDynamicCatalogItemDto? selectedRecord = null)
    {
        if (!EnsureRuntimeAvailableForFeatureExecution(notifyUser: true))
        {
            return CreateClientError("runtime_not_ready", "请先完成初始化。");
        }

        if (!EnsureFeatureAvailable(featureId, notifyUser: true))
        {
            return CreateClientError(
                "compatibility_plan_no_match",
                ResolveFeatureUnavailableMessage(featureId));
        }

        if (!EnsureFeatureLicenseGranted(featureId, notifyUser: true))
        {
            return CreateClientError("license_required", LicenseRequiredMessage);
        }

        var route = ResolveFeatureRoute(featureId);
        if (!await hostInteractionService.EnsureAttachedAsync(route).ConfigureAwait(true))
        {
            return CreateClientError("attach_required", "未检测到正在运行的游戏。");
        }

        var response = await RunHostClientOperationAsync(() => runtimeContext.Client.ToggleFeatureAsync(
            featureId,
            enabled,
            inputValues ?? new HostArgumentMap(),
            lifetimeCancellation.Token,
            selectedRecord)).ConfigureAwait(true);

        // The action label depends on the requested state, so a success reads as enabled or
        // closed.
        await ReportFeatureResponseAsync(
            featureId,
            response,
            enabled ? "已启用" : "已关闭").ConfigureAwait(true);
        return response;
    }

    /// <summary>
    /// Returns a catalog group from the cache, or asks the host with features.list and caches a
    /// clone of the answer. bypassDynamicCatalogCache skips the local cache and is also forwarded
    /// so the host skips its own. updateStatusMessage only suppresses the success status text;
    /// failures always notify through ReportCatalogFailureAsync.
    /// </summary>
    public async Task<HostDynamicCatalogGroupDto?> LoadDynamicCatalogGroupAsync(
        string catalogId,
        bool bypassDynamicCatalogCache = false,
        bool updateStatusMessage = true,
        CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return null;
        }

        // A cache hit returns a clone without attaching or contacting the host.
        if (!bypassDynamicCatalogCache
            && cachedCatalogGroupsById.TryGetValue(catalogId ?? string.Empty, out var cachedCatalogGroup))
        {
            return CloneCatalogGroup(cachedCatalogGroup);
        }

        // When attach fails, null is returned without a catalog-specific message, since any user
        // feedback is left to the attach service.
        if (!await EnsureAttachedForDynamicCatalogAsync().ConfigureAwait(true))
        {
            return null;
        }

        // Cancelled either by the caller's token or by Dispose. The using declaration disposes the
        // linked source when the method returns.
        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            lifetimeCancellation.Token,
            cancellationToken);
        var response = await RunHostClientOperationAsync(() => runtimeContext.Client.SendAsync(
            new HostRequestDto
            {
                RequestId = "features.list",
                Method = "features.list",
                Arguments = new Dictionary<string, object?>
                {
                    ["includeDynamicCatalogs"] = true,
                    ["dynamicCatalogGroupId"] = catalogId ?? string.Empty,
                    ["bypassDynamicCatalogCache"] = bypassDynamicCatalogCache,
                    ["licenseContext"] = licenseManager?.CreateHostLicenseContext()
                }
            },
            linkedCancellation.Token)).ConfigureAwait(true);

        // The group is read from the "catalogGroup" result key. A failed, empty or wrongly shaped
        // response all give null here and are reported the same way.
        var catalogGroup = DeserializeResult<HostDynamicCatalogGroupDto>(response, "catalogGroup");
        if (catalogGroup is null)
        {
            await ReportCatalogFailureAsync(response, DynamicCatalogListReadFailedMessage).ConfigureAwait(true);
            return null;
        }

        // Dispose may have run during the await above; checking again keeps the cleared cache
        // empty.
        if (disposed)
        {
            return null;
        }

        // A clone is cached and the deserialized object is returned, so the caller and the cache
        // never share lists.
        cachedCatalogGroupsById[catalogId ?? string.Empty] = CloneCatalogGroup(catalogGroup)!;
        DesktopTraceWriter.Write(
            nameof(DesktopFeatureRuntimeService),
            $"LoadDynamicCatalogGroupAsync received catalogId = {catalogId ?? string.Empty} items = {(catalogGroup.Items?.Count ?? 0).ToString(CultureInfo.InvariantCulture)}");

        if (updateStatusMessage)
        {
            await hostInteractionService.RefreshStatusAsync("列表已刷新。").ConfigureAwait(true);
        }

        return catalogGroup;
    }

    /// <summary>
    /// Read-only cache lookup that never contacts the host. Blank ids return null, even though
    /// LoadDynamicCatalogGroupAsync stores a null id under the empty key.
    /// </summary>
    public HostDynamicCatalogGroupDto? GetCachedDynamicCatalogGroup(string catalogId)
    {
        return string.IsNullOrWhiteSpace(catalogId)
            || !cachedCatalogGroupsById.TryGetValue(catalogId, out var catalogGroup)
            ? null
            : CloneCatalogGroup(catalogGroup);
    }

    /// <summary>
    /// A blank id clears both caches. Otherwise it removes the group and every item whose key
    /// starts with "id|". Example: "bag" removes "bag|t|i|k" but keeps "bag2|t|i|k", because the
    /// separator is part of the prefix.
    /// </summary>
    public void InvalidateDynamicCatalogCache(string? catalogId)
    {
        if (string.IsNullOrWhiteSpace(catalogId))
        {
            cachedCatalogGroupsById.Clear();
            cachedCatalogItemsByKey.Clear();
            return;
        }

        cachedCatalogGroupsById.Remove(catalogId);
        var itemKeyPrefix = catalogId + "|";
        // ToList takes a snapshot of the matching keys first, because removing entries while
        // enumerating the live key collection would throw.
        foreach (var key in cachedCatalogItemsByKey.Keys
                     .Where(key => key.StartsWith(itemKeyPrefix, StringComparison.OrdinalIgnoreCase))
                     .ToList())
        {
            cachedCatalogItemsByKey.Remove(key);
        }
    }

    /// <summary>
    /// Fetches the detail of one catalog item with catalogs.resolveItem, caching by all four
    /// identifying strings. The flow mirrors LoadDynamicCatalogGroupAsync: cache hit, attach,
    /// linked cancellation, a second disposed check, then caching a clone. A null item is reported
    /// with the "object is no longer valid" message instead of the list-read message.
    /// </summary>
    public async Task<HostDynamicCatalogItemDto?> ResolveDynamicCatalogItemAsync(
        string catalogId,
        string itemKey,
        string locatorToken,
        string identityKey,
        bool bypassDynamicCatalogCache = false,
        bool updateStatusMessage = true,
        CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return null;
        }

        // Example: catalog "bag", item "k1", locator "t9", identity "id3" give "bag|t9|id3|k1".
        // Null parts become empty strings, so every key starts with the catalog id and a '|'.
        var cacheKey = BuildCatalogItemCacheKey(catalogId, itemKey, locatorToken, identityKey);
        if (!bypassDynamicCatalogCache
            && cachedCatalogItemsByKey.TryGetValue(cacheKey, out var cachedCatalogItem))
        {
            return CloneCatalogItem(cachedCatalogItem);
        }

        if (!await EnsureAttachedForDynamicCatalogAsync().ConfigureAwait(true))
        {
            DesktopTraceWriter.Write(nameof(DesktopFeatureRuntimeService), $"ResolveDynamicCatalogItemAsync aborted: attach not ready for catalogId = {catalogId ?? string.Empty}");
            return null;
        }

        DesktopTraceWriter.Write(
            nameof(DesktopFeatureRuntimeService),
            $"ResolveDynamicCatalogItemAsync send catalogId = {catalogId ?? string.Empty} itemKey = {itemKey ?? string.Empty} identityKey = {identityKey ?? string.Empty} locatorToken = {locatorToken ?? string.Empty}");

        using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            lifetimeCancellation.Token,
            cancellationToken);
        var response = await RunHostClientOperationAsync(() => runtimeContext.Client.SendAsync(
            new HostRequestDto
            {
                RequestId = "catalogs.resolveItem",
                Method = "catalogs.resolveItem",
                Arguments = new Dictionary<string, object?>
                {
                    ["catalogId"] = catalogId ?? string.Empty,
                    ["itemKey"] = itemKey ?? string.Empty,
                    ["locatorToken"] = locatorToken ?? string.Empty,
                    ["identityKey"] = identityKey ?? string.Empty,
                    ["bypassDynamicCatalogCache"] = bypassDynamicCatalogCache,
                    ["licenseContext"] = licenseManager?.CreateHostLicenseContext()
                }
            },
            linkedCancellation.Token)).ConfigureAwait(true);

        var item = DeserializeResult<HostDynamicCatalogItemDto>(response, "item");
        if (item is null)
        {
            // The trace records both the transport success flag and the error text, since a null
            // item can come from either a failed call or a successful call without an "item" key.
            DesktopTraceWriter.Write(nameof(DesktopFeatureRuntimeService), $"ResolveDynamicCatalogItemAsync returned null item. success = {response?.Success ?? false} error = {response?.Error?.Message ?? string.Empty}");
            await ReportCatalogFailureAsync(
                response,
                ResolveSelectedRecordInvalidMessage()).ConfigureAwait(true);
            return null;
        }

        if (disposed)
        {
            return null;
        }

        // The cached clone is what UpdateDynamicCatalogItemCache edits later; the caller's copy is
        // unaffected.
        cachedCatalogItemsByKey[cacheKey] = CloneCatalogItem(item);
        DesktopTraceWriter.Write(
            nameof(DesktopFeatureRuntimeService),
            $"ResolveDynamicCatalogItemAsync received item name = {item.Name ?? string.Empty} detailLoaded = {item.DetailLoaded} editorRows = {(item.EditorRows?.Count ?? 0).ToString(CultureInfo.InvariantCulture)}");

        if (updateStatusMessage)
        {
            await hostInteractionService.RefreshStatusAsync("当前条目已刷新。").ConfigureAwait(true);
        }

        return item;
    }

    /// <summary>
    /// Writes input values the user has applied into the cached copy of an item, so the next cache
    /// hit shows them without a host round trip. It does nothing when the inputs are empty or the
    /// item was never cached, and it never creates entries.
    /// </summary>
    public void UpdateDynamicCatalogItemCache(
        string catalogId,
        string itemKey,
        string locatorToken,
        string identityKey,
        IReadOnlyDictionary<string, object?> inputValues)
    {
        if (inputValues is null || inputValues.Count == 0)
        {
            return;
        }

        var cacheKey = BuildCatalogItemCacheKey(catalogId, itemKey, locatorToken, identityKey);
        if (!cachedCatalogItemsByKey.TryGetValue(cacheKey, out var cachedCatalogItem)
            || cachedCatalogItem is null)
        {
            return;
        }

        // Blank keys are skipped. The cached InputValues dictionary was built case-insensitive by
        // CloneCatalogItem, so "HP" overwrites an existing "hp".
        foreach (var entry in inputValues)
        {
            if (!string.IsNullOrWhiteSpace(entry.Key))
            {
                cachedCatalogItem.InputValues[entry.Key] = entry.Value;
            }
        }
    }

    /// <summary>
    /// Warms both caches one catalog at a time: first the group, then the detail of its first item.
    /// No status text is written on success, but failures still show warnings through the loaders'
    /// reporting.
    /// </summary>
    public async Task PrefetchDynamicCatalogsAsync(IEnumerable<string> catalogIds)
    {
        // A null sequence becomes empty, blank ids are dropped, and duplicates are removed
        // ignoring case, so each catalog is requested once.
        var catalogIdList = (catalogIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (catalogIdList.Count == 0)
        {
            return;
        }

        foreach (var catalogId in catalogIdList)
        {
            try
            {
                var catalogGroup = await LoadDynamicCatalogGroupAsync(
                    catalogId,
                    updateStatusMessage: false).ConfigureAwait(true);
                // An empty or missing item list leaves only the group warmed.
                var firstItem = catalogGroup?.Items?.FirstOrDefault();
                if (firstItem is null)
                {
                    continue;
                }

                await ResolveDynamicCatalogItemAsync(
                    catalogId,
                    firstItem.Key,
                    firstItem.LocatorToken,
                    firstItem.IdentityKey,
                    updateStatusMessage: false).ConfigureAwait(true);
            }
            catch
            {
                // Leave warmup as an optimization; manual opening retries through the same path.
            }
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Cancelling before disposing lets in-flight host calls observe the
    /// token; the caches are cleared so no stale data outlives the service.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        lifetimeCancellation.Cancel();
        warnedSuspectFeatures.Clear();
        cachedCatalogGroupsById.Clear();
        cachedCatalogItemsByKey.Clear();
        lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Walks status, then initialization summary, then feature results, returning null at the first
    /// missing link. The match on feature id ignores case and returns the first entry. A null
    /// result means "no verdict", and ResolveFeaturePresentationState treats that like a normal
    /// feature.
    /// </summary>
    private HostFeatureWarmupResultDto? ResolveFeatureWarmupResult(string featureId)
    {
        if (string.IsNullOrWhiteSpace(featureId))
        {
            return null;
        }

        var hostInteractionService = this.hostInteractionService;
        if (hostInteractionService is null)
        {
            return null;
        }

        var currentStatus = hostInteractionService.CurrentStatus;
        if (currentStatus is null)
        {
            return null;
        }

        var initializationSummary = currentStatus.InitializationSummary;
        if (initializationSummary is null)
        {
            return null;
        }

        var featureResults = initializationSummary.FeatureResults;
        if (featureResults is null)
        {
            return null;
        }

        return featureResults.FirstOrDefault(result =>
            string.Equals(result?.FeatureId, featureId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null id is looked up as the empty string; an unknown id gives null, which callers treat as
    /// having no license gate.
    /// </summary>
    private ExecPackFeatureRoute? ResolveFeatureRoute(string featureId)
    {
        return routeProjection.FeatureRoutesById.TryGetValue(featureId ?? string.Empty, out var route)
            ? route
            : null;
    }

    /// <summary>
    /// Uses the first product surface feature whose id matches ignoring case; a missing or blank
    /// label gives the generic "current feature" text.
    /// </summary>
    private string ResolveFeatureDisplayName(string featureId)
    {
        var label = runtimeContext.Product?.Surface?.Features
            ?.FirstOrDefault(feature => string.Equals(feature.FeatureId, featureId, StringComparison.OrdinalIgnoreCase))
            ?.Label;
        return string.IsNullOrWhiteSpace(label)
            ? "当前功能"
            : label;
    }

    /// <summary>
    /// Turns a host response into a notification and a status update. The branches are checked in
    /// order: success, retained pending toggle, license failure, route or handler failure
    /// (warning), and any other failure (error). Success and retained intents go through
    /// ApplyExecutionStatusAsync; failures go through RefreshExecutionFailureStatusAsync.
    /// </summary>
    private async Task ReportFeatureResponseAsync(
        string featureId,
        HostResponseDto? response,
        string actionLabel,
        bool notifyUser = true)
    {
        var displayName = ResolveFeatureDisplayName(featureId);
        // Built before branching. The retained and license branches replace it, while the success,
        // route and generic branches use it as is.
        var statusMessage = BuildFeatureResultMessage(displayName, response, actionLabel);
        var responseConnectionState = GetConnectionStateResult(response);
        if (response?.Success == true && IsExecutionSuccessful(response))
        {
            if (notifyUser)
            {
                notificationService.ShowExecutionSuccess(statusMessage);
            }

            await ApplyExecutionStatusAsync(response, responseConnectionState, statusMessage).ConfigureAwait(true);
            return;
        }

        // Logged before the branches below, so every unsuccessful response is recorded, including
        // a retained pending intent that is shown only as a warning.
        WritePlatformFeatureFailure(featureId, response, responseConnectionState);

        var dispatchResult = GetDispatchResult(response);
        // The host kept the requested state and will apply it later. Unlike
        // IsToggleIntentRetained, this does not require transport success or a matching desired
        // value.
        if (dispatchResult?.DesiredStateRetained == true
            && (string.Equals(dispatchResult.RuntimeApplicationState, "pending-enable", StringComparison.OrdinalIgnoreCase)
                || string.Equals(dispatchResult.RuntimeApplicationState, "pending-disable", StringComparison.OrdinalIgnoreCase)))
        {
            statusMessage = $"{ResolveFeatureDisplayName(featureId)} 暂未生效，软件会自动恢复。";
            if (notifyUser)
            {
                notificationService.ShowExecutionWarning(statusMessage);
            }

            DesktopTraceWriter.Write(
                nameof(DesktopFeatureRuntimeService),
                $"event=toggle-intent-retained featureId={featureId ?? string.Empty} desired={dispatchResult.DesiredEnabled?.ToString() ?? string.Empty} state={dispatchResult.RuntimeApplicationState} severity={dispatchResult.FailureSeverity} errorCode={dispatchResult.ErrorCode}");
            await ApplyExecutionStatusAsync(response, responseConnectionState, statusMessage).ConfigureAwait(true);
            return;
        }

        // This check runs after the retained-intent check, so a pending intent with a license code
        // is still reported as pending.
        if (IsLicenseFailure(response))
        {
            statusMessage = CreateLicenseFailureMessage(response);
            if (notifyUser)
            {
                notificationService.ShowExecutionWarning(statusMessage);
            }

            await RefreshExecutionFailureStatusAsync(response, responseConnectionState, statusMessage).ConfigureAwait(true);
            return;
        }

        // Missing or mismatched routes are shown as warnings, because BuildFeatureResultMessage
        // gives them a "not connected yet" style text rather than an error.
        if (IsRouteOrHandlerFailure(response))
        {
            if (notifyUser)
            {
                notificationService.ShowExecutionWarning(statusMessage);
            }

            await RefreshExecutionFailureStatusAsync(response, responseConnectionState, statusMessage).ConfigureAwait(true);
            return;
        }

        if (notifyUser)
        {
            notificationService.ShowExecutionError(statusMessage);
        }

        await RefreshExecutionFailureStatusAsync(response, responseConnectionState, statusMessage).ConfigureAwait(true);
    }

    /// <summary>
    /// Writes a structured diagnostic record holding product, feature, error code, dispatch
    /// category, severity, retry action and connection flags. The developer message prefers the
    /// dispatch result's own text over the transport error.
    /// </summary>
    private void WritePlatformFeatureFailure(
        string featureId,
        HostResponseDto? response,
        HostConnectionStateDto? connectionState)
    {
        // Nothing is built or serialized when platform diagnostics are off.
        if (!PlatformCore.PlatformDiagnosticLog.IsEnabled)
        {
            return;
        }

        var dispatchResult = GetDispatchResult(response);
        const string eventId = "feature.execution_failed";
        const string userMessage = "A platform product feature execution failed.";
        PlatformCore.PlatformDiagnosticLog.WriteError(
            eventId,
            userMessage,
            new Dictionary<string, object?>
            {
                ["productId"] = runtimeContext?.Options?.ProductId ?? string.Empty,
                ["featureId"] = featureId ?? string.Empty,
                ["featureLabel"] = ResolveFeatureDisplayName(featureId),
                ["errorCode"] = ResolveHostErrorCode(response),
                ["failureCategory"] = dispatchResult?.FailureCategory ?? string.Empty,
                ["failureSeverity"] = dispatchResult?.FailureSeverity ?? string.Empty,
                ["retryAction"] = dispatchResult?.RetryAction ?? string.Empty,
                ["developerMessage"] = dispatchResult?.DeveloperMessage
                    ?? response?.Error?.Message
                    ?? string.Empty,
                ["connectionStatus"] = connectionState?.Status ?? string.Empty,
                ["isAttached"] = connectionState?.IsAttached ?? false,
                ["targetProcessDetected"] = connectionState?.TargetProcessDetected ?? false
            });
    }

    /// <summary>
    /// Attach step for catalog requests, which have no feature route of their own. With no target
    /// process configured, there is nothing to attach to, so it succeeds at once.
    /// </summary>
    private async Task<bool> EnsureAttachedForDynamicCatalogAsync()
    {
        if (string.IsNullOrWhiteSpace(runtimeContext.Options.TargetProcess))
        {
            return true;
        }

        // A placeholder route named "dynamic-catalog" lets the attach service be reused for
        // catalog reads.
        var route = new ExecPackFeatureRoute(
            "dynamic-catalog",
            string.Empty,
            string.Empty,
            string.Empty,
            true,
            string.Empty,
            Array.Empty<string>());
        return await hostInteractionService.EnsureAttachedAsync(route).ConfigureAwait(true);
    }

    /// <summary>
    /// Used for whole-app and catalog checks: only InitializationReady passes. Anything else shows
    /// the not-ready message chosen by ResolveRuntimeNotReadyMessage when notifyUser is set.
    /// </summary>
    private bool EnsureRuntimeReadyForExecution(bool notifyUser)
    {
        var status = hostInteractionService?.CurrentStatus;
        if (status?.InitializationReady == true)
        {
            return true;
        }

        var message = ResolveRuntimeNotReadyMessage(status);
        if (notifyUser)
        {
            notificationService.ShowWarning(message);
        }

        return false;
    }

    /// <summary>
    /// Per-feature readiness. It fails when there is no status, no host, or an "unavailable"
    /// connection. It passes when automatic initialization is turned off, because then nothing is
    /// waiting on initialization. Otherwise it requires InitializationReady.
    /// </summary>
    private bool EnsureRuntimeAvailableForFeatureExecution(bool notifyUser)
    {
        var status = hostInteractionService?.CurrentStatus;
        if (status is null
            || !status.HostAvailable
            || string.Equals(status.ConnectionStatus, "unavailable", StringComparison.OrdinalIgnoreCase))
        {
            if (notifyUser)
            {
                notificationService.ShowWarning(ResolveRuntimeNotReadyMessage(status));
            }
            return false;
        }

        if (!status.AutomaticInitializationEnabled)
        {
            return true;
        }

        if (status.InitializationReady)
        {
            return true;
        }

        if (notifyUser)
        {
            notificationService.ShowWarning(ResolveRuntimeNotReadyMessage(status));
        }

        return false;
    }

    /// <summary>
    /// A feature passes when it has no route, an empty gate, no license manager, or a granted gate.
    /// Only a gate the manager refuses blocks it.
    /// </summary>
    private bool EnsureFeatureLicenseGranted(string featureId, bool notifyUser)
    {
        var licenseGate = ResolveFeatureRoute(featureId)?.LicenseGate ?? string.Empty;
        if (string.IsNullOrWhiteSpace(licenseGate)
            || licenseManager is null
            || licenseManager.IsGateGranted(licenseGate))
        {
            return true;
        }

        if (notifyUser)
        {
            notificationService.ShowWarning(LicenseRequiredMessage);
        }

        return false;
    }

    /// <summary>
    /// Blocks only on the "unavailable" warmup verdict. Suspect features stay runnable and are
    /// warned about separately by NotifyFeatureWarmupRiskOnce.
    /// </summary>
    private bool EnsureFeatureAvailable(string featureId, bool notifyUser)
    {
        if (!ResolveFeaturePresentationState(featureId).IsUnavailable)
        {
            return true;
        }

        if (notifyUser)
        {
            notificationService.ShowWarning(ResolveFeatureUnavailableMessage(featureId));
        }

        return false;
    }

    /// <summary>
    /// Null, blank and duplicate ids are ignored, and an empty set passes. It stops at the first
    /// unavailable feature, so the user sees one warning rather than one per feature.
    /// </summary>
    private bool EnsureFeatureSetAvailable(IEnumerable<string> featureIds, bool notifyUser)
    {
        foreach (var featureId in (featureIds ?? Array.Empty<string>())
                     .Where(featureId => !string.IsNullOrWhiteSpace(featureId))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!EnsureFeatureAvailable(featureId, notifyUser))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reuses the presentation warning so the returned error text matches the tooltip; the fallback
    /// covers a feature that is not currently marked unavailable.
    /// </summary>
    private string ResolveFeatureUnavailableMessage(string featureId)
    {
        var presentation = ResolveFeaturePresentationState(featureId);
        return string.IsNullOrWhiteSpace(presentation.WarningMessage)
            ? $"{ResolveFeatureDisplayName(featureId)} 暂未适配当前游戏版本。"
            : presentation.WarningMessage;
    }

    /// <summary>
    /// Same filtering and first-failure stop as EnsureFeatureSetAvailable, applied to license
    /// gates.
    /// </summary>
    private bool EnsureFeatureSetLicenseGranted(IEnumerable<string> featureIds, bool notifyUser)
    {
        foreach (var featureId in (featureIds ?? Array.Empty<string>())
                     .Where(featureId => !string.IsNullOrWhiteSpace(featureId))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!EnsureFeatureLicenseGranted(featureId, notifyUser))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A blank id, an unknown catalog or a null route is allowed. Otherwise every feature id listed
    /// on the catalog route must pass its license gate.
    /// </summary>
    private bool EnsureDynamicCatalogLicenseGranted(string catalogId, bool notifyUser)
    {
        if (string.IsNullOrWhiteSpace(catalogId)
            || !routeProjection.DynamicCatalogRoutesById.TryGetValue(catalogId, out var route)
            || route is null)
        {
            return true;
        }

        return EnsureFeatureSetLicenseGranted(route.FeatureIds, notifyUser);
    }

    /// <summary>
    /// Picks the most specific reason, checked in this order: host unreachable, the
    /// run-as-administrator hint in either the status message or the initialization summary,
    /// initialization failed, initialization in progress, no game process, and finally a generic
    /// "wait for initialization".
    /// </summary>
    private static string ResolveRuntimeNotReadyMessage(DesktopShellStatusSnapshot? status)
    {
        if (status is null
            || !status.HostAvailable
            || string.Equals(status.ConnectionStatus, "unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return "初始化未完成，请重启软件后再试。";
        }

        if (ContainsAny(
                status.StatusMessage,
                "以管理员身份运行")
            || ContainsAny(
                status.InitializationSummary?.Message,
                "以管理员身份运行"))
        {
            return "权限不足，请右键软件，选择【以管理员身份运行】";
        }

        if (status.InitializationFailed)
        {
            return "初始化失败，请重启游戏或软件后再试。";
        }

        if (status.InitializationInProgress)
        {
            return "正在初始化，请稍候。";
        }

        if (!status.TargetProcessDetected)
        {
            return "请先启动游戏并等待初始化完成。";
        }

        return "请等待初始化完成后再操作。";
    }

    /// <summary>
    /// Reports a catalog failure with a warning and a matching status refresh. License and attach
    /// failures get fixed texts. Otherwise the raw host text is shown only when internal errors are
    /// enabled; a selected-record failure or hint gives the "object no longer valid" text; and
    /// anything else falls back to the given message.
    /// </summary>
    private async Task ReportCatalogFailureAsync(HostResponseDto? response, string fallbackMessage)
    {
        if (IsLicenseFailure(response))
        {
            var licenseMessage = CreateLicenseFailureMessage(response);
            notificationService.ShowWarning(licenseMessage);
            await hostInteractionService.RefreshStatusAsync(licenseMessage).ConfigureAwait(true);
            return;
        }

        if (IsAttachOrProcessFailure(response))
        {
            notificationService.ShowWarning("未检测到正在运行的游戏。");
            await hostInteractionService.RefreshStatusAsync("未检测到正在运行的游戏。").ConfigureAwait(true);
            return;
        }

        // The transport error message is preferred over the dispatch message. A missing value
        // becomes empty, which sends the choice below to the hint and fallback checks.
        var failureMessage = response?.Error?.Message ?? GetDispatchResult(response)?.Message ?? string.Empty;
        var visibleMessage = notificationService.ShowInternalErrors && !string.IsNullOrWhiteSpace(failureMessage)
            ? failureMessage.Trim()
            : IsSelectedRecordFailure(response) || ContainsSelectedRecordInvalidationHint(failureMessage)
                ? ResolveSelectedRecordInvalidMessage()
                : string.IsNullOrWhiteSpace(fallbackMessage)
                    ? DynamicCatalogListReadFailedMessage
                    : fallbackMessage;
        notificationService.ShowWarning(visibleMessage);
        await hostInteractionService.RefreshStatusAsync(visibleMessage).ConfigureAwait(true);
    }

    /// <summary>
    /// Builds the message for any response: a null response is a generic failure, license codes
    /// take priority, and a transport failure goes to the failure-message resolver. A successful
    /// transport is judged by dispatch Executed, or by the routeReady flag when there is no
    /// dispatch result.
    /// </summary>
    private string BuildFeatureResultMessage(string? displayName, HostResponseDto? response, string actionLabel)
    {
        var safeDisplayName = string.IsNullOrWhiteSpace(displayName)
            ? "当前功能"
            : displayName.Trim();
        if (response is null)
        {
            return $"{safeDisplayName} 操作失败。";
        }

        if (IsLicenseFailure(response))
        {
            return CreateLicenseFailureMessage(response);
        }

        if (!response.Success)
        {
            return CreateFeatureFailureMessage(safeDisplayName, response);
        }

        var dispatchResult = GetDispatchResult(response);
        if (dispatchResult is not null)
        {
            return dispatchResult.Executed
                ? $"{safeDisplayName} {actionLabel}。"
                : CreateFeatureFailureMessage(safeDisplayName, response);
        }

        // A successful response without a dispatch result and with routeReady false means the host
        // has no handler yet, which is reported as "not connected yet" rather than as a failure.
        return GetBoolResult(response, "routeReady", true)
            ? $"{safeDisplayName} {actionLabel}。"
            : $"{safeDisplayName} 暂未接入。";
    }

    /// <summary>
    /// True only when transport succeeded and either dispatch Executed is true or, with no dispatch
    /// result, routeReady is not false. Example: Success=true with an empty Result counts as
    /// success, because routeReady defaults to true.
    /// </summary>
    internal static bool IsExecutionSuccessful(HostResponseDto? response)
    {
        if (response?.Success != true)
        {
            return false;
        }

        var dispatchResult = GetDispatchResult(response);
        return dispatchResult?.Executed
            ?? GetBoolResult(response, "routeReady", true);
    }

    /// <summary>
    /// True when the host accepted the request, retained the desired state, the retained value
    /// equals desiredEnabled, and the state is pending-enable or pending-disable.
    /// </summary>
    internal static bool IsToggleIntentRetained(HostResponseDto? response, bool desiredEnabled)
    {
        if (response?.Success != true)
        {
            return false;
        }

        var dispatchResult = GetDispatchResult(response);
        return dispatchResult?.DesiredStateRetained == true
            && dispatchResult.DesiredEnabled == desiredEnabled
            && (string.Equals(
                    dispatchResult.RuntimeApplicationState,
                    "pending-enable",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    dispatchResult.RuntimeApplicationState,
                    "pending-disable",
                    StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Looks only at the dispatch state "applied" and does not check transport success.
    /// </summary>
    internal static bool IsToggleCurrentlyApplied(HostResponseDto? response)
    {
        return string.Equals(
            GetDispatchResult(response)?.RuntimeApplicationState,
            "applied",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The dispatch result can arrive as a typed object, a JsonElement from System.Text.Json, or
    /// some other object. The last is round-tripped through the serializer. Each call deserializes
    /// again, and a missing key or null value gives null.
    /// </summary>
    private static HostActionDispatchResultDto? GetDispatchResult(HostResponseDto? response)
    {
        if (response?.Result is null
            || !response.Result.TryGetValue("dispatchResult", out var value)
            || value is null)
        {
            return null;
        }

        return value switch
        {
            HostActionDispatchResultDto dispatchResult => dispatchResult,
            JsonElement jsonElement => JsonSerializer.Deserialize<HostActionDispatchResultDto>(jsonElement.GetRawText()),
            _ => JsonSerializer.Deserialize<HostActionDispatchResultDto>(JsonSerializer.Serialize(value))
        };
    }

    /// <summary>
    /// Same three-shape handling as GetDispatchResult, for the "connectionState" key. A non-null
    /// result makes the status helpers apply that state directly.
    /// </summary>
    private static HostConnectionStateDto? GetConnectionStateResult(HostResponseDto? response)
    {
        if (response?.Result is null
            || !response.Result.TryGetValue("connectionState", out var value)
            || value is null)
        {
            return null;
        }

        return value switch
        {
            HostConnectionStateDto connectionState => connectionState,
            JsonElement jsonElement => JsonSerializer.Deserialize<HostConnectionStateDto>(jsonElement.GetRawText()),
            _ => JsonSerializer.Deserialize<HostConnectionStateDto>(JsonSerializer.Serialize(value))
        };
    }

    /// <summary>
    /// Entry point for callers outside this class. License codes win; everything else goes through
    /// the presentation resolver using the notification service's ShowInternalErrors setting.
    /// </summary>
    internal string ResolveExecutionFailureMessage(
        string featureId,
        HostResponseDto? response,
        string fallbackMessage = "")
    {
        if (IsLicenseFailure(response))
        {
            return CreateLicenseFailureMessage(response);
        }

        return ResolveExecutionFailureMessageForPresentation(
            ResolveFeatureDisplayName(featureId),
            response,
            notificationService.ShowInternalErrors,
            fallbackMessage);
    }

    /// <summary>
    /// Supplies "&lt;name&gt; failed" as the fallback, for use when nothing more specific can be
    /// found in the response.
    /// </summary>
    private string CreateFeatureFailureMessage(string displayName, HostResponseDto response)
    {
        return ResolveExecutionFailureMessageForPresentation(
            displayName,
            response,
            notificationService.ShowInternalErrors,
            $"{displayName} 操作失败。");
    }

    /// <summary>
    /// Resolution order: null response gives the fallback, a stale selected record always gives the
    /// stale text, internal-error mode gives developer details, then the sanitized dispatch user
    /// message, then the error-code table, then the dispatch failure category, and finally the
    /// sanitized raw error or dispatch message. Example: code "runtime_timeout" with no user
    /// message and internal errors off gives "&lt;name&gt; timed out, please retry".
    /// </summary>
    internal static string ResolveExecutionFailureMessageForPresentation(
        string? displayName,
        HostResponseDto? response,
        bool showInternalErrors,
        string fallbackMessage = "")
    {
        var safeDisplayName = string.IsNullOrWhiteSpace(displayName)
            ? "当前功能"
            : displayName.Trim();
        var safeFallbackMessage = string.IsNullOrWhiteSpace(fallbackMessage)
            ? $"{safeDisplayName} 操作失败。"
            : fallbackMessage.Trim();
        if (response is null)
        {
            return safeFallbackMessage;
        }

        var dispatchResult = GetDispatchResult(response);
        // Checked before the internal-errors branch, so developers and users see the same stale
        // text.
        if (string.Equals(ResolveHostErrorCode(response), "selected_record_stale", StringComparison.OrdinalIgnoreCase))
        {
            return ResolveSelectedRecordStaleMessage();
        }

        if (showInternalErrors)
        {
            return BuildDeveloperFailureMessage(safeDisplayName, response, dispatchResult, safeFallbackMessage);
        }

        // The host's user message is preferred over the code table, unless it contains internal
        // markers, in which case the fallback is shown.
        if (!string.IsNullOrWhiteSpace(dispatchResult?.UserMessage))
        {
            return SanitizeUserVisibleMessage(
                dispatchResult.UserMessage,
                safeFallbackMessage,
                allowInternalDetails: false);
        }

        // The error code comes from the transport error first and the dispatch result second.
        // Codes with no entry here drop to the failure-category table, and only then to the raw
        // messages.
        return ResolveHostErrorCode(response) switch
        {
            "runtime_environment_invalid" => "运行环境异常，请重新启动软件。",
            "route_not_ready" or "handler_missing" or "feature_route_mismatch" or "runtime_family_mismatch" or "request_kind_unsupported" or "compatibility_route_empty" => $"{displayName} 暂未接入。",
            "attach_required" or "compatibility_selection_pending" or "runtime_attach_failed" or "runtime_connection_unavailable" => "未检测到正在运行的游戏。",
            "runtime_restart_required" => "游戏内运行组件版本不兼容，请关闭并重新打开游戏后再试。",
            "compatibility_plan_no_match" => $"{displayName} 暂未适配当前游戏版本。",
            "runtime_symbol_not_found" or "runtime_signature_mismatch" or "runtime_unsupported" => $"{safeDisplayName} 暂不支持当前游戏版本，请检查修改器更新。",
            "runtime_target_unavailable" => "当前游戏状态暂不支持此操作，请进入可操作场景后重试。",
            "business_rule_failed" => $"{safeDisplayName} 未执行。",
            "runtime_timeout" => $"{safeDisplayName} 执行超时，请稍后重试。",
            "runtime_assertion_failed" or "runtime_operation_failed" => $"{safeDisplayName} 执行失败，请稍后重试。",
            "runtime_internal_error" => $"{safeDisplayName} 执行失败，请重启游戏或修改器后重试。",
            "selected_record_mismatch" or "selected_record_not_found" or "selected_record_catalog_missing" or "selected_record_resolve_failed" or "selected_record_identity_missing" or "selected_record_provider_mismatch" => ResolveSelectedRecordInvalidMessage(),
            "selected_record_stale" => ResolveSelectedRecordStaleMessage(),
            "missing_inputs" => $"{safeDisplayName} 缺少必填输入。",
            "invalid_request" => $"{safeDisplayName} 请求无效。",
            _ => dispatchResult?.FailureCategory switch
            {
                "business-rule" => $"{safeDisplayName} 未执行。",
                "input" => $"{safeDisplayName} 缺少必要输入。",
                "game-state" => "当前游戏状态暂不支持此操作，请进入可操作场景后重试。",
                "compatibility" => $"{safeDisplayName} 暂不支持当前游戏版本，请检查修改器更新。",
                "environment" => "未检测到正在运行的游戏。",
                "authorization" => "当前功能需要激活后使用。",
                "runtime" => $"{safeDisplayName} 执行失败，请稍后重试。",
                "internal" => $"{safeDisplayName} 执行失败，请重启游戏或修改器后重试。",
                _ => !string.IsNullOrWhiteSpace(response.Error?.Message)
                    ? ContainsSelectedRecordInvalidationHint(response.Error.Message)
                        ? ResolveSelectedRecordInvalidMessage()
                        : SanitizeUserVisibleMessage(response.Error.Message, safeFallbackMessage, allowInternalDetails: false)
                    : !string.IsNullOrWhiteSpace(dispatchResult?.Message)
                        ? ContainsSelectedRecordInvalidationHint(dispatchResult.Message)
                            ? ResolveSelectedRecordInvalidMessage()
                            : SanitizeUserVisibleMessage(dispatchResult.Message, safeFallbackMessage, allowInternalDetails: false)
                        : safeFallbackMessage
            }
        };
    }

    /// <summary>
    /// Joins non-blank diagnostic fields as key=value pairs separated by " | ". Example: "Name
    /// 操作失败：transportSuccess=False | errorCode=route_not_ready". The fallback is used only when no
    /// field was added.
    /// </summary>
    private static string BuildDeveloperFailureMessage(
        string displayName,
        HostResponseDto? response,
        HostActionDispatchResultDto? dispatchResult,
        string fallbackMessage)
    {
        var details = new List<string>();
        if (response is not null)
        {
            details.Add($"transportSuccess={response.Success}");
        }

        if (dispatchResult is not null)
        {
            AddDeveloperDetail(details, "status", dispatchResult.Status);
            AddDeveloperDetail(details, "errorCode", dispatchResult.ErrorCode);
            AddDeveloperDetail(details, "category", dispatchResult.FailureCategory);
            AddDeveloperDetail(details, "severity", dispatchResult.FailureSeverity);
            AddDeveloperDetail(details, "retry", dispatchResult.RetryAction);
            AddDeveloperDetail(details, "runtimeApplicationState", dispatchResult.RuntimeApplicationState);
            AddDeveloperDetail(details, "featureId", dispatchResult.FeatureId);
            AddDeveloperDetail(details, "actionId", dispatchResult.ActionId);
            AddDeveloperDetail(details, "userMessage", dispatchResult.UserMessage);
            AddDeveloperDetail(details, "message", dispatchResult.Message);
            AddDeveloperDetail(details, "developerMessage", dispatchResult.DeveloperMessage);
            // Missing and unexpected input ids are added only when those lists have entries,
            // joined with commas.
            if (dispatchResult.MissingInputIds?.Count > 0)
            {
                details.Add($"missing={string.Join(",", dispatchResult.MissingInputIds)}");
            }

            if (dispatchResult.UnexpectedInputIds?.Count > 0)
            {
                details.Add($"unexpected={string.Join(",", dispatchResult.UnexpectedInputIds)}");
            }
        }

        AddDeveloperDetail(details, "responseErrorCode", response?.Error?.Code);
        AddDeveloperDetail(details, "responseError", response?.Error?.Message);
        return details.Count == 0
            ? fallbackMessage
            : $"{displayName} 操作失败：{string.Join(" | ", details)}";
    }

    /// <summary>
    /// Blank values are dropped and the rest are trimmed, so only fields that carry information
    /// appear.
    /// </summary>
    private static void AddDeveloperDetail(ICollection<string> details, string key, string? value)
    {
        if (details is null || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        details.Add($"{key}={value.Trim()}");
    }

    /// <summary>
    /// These codes all mean the chosen catalog object can no longer be used.
    /// ReportCatalogFailureAsync uses this to show the "reselect" message.
    /// </summary>
    private static bool IsSelectedRecordFailure(HostResponseDto? response)
    {
        return ResolveHostErrorCode(response) switch
        {
            "selected_record_catalog_missing" or
            "selected_record_identity_missing" or
            "selected_record_resolve_failed" or
            "selected_record_not_found" or
            "selected_record_mismatch" or
            "selected_record_provider_mismatch" or
            "selected_record_stale" => true,
            _ => false
        };
    }

    private static string ResolveSelectedRecordInvalidMessage()
    {
        return "对象已失效，请重新读取并选择。";
    }

    private static string ResolveSelectedRecordStaleMessage()
    {
        return "装备状态已变化，已刷新，请重新确认后操作。";
    }

    /// <summary>
    /// Substring match ignoring case against known English and Chinese phrases, used when the host
    /// reports a lost object without a selected-record error code.
    /// </summary>
    private static bool ContainsSelectedRecordInvalidationHint(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return ContainsAny(
            value,
            "selectedRecord",
            "target RoleData missing",
            "RoleData missing",
            "缺少离队目标",
            "selected record",
            "已离队",
            "未找到 dynamic catalog item",
            "对象不存在",
            "对象找不到",
            "对象已失效",
            "对象失效",
            "对象不可用");
    }

    /// <summary>
    /// Returns the trimmed message unless it contains internal markers, in which case it returns
    /// the fallback. A blank message also gives the fallback. Example: "runtime write failed"
    /// contains "runtime" and is replaced by the fallback.
    /// </summary>
    private static string SanitizeUserVisibleMessage(string? message, string fallbackMessage, bool allowInternalDetails = false)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return fallbackMessage ?? string.Empty;
        }

        if (allowInternalDetails)
        {
            return message.Trim();
        }

        if (!ContainsInternalRuntimeDetails(message))
        {
            return message.Trim();
        }

        return fallbackMessage ?? string.Empty;
    }

    /// <summary>
    /// The match is a substring check ignoring case, so broad words such as "runtime", "query" or
    /// "handler" hide any message that contains them anywhere.
    /// </summary>
    private static bool ContainsInternalRuntimeDetails(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return ContainsAny(
            message,
            "Mono",
            "IL2CPP",
            "UE direct",
            "direct runtime",
            "runtime",
            "TrainerHost",
            "query",
            "status=",
            "errorCode",
            "error code",
            "错误码",
            "错误代码",
            "responseError",
            "actionId",
            "featureId",
            "handler",
            "dispatch",
            "exec.pack",
            "RuntimeKit",
            "writeValue",
            "setFreeze",
            "attachStrategy",
            "valueType",
            "target process",
            "missing =",
            "unexpected =",
            "missing_inputs",
            "输入摘要",
            "执行请求缺少必填输入",
            "targetRoleInstanceId",
            "targetRoleId",
            "selectedRecord");
    }

    /// <summary>
    /// These are the codes that BuildFeatureResultMessage presents as "not connected yet", which
    /// ReportFeatureResponseAsync shows as a warning instead of an error. The match is exact and
    /// case-sensitive.
    /// </summary>
    private static bool IsRouteOrHandlerFailure(HostResponseDto? response)
    {
        var errorCode = ResolveHostErrorCode(response);
        return errorCode is
            "route_not_ready"
            or "handler_missing"
            or "feature_route_mismatch"
            or "runtime_family_mismatch"
            or "request_kind_unsupported"
            or "compatibility_route_empty";
    }

    /// <summary>
    /// Success path status update. A connection state in the response is applied directly;
    /// otherwise the host interaction service derives status from the response.
    /// </summary>
    private async Task ApplyExecutionStatusAsync(
        HostResponseDto? response,
        HostConnectionStateDto? responseConnectionState,
        string statusMessage)
    {
        if (responseConnectionState is not null)
        {
            await hostInteractionService.ApplyKnownConnectionStateStatusAsync(responseConnectionState, statusMessage).ConfigureAwait(true);
            return;
        }

        await hostInteractionService.ApplyResponseStatusAsync(response, statusMessage).ConfigureAwait(true);
    }

    /// <summary>
    /// Failure path status update. It prefers the connection state in the response, and otherwise
    /// asks the service to re-query status after the failure.
    /// </summary>
    private async Task RefreshExecutionFailureStatusAsync(
        HostResponseDto? response,
        HostConnectionStateDto? responseConnectionState,
        string statusMessage)
    {
        if (responseConnectionState is not null)
        {
            await hostInteractionService.ApplyKnownConnectionStateStatusAsync(responseConnectionState, statusMessage).ConfigureAwait(true);
            return;
        }

        await hostInteractionService.RefreshStatusAfterExecutionFailureAsync(statusMessage).ConfigureAwait(true);
    }

    /// <summary>
    /// Only the exact "attach_required" code, whether set by the host or by the gate in this class,
    /// counts as a missing game process.
    /// </summary>
    private static bool IsAttachOrProcessFailure(HostResponseDto? response)
    {
        return string.Equals(ResolveHostErrorCode(response), "attach_required", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The transport error code takes precedence over the dispatch error code; empty means neither
    /// is set.
    /// </summary>
    internal static string ResolveHostErrorCode(HostResponseDto? response)
    {
        var responseErrorCode = response?.Error?.Code ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(responseErrorCode))
        {
            return responseErrorCode;
        }

        return GetDispatchResult(response)?.ErrorCode ?? string.Empty;
    }

    /// <summary>
    /// Either error code can mark a license failure; which codes qualify is decided by
    /// HostActionDispatchErrorCodes.IsLicenseError.
    /// </summary>
    private static bool IsLicenseFailure(HostResponseDto? response)
    {
        if (HostActionDispatchErrorCodes.IsLicenseError(response?.Error?.Code))
        {
            return true;
        }

        return HostActionDispatchErrorCodes.IsLicenseError(GetDispatchResult(response)?.ErrorCode);
    }

    /// <summary>
    /// Maps license and runtime-pass codes to three texts: expired, gate not included, or unusable.
    /// Any other code gives LicenseRequiredMessage.
    /// </summary>
    private string CreateLicenseFailureMessage(HostResponseDto? response)
    {
        // Called every time a license message is built, including from BuildFeatureResultMessage,
        // so the manager hears about each license failure.
        licenseManager?.NotifyPlatformAccountLicenseFailure();

        var errorCode = response?.Error?.Code ?? string.Empty;
        if (string.IsNullOrWhiteSpace(errorCode))
        {
            errorCode = GetDispatchResult(response)?.ErrorCode ?? string.Empty;
        }

        return errorCode switch
        {
            "license_expired" or "runtime_pass_expired" => "产品激活已过期，请重新激活",
            "license_gate_missing" or "runtime_pass_gate_missing" => "当前权益不包含此功能",
            "runtime_pass_invalid"
                or "license_signature_invalid"
                or "license_product_mismatch"
                or "license_variant_mismatch"
                or "license_device_mismatch"
                or "license_client_version_mismatch"
                or "license_inactive"
                or "runtime_pass_product_mismatch"
                or "runtime_pass_variant_mismatch"
                or "runtime_pass_device_mismatch"
                or "runtime_pass_client_version_mismatch"
                or "runtime_pass_build_mismatch" => "当前权益不可用，请重新激活",
            _ => LicenseRequiredMessage
        };
    }

    /// <summary>
    /// Automation ids for UI tests. The license and warmup badges differ only by prefix.
    /// </summary>
    private static string BuildLicenseBadgeAutomationId(string? featureId)
    {
        return $"FeatureLicenseBadge_{NormalizeAutomationId(featureId)}";
    }

    private static string BuildWarmupBadgeAutomationId(string? featureId)
    {
        return $"FeatureWarmupBadge_{NormalizeAutomationId(featureId)}";
    }

    /// <summary>
    /// Replaces every character that is not a letter or digit with '_'. Example: "god-mode" becomes
    /// "god_mode". Null or empty gives "unknown"; "  " becomes "__", which is not whitespace and is
    /// kept.
    /// </summary>
    private static string NormalizeAutomationId(string? value)
    {
        var normalized = new string((value ?? string.Empty)
            .Select(static ch => char.IsLetterOrDigit(ch) ? ch : '_')
            .ToArray());
        return string.IsNullOrWhiteSpace(normalized)
            ? "unknown"
            : normalized;
    }

    /// <summary>
    /// Case-insensitive substring search. A blank value never matches, and blank patterns are
    /// skipped.
    /// </summary>
    private static bool ContainsAny(string? value, params string[] patterns)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        foreach (var pattern in patterns ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(pattern)
                && value.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gives gate failures the same shape as host responses, so every caller reads a code and
    /// message the same way. Null arguments become empty strings.
    /// </summary>
    private static HostResponseDto CreateClientError(string code, string message)
    {
        return new HostResponseDto
        {
            Success = false,
            Error = new HostErrorDto
            {
                Code = code ?? string.Empty,
                Message = message ?? string.Empty
            }
        };
    }

    /// <summary>
    /// A null operation throws before any task is created. Task.Run starts the host call on the
    /// thread pool, so its synchronous part never blocks the UI thread.
    /// </summary>
    private static Task<T> RunHostClientOperationAsync<T>(Func<Task<T>> operation)
    {
        if (operation is null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        return Task.Run(async () => await operation().ConfigureAwait(false));
    }

    /// <summary>
    /// Accepts a real bool or any value whose text is "true" ignoring case; every other value is
    /// false. Only a missing key or null value returns the fallback.
    /// </summary>
    private static bool GetBoolResult(HostResponseDto response, string key, bool fallback)
    {
        if (response?.Result is null || !response.Result.TryGetValue(key, out var value) || value is null)
        {
            return fallback;
        }

        if (value is bool boolValue)
        {
            return boolValue;
        }

        return string.Equals(value.ToString(), "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same three-shape conversion as GetDispatchResult, for any result key. A missing key or null
    /// value returns default, which is null for the DTO types used here.
    /// </summary>
    private static T? DeserializeResult<T>(HostResponseDto response, string key)
    {
        if (response?.Result is null || !response.Result.TryGetValue(key, out var value) || value is null)
        {
            return default;
        }

        if (value is T typedValue)
        {
            return typedValue;
        }

        if (value is JsonElement jsonElement)
        {
            return JsonSerializer.Deserialize<T>(jsonElement.GetRawText());
        }

        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// The order is catalog, locator, identity, item key, joined by '|'. Keeping the catalog first
    /// is what allows prefix invalidation.
    /// </summary>
    private static string BuildCatalogItemCacheKey(
        string? catalogId,
        string? itemKey,
        string? locatorToken,
        string? identityKey)
    {
        return (catalogId ?? string.Empty) + "|" +
               (locatorToken ?? string.Empty) + "|" +
               (identityKey ?? string.Empty) + "|" +
               (itemKey ?? string.Empty);
    }

    /// <summary>
    /// Builds a new group with null strings turned into empty ones and every item cloned through
    /// CloneCatalogItem. A null item in the list stays null.
    /// </summary>
    private static HostDynamicCatalogGroupDto? CloneCatalogGroup(HostDynamicCatalogGroupDto? group)
    {
        return group is null
            ? null
            : new HostDynamicCatalogGroupDto
            {
                CatalogId = group.CatalogId ?? string.Empty,
                Label = group.Label ?? string.Empty,
                Count = group.Count,
                HiddenInAll = group.HiddenInAll,
                Editor = group.Editor,
                EntityLabel = group.EntityLabel ?? string.Empty,
                LoadActionLabel = group.LoadActionLabel ?? string.Empty,
                ReloadActionLabel = group.ReloadActionLabel ?? string.Empty,
                LoadFailureLabel = group.LoadFailureLabel ?? string.Empty,
                EmptyMessage = group.EmptyMessage ?? string.Empty,
                Message = group.Message ?? string.Empty,
                Items = (group.Items ?? new List<HostDynamicCatalogItemDto>())
                    .Select(CloneCatalogItem)
                    .ToList()
            };
    }

    /// <summary>
    /// Copies an item down to its editor fields. Null strings become empty, null lists become empty
    /// lists, and input dictionaries are rebuilt case-insensitive. A null row or field still
    /// produces an entry, with DisplayInput defaulting to true and Readonly to false.
    /// </summary>
    private static HostDynamicCatalogItemDto? CloneCatalogItem(HostDynamicCatalogItemDto? item)
    {
        return item is null
            ? null
            : new HostDynamicCatalogItemDto
            {
                CatalogId = item.CatalogId ?? string.Empty,
                ProviderId = item.ProviderId ?? string.Empty,
                Key = item.Key ?? string.Empty,
                IdentityKey = item.IdentityKey ?? string.Empty,
                LocatorToken = item.LocatorToken ?? string.Empty,
                RuntimeBindingToken = item.RuntimeBindingToken ?? string.Empty,
                Name = item.Name ?? string.Empty,
                TypeKey = item.TypeKey ?? string.Empty,
                TypeName = item.TypeName ?? string.Empty,
                Description = item.Description ?? string.Empty,
                InternalDescription = item.InternalDescription ?? string.Empty,
                FeatureId = item.FeatureId ?? string.Empty,
                ActionLabel = item.ActionLabel ?? string.Empty,
                QuantityMode = item.QuantityMode ?? string.Empty,
                QuantityInputId = item.QuantityInputId ?? string.Empty,
                Quality = item.Quality,
                Level = item.Level,
                DetailLoaded = item.DetailLoaded,
                InputValues = new Dictionary<string, object?>(item.InputValues ?? new Dictionary<string, object?>(), StringComparer.OrdinalIgnoreCase),
                DetailRows = (item.DetailRows ?? new List<HostDynamicCatalogDetailRowDto>())
                    .Select(detailRow => new HostDynamicCatalogDetailRowDto
                    {
                        Label = detailRow?.Label ?? string.Empty,
                        Value = detailRow?.Value ?? string.Empty
                    })
                    .ToList(),
                EditorRows = (item.EditorRows ?? new List<HostDynamicCatalogEditorRowDto>())
                    .Select(editorRow => new HostDynamicCatalogEditorRowDto
                    {
                        Key = editorRow?.Key ?? string.Empty,
                        Label = editorRow?.Label ?? string.Empty,
                        FeatureId = editorRow?.FeatureId ?? string.Empty,
                        Layout = editorRow?.Layout ?? string.Empty,
                        ActionLabel = editorRow?.ActionLabel ?? string.Empty,
                        SectionId = editorRow?.SectionId ?? string.Empty,
                        Advanced = editorRow?.Advanced ?? false,
                        InputValues = new Dictionary<string, object?>(editorRow?.InputValues ?? new Dictionary<string, object?>(), StringComparer.OrdinalIgnoreCase),
                        DisplayInputIds = (editorRow?.DisplayInputIds ?? new List<string>()).ToList(),
                        Fields = (editorRow?.Fields ?? new List<HostDynamicCatalogEditorFieldDto>())
                            .Select(field => new HostDynamicCatalogEditorFieldDto
                            {
                                InputId = field?.InputId ?? string.Empty,
                                Label = field?.Label ?? string.Empty,
                                DetailLabel = field?.DetailLabel ?? string.Empty,
                                DisplayInput = field?.DisplayInput ?? true,
                                Readonly = field?.Readonly ?? false
                            })
                            .ToList()
                    })
                    .ToList()
            };
    }

    /// <summary>
    /// Outcome of TryReadFeatureValueAsync. On failure it keeps the response, so callers can pass
    /// it to ResolveExecutionFailureMessage; Value is set only on success.
    /// </summary>
    public sealed class HostFeatureReadValueResult
    {
        private HostFeatureReadValueResult(bool success, object? value, HostResponseDto? response)
        {
            Success = success;
            Value = value;
            Response = response;
        }

        public bool Success { get; }

        public object? Value { get; }

        public HostResponseDto? Response { get; }

        public static HostFeatureReadValueResult Succeeded(object value, HostResponseDto response)
        {
            return new HostFeatureReadValueResult(true, value, response);
        }

        public static HostFeatureReadValueResult Failed(HostResponseDto response)
        {
            return new HostFeatureReadValueResult(false, null, response);
        }
    }
}
