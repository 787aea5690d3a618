/*
 * The page controller's lifetime and its entry points for the window. One controller serves one
 * built page: CreateBuilderOptions hooks it into the visual builder, PrepareBuild resets what a
 * (partial) rebuild replaces and regenerates the workspace panes from their runtime state,
 * PreloadRuntimeDataAsync loads catalog entries and the workspace record list, and RequestedRebuild
 * asks the window to rebuild the page or one workspace pane after a state change. The rest of this
 * part serves the other parts: action scopes, workspace selection versions, generated editor
 * layout, catalog panel wiring, and the JSON and equipment option formatting helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Binding;
using ZalleBex.Shell.Desktop.Catalog;
using ZalleBex.Shell.Desktop.Rendering;

namespace ZalleBex.Shell.Desktop.Runtime;

internal sealed partial class UiLayoutRuntimePageController
{
    private const string WorkspaceLoadButtonIdPrefix = "Workspace_LoadButton_";
    private const string WorkspaceLoadingIdPrefix = "Workspace_Loading_";
    private const string GeneratedWorkspaceIdPrefix = "Workspace_";

    /// <summary>
    /// A second click on a record whose detail has just arrived is an echo of the list rebuild, not
    /// a new request.
    /// </summary>
    private static readonly TimeSpan DuplicateWorkspaceSelectionWindow = TimeSpan.FromMilliseconds(500);

    private static readonly IReadOnlyList<string> EquipmentDefaultAffixCategoryGroups = new[] { "default" };
    private static readonly IReadOnlyList<string> EquipmentExtraAffixCategoryGroups = new[] { "extra" };
    private static readonly IReadOnlyList<string> EquipmentLegendAffixCategoryGroups = new[] { "legend" };

    private static readonly IReadOnlyDictionary<string, string> WorkspaceEditorSectionLabels =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["quick"] = "快捷操作",
            ["basic"] = "基础信息",
            ["status"] = "状态",
            ["base-attribute"] = "基础属性",
            ["battle-attribute"] = "战斗属性",
            ["hero-data"] = "角色数据",
            ["hero-base-stat"] = "基础数值",
            ["artifact-set"] = "套装",
            ["default"] = "其他"
        };

    private static readonly JsonSerializerOptions PreviewRecordSerializerOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly UiComponentBindingCatalog bindingCatalog;
    private readonly ProductPageDefinition currentPage;
    private readonly UiComponentDefinition layoutRoot;
    private readonly DesktopFeatureRuntimeService runtimeService;
    private readonly DesktopNotificationService? notificationService;
    private readonly DesktopHotkeyService? hotkeyService;
    private readonly CancellationTokenSource lifetimeCancellation = new();

    private readonly Dictionary<string, FrameworkElement> builtElementsByComponentId = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<FrameworkElement> subscribedActionElements = new();
    private readonly HashSet<ToggleButton> suppressedToggleButtons = new();
    private readonly Dictionary<string, ToggleButton> toggleButtonsByFeatureId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> toggleScopeIdsByFeatureId = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<BoundHotkeyButton> boundHotkeyButtons = new();
    private readonly List<BoundHotkeyToggleButton> boundHotkeyToggleButtons = new();
    private readonly Dictionary<string, List<BoundInputAccessor>> inputAccessorsByScopeId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HostArgumentMap> hiddenInputsByScopeId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WorkspaceActionScopeRegistration> workspaceActionRegistrationsByScopeId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WorkspaceRecordRegistration> workspaceRecordsByComponentId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WorkspaceBlockRuntimeState> workspaceStatesByCatalogId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> selectedSectionIdBySwitcherKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> workspaceSelectionRequestVersionsByCatalogId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, WorkspaceSelectionCompletionMarker> workspaceSelectionCompletionsByCatalogId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UiLayoutWorkspaceEditorRenderMode> workspaceEditorRenderModesByCatalogId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, UiCatalogSelectionController> catalogSelectionControllersByPanelKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Button>> catalogActionButtonsByPanelKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HandyControl.Controls.NumericUpDown> catalogQuantityControlsByPanelKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<BoundInputAccessor>> catalogFooterInputAccessorsByPanelKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HostArgumentMap> catalogSelectionInputDefaultsByPanelKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<CatalogSelectionSummaryBinding> catalogSelectionSummaryBindings = new();
    private readonly Dictionary<string, ProductCatalogEntry> catalogEntriesByComponentId = new(StringComparer.OrdinalIgnoreCase);
    private Task<Dictionary<string, ProductCatalogEntry>>? catalogEntriesLoadTask;
    private bool catalogEntriesLoaded;
    private bool catalogEntriesLoadFailed;
    private IReadOnlyList<EquipmentOptionCatalogItem>? cachedEquipmentOptionCatalog;
    private string cachedEquipmentOptionCatalogSource = string.Empty;
    private bool disposed;

    /// <summary>
    /// The layout root is the page's resolved layout; the controller edits it in place when it
    /// regenerates workspace panes. Workspace states start from whatever the runtime service has
    /// cached for the page's catalog.
    /// </summary>
    public UiLayoutRuntimePageController(
        UiComponentBindingCatalog bindingCatalog,
        ProductPageDefinition currentPage,
        UiComponentDefinition layoutRoot,
        DesktopFeatureRuntimeService runtimeService,
        DesktopNotificationService? notificationService,
        DesktopHotkeyService? hotkeyService)
    {
        this.bindingCatalog = bindingCatalog ?? throw new ArgumentNullException(nameof(bindingCatalog));
        this.currentPage = currentPage;
        this.layoutRoot = layoutRoot;
        this.runtimeService = runtimeService ?? throw new ArgumentNullException(nameof(runtimeService));
        this.notificationService = notificationService;
        this.hotkeyService = hotkeyService;
        foreach (var catalogId in DiscoverWorkspaceCatalogIds(layoutRoot, currentPage))
        {
            workspaceStatesByCatalogId[catalogId] = new WorkspaceBlockRuntimeState(catalogId);
        }

        RestoreCachedWorkspaceStates();
    }

    /// <summary>
    /// Raised after a workspace state change; the window rebuilds the scope it names.
    /// </summary>
    public event Action<UiLayoutRuntimeRefreshScope>? RequestedRebuild;

    public event Action<UiWindowRightDrawerRequest>? WindowRightDrawerRequested;

    /// <summary>
    /// Runtime builder options whose hooks lead into this controller. Window-level hooks such as
    /// copying text are left for the caller to set.
    /// </summary>
    public UiLayoutVisualBuilderOptions CreateBuilderOptions()
    {
        var options = UiLayoutVisualBuilderOptions.CreateRuntime();
        options.OnElementBuilt = HandleElementBuilt;
        options.OnCatalogSelectionControllerBuilt = HandleCatalogSelectionControllerBuilt;
        options.OnSearchScrollItemSelected = HandleSearchScrollItemSelected;
        options.ResolveFeaturePresentation = runtimeService.ResolveFeaturePresentationState;
        options.ResolveSectionSwitcherSelectedSectionId = ResolveSectionSwitcherSelectedSectionId;
        options.OnSectionSwitcherSelectionChanged = HandleSectionSwitcherSelectionChanged;
        options.ResolveSelectOptions = component => bindingCatalog.ResolveSelectOptions(component, ResolveEffectiveFeatureId(component));
        options.OnWindowRightDrawerRequested = request => WindowRightDrawerRequested?.Invoke(request);
        options.ResolveEquipmentEditorState = ResolveEquipmentEditorState;
        options.OnEquipmentAffixCommandAsync = ExecuteEquipmentAffixCommandAsync;
        options.OnLockedInteraction = message => notificationService?.ShowWarning(message);
        options.OnWarningNotificationRequested = message => notificationService?.ShowWarning(message);
        return options;
    }

    /// <summary>
    /// Call before the builder builds the scope: AllComponents for the whole page, Full for both
    /// workspace panes, or one pane. The pane being replaced forgets its built elements.
    /// </summary>
    public void PrepareBuild(
        UiLayoutRuntimeBuildScope buildScope,
        UiLayoutWorkspaceEditorRenderMode workspaceEditorRenderMode = UiLayoutWorkspaceEditorRenderMode.Full)
    {
        if (disposed)
        {
            return;
        }

        if (buildScope != UiLayoutRuntimeBuildScope.AllComponents
            && TryResolveWorkspaceSplitComponents(layoutRoot, out var leftComponent, out var rightComponent))
        {
            if (buildScope != UiLayoutRuntimeBuildScope.WorkspaceDetailOnly)
            {
                ResetVisualStateForComponents(leftComponent);
            }

            if (buildScope != UiLayoutRuntimeBuildScope.WorkspaceListOnly)
            {
                ResetVisualStateForComponents(rightComponent);
            }
        }

        ResetBuilderState(buildScope);
        // A whole-page build regenerates both workspace panes.
        SynchronizeWorkspaceAuthoredLayout(
            buildScope == UiLayoutRuntimeBuildScope.AllComponents ? UiLayoutRuntimeBuildScope.Full : buildScope,
            workspaceEditorRenderMode);
    }

    /// <summary>
    /// Updates the built editor pane in place for the current selection. False means the pane has
    /// to be rebuilt with PrepareBuild(WorkspaceDetailOnly).
    /// </summary>
    public bool TryRefreshWorkspaceDetail()
    {
        var catalogId = ResolveWorkspaceCatalogId();
        return !disposed
            && TryResolveWorkspaceSplitComponents(layoutRoot, out _, out var rightComponent)
            && workspaceStatesByCatalogId.TryGetValue(catalogId, out var state)
            && TryRefreshWorkspaceRightPanelVisuals(rightComponent, bindingCatalog.FindDynamicCatalog(catalogId), state);
    }

    /// <summary>
    /// Loads the page's catalog entries, then, on workspace pages, the record lists not loaded yet
    /// and the selected record's detail.
    /// </summary>
    public async Task PreloadRuntimeDataAsync(CancellationToken cancellationToken = default)
    {
        if (disposed)
        {
            return;
        }

        await EnsureCatalogEntriesLoadedAsync(false, cancellationToken).ConfigureAwait(true);
        if (disposed || cancellationToken.IsCancellationRequested || !ShouldAutoLoadWorkspace())
        {
            return;
        }

        foreach (var catalogId in workspaceStatesByCatalogId
                     .Where(pair => !pair.Value.IsLoaded && !pair.Value.IsLoading)
                     .Select(pair => pair.Key)
                     .ToList())
        {
            await ReloadWorkspaceAsync(catalogId, false, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Cancels loads still running, releases hotkey bindings and forgets every built element.
    /// Repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        lifetimeCancellation.Cancel();
        ResetBuilderState(UiLayoutRuntimeBuildScope.AllComponents);
        RequestedRebuild = null;
        WindowRightDrawerRequested = null;
    }

    private string ResolveEffectiveFeatureId(UiComponentDefinition? component)
    {
        return UiComponentFeatureScopeResolver.ResolveEffectiveFeatureId(layoutRoot, component) ?? string.Empty;
    }

    /// <summary>
    /// Inputs and the action that uses them share a scope: the nearest enclosing action line,
    /// block or card, otherwise the feature itself.
    /// </summary>
    private string ResolveActionScopeId(UiComponentDefinition? component, string effectiveFeatureId)
    {
        var container = FindComponentPath(layoutRoot, component)
            .LastOrDefault(candidate => IsActionScopeContainer(candidate) && !string.IsNullOrWhiteSpace(candidate.Id));
        return FirstNonEmpty(container?.Id, effectiveFeatureId, component?.Id);
    }

    private static bool IsActionScopeContainer(UiComponentDefinition? component)
    {
        var type = (component?.Type ?? string.Empty).Trim();
        return string.Equals(type, "apply-line", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "toggle-line", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "form-block", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "feature-block", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "feature-card", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The components from the root down to the target, compared by reference; empty when the
    /// target is not in the tree.
    /// </summary>
    private static IReadOnlyList<UiComponentDefinition> FindComponentPath(UiComponentDefinition? root, UiComponentDefinition? target)
    {
        if (root is null || target is null)
        {
            return Array.Empty<UiComponentDefinition>();
        }

        if (ReferenceEquals(root, target))
        {
            return new[] { root };
        }

        foreach (var child in root.Children ?? new List<UiComponentDefinition>())
        {
            var path = FindComponentPath(child, target);
            if (path.Count > 0)
            {
                return new[] { root }.Concat(path).ToList();
            }
        }

        return Array.Empty<UiComponentDefinition>();
    }

    /// <summary>
    /// Only toggles that are not an input of another action run a feature on their own.
    /// </summary>
    private static bool CanExecuteToggle(UiComponentDefinition? component, string? effectiveFeatureId)
    {
        var type = (component?.Type ?? string.Empty).Trim();
        return (string.Equals(type, "toggle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "toggle-line", StringComparison.OrdinalIgnoreCase))
            && string.IsNullOrWhiteSpace(component?.InputId);
    }

    private static bool WasExecutionSuccessful(HostResponseDto? response)
    {
        return DesktopFeatureRuntimeService.IsExecutionSuccessful(response);
    }

    private static bool IsSelectedRecordStaleResponse(HostResponseDto? response)
    {
        return string.Equals(
            DesktopFeatureRuntimeService.ResolveHostErrorCode(response),
            "selected_record_stale",
            StringComparison.OrdinalIgnoreCase);
    }

    private static string FormatTraceInputMap(IReadOnlyDictionary<string, object>? inputMap)
    {
        return string.Join(
            ", ",
            (inputMap ?? new Dictionary<string, object>())
                .Select(pair => pair.Key + "=" + UiComponentBindingCatalog.FormatBindingValue(pair.Value)));
    }

    private static string FormatTraceResponse(HostResponseDto? response)
    {
        return $"success={response?.Success ?? false} errorCode={DesktopFeatureRuntimeService.ResolveHostErrorCode(response)} message={response?.Error?.Message ?? string.Empty}";
    }

    /// <summary>
    /// A workspace-scoped action runs on the selected record of its catalog, so it is blocked while
    /// no record is selected, while the detail is loading, or when the selection moved to another
    /// record since the editor was built. Actions outside a workspace scope always pass.
    /// </summary>
    private bool CanExecuteWorkspaceScopedFeatureNow(
        string effectiveFeatureId,
        string scopeId,
        HostArgumentMap inputMap,
        out HostDynamicCatalogItemDto? selectedRecord)
    {
        selectedRecord = null;
        if (string.IsNullOrWhiteSpace(scopeId)
            || !workspaceActionRegistrationsByScopeId.TryGetValue(scopeId, out var registration)
            || registration is null
            || !workspaceStatesByCatalogId.TryGetValue(registration.CatalogId ?? string.Empty, out var state))
        {
            return true;
        }

        var entityLabel = ResolveWorkspaceEntityLabel(bindingCatalog.FindDynamicCatalog(registration.CatalogId));
        if (state.IsSelectionLoading)
        {
            notificationService?.ShowWarning($"正在加载{entityLabel}信息，请稍候。");
            return false;
        }

        selectedRecord = state.SelectedResolvedRecord ?? state.SelectedSummaryRecord;
        if (selectedRecord is null)
        {
            notificationService?.ShowWarning($"请先选择左侧{entityLabel}。");
            return false;
        }

        if (!BelongsToSameWorkspaceRecord(registration, WorkspaceActionScopeRegistration.FromRecord(registration.CatalogId, selectedRecord)))
        {
            selectedRecord = null;
            notificationService?.ShowWarning("对象已变化，请重新选择后操作。");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The host needs only the identity and inputs of the record, not its detail rows.
    /// </summary>
    private static HostDynamicCatalogItemDto? PrepareWorkspaceSelectedRecordForExecution(
        string effectiveFeatureId,
        HostDynamicCatalogItemDto? selectedRecord)
    {
        return selectedRecord is null
            ? null
            : new HostDynamicCatalogItemDto
            {
                CatalogId = selectedRecord.CatalogId,
                ProviderId = selectedRecord.ProviderId,
                Key = selectedRecord.Key,
                IdentityKey = selectedRecord.IdentityKey,
                LocatorToken = selectedRecord.LocatorToken,
                RuntimeBindingToken = selectedRecord.RuntimeBindingToken,
                Name = selectedRecord.Name,
                TypeKey = selectedRecord.TypeKey,
                InputValues = new Dictionary<string, object?>(selectedRecord.InputValues ?? new Dictionary<string, object?>(), StringComparer.OrdinalIgnoreCase)
            };
    }

    /// <summary>
    /// Only the inputs the feature's editor row shows are written back into the record; a feature
    /// without an editor row keeps every input.
    /// </summary>
    private IReadOnlyDictionary<string, object> PrepareWorkspaceInputsForPersistence(string effectiveFeatureId, HostArgumentMap inputMap)
    {
        var editorFieldIds = (bindingCatalog.FindDynamicCatalogEditorRow(effectiveFeatureId)?.Fields ?? new List<DynamicCatalogEditorFieldDefinition>())
            .Where(field => !string.IsNullOrWhiteSpace(field?.InputId))
            .Select(field => field.InputId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (editorFieldIds.Count == 0 || inputMap is null)
        {
            return inputMap ?? new HostArgumentMap();
        }

        return new HostArgumentMap(inputMap.Where(pair => editorFieldIds.Contains(pair.Key)).ToDictionary(pair => pair.Key, pair => pair.Value));
    }

    /// <summary>
    /// A successful workspace action may have renamed or changed its record, so the record list is
    /// redrawn.
    /// </summary>
    private void ApplySuccessfulWorkspaceActionSideEffects(string effectiveFeatureId, string scopeId)
    {
        if (!string.IsNullOrWhiteSpace(scopeId) && workspaceActionRegistrationsByScopeId.ContainsKey(scopeId))
        {
            RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceListOnly);
        }
    }

    private bool IsBuildingGridActionFeature(string effectiveFeatureId)
    {
        return !string.IsNullOrWhiteSpace(effectiveFeatureId)
            && EnumerateComponents(layoutRoot)
                .Where(component => string.Equals(component?.Type, "building-grid-workbench", StringComparison.OrdinalIgnoreCase))
                .SelectMany(EnumerateComponents)
                .Any(component => string.Equals(component?.FeatureId, effectiveFeatureId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes the applied inputs into the selected record and redraws its grid without asking the
    /// host again; false when the scope has no selected workspace record.
    /// </summary>
    private bool TryApplyBuildingGridActionLocally(string effectiveFeatureId, string scopeId, HostArgumentMap inputMap)
    {
        if (string.IsNullOrWhiteSpace(scopeId)
            || !workspaceActionRegistrationsByScopeId.TryGetValue(scopeId, out var registration)
            || !workspaceStatesByCatalogId.TryGetValue(registration.CatalogId ?? string.Empty, out var state)
            || state.SelectedSummaryRecord is null)
        {
            return false;
        }

        state.UpdateRecordInputValues(registration.ItemKey, registration.IdentityKey, registration.LocatorToken, NormalizeWorkspaceInputValues(inputMap));
        RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly);
        return true;
    }

    /// <summary>
    /// Every action inside a building grid workbench runs on the selected record.
    /// </summary>
    private void SynchronizeBuildingGridActionScopes(
        UiComponentDefinition rightComponent,
        WorkspaceBlockRuntimeState state,
        HostDynamicCatalogItemDto selectedRecord)
    {
        if (state is null || selectedRecord is null)
        {
            return;
        }

        foreach (var action in EnumerateComponents(rightComponent)
                     .Where(component => string.Equals(component?.Type, "building-grid-workbench", StringComparison.OrdinalIgnoreCase))
                     .SelectMany(EnumerateComponents)
                     .Where(component => !string.IsNullOrWhiteSpace(component?.FeatureId)))
        {
            RegisterWorkspaceActionScope(
                ResolveActionScopeId(action, action.FeatureId),
                new HostArgumentMap(),
                WorkspaceActionScopeRegistration.FromRecord(state.CatalogId, selectedRecord));
        }
    }

    private static bool BelongsToSameWorkspaceRecord(WorkspaceActionScopeRegistration? left, WorkspaceActionScopeRegistration? right)
    {
        if (left is null || right is null || !string.Equals(left.CatalogId, right.CatalogId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return SameNonBlank(left.LocatorToken, right.LocatorToken)
            || SameNonBlank(left.IdentityKey, right.IdentityKey)
            || SameNonBlank(left.ItemKey, right.ItemKey);
    }

    private static bool SameNonBlank(string? left, string? right)
    {
        return !string.IsNullOrWhiteSpace(left) && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Equipment editors keep the affix rows as JSON in one input; the host also needs the list of
    /// option ids of each group, which is derived here.
    /// </summary>
    private void ApplyDerivedWorkspaceInputs(HostArgumentMap map)
    {
        var catalogId = ResolveWorkspaceCatalogId();
        var dynamicCatalog = string.IsNullOrWhiteSpace(catalogId) ? null : bindingCatalog.FindDynamicCatalog(catalogId);
        if (map is null || !IsEquipmentEditorCatalog(dynamicCatalog))
        {
            return;
        }

        workspaceStatesByCatalogId.TryGetValue(catalogId, out var state);
        var slotKey = (state?.SelectedResolvedRecord ?? state?.SelectedSummaryRecord)?.TypeKey ?? string.Empty;
        foreach (var group in ResolveEquipmentAffixGroupDefinitions(dynamicCatalog, slotKey))
        {
            if (map.TryGetValue(group.JsonInputId, out var json))
            {
                map[group.ListInputId] = string.Join(
                    ",",
                    ParseAffixRows(UiComponentBindingCatalog.FormatBindingValue(json))
                        .Select(row => row.OptionId)
                        .Where(optionId => !string.IsNullOrWhiteSpace(optionId)));
            }
        }
    }

    private static void MergeInputValues(HostArgumentMap target, IReadOnlyDictionary<string, object> source)
    {
        if (target is null || source is null)
        {
            return;
        }

        foreach (var pair in source.Where(pair => !string.IsNullOrWhiteSpace(pair.Key)))
        {
            target[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Blank keys are dropped and values that arrived as JSON become plain text.
    /// </summary>
    private static HostArgumentMap NormalizeWorkspaceInputValues(IReadOnlyDictionary<string, object>? inputValues)
    {
        var normalized = new HostArgumentMap();
        foreach (var pair in (inputValues ?? new Dictionary<string, object>()).Where(pair => !string.IsNullOrWhiteSpace(pair.Key)))
        {
            normalized[pair.Key] = pair.Value is JsonElement element
                ? UiComponentBindingCatalog.FormatBindingValue(element)
                : pair.Value ?? string.Empty;
        }

        return normalized;
    }

    private int AdvanceWorkspaceSelectionRequestVersion(string catalogId)
    {
        var key = catalogId ?? string.Empty;
        workspaceSelectionRequestVersionsByCatalogId.TryGetValue(key, out var version);
        workspaceSelectionRequestVersionsByCatalogId[key] = ++version;
        return version;
    }

    private void MarkWorkspaceSelectionCompleted(string catalogId, HostDynamicCatalogItemDto record)
    {
        workspaceSelectionCompletionsByCatalogId[catalogId ?? string.Empty] = new WorkspaceSelectionCompletionMarker(record, DateTime.UtcNow);
    }

    /// <summary>
    /// A request for the record already loading, or for the record whose detail arrived moments
    /// ago, is dropped.
    /// </summary>
    private bool ShouldSuppressDuplicateWorkspaceSelection(WorkspaceBlockRuntimeState state, HostDynamicCatalogItemDto record)
    {
        if (!IsSameWorkspaceRecord(state?.SelectedSummaryRecord, record))
        {
            return false;
        }

        if (state!.IsSelectionLoading)
        {
            return true;
        }

        return workspaceSelectionCompletionsByCatalogId.TryGetValue(state.CatalogId, out var marker)
            && IsSameWorkspaceRecord(marker.Record, record)
            && HasResolvedWorkspaceRecord(state.SelectedResolvedRecord)
            && DateTime.UtcNow - marker.CompletedAtUtc < DuplicateWorkspaceSelectionWindow;
    }

    private static bool HasResolvedWorkspaceRecord(HostDynamicCatalogItemDto? record)
    {
        return record?.DetailLoaded == true;
    }

    /// <summary>
    /// Equipment changes in the game between two looks, so its detail is always read again.
    /// </summary>
    private bool ShouldBypassWorkspaceDetailCache(string catalogId)
    {
        return !string.IsNullOrWhiteSpace(catalogId) && IsEquipmentEditorCatalog(bindingCatalog.FindDynamicCatalog(catalogId));
    }

    /// <summary>
    /// Fetches the detail of the selected summary record. The answer is dropped when a newer
    /// selection or reload started meanwhile; otherwise it is merged into the state and the editor
    /// pane is rebuilt.
    /// </summary>
    private async Task<bool> ResolveWorkspaceRecordAsync(
        WorkspaceBlockRuntimeState state,
        HostDynamicCatalogItemDto summaryRecord,
        bool bypassDynamicCatalogCache,
        int requestVersion)
    {
        if (state is null || summaryRecord is null || disposed)
        {
            return false;
        }

        HostDynamicCatalogItemDto? item;
        try
        {
            item = await runtimeService.ResolveDynamicCatalogItemAsync(
                    state.CatalogId,
                    summaryRecord.Key,
                    summaryRecord.LocatorToken,
                    summaryRecord.IdentityKey,
                    bypassDynamicCatalogCache,
                    false,
                    lifetimeCancellation.Token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return false;
        }

        if (disposed
            || !workspaceSelectionRequestVersionsByCatalogId.TryGetValue(state.CatalogId, out var currentVersion)
            || currentVersion != requestVersion)
        {
            return false;
        }

        if (item is null)
        {
            state.MarkSelectionLoadFailed("读取信息失败，请确认游戏已进入可操作场景后重新选择。");
            RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly);
            return false;
        }

        state.ApplyResolvedRecord(summaryRecord, item);
        MarkWorkspaceSelectionCompleted(state.CatalogId, item);
        RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly);
        return true;
    }

    /// <summary>
    /// Reads the selected record again from the host, or the whole list when nothing is selected.
    /// </summary>
    private async Task RefreshCurrentWorkspaceSelectionAsync()
    {
        var catalogId = ResolveWorkspaceCatalogId();
        if (disposed || !workspaceStatesByCatalogId.TryGetValue(catalogId, out var state))
        {
            return;
        }

        var record = state.SelectedSummaryRecord;
        if (record is null)
        {
            await ReloadWorkspaceAsync(catalogId, true).ConfigureAwait(true);
            return;
        }

        state.BeginSelectionLoading(record, "正在刷新信息。");
        RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly);
        var requestVersion = AdvanceWorkspaceSelectionRequestVersion(catalogId);
        await ResolveWorkspaceRecordAsync(state, record, true, requestVersion).ConfigureAwait(true);
    }

    private string ResolveWorkspaceCatalogId()
    {
        return FirstNonEmpty(currentPage?.DynamicCatalogId, workspaceStatesByCatalogId.Keys.FirstOrDefault());
    }

    private string ResolveWorkspaceEntityLabel(DynamicCatalogDefinition? dynamicCatalog)
    {
        workspaceStatesByCatalogId.TryGetValue(dynamicCatalog?.Id ?? string.Empty, out var state);
        return FirstNonEmpty(state?.EntityLabel, dynamicCatalog?.EntityLabel, "对象");
    }

    private static string ResolveWorkspaceAutomationKey(string? catalogId, string? fallbackCatalogId = null)
    {
        return NormalizeWorkspacePart(FirstNonEmpty(catalogId, fallbackCatalogId));
    }

    /// <summary>
    /// Letters and digits are kept and every other character becomes '_', so "unit:5" gives
    /// "unit_5"; a blank value gives "default".
    /// </summary>
    private static string NormalizeWorkspacePart(string? value)
    {
        var normalized = new string((value ?? string.Empty).Trim()
                .Select(character => char.IsLetterOrDigit(character) ? character : '_')
                .ToArray())
            .Trim('_');
        return string.IsNullOrWhiteSpace(normalized) ? "default" : normalized;
    }

    private static bool IsWorkspaceEditorLine(UiComponentDefinition? component)
    {
        return string.Equals(component?.Type, "apply-line", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Preview records stand in for host data only on catalogs the host has no runtime for.
    /// </summary>
    private static bool ShouldUsePreviewRecordsAtRuntime(DynamicCatalogDefinition? dynamicCatalog)
    {
        return dynamicCatalog is not null
            && dynamicCatalog.Runtime is null
            && (dynamicCatalog.PreviewRecords?.Count ?? 0) > 0;
    }

    /// <summary>
    /// Each authored preview record is read through its JSON form, so any record shape with the
    /// item's property names works.
    /// </summary>
    private static IReadOnlyList<HostDynamicCatalogItemDto> CreatePreviewDynamicCatalogItems(DynamicCatalogDefinition? dynamicCatalog)
    {
        if (dynamicCatalog?.PreviewRecords is not IEnumerable previewRecords)
        {
            return Array.Empty<HostDynamicCatalogItemDto>();
        }

        var items = new List<HostDynamicCatalogItemDto>();
        foreach (var previewRecord in previewRecords)
        {
            var item = previewRecord is null
                ? null
                : JsonSerializer.Deserialize<HostDynamicCatalogItemDto>(JsonSerializer.Serialize(previewRecord), PreviewRecordSerializerOptions);
            if (item is null)
            {
                continue;
            }

            item.CatalogId = FirstNonEmpty(item.CatalogId, dynamicCatalog.Id);
            items.Add(item);
        }

        return items;
    }

    private static HostDynamicCatalogGroupDto? CreatePreviewDynamicCatalogGroup(DynamicCatalogDefinition? dynamicCatalog)
    {
        if (dynamicCatalog is null)
        {
            return null;
        }

        var items = CreatePreviewDynamicCatalogItems(dynamicCatalog).ToList();
        return new HostDynamicCatalogGroupDto
        {
            CatalogId = dynamicCatalog.Id ?? string.Empty,
            Label = dynamicCatalog.Label ?? string.Empty,
            EntityLabel = dynamicCatalog.EntityLabel ?? string.Empty,
            LoadActionLabel = dynamicCatalog.LoadActionLabel ?? string.Empty,
            ReloadActionLabel = dynamicCatalog.ReloadActionLabel ?? string.Empty,
            EmptyMessage = dynamicCatalog.EmptyMessage ?? string.Empty,
            Count = items.Count,
            Items = items
        };
    }

    /// <summary>
    /// The left pane's load button reads the list, or reads it again once it is loaded.
    /// </summary>
    private void NormalizeWorkspaceLoadToolbar(
        UiComponentDefinition toolbar,
        DynamicCatalogDefinition dynamicCatalog,
        WorkspaceBlockRuntimeState state)
    {
        if (toolbar is null)
        {
            return;
        }

        toolbar.Children ??= new List<UiComponentDefinition>();
        var button = toolbar.Children.FirstOrDefault(child => string.Equals(child?.Type, "button", StringComparison.OrdinalIgnoreCase));
        if (button is null)
        {
            button = new UiComponentDefinition { Type = "button" };
            toolbar.Children.Add(button);
        }

        button.Id = WorkspaceLoadButtonIdPrefix + ResolveWorkspaceAutomationKey(state?.CatalogId, dynamicCatalog?.Id);
        button.FeatureId = string.Empty;
        button.Text = state?.IsLoaded == true
            ? FirstNonEmpty(state.ReloadActionLabel, dynamicCatalog?.ReloadActionLabel, "刷新")
            : FirstNonEmpty(state?.LoadActionLabel, dynamicCatalog?.LoadActionLabel, "读取");
    }

    /// <summary>
    /// Generates the editor pane of a catalog whose layout has no authored editor: the selected
    /// title and either a skeleton or the sections built from the catalog's editor rows. True means
    /// the pane's children changed. An authored pane, or one already generated in this mode, is
    /// left alone; a full pane is never turned back into a skeleton.
    /// </summary>
    private bool EnsureWorkspaceEditorLayout(
        UiComponentDefinition rightComponent,
        DynamicCatalogDefinition dynamicCatalog,
        UiLayoutWorkspaceEditorRenderMode workspaceEditorRenderMode)
    {
        if (rightComponent is null || dynamicCatalog is null)
        {
            return false;
        }

        var catalogId = dynamicCatalog.Id ?? string.Empty;
        if (workspaceEditorRenderModesByCatalogId.TryGetValue(catalogId, out var currentMode))
        {
            if (currentMode == workspaceEditorRenderMode || currentMode == UiLayoutWorkspaceEditorRenderMode.Full)
            {
                return false;
            }
        }
        else if (HasSpecializedWorkspaceWorkbench(rightComponent) || HasAuthoredWorkspaceEditorLine(rightComponent))
        {
            return false;
        }

        var children = (rightComponent.Children ?? new List<UiComponentDefinition>())
            .Where(child => child is not null && !(child.Id ?? string.Empty).StartsWith(GeneratedWorkspaceIdPrefix, StringComparison.OrdinalIgnoreCase))
            .ToList();
        children.Add(CreateWorkspaceSelectedTitle(dynamicCatalog));
        if (workspaceEditorRenderMode == UiLayoutWorkspaceEditorRenderMode.Skeleton)
        {
            children.Add(CreateWorkspaceEditorSkeleton(dynamicCatalog));
        }
        else if ((dynamicCatalog.EditorRows?.Count ?? 0) > 0)
        {
            children.AddRange(BuildWorkspaceEditorSections(dynamicCatalog));
        }

        rightComponent.Children = children;
        workspaceEditorRenderModesByCatalogId[catalogId] = workspaceEditorRenderMode;
        return true;
    }

    /// <summary>
    /// Keeps one loading indicator in the editor pane, shown while the selected record's detail is
    /// loading.
    /// </summary>
    private static void SynchronizeWorkspaceLoadingIndicator(UiComponentDefinition rightComponent, WorkspaceBlockRuntimeState state)
    {
        if (rightComponent is null)
        {
            return;
        }

        rightComponent.Children ??= new List<UiComponentDefinition>();
        var indicatorId = WorkspaceLoadingIdPrefix + ResolveWorkspaceAutomationKey(state?.CatalogId);
        var indicator = rightComponent.Children.FirstOrDefault(child => string.Equals(child?.Id, indicatorId, StringComparison.OrdinalIgnoreCase));
        if (indicator is null)
        {
            indicator = new UiComponentDefinition { Type = "loading-indicator", Id = indicatorId };
            rightComponent.Children.Add(indicator);
        }

        indicator.Value = state?.IsSelectionLoading == true ? 1 : 0;
        indicator.Text = FirstNonEmpty(state?.SelectionStatusMessage, "正在加载信息。");
    }

    /// <summary>
    /// The indicator is only built while it shows, so a change of visibility needs a rebuild.
    /// </summary>
    private bool ShouldRebuildWorkspaceRightPanelForLoadingChange(UiComponentDefinition rightComponent, WorkspaceBlockRuntimeState state)
    {
        var indicator = (rightComponent?.Children ?? new List<UiComponentDefinition>())
            .FirstOrDefault(child => (child?.Id ?? string.Empty).StartsWith(WorkspaceLoadingIdPrefix, StringComparison.OrdinalIgnoreCase));
        if (indicator is null)
        {
            return false;
        }

        var visible = !indicator.Value.HasValue || indicator.Value.Value > 0.5d;
        return visible != builtElementsByComponentId.ContainsKey(indicator.Id);
    }

    /// <summary>
    /// Shows the selected record's values in the line's fields and registers the line's scope with
    /// the record, its editor row's own inputs serving as hidden inputs.
    /// </summary>
    private void SynchronizeWorkspaceEditorLine(
        UiComponentDefinition editorLineComponent,
        WorkspaceBlockRuntimeState state,
        HostDynamicCatalogItemDto selectedRecord)
    {
        if (editorLineComponent is null)
        {
            return;
        }

        var editorRow = selectedRecord?.EditorRows?.FirstOrDefault(row =>
            !string.IsNullOrWhiteSpace(row?.FeatureId)
            && string.Equals(row.FeatureId, editorLineComponent.FeatureId, StringComparison.OrdinalIgnoreCase));
        var rowInputs = NormalizeWorkspaceInputValues(editorRow?.InputValues);
        var values = NormalizeWorkspaceInputValues(selectedRecord?.InputValues);
        MergeInputValues(values, rowInputs);
        foreach (var field in (editorLineComponent.Children ?? new List<UiComponentDefinition>())
                     .Where(child => !string.IsNullOrWhiteSpace(child?.InputId)))
        {
            if (!values.TryGetValue(field.InputId, out var value))
            {
                continue;
            }

            field.ValueText = UiComponentBindingCatalog.FormatBindingValue(value);
            if (!string.Equals(field.Type, "textbox", StringComparison.OrdinalIgnoreCase))
            {
                field.Value = TryParseWorkspaceEditorNumber(value) ?? field.Value;
            }
        }

        if (state is not null && selectedRecord is not null)
        {
            RegisterWorkspaceActionScope(
                editorLineComponent.Id,
                rowInputs,
                WorkspaceActionScopeRegistration.FromRecord(state.CatalogId, selectedRecord));
        }
    }

    /// <summary>
    /// Rebinds the line's built fields and writes the line's current values into them.
    /// </summary>
    private void RefreshBuiltWorkspaceLineInputs(UiComponentDefinition editorLineComponent)
    {
        var featureId = ResolveEffectiveFeatureId(editorLineComponent);
        foreach (var field in (editorLineComponent?.Children ?? new List<UiComponentDefinition>())
                     .Where(child => !string.IsNullOrWhiteSpace(child?.Id)))
        {
            if (!builtElementsByComponentId.TryGetValue(field.Id, out var element))
            {
                continue;
            }

            RegisterInputAccessor(field, featureId, element);
        }

        if (!inputAccessorsByScopeId.TryGetValue(ResolveActionScopeId(editorLineComponent, featureId), out var accessors))
        {
            return;
        }

        foreach (var accessor in accessors.Where(accessor => accessor.Component is not null))
        {
            accessor.SetValue(FirstNonEmpty(
                accessor.Component.ValueText,
                accessor.Component.Value?.ToString(CultureInfo.InvariantCulture)));
        }
    }

    private void RefreshBuiltWorkspaceText(UiComponentDefinition component)
    {
        if (!string.IsNullOrWhiteSpace(component?.Id)
            && builtElementsByComponentId.TryGetValue(component.Id, out var element)
            && element is TextBlock textBlock)
        {
            textBlock.Text = component.Text ?? string.Empty;
        }
    }

    private string ResolveCatalogOptionDrawerDisplayText(UiComponentDefinition component, string value)
    {
        var option = (component?.Options ?? new List<UiComponentOptionDefinition>())
            .FirstOrDefault(candidate => string.Equals(candidate?.Id, value, StringComparison.OrdinalIgnoreCase));
        return FirstNonEmpty(option?.Text, value, component?.Placeholder, "请选择");
    }

    private static bool IsCatalogPanelComponent(UiComponentDefinition? component)
    {
        return string.Equals(component?.Type, "check-add-panel", StringComparison.OrdinalIgnoreCase)
            || string.Equals(component?.Type, "category-check-add-split", StringComparison.OrdinalIgnoreCase)
            || string.Equals(component?.Type, "category-check-add-table-split", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveCatalogPanelKey(UiComponentDefinition? component)
    {
        return FirstNonEmpty(component?.Id, component?.Label, component?.Type);
    }

    /// <summary>
    /// True when the panel has an item of its own, directly or inside a group, besides toolbars.
    /// </summary>
    private static bool ContainsCatalogBodyItem(UiComponentDefinition? panel)
    {
        return (panel?.Children ?? new List<UiComponentDefinition>())
            .Where(child => child is not null && !string.Equals(child.Type, "toolbar", StringComparison.OrdinalIgnoreCase))
            .Any(child => !(string.Equals(child.Type, "group", StringComparison.OrdinalIgnoreCase) || string.Equals(child.Type, "stack", StringComparison.OrdinalIgnoreCase))
                || (child.Children ?? new List<UiComponentDefinition>()).Any(item => item is not null && !string.Equals(item.Type, "toolbar", StringComparison.OrdinalIgnoreCase)));
    }

    private bool HasCatalogRoot()
    {
        return ContainsCatalogRoot(layoutRoot);
    }

    private void HandleCatalogSelectionControllerBuilt(UiComponentDefinition component, UiCatalogSelectionController selectionController)
    {
        var panelKey = ResolveCatalogPanelKey(component);
        if (string.IsNullOrWhiteSpace(panelKey) || selectionController is null)
        {
            return;
        }

        catalogSelectionControllersByPanelKey[panelKey] = selectionController;
        selectionController.SelectionChanged += () => RefreshCatalogSelectionSummaries(panelKey);
    }

    private void RefreshCatalogSelectionSummaries(string panelKey)
    {
        var count = catalogSelectionControllersByPanelKey.TryGetValue(panelKey, out var selectionController)
            ? selectionController.GetSelectedIds().Count
            : 0;
        foreach (var binding in catalogSelectionSummaryBindings.Where(binding => string.Equals(binding.PanelKey, panelKey, StringComparison.OrdinalIgnoreCase)))
        {
            binding.Refresh(count);
        }
    }

    /// <summary>
    /// Claims a text inside a catalog panel whose template shows the selected count.
    /// </summary>
    private bool TryRegisterCatalogSelectionSummary(UiComponentDefinition component, FrameworkElement element)
    {
        if (element is not TextBlock textBlock || (component.Text ?? string.Empty).IndexOf("{count}", StringComparison.Ordinal) < 0)
        {
            return false;
        }

        var panel = FindComponentPath(layoutRoot, component).LastOrDefault(IsCatalogPanelComponent);
        if (panel is null)
        {
            return false;
        }

        var binding = new CatalogSelectionSummaryBinding(ResolveCatalogPanelKey(panel), textBlock, component.Text);
        catalogSelectionSummaryBindings.Add(binding);
        RefreshCatalogSelectionSummaries(binding.PanelKey);
        return true;
    }

    /// <summary>
    /// Claims the controls of catalog panels: an item with its own button applies that item; a
    /// quantity box and other footer inputs feed every selected item; an action button applies its
    /// feature once per selected item; item check boxes are left to the panel.
    /// </summary>
    private bool TryRegisterCatalogItemHandler(UiComponentDefinition component, FrameworkElement element)
    {
        var panel = FindComponentPath(layoutRoot, component).LastOrDefault(IsCatalogPanelComponent);
        var panelKey = ResolveCatalogPanelKey(panel);
        if (element is Button itemButton
            && catalogEntriesByComponentId.ContainsKey(component.Id ?? string.Empty))
        {
            if (subscribedActionElements.Add(itemButton))
            {
                itemButton.Click += async (_, _) => await ApplyCatalogItemsAsync(panelKey, component, itemButton, new[] { component.Id }).ConfigureAwait(true);
            }

            return true;
        }

        if (panel is null || ReferenceEquals(panel, component))
        {
            return false;
        }

        var featureId = ResolveEffectiveFeatureId(component);
        if (element is HandyControl.Controls.NumericUpDown quantityControl
            && (component.InputId ?? string.Empty).IndexOf("quantity", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            catalogQuantityControlsByPanelKey[panelKey] = quantityControl;
            return true;
        }

        if (element is Button actionButton && !string.IsNullOrWhiteSpace(featureId))
        {
            if (!catalogActionButtonsByPanelKey.TryGetValue(panelKey, out var buttons))
            {
                buttons = new List<Button>();
                catalogActionButtonsByPanelKey[panelKey] = buttons;
            }

            buttons.Add(actionButton);
            var defaults = new HostArgumentMap();
            foreach (var inputOption in bindingCatalog.GetInputOptions(featureId).Where(option => option?.DefaultValue is not null))
            {
                defaults[inputOption.InputId] = UiComponentBindingCatalog.FormatBindingValue(inputOption.DefaultValue);
            }

            catalogSelectionInputDefaultsByPanelKey[panelKey] = defaults;
            if (subscribedActionElements.Add(actionButton))
            {
                actionButton.Click += async (_, _) =>
                {
                    var selectedIds = catalogSelectionControllersByPanelKey.TryGetValue(panelKey, out var selectionController)
                        ? selectionController.GetSelectedIds()
                        : Array.Empty<string>();
                    if (selectedIds.Count == 0)
                    {
                        notificationService?.ShowWarning("请先勾选要操作的项目。");
                        return;
                    }

                    if (await ApplyCatalogItemsAsync(panelKey, component, actionButton, selectedIds).ConfigureAwait(true))
                    {
                        selectionController?.ClearSelection();
                    }
                };
            }

            return true;
        }

        if (SupportsInputBinding(component) && !string.IsNullOrWhiteSpace(component.InputId))
        {
            var accessor = CreateAccessor(component, element, featureId, component.InputId, bindingCatalog.FindInputOption(featureId, component.InputId));
            if (accessor is not null)
            {
                if (!catalogFooterInputAccessorsByPanelKey.TryGetValue(panelKey, out var accessors))
                {
                    accessors = new List<BoundInputAccessor>();
                    catalogFooterInputAccessorsByPanelKey[panelKey] = accessors;
                }

                accessors.Add(accessor);
                return true;
            }
        }

        return string.Equals(component.Type, "checkbox", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies each item in turn: the feature's defaults, the action's scope inputs, the item's own
    /// inputs, the footer inputs and the quantity, in that order of precedence. Items inside the
    /// workspace editor run on its selected record. One summary is shown at the end, and a success
    /// re-reads the selected record.
    /// </summary>
    private async Task<bool> ApplyCatalogItemsAsync(
        string panelKey,
        UiComponentDefinition actionComponent,
        Button button,
        IReadOnlyList<string> itemIds)
    {
        var actionFeatureId = ResolveEffectiveFeatureId(actionComponent);
        var scopeId = ResolveActionScopeId(actionComponent, actionFeatureId);
        var panel = EnumerateComponents(layoutRoot).FirstOrDefault(candidate => IsCatalogPanelComponent(candidate)
            && string.Equals(ResolveCatalogPanelKey(candidate), panelKey, StringComparison.OrdinalIgnoreCase));
        HostDynamicCatalogItemDto? workspaceRecord = null;
        if (TryResolveWorkspaceSplitComponents(layoutRoot, out _, out var rightComponent)
            && FindComponentPath(rightComponent, actionComponent).Count > 0
            && workspaceStatesByCatalogId.TryGetValue(ResolveWorkspaceCatalogId(), out var state))
        {
            workspaceRecord = state.SelectedResolvedRecord ?? state.SelectedSummaryRecord;
            if (workspaceRecord is null || state.IsSelectionLoading)
            {
                notificationService?.ShowWarning($"请先选择左侧{ResolveWorkspaceEntityLabel(bindingCatalog.FindDynamicCatalog(state.CatalogId))}。");
                return false;
            }
        }

        var succeeded = 0;
        HostResponseDto? lastFailure = null;
        var lastFeatureId = actionFeatureId;
        button.IsEnabled = false;
        try
        {
            foreach (var itemId in itemIds.Where(id => !string.IsNullOrWhiteSpace(id)))
            {
                catalogEntriesByComponentId.TryGetValue(itemId, out var entry);
                var item = EnumerateComponents(panel).FirstOrDefault(candidate => string.Equals(candidate?.Id, itemId, StringComparison.OrdinalIgnoreCase));
                var featureId = FirstNonEmpty(actionFeatureId, item?.FeatureId, entry?.FeatureId);
                lastFeatureId = featureId;
                if (!runtimeService.CanExecuteFeatureNow(featureId, notifyUser: true))
                {
                    break;
                }

                var inputs = catalogSelectionInputDefaultsByPanelKey.TryGetValue(panelKey, out var defaults)
                    ? new HostArgumentMap(defaults)
                    : new HostArgumentMap();
                MergeInputValues(inputs, BuildInputMap(scopeId));
                MergeInputValues(inputs, entry?.InputValues ?? new HostArgumentMap());
                if (!string.IsNullOrWhiteSpace(item?.InputId) && !string.IsNullOrWhiteSpace(item.ValueText))
                {
                    inputs[item.InputId] = item.ValueText;
                }

                foreach (var accessor in catalogFooterInputAccessorsByPanelKey.TryGetValue(panelKey, out var accessors) ? accessors : new List<BoundInputAccessor>())
                {
                    inputs[accessor.InputId] = accessor.GetValue();
                }

                if (catalogQuantityControlsByPanelKey.TryGetValue(panelKey, out var quantityControl))
                {
                    inputs[FirstNonEmpty(entry?.QuantityInputId, "quantity")] = quantityControl.Value.ToString(CultureInfo.InvariantCulture);
                }

                if (!CanExecuteWorkspaceScopedFeatureNow(featureId, scopeId, inputs, out var scopedRecord))
                {
                    break;
                }

                var response = await runtimeService.ExecuteApplySilentlyAsync(
                        featureId,
                        inputs,
                        PrepareWorkspaceSelectedRecordForExecution(featureId, scopedRecord ?? workspaceRecord))
                    .ConfigureAwait(true);
                if (WasExecutionSuccessful(response))
                {
                    succeeded++;
                }
                else
                {
                    lastFailure = response;
                }
            }
        }
        finally
        {
            button.IsEnabled = true;
        }

        if (lastFailure is not null)
        {
            notificationService?.ShowExecutionWarning(runtimeService.ResolveExecutionFailureMessage(lastFeatureId, lastFailure));
        }
        else if (succeeded > 0)
        {
            notificationService?.ShowExecutionSuccess($"已完成 {succeeded.ToString(CultureInfo.InvariantCulture)} 项。");
        }

        if (succeeded > 0 && workspaceRecord is not null)
        {
            await RefreshCurrentWorkspaceSelectionAsync().ConfigureAwait(true);
        }

        return succeeded > 0;
    }

    /// <summary>
    /// Claims the left pane's load button, which reads the record list again past every cache.
    /// </summary>
    private bool TryRegisterWorkspaceLoadHandler(UiComponentDefinition component, FrameworkElement element)
    {
        if (!(component.Id ?? string.Empty).StartsWith(WorkspaceLoadButtonIdPrefix, StringComparison.OrdinalIgnoreCase)
            || element is not Button button)
        {
            return false;
        }

        if (subscribedActionElements.Add(button))
        {
            button.Click += async (_, _) => await ReloadWorkspaceAsync(ResolveWorkspaceCatalogId(), true).ConfigureAwait(true);
        }

        return true;
    }

    /// <summary>
    /// Claims a record card of the left pane; clicking it selects the record.
    /// </summary>
    private bool TryRegisterWorkspaceRecordHandler(UiComponentDefinition component, FrameworkElement element)
    {
        if (string.IsNullOrWhiteSpace(component.Id) || !workspaceRecordsByComponentId.ContainsKey(component.Id))
        {
            return false;
        }

        if (subscribedActionElements.Add(element))
        {
            element.MouseLeftButtonUp += (_, _) => HandleSearchScrollItemSelected(component);
        }

        return true;
    }

    /// <summary>
    /// The selected equipment's affix groups with their saved rows, and for each group the options
    /// of the option catalog that fit the item's slot and the group's categories.
    /// </summary>
    private EquipmentEditorState ResolveEquipmentEditorState(UiComponentDefinition? component)
    {
        var catalogId = ResolveWorkspaceCatalogId();
        var dynamicCatalog = string.IsNullOrWhiteSpace(catalogId) ? null : bindingCatalog.FindDynamicCatalog(catalogId);
        workspaceStatesByCatalogId.TryGetValue(catalogId, out var state);
        var record = state?.SelectedResolvedRecord ?? state?.SelectedSummaryRecord;
        if (dynamicCatalog is null || record is null)
        {
            return new EquipmentEditorState { CatalogId = catalogId, StatusMessage = $"请选择左侧{ResolveWorkspaceEntityLabel(dynamicCatalog)}" };
        }

        var slotOptions = FilterEquipmentOptionCatalogForSlot(LoadEquipmentOptionCatalog(dynamicCatalog), record);
        return new EquipmentEditorState
        {
            CatalogId = catalogId,
            SelectionKey = FirstNonEmpty(record.LocatorToken, record.IdentityKey, record.Key),
            EntityName = FormatWorkspaceSelectedTitle(record, record.Name),
            StatusMessage = state!.SelectionStatusMessage,
            AffixGroups = ResolveEquipmentAffixGroupDefinitions(dynamicCatalog, record.TypeKey)
                .Select(group => new EquipmentEditorAffixGroupState
                {
                    Key = group.Key,
                    Label = group.Label,
                    AddLimit = group.AddLimit,
                    Rows = ParseAffixRows(ReadRecordInput(record, group.JsonInputId))
                        .Select(row => new EquipmentEditorAffixRowState { OptionId = row.OptionId, DisplayName = row.DisplayName, Value = row.FixedValue * row.Scale })
                        .ToList(),
                    LoadOptions = () => slotOptions
                        .Where(item => group.AllowedCategoryGroups.Count == 0 || group.AllowedCategoryGroups.Contains(item.CategoryGroup, StringComparer.OrdinalIgnoreCase))
                        .Select(item => new CatalogOptionDrawerItem
                        {
                            Value = item.OptionId,
                            Text = item.Name,
                            Category = item.Category,
                            CategoryKey = item.CategoryKey,
                            Description = item.EffectText,
                            Detail = item.Detail,
                            SearchText = item.SearchText
                        })
                        .ToList()
                })
                .ToList()
        };
    }

    /// <summary>
    /// Adds, changes or deletes one affix row of the selected equipment and applies the group's
    /// rows through the feature whose editor row holds the group's JSON input. On success the
    /// record keeps the new rows and the workbench is redrawn from them.
    /// </summary>
    private async Task<EquipmentAffixCommandResult> ExecuteEquipmentAffixCommandAsync(EquipmentAffixCommandRequest request)
    {
        var catalogId = FirstNonEmpty(request?.CatalogId, ResolveWorkspaceCatalogId());
        var dynamicCatalog = bindingCatalog.FindDynamicCatalog(catalogId);
        workspaceStatesByCatalogId.TryGetValue(catalogId, out var state);
        var record = state?.SelectedResolvedRecord ?? state?.SelectedSummaryRecord;
        var group = record is null || dynamicCatalog is null
            ? null
            : ResolveEquipmentAffixGroupDefinitions(dynamicCatalog, record.TypeKey)
                .FirstOrDefault(candidate => string.Equals(candidate.Key, request?.GroupKey, StringComparison.OrdinalIgnoreCase));
        if (request is null || group is null)
        {
            return new EquipmentAffixCommandResult { Message = "对象已失效，请重新读取并选择。" };
        }

        var rows = ParseAffixRows(ReadRecordInput(record!, group.JsonInputId)).ToList();
        var option = LoadEquipmentOptionCatalog(dynamicCatalog!)
            .FirstOrDefault(item => string.Equals(item.OptionId, request.OptionId, StringComparison.OrdinalIgnoreCase));
        var hasRow = request.RowIndex >= 0 && request.RowIndex < rows.Count;
        switch ((request.Command ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "add":
                if (group.AddLimit.HasValue && rows.Count >= group.AddLimit.Value)
                {
                    return new EquipmentAffixCommandResult { Message = $"{group.Label}最多 {group.AddLimit.Value.ToString(CultureInfo.InvariantCulture)} 条。" };
                }

                rows.Add(CreateEquipmentAffixRow(option, request.OptionId, request.Value, null));
                break;
            case "update" when hasRow:
                rows[request.RowIndex] = CreateEquipmentAffixRow(option, FirstNonEmpty(request.OptionId, rows[request.RowIndex].OptionId), request.Value, rows[request.RowIndex]);
                break;
            case "delete" when hasRow:
                rows.RemoveAt(request.RowIndex);
                break;
            default:
                return new EquipmentAffixCommandResult { Message = "无效的词条操作。" };
        }

        var featureId = FirstNonEmpty(
            record!.EditorRows?.FirstOrDefault(row => row?.Fields?.Any(field => string.Equals(field?.InputId, group.JsonInputId, StringComparison.OrdinalIgnoreCase)) == true)?.FeatureId,
            dynamicCatalog!.EditorRows?.FirstOrDefault(row => row?.Fields?.Any(field => string.Equals(field?.InputId, group.JsonInputId, StringComparison.OrdinalIgnoreCase)) == true)?.FeatureId);
        var inputs = new HostArgumentMap
        {
            [group.JsonInputId] = JsonSerializer.Serialize(rows.Select(row => new Dictionary<string, object>
            {
                ["optionIndex"] = row.OptionIndex,
                ["optionObject"] = row.OptionObject,
                ["optionId"] = row.OptionId,
                ["displayName"] = row.DisplayName,
                ["fixedValue"] = row.FixedValue,
                ["scale"] = row.Scale,
                ["bonusType"] = row.BonusType,
                ["precision"] = row.Precision
            }))
        };
        ApplyDerivedWorkspaceInputs(inputs);
        if (!runtimeService.CanExecuteFeatureNow(featureId, notifyUser: true))
        {
            return new EquipmentAffixCommandResult();
        }

        var response = await runtimeService.ExecuteApplyAsync(featureId, inputs, PrepareWorkspaceSelectedRecordForExecution(featureId, record)).ConfigureAwait(true);
        if (!WasExecutionSuccessful(response))
        {
            if (IsSelectedRecordStaleResponse(response))
            {
                await RefreshCurrentWorkspaceSelectionAsync().ConfigureAwait(true);
            }

            return new EquipmentAffixCommandResult { Message = runtimeService.ResolveExecutionFailureMessage(featureId, response) };
        }

        var registration = WorkspaceActionScopeRegistration.FromRecord(catalogId, record);
        state!.UpdateRecordInputValues(registration.ItemKey, registration.IdentityKey, registration.LocatorToken, inputs);
        runtimeService.UpdateDynamicCatalogItemCache(catalogId, registration.ItemKey, registration.LocatorToken, registration.IdentityKey, inputs);
        return new EquipmentAffixCommandResult { Success = true, State = ResolveEquipmentEditorState(null) };
    }

    /// <summary>
    /// The row keeps the option's scale and precision, so the value entered in display units is
    /// stored as the raw value.
    /// </summary>
    private static EquipmentAffixRow CreateEquipmentAffixRow(EquipmentOptionCatalogItem? option, string optionId, double value, EquipmentAffixRow? previous)
    {
        var scale = option?.Scale ?? previous?.Scale ?? 1;
        return new EquipmentAffixRow
        {
            OptionIndex = previous?.OptionIndex ?? 0,
            OptionObject = previous?.OptionObject ?? string.Empty,
            OptionId = optionId ?? string.Empty,
            DisplayName = FirstNonEmpty(option?.Name, previous?.DisplayName, optionId),
            FixedValue = value / (scale == 0 ? 1 : scale),
            Scale = scale,
            BonusType = option?.BonusType ?? previous?.BonusType ?? 0,
            Precision = option?.Precision ?? previous?.Precision ?? 0
        };
    }

    private static string ReadRecordInput(HostDynamicCatalogItemDto record, string inputId)
    {
        return !string.IsNullOrWhiteSpace(inputId) && record?.InputValues is not null && record.InputValues.TryGetValue(inputId, out var value)
            ? UiComponentBindingCatalog.FormatBindingValue(value)
            : string.Empty;
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        return (values ?? Array.Empty<string?>()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Strings come back as they are, numbers and booleans as their JSON text; anything else,
    /// including a missing property or a non-object element, gives an empty string.
    /// </summary>
    private static string GetJsonString(JsonElement element, string propertyName)
    {
        if (element.ValueKind != JsonValueKind.Object
            || string.IsNullOrWhiteSpace(propertyName)
            || !element.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
            _ => string.Empty
        };
    }

    private static int GetJsonInt(JsonElement element, string propertyName, int fallback)
    {
        var value = GetJsonDouble(element, propertyName, fallback);
        return value >= int.MinValue && value <= int.MaxValue ? (int)value : fallback;
    }

    /// <summary>
    /// Accepts a JSON number or a string holding an invariant-culture number.
    /// </summary>
    private static double GetJsonDouble(JsonElement element, string propertyName, double fallback)
    {
        return double.TryParse(GetJsonString(element, propertyName), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    private static string ResolveEquipmentOptionCategoryLabel(string categoryKey, string category)
    {
        return FirstNonEmpty(EquipmentAffixLimitRules.ResolveGroupLabel(categoryKey), category, categoryKey, "其他");
    }

    /// <summary>
    /// Drops value placeholders such as "{value}" and the signs left around them, so "暴击 +{value}%"
    /// gives "暴击".
    /// </summary>
    private static string FormatEquipmentOptionDisplayName(string name)
    {
        var text = Regex.Replace(name ?? string.Empty, @"\{[^}]*\}", " ");
        text = Regex.Replace(text, @"\s+", " ").Trim();
        return text.TrimEnd('+', '-', '%', ':', '：', ' ');
    }

    /// <summary>
    /// The raw value times its scale, with at most precision decimals. Percent options take the
    /// same number; the caller adds the sign.
    /// </summary>
    private static string FormatEquipmentOptionTemplateNumber(double value, double scale, int precision, bool percentDisplay)
    {
        var scaled = value * (scale == 0 ? 1 : scale);
        var format = precision > 0 ? "0." + new string('#', precision) : "0";
        return scaled.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fills "{value}" (the minimum, or "min~max" when they differ), "{min}", "{max}" and the
    /// secondary values "{p}", "{t}" and "{m}" of the option into its template.
    /// </summary>
    private static string FormatEquipmentOptionEffectText(
        string effectTemplate,
        JsonElement numericElement,
        double fixedValue,
        double maxValue,
        double scale,
        int precision)
    {
        var min = FormatEquipmentOptionTemplateNumber(fixedValue, scale, precision, false);
        var max = FormatEquipmentOptionTemplateNumber(maxValue, scale, precision, false);
        var range = string.Equals(min, max, StringComparison.Ordinal) ? min : min + "~" + max;
        return Regex.Replace(effectTemplate ?? string.Empty, @"\{(\w+)\}", match => match.Groups[1].Value.ToLowerInvariant() switch
        {
            "value" or "n" or "0" => range,
            "min" => min,
            "max" => max,
            "p" => FormatEquipmentOptionTemplateNumber(GetJsonDouble(numericElement, "pValue", 0), GetJsonDouble(numericElement, "pScale", 1), precision, false),
            "t" => FormatEquipmentOptionTemplateNumber(GetJsonDouble(numericElement, "tValue", 0), GetJsonDouble(numericElement, "tScale", 1), precision, false),
            "m" => FormatEquipmentOptionTemplateNumber(GetJsonDouble(numericElement, "mValue", 0), GetJsonDouble(numericElement, "mScale", 1), precision, false),
            _ => match.Value
        }).Trim();
    }

    /// <summary>
    /// A text of a catalog panel whose "{count}" shows how many items are selected.
    /// </summary>
    private sealed class CatalogSelectionSummaryBinding
    {
        private readonly TextBlock textBlock;
        private readonly string template;

        public CatalogSelectionSummaryBinding(string panelKey, TextBlock textBlock, string template)
        {
            PanelKey = panelKey ?? string.Empty;
            this.textBlock = textBlock;
            this.template = template ?? string.Empty;
        }

        public string PanelKey { get; }

        public void Refresh(int count)
        {
            textBlock.Text = template.Replace("{count}", count.ToString(CultureInfo.InvariantCulture));
        }
    }
}
