/*
 * Collects input values per action scope by joining hidden inputs with live control readers, and
 * keeps the hidden inputs of every scope tied to the same workspace record in step. It clears
 * builder and hotkey state before a full, partial or list-only rebuild. It also finds the search
 * and content panes of a split workspace, remembers which section each switcher shows, and loads
 * the record list and then the selected record's detail. Loads go through the runtime service into
 * a per-catalog state object, and every state change is followed by a rebuild request scoped to
 * the list or the detail. Before each detail request, AdvanceWorkspaceSelectionRequestVersion
 * supplies a version number that is handed to ResolveWorkspaceRecordAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Rendering;
using ZalleBex.Shell.Desktop.Runtime;

namespace ZalleBex.Shell.Desktop.Runtime
{
    internal sealed partial class UiLayoutRuntimePageController
    {
        /// <summary>
        /// Selects the first item whose Value or Text matches the trimmed value, ignoring case.
        /// Both fields are tested in one predicate, so item order decides between them. For
        /// example, "  On " matches an option whose Value is "on". Items that are not
        /// UiLayoutSelectOption are skipped. If nothing matches, the current selection is left as
        /// it is rather than cleared.
        /// </summary>
        private static void SetComboBoxSelection(ComboBox comboBox, string value)
        {
            if (comboBox == null)
            {
                return;
            }

            string normalized = (value ?? string.Empty).Trim();
            UiLayoutSelectOption option = comboBox.Items.OfType<UiLayoutSelectOption>()
                .FirstOrDefault(candidate =>
                    string.Equals(candidate?.Value, normalized, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate?.Text, normalized, StringComparison.OrdinalIgnoreCase));
            if (option != null)
            {
                comboBox.SelectedItem = option;
            }
        }

        /// <summary>
        /// Stores the raw value in Tag, with null stored as an empty string, and shows the text
        /// resolved for the component. The shown label and the stored value can therefore differ.
        /// </summary>
        private void SetCatalogOptionDrawerSelection(UiComponentDefinition component, Button button, string value)
        {
            if (button == null)
            {
                return;
            }

            button.Tag = value ?? string.Empty;
            UiLayoutVisualBuilder.SetCatalogOptionDrawerButtonContent(button, ResolveCatalogOptionDrawerDisplayText(component, value));
        }

        /// <summary>
        /// Accepts true, 1, yes and on in any case, after trimming surrounding spaces. Every other
        /// text gives false, including null, empty, "false" and "2".
        /// </summary>
        private static bool ParseInputBoolean(string value)
        {
            string normalized = (value ?? string.Empty).Trim();
            return string.Equals(normalized, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "yes", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, "on", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a new map from the scope's hidden inputs, then writes the current value of each
        /// bound accessor over it. A live control therefore wins over a hidden value with the same
        /// id. A null scope id is looked up as an empty string.
        /// </summary>
        private HostArgumentMap BuildInputMap(string scopeId)
        {
            HostArgumentMap map = hiddenInputsByScopeId.TryGetValue(scopeId ?? string.Empty, out HostArgumentMap hiddenInputs)
                ? new HostArgumentMap(hiddenInputs)
                : new HostArgumentMap();
            if (!inputAccessorsByScopeId.TryGetValue(scopeId ?? string.Empty, out List<BoundInputAccessor> accessors))
            {
                // When the scope has no accessors, the hidden-input map is returned here and
                // ApplyDerivedWorkspaceInputs is never run.
                return map;
            }

            foreach (BoundInputAccessor accessor in accessors)
            {
                // A later accessor with the same InputId overwrites an earlier one.
                map[accessor.InputId] = accessor.GetValue();
            }

            // Derived inputs are added only after every accessor value is in place.
            ApplyDerivedWorkspaceInputs(map);
            return map;
        }

        /// <summary>
        /// Spreads new input values from one action scope to every scope registered for the same
        /// workspace record, so sibling actions of that record carry the same values. Nothing
        /// happens when the scope id is blank, the values are null or empty, or the scope has no
        /// registration.
        /// </summary>
        private void UpdateWorkspaceScopeInputState(string scopeId, IReadOnlyDictionary<string, object> inputValues)
        {
            if (string.IsNullOrWhiteSpace(scopeId) ||
                inputValues == null ||
                inputValues.Count == 0 ||
                !workspaceActionRegistrationsByScopeId.TryGetValue(scopeId, out WorkspaceActionScopeRegistration registration) ||
                registration == null)
            {
                return;
            }

            // The values are normalized once, and the same map is merged into the matching scopes,
            // the workspace state and the runtime cache.
            HostArgumentMap normalizedInputs = NormalizeWorkspaceInputValues(inputValues);
            foreach (KeyValuePair<string, WorkspaceActionScopeRegistration> actionEntry in workspaceActionRegistrationsByScopeId)
            {
                // Skips scopes whose registration belongs to a different record.
                if (!BelongsToSameWorkspaceRecord(actionEntry.Value, registration))
                {
                    continue;
                }

                // A scope that has a registration but no hidden map gets an empty map stored
                // first, so the merged values are kept.
                if (!hiddenInputsByScopeId.TryGetValue(actionEntry.Key, out HostArgumentMap hiddenInputs))
                {
                    hiddenInputs = new HostArgumentMap();
                    hiddenInputsByScopeId[actionEntry.Key] = hiddenInputs;
                }

                MergeInputValues(hiddenInputs, normalizedInputs);
            }

            // The in-memory workspace state is updated only if this catalog has one. The runtime
            // service cache is updated in either case, keyed by catalog, item key, locator token
            // and identity key.
            if (workspaceStatesByCatalogId.TryGetValue(registration.CatalogId, out WorkspaceBlockRuntimeState state))
            {
                state.UpdateRecordInputValues(
                    registration.ItemKey,
                    registration.IdentityKey,
                    registration.LocatorToken,
                    normalizedInputs);
            }

            runtimeService.UpdateDynamicCatalogItemCache(
                registration.CatalogId,
                registration.ItemKey,
                registration.LocatorToken,
                registration.IdentityKey,
                normalizedInputs);
        }

        /// <summary>
        /// Returns null for a blank catalog id or one with no workspace state. Otherwise the
        /// snapshot is built from the state and the dynamic catalog definition found for that id.
        /// </summary>
        private WorkspaceBlockRuntimeSnapshot ResolveWorkspaceSnapshot(string catalogId)
        {
            if (string.IsNullOrWhiteSpace(catalogId) || !workspaceStatesByCatalogId.TryGetValue(catalogId, out WorkspaceBlockRuntimeState state))
            {
                return null;
            }

            DynamicCatalogDefinition catalog = bindingCatalog.FindDynamicCatalog(catalogId);
            return state.CreateSnapshot(catalog);
        }

        /// <summary>
        /// A later registration for the same component id replaces the earlier one. Blank ids and
        /// null registrations are ignored.
        /// </summary>
        private void RegisterWorkspaceRecord(string componentId, WorkspaceRecordRegistration registration)
        {
            if (string.IsNullOrWhiteSpace(componentId) || registration == null)
            {
                return;
            }

            workspaceRecordsByComponentId[componentId] = registration;
        }

        /// <summary>
        /// For a non-blank scope id, the hidden input map is always replaced, with an empty map
        /// when none is given. The action registration is stored only when one is given, so a
        /// previous registration stays beside the new hidden inputs.
        /// </summary>
        private void RegisterWorkspaceActionScope(string scopeId, HostArgumentMap hiddenInputs, WorkspaceActionScopeRegistration registration)
        {
            if (string.IsNullOrWhiteSpace(scopeId))
            {
                return;
            }

            hiddenInputsByScopeId[scopeId] = hiddenInputs == null
                ? new HostArgumentMap()
                : new HostArgumentMap(hiddenInputs);
            if (registration != null)
            {
                workspaceActionRegistrationsByScopeId[scopeId] = registration;
            }
        }

        /// <summary>
        /// Binds only components of type hotkey that are rendered as a Button and have a non-blank
        /// feature id. The binding is recorded even when hotkeyService is null, so the unbind
        /// methods later walk the same list.
        /// </summary>
        private void RegisterHotkeyControl(UiComponentDefinition component, string effectiveFeatureId, FrameworkElement element)
        {
            if (!string.Equals(component?.Type, "hotkey", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(effectiveFeatureId) ||
                element is not Button button)
            {
                return;
            }

            hotkeyService?.BindHotkeyButton(effectiveFeatureId, button);
            boundHotkeyButtons.Add(new BoundHotkeyButton(effectiveFeatureId, button));
        }

        /// <summary>
        /// Clears state according to the rebuild scope. Every scope except WorkspaceListOnly drops
        /// per-scope inputs, hidden inputs and action registrations. AllComponents also unbinds
        /// hotkeys and empties every element and catalog panel table. WorkspaceListOnly drops only
        /// the workspace record registrations, so the list is rebuilt while scope inputs stay.
        /// </summary>
        private void ResetBuilderState(UiLayoutRuntimeBuildScope buildScope)
        {
            if (buildScope != UiLayoutRuntimeBuildScope.WorkspaceListOnly)
            {
                inputAccessorsByScopeId.Clear();
                hiddenInputsByScopeId.Clear();
                workspaceActionRegistrationsByScopeId.Clear();
            }

            if (buildScope == UiLayoutRuntimeBuildScope.AllComponents)
            {
                // Every recorded hotkey binding is released through the hotkey service before the
                // element tables are cleared.
                UnbindHotkeyElements();
                builtElementsByComponentId.Clear();
                subscribedActionElements.Clear();
                workspaceRecordsByComponentId.Clear();
                catalogSelectionControllersByPanelKey.Clear();
                catalogActionButtonsByPanelKey.Clear();
                toggleButtonsByFeatureId.Clear();
                catalogQuantityControlsByPanelKey.Clear();
                catalogFooterInputAccessorsByPanelKey.Clear();
                catalogSelectionInputDefaultsByPanelKey.Clear();
                catalogSelectionSummaryBindings.Clear();
                // Returning here keeps the list-only branch below from running for a full rebuild;
                // its table is already cleared above.
                return;
            }

            if (buildScope == UiLayoutRuntimeBuildScope.WorkspaceListOnly)
            {
                workspaceRecordsByComponentId.Clear();
            }
        }

        /// <summary>
        /// Resets one subtree. It collects the ids of every component under root, ignoring case,
        /// and forgets their built elements. It then drops the subscriptions and hotkey bindings of
        /// those elements and removes the per-panel catalog state of each catalog panel in the
        /// subtree.
        /// </summary>
        private void ResetVisualStateForComponents(UiComponentDefinition root)
        {
            HashSet<string> componentIds = EnumerateComponents(root)
                .Select(component => component?.Id ?? string.Empty)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A subtree with no ids leaves everything untouched, including catalog panel state.
            if (componentIds.Count == 0)
            {
                return;
            }

            // The elements are gathered before the id entries are removed, because the lookup
            // depends on those entries.
            HashSet<FrameworkElement> elements = componentIds
                .Where(builtElementsByComponentId.ContainsKey)
                .Select(id => builtElementsByComponentId[id])
                .Where(element => element != null)
                .Distinct()
                .ToHashSet();

            foreach (string componentId in componentIds)
            {
                builtElementsByComponentId.Remove(componentId);
            }

            // Subscription records of elements outside this subtree are kept.
            subscribedActionElements.RemoveWhere(element => element != null && elements.Contains(element));

            UnbindHotkeyElements(elements);

            // ToList materializes the lazy panel-key sequence before the tables are changed.
            foreach (string panelKey in ResolveCatalogPanelKeys(root).ToList())
            {
                catalogSelectionControllersByPanelKey.Remove(panelKey);
                catalogActionButtonsByPanelKey.Remove(panelKey);
                catalogQuantityControlsByPanelKey.Remove(panelKey);
                catalogFooterInputAccessorsByPanelKey.Remove(panelKey);
                catalogSelectionInputDefaultsByPanelKey.Remove(panelKey);
                // Summary bindings are kept in a list, so every binding of this panel is removed
                // by a case-insensitive match on PanelKey.
                catalogSelectionSummaryBindings.RemoveAll(binding => string.Equals(binding?.PanelKey, panelKey, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Lazily yields the panel key of each catalog panel component in the subtree. Blank keys
        /// are skipped; duplicates are not removed.
        /// </summary>
        private IEnumerable<string> ResolveCatalogPanelKeys(UiComponentDefinition root)
        {
            if (root == null)
            {
                yield break;
            }

            foreach (UiComponentDefinition component in EnumerateComponents(root).Where(IsCatalogPanelComponent))
            {
                string panelKey = ResolveCatalogPanelKey(component);
                if (!string.IsNullOrWhiteSpace(panelKey))
                {
                    yield return panelKey;
                }
            }
        }

        /// <summary>
        /// Releases every recorded button and toggle binding, then empties both lists. The lists
        /// are emptied even when there is no hotkeyService.
        /// </summary>
        private void UnbindHotkeyElements()
        {
            foreach (BoundHotkeyButton binding in boundHotkeyButtons)
            {
                hotkeyService?.UnbindHotkeyButton(binding.FeatureId, binding.Button);
            }

            foreach (BoundHotkeyToggleButton binding in boundHotkeyToggleButtons)
            {
                hotkeyService?.UnbindToggleButton(binding.FeatureId, binding.Button);
            }

            boundHotkeyButtons.Clear();
            boundHotkeyToggleButtons.Clear();
        }

        /// <summary>
        /// Releases only bindings whose button is in the given set. Each query is turned into a
        /// list with ToList first, because entries are removed from the source list inside the
        /// loop.
        /// </summary>
        private void UnbindHotkeyElements(ISet<FrameworkElement> elements)
        {
            if (elements == null || elements.Count == 0)
            {
                return;
            }

            foreach (BoundHotkeyButton binding in boundHotkeyButtons.Where(binding => binding?.Button is not null && elements.Contains(binding.Button)).ToList())
            {
                hotkeyService?.UnbindHotkeyButton(binding.FeatureId, binding.Button);
                boundHotkeyButtons.Remove(binding);
            }

            foreach (BoundHotkeyToggleButton binding in boundHotkeyToggleButtons.Where(binding => binding?.Button is not null && elements.Contains(binding.Button)).ToList())
            {
                hotkeyService?.UnbindToggleButton(binding.FeatureId, binding.Button);
                boundHotkeyToggleButtons.Remove(binding);
            }
        }

        /// <summary>
        /// For each workspace state, applies the catalog group the runtime service already holds in
        /// cache. States with no cached group keep their current contents, and no load is started.
        /// </summary>
        private void RestoreCachedWorkspaceStates()
        {
            foreach (KeyValuePair<string, WorkspaceBlockRuntimeState> pair in workspaceStatesByCatalogId)
            {
                HostDynamicCatalogGroupDto cachedGroup = runtimeService.GetCachedDynamicCatalogGroup(pair.Key);
                if (cachedGroup != null)
                {
                    pair.Value.ApplyCatalogGroup(cachedGroup);
                }
            }
        }

        /// <summary>
        /// Checks the current layoutRoot for a split workspace. It returns true only when both
        /// panes are found.
        /// </summary>
        public bool TryResolveWorkspaceSplitComponents(out UiComponentDefinition leftComponent, out UiComponentDefinition rightComponent)
        {
            leftComponent = null;
            rightComponent = null;
            return TryResolveWorkspaceSplitComponents(layoutRoot, out leftComponent, out rightComponent);
        }

        /// <summary>
        /// Subscribers decide what to rebuild from the scope. With no subscriber, nothing happens.
        /// </summary>
        private void RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope refreshScope)
        {
            RequestedRebuild?.Invoke(refreshScope);
        }

        /// <summary>
        /// Returns the section remembered for this switcher, or an empty string when none has been
        /// chosen yet.
        /// </summary>
        private string ResolveSectionSwitcherSelectedSectionId(UiComponentDefinition switcher)
        {
            string switcherKey = ResolveSectionSwitcherKey(switcher);
            return selectedSectionIdBySwitcherKey.TryGetValue(switcherKey, out string sectionId)
                ? sectionId
                : string.Empty;
        }

        /// <summary>
        /// Remembers the chosen section under the switcher key, so
        /// ResolveSectionSwitcherSelectedSectionId can return it after a rebuild. Blank keys and
        /// blank section ids are not stored.
        /// </summary>
        private void HandleSectionSwitcherSelectionChanged(UiComponentDefinition switcher, UiComponentDefinition selectedSection)
        {
            string switcherKey = ResolveSectionSwitcherKey(switcher);
            string sectionId = ResolveSectionSwitcherSectionId(selectedSection);
            if (string.IsNullOrWhiteSpace(switcherKey) || string.IsNullOrWhiteSpace(sectionId))
            {
                return;
            }

            selectedSectionIdBySwitcherKey[switcherKey] = sectionId;
        }

        /// <summary>
        /// Uses the id when present; otherwise it uses the first non-empty value of label, text and
        /// type. Switchers without ids but with the same label therefore share one remembered
        /// selection.
        /// </summary>
        private static string ResolveSectionSwitcherKey(UiComponentDefinition switcher)
        {
            if (!string.IsNullOrWhiteSpace(switcher?.Id))
            {
                return switcher.Id;
            }

            return FirstNonEmpty(
                switcher?.Label,
                switcher?.Text,
                switcher?.Type);
        }

        /// <summary>
        /// A section is identified by its id, or failing that its label, or failing that its text.
        /// </summary>
        private static string ResolveSectionSwitcherSectionId(UiComponentDefinition section)
        {
            return FirstNonEmpty(
                section?.Id,
                section?.Label,
                section?.Text);
        }
        /// <summary>
        /// A split workspace is a row, possibly wrapped in a bare stack, whose children include a
        /// search-scroll-panel and a content-scroll-panel in either order. The first child of each
        /// type is taken. The outputs may be partly set when false is returned: a row holding only
        /// a search-scroll-panel sets leftComponent and still returns false.
        /// </summary>
        private static bool TryResolveWorkspaceSplitComponents(
            UiComponentDefinition root,
            out UiComponentDefinition leftComponent,
            out UiComponentDefinition rightComponent)
        {
            leftComponent = null;
            rightComponent = null;
            UiComponentDefinition renderRoot = ResolveWorkspaceRenderRoot(root);
            if (!string.Equals(renderRoot?.Type, "row", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Null children are treated as an empty list, which gives false.
            List<UiComponentDefinition> columns = renderRoot.Children ?? new List<UiComponentDefinition>();
            leftComponent = columns.FirstOrDefault(child =>
                string.Equals(child?.Type, "search-scroll-panel", StringComparison.OrdinalIgnoreCase));
            rightComponent = columns.FirstOrDefault(child =>
                string.Equals(child?.Type, "content-scroll-panel", StringComparison.OrdinalIgnoreCase));
            return leftComponent != null && rightComponent != null;
        }

        /// <summary>
        /// Unwraps a stack that holds exactly one child and has no label, text, feature, input,
        /// feature group or dynamic catalog of its own. Any other root is returned unchanged. Only
        /// one level is unwrapped, so a stack inside a stack is returned as a stack and the row
        /// check then fails.
        /// </summary>
        private static UiComponentDefinition ResolveWorkspaceRenderRoot(UiComponentDefinition root)
        {
            if (root == null || !string.Equals(root.Type, "stack", StringComparison.OrdinalIgnoreCase))
            {
                return root;
            }

            if (root.Children == null || root.Children.Count != 1)
            {
                return root;
            }

            if (!string.IsNullOrWhiteSpace(root.Label) ||
                !string.IsNullOrWhiteSpace(root.Text) ||
                !string.IsNullOrWhiteSpace(root.FeatureId) ||
                !string.IsNullOrWhiteSpace(root.InputId) ||
                !string.IsNullOrWhiteSpace(root.FeatureGroupId) ||
                !string.IsNullOrWhiteSpace(root.DynamicCatalogId))
            {
                return root;
            }

            // A null single child falls back to the stack itself.
            return root.Children[0] ?? root;
        }
        /// <summary>
        /// Maps a clicked list item back to its registered record and starts selecting it without
        /// waiting. Unknown items, and items without a record, are only traced.
        /// </summary>
        private void HandleSearchScrollItemSelected(UiComponentDefinition component)
        {
            if (component == null ||
                string.IsNullOrWhiteSpace(component.Id) ||
                !workspaceRecordsByComponentId.TryGetValue(component.Id, out WorkspaceRecordRegistration registration) ||
                registration?.Record == null)
            {
                DesktopTraceWriter.Write(
                    "UiLayoutRuntimePageController",
                    "HandleSearchScrollItemSelected ignored componentId = " + (component?.Id ?? string.Empty));
                return;
            }

            DesktopTraceWriter.Write(
                "UiLayoutRuntimePageController",
                "HandleSearchScrollItemSelected componentId = " + component.Id +
                " name = " + (registration.Record.Name ?? string.Empty));
            // The two false arguments ask for no forced refresh and no cache bypass.
            _ = SelectWorkspaceRecordAsync(registration.CatalogId, registration.Record, false, false);
        }

        /// <summary>
        /// Two records are the same if they share a non-blank locator token, otherwise a non-blank
        /// identity key, otherwise a non-blank key, each compared ignoring case. For example,
        /// records with different locator tokens but equal identity keys still count as the same.
        /// Two records with all three fields blank never match.
        /// </summary>
        private static bool IsSameWorkspaceRecord(
            HostDynamicCatalogItemDto left,
            HostDynamicCatalogItemDto right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(left.LocatorToken) &&
                !string.IsNullOrWhiteSpace(right.LocatorToken) &&
                string.Equals(left.LocatorToken, right.LocatorToken, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(left.IdentityKey) &&
                !string.IsNullOrWhiteSpace(right.IdentityKey) &&
                string.Equals(left.IdentityKey, right.IdentityKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(left.Key) &&
                   !string.IsNullOrWhiteSpace(right.Key) &&
                   string.Equals(left.Key, right.Key, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Loads the record list for one catalog, then the detail of the selected record. When the
        /// caller's token cannot be cancelled, the controller's lifetime token is used instead.
        /// </summary>
        private async Task ReloadWorkspaceAsync(string catalogId, bool bypassDynamicCatalogCache, CancellationToken cancellationToken = default)
        {
            if (!cancellationToken.CanBeCanceled)
            {
                cancellationToken = lifetimeCancellation.Token;
            }

            if (string.IsNullOrWhiteSpace(catalogId) ||
                !workspaceStatesByCatalogId.TryGetValue(catalogId, out WorkspaceBlockRuntimeState state))
            {
                return;
            }

            // If a load for this catalog is already running, this call returns at once and nothing
            // is queued.
            if (state.IsLoading)
            {
                return;
            }

            // The detail step may skip the cache even when the caller did not ask, as
            // ShouldBypassWorkspaceDetailCache decides.
            bool effectiveBypassDynamicCatalogCache = bypassDynamicCatalogCache ||
                ShouldBypassWorkspaceDetailCache(catalogId);
            // Advancing the version here, before any await, moves the catalog past any selection
            // request issued earlier.
            AdvanceWorkspaceSelectionRequestVersion(catalogId);
            DesktopTraceWriter.Write(
                "UiLayoutRuntimePageController",
                "ReloadWorkspaceAsync start catalogId = " + catalogId);
            // The state shows a loading message, and the list pane is rebuilt to show it before
            // the await.
            state.MarkLoading("正在读取列表。");
            RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceListOnly);

            DynamicCatalogDefinition dynamicCatalog = bindingCatalog.FindDynamicCatalog(catalogId);
            HostDynamicCatalogGroupDto group;
            try
            {
                group = await runtimeService
                    .LoadDynamicCatalogGroupAsync(catalogId, bypassDynamicCatalogCache, false, cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation requested through this token is swallowed here; any other
                // cancellation propagates.
                return;
            }

            // After the await the page may have been disposed or the load cancelled; in either
            // case the state is not touched.
            if (disposed || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // When the host returns no group and the catalog allows preview records at runtime, a
            // preview group is used instead.
            if (group == null && ShouldUsePreviewRecordsAtRuntime(dynamicCatalog))
            {
                group = CreatePreviewDynamicCatalogGroup(dynamicCatalog);
            }

            if (group == null)
            {
                // With still no group, the state is marked failed with a message and only the list
                // pane is rebuilt.
                state.MarkLoadFailed("读取列表失败，请确认游戏已进入可操作场景后重试。");
                RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceListOnly);
                return;
            }

            state.ApplyCatalogGroup(group);
            DesktopTraceWriter.Write(
                "UiLayoutRuntimePageController",
                "ReloadWorkspaceAsync loaded catalogId = " + catalogId +
                " records = " + (group.Items?.Count ?? 0).ToString(CultureInfo.InvariantCulture) +
                " selected = " + (state.SelectedSummaryRecord?.Name ?? string.Empty));
            // The list pane is rebuilt after the group is applied and before any detail is loaded.
            RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceListOnly);

            HostDynamicCatalogItemDto selectedSummaryRecord = state.SelectedSummaryRecord;
            if (selectedSummaryRecord != null)
            {
                // A summary that already holds resolved detail is applied directly as both summary
                // and detail, unless the cache is bypassed.
                if (!effectiveBypassDynamicCatalogCache &&
                    HasResolvedWorkspaceRecord(selectedSummaryRecord))
                {
                    MarkWorkspaceSelectionCompleted(catalogId, selectedSummaryRecord);
                    state.ApplyResolvedRecord(selectedSummaryRecord, selectedSummaryRecord);
                    RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly);
                    return;
                }

                string entityLabel = ResolveWorkspaceEntityLabel(dynamicCatalog);
                state.BeginSelectionLoading(selectedSummaryRecord, "正在加载" + entityLabel + "信息。");
                RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly);

                // A fresh version is taken just before the detail request and passed to
                // ResolveWorkspaceRecordAsync.
                int requestVersion = AdvanceWorkspaceSelectionRequestVersion(catalogId);
                await ResolveWorkspaceRecordAsync(state, selectedSummaryRecord, effectiveBypassDynamicCatalogCache, requestVersion)
                    .ConfigureAwait(true);
            }
        }
        /// <summary>
        /// Selects a record in one catalog and loads its detail. Duplicate requests are suppressed,
        /// and the record must match one in the current state. Cached detail is reused unless
        /// forceRefresh is set or the cache is bypassed.
        /// </summary>
        private async Task SelectWorkspaceRecordAsync(string catalogId, HostDynamicCatalogItemDto record, bool forceRefresh, bool bypassDynamicCatalogCache)
        {
            if (record == null ||
                string.IsNullOrWhiteSpace(catalogId) ||
                !workspaceStatesByCatalogId.TryGetValue(catalogId, out WorkspaceBlockRuntimeState state))
            {
                return;
            }

            if (ShouldSuppressDuplicateWorkspaceSelection(state, record))
            {
                DesktopTraceWriter.Write(
                    "UiLayoutRuntimePageController",
                    "SelectWorkspaceRecordAsync suppressed duplicate catalogId = " + catalogId +
                    " name = " + (record.Name ?? string.Empty) +
                    " key = " + (record.Key ?? string.Empty));
                return;
            }

            DesktopTraceWriter.Write(
                "UiLayoutRuntimePageController",
                "SelectWorkspaceRecordAsync start catalogId = " + catalogId +
                " name = " + (record.Name ?? string.Empty) +
                " key = " + (record.Key ?? string.Empty));
            // A false result means the record is not in the loaded list, so nothing is rebuilt.
            if (!state.SelectRecord(record))
            {
                DesktopTraceWriter.Write("UiLayoutRuntimePageController", "SelectWorkspaceRecordAsync could not match record in current state.");
                return;
            }

            bool effectiveBypassDynamicCatalogCache = bypassDynamicCatalogCache ||
                ShouldBypassWorkspaceDetailCache(catalogId);
            // The version is advanced even when cached detail is used below.
            int requestVersion = AdvanceWorkspaceSelectionRequestVersion(catalogId);
            if (!forceRefresh &&
                !effectiveBypassDynamicCatalogCache &&
                HasResolvedWorkspaceRecord(state.SelectedSummaryRecord))
            {
                state.ApplyResolvedRecord(state.SelectedSummaryRecord, state.SelectedSummaryRecord);
                RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly);
                return;
            }

            // If no summary record is selected at this point, the call ends without showing any
            // loading.
            if (state.SelectedSummaryRecord == null)
            {
                return;
            }

            state.BeginSelectionLoading(state.SelectedSummaryRecord, "正在加载信息。");
            RaiseRequestedRebuild(UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly);
            // A false result is only traced; the state stays as ResolveWorkspaceRecordAsync left
            // it.
            if (!await ResolveWorkspaceRecordAsync(state, state.SelectedSummaryRecord, effectiveBypassDynamicCatalogCache, requestVersion)
                .ConfigureAwait(true))
            {
                DesktopTraceWriter.Write("UiLayoutRuntimePageController", "SelectWorkspaceRecordAsync resolve returned false.");
            }
        }
    }
}
