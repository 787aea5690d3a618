/*
 * Builds and refreshes the workspace editor page as a tree of UiComponentDefinition objects.
 * Catalog rows are grouped into sections by an explicit section id or a key prefix, then ranked
 * and labelled, and each row becomes an "apply-line" of select, textbox or number fields whose ids
 * come from the row's scope id. SynchronizeWorkspaceAuthoredLayout finds the left and right halves
 * of the split layout and the per-catalog WorkspaceBlockRuntimeState. Depending on the build
 * scope, it then rebuilds the record list and/or the editor panel from that state.
 * TryRefreshWorkspaceRightPanelVisuals instead updates already-built elements in place, and
 * returns false whenever that shortcut cannot be taken.
 */
namespace ZalleBex.Shell.Desktop.Runtime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Windows;
    using ZalleBex.Contracts.Host;
    using ZalleBex.Contracts.Products;
    using ZalleBex.Shell.Desktop.Binding;

    internal sealed partial class UiLayoutRuntimePageController : IDisposable
    {
        /// <summary>
        /// Strips a trailing "(value)" suffix from a title, ignoring case, and trims what is left.
        /// Example: text "Speed (3)" with valueText "3" gives "Speed", while text "Speed" comes
        /// back unchanged apart from trimming. Null text or value is treated as empty.
        /// </summary>
        private static string RemoveTrailingOptionValue(string text, string valueText)
        {
            var title = (text ?? string.Empty).Trim();
            var valueSuffix = "(" + (valueText ?? string.Empty).Trim() + ")";
            if (!string.IsNullOrWhiteSpace(valueSuffix)
                && title.EndsWith(valueSuffix, StringComparison.OrdinalIgnoreCase))
            {
                title = title.Substring(0, title.Length - valueSuffix.Length).Trim();
            }

            return title;
        }

        /// <summary>
        /// Wraps a string in a standalone JsonElement by serializing it as a JSON string literal
        /// and parsing it back, so null becomes an empty JSON string.
        /// </summary>
        private static JsonElement CreateJsonElement(string value)
        {
            using (var document = JsonDocument.Parse(JsonSerializer.Serialize(value ?? string.Empty)))
            {
                // Clone detaches the element from the document, which is disposed when the using
                // block ends; the uncloned root would not be usable afterwards.
                return document.RootElement.Clone();
            }
        }

        /// <summary>
        /// Lays out rows as a two-column "grid-2" with one apply-line per non-null row, in input
        /// order; null or empty input gives an empty grid.
        /// </summary>
        private static UiComponentDefinition CreateWorkspaceEditorGrid(
            IReadOnlyList<DynamicCatalogEditorRowDefinition> rows)
        {
            return new UiComponentDefinition
            {
                Type = "grid-2",
                Children = (rows ?? Array.Empty<DynamicCatalogEditorRowDefinition>())
                    .Where(row => row != null)
                    .Select(CreateWorkspaceEditorLine)
                    .ToList()
            };
        }

        /// <summary>
        /// The section is a labelled "group" with the character-editor chrome, and its only child
        /// is the row grid.
        /// </summary>
        private static UiComponentDefinition CreateWorkspaceEditorSection(
            string label,
            IReadOnlyList<DynamicCatalogEditorRowDefinition> rows)
        {
            return new UiComponentDefinition
            {
                Type = "group",
                Label = label,
                Chrome = "character-editor-section",
                Children = new List<UiComponentDefinition>
                {
                    CreateWorkspaceEditorGrid(rows)
                }
            };
        }

        /// <summary>
        /// Treats each non-null row as its own one-row section and reports whether any of them
        /// counts as a trait or origin-bonus section. Key and label are resolved the same way as in
        /// grouping. Null or empty input gives false.
        /// </summary>
        private static bool HasWorkspaceEditorTopLevelSections(
            IReadOnlyList<DynamicCatalogEditorRowDefinition> rows)
        {
            return (rows ?? Array.Empty<DynamicCatalogEditorRowDefinition>())
                .Where(row => row != null)
                .Select(row => new WorkspaceEditorSectionGroup(
                    ResolveWorkspaceEditorSectionKey(row),
                    ResolveWorkspaceEditorSectionLabel(row, ResolveWorkspaceEditorSectionKey(row)),
                    new List<DynamicCatalogEditorRowDefinition> { row }))
                .Any(IsWorkspaceEditorTopLevelSection);
        }

        private static bool IsWorkspaceEditorTopLevelSection(WorkspaceEditorSectionGroup section)
        {
            return IsWorkspaceEditorTraitSection(section) || IsWorkspaceEditorOriginBonusSection(section);
        }

        /// <summary>
        /// Trait sections rank 1 and origin-bonus sections rank 2; everything else ranks 10 and
        /// sorts after them. A section matching both tests takes the trait rank, because that test
        /// runs first.
        /// </summary>
        private static int ResolveWorkspaceEditorTopLevelSectionOrder(WorkspaceEditorSectionGroup section)
        {
            if (IsWorkspaceEditorTraitSection(section))
            {
                return 1;
            }

            if (IsWorkspaceEditorOriginBonusSection(section))
            {
                return 2;
            }

            return 10;
        }

        /// <summary>
        /// Uses the same test order as the ranking, so a section matching both tests gets the trait
        /// label. Other sections keep their own label, or get the generic fallback when it is
        /// blank.
        /// </summary>
        private static string ResolveWorkspaceEditorTopLevelSectionLabel(WorkspaceEditorSectionGroup section)
        {
            if (IsWorkspaceEditorTraitSection(section))
            {
                return "特性编辑";
            }

            if (IsWorkspaceEditorOriginBonusSection(section))
            {
                return "出身加成";
            }

            return !string.IsNullOrWhiteSpace(section?.Label) ? section.Label : "编辑";
        }

        /// <summary>
        /// Matches when the key contains "trait" in any case, or the label contains the same
        /// characters as the fixed trait label. Because this is a substring test, a key such as
        /// "hero-traits" matches too. A null section gives false, since key and label fall back to
        /// empty strings.
        /// </summary>
        private static bool IsWorkspaceEditorTraitSection(WorkspaceEditorSectionGroup section)
        {
            var key = section?.Key ?? string.Empty;
            var label = section?.Label ?? string.Empty;
            return key.IndexOf("trait", StringComparison.OrdinalIgnoreCase) >= 0
                || label.IndexOf("特性", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses the same substring rule as the trait test, with "origin" in the key or the origin
        /// characters in the label.
        /// </summary>
        private static bool IsWorkspaceEditorOriginBonusSection(WorkspaceEditorSectionGroup section)
        {
            var key = section?.Key ?? string.Empty;
            var label = section?.Label ?? string.Empty;
            return key.IndexOf("origin", StringComparison.OrdinalIgnoreCase) >= 0
                || label.IndexOf("出身", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The scope id prefers FeatureId over Key. For example, an empty FeatureId and the key
        /// "unit:5" give "Workspace_Scope_" followed by the normalized "unit:5". Every field id in
        /// the line is built from this scope id.
        /// </summary>
        private static UiComponentDefinition CreateWorkspaceEditorLine(DynamicCatalogEditorRowDefinition row)
        {
            var scopeToken = row?.Key ?? string.Empty;
            var featureId = row?.FeatureId ?? string.Empty;
            var scopeId = "Workspace_Scope_" + NormalizeWorkspacePart(FirstNonEmpty(featureId, scopeToken));
            // A row without a label gets a fixed default label. That label is also passed to the
            // fields, so a field that repeats it can drop its own label.
            var rowLabel = string.IsNullOrWhiteSpace(row?.Label) ? "操作" : row.Label;
            return new UiComponentDefinition
            {
                Type = "apply-line",
                Id = scopeId,
                Label = rowLabel,
                Text = "应用",
                FeatureId = featureId,
                Width = 58,
                Children = (row?.Fields ?? new List<DynamicCatalogEditorFieldDefinition>())
                    .Where(field => field != null && !string.IsNullOrWhiteSpace(field.InputId))
                    .Select(field => CreateWorkspaceEditorField(field, scopeId, rowLabel))
                    .ToList()
            };
        }

        /// <summary>
        /// Picks the control for a field. It is a select when at least one usable option exists;
        /// otherwise it is a textbox for id-like inputs (see ShouldUseWorkspaceTextInput), and a
        /// number box for everything else.
        /// </summary>
        private static UiComponentDefinition CreateWorkspaceEditorField(
            DynamicCatalogEditorFieldDefinition field,
            string scopeId,
            string rowLabel)
        {
            var isTextInput = ShouldUseWorkspaceTextInput(field);
            var valueText = UiComponentBindingCatalog.FormatBindingValue(field?.DefaultValue);
            var value = TryParseWorkspaceEditorNumber(field?.DefaultValue);
            var min = TryParseWorkspaceEditorNumber(field?.Min);
            var max = TryParseWorkspaceEditorNumber(field?.Max);
            var fieldLabel = field?.Label ?? string.Empty;
            // A field label equal to the row label, ignoring case and surrounding spaces, is
            // cleared so the same text is not shown twice on one line.
            if (string.Equals(fieldLabel.Trim(), (rowLabel ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
            {
                fieldLabel = string.Empty;
            }

            // Each option's id is its formatted value, and its text falls back to that value when
            // the label is blank. Options whose id and text are both blank are dropped, so a list
            // holding only such options does not produce a select.
            var usesSelect = (field?.Options ?? new List<FeatureInputOptionDefinition>())
                .Where(option => option != null)
                .Select(option => new UiComponentOptionDefinition
                {
                    Id = UiComponentBindingCatalog.FormatBindingValue(option.Value),
                    Text = string.IsNullOrWhiteSpace(option.Label)
                        ? UiComponentBindingCatalog.FormatBindingValue(option.Value)
                        : option.Label
                })
                .Where(option => !string.IsNullOrWhiteSpace(option.Id) || !string.IsNullOrWhiteSpace(option.Text))
                .ToList();
            // A select keeps both the parsed numeric value and the raw value text, and gets no Min
            // or Max.
            if (usesSelect.Count > 0)
            {
                return new UiComponentDefinition
                {
                    Type = "select",
                    Id = (scopeId ?? string.Empty) + ":" + NormalizeWorkspacePart(field?.InputId ?? string.Empty),
                    InputId = field?.InputId ?? string.Empty,
                    Label = fieldLabel,
                    Width = 105,
                    Value = value,
                    ValueText = valueText,
                    Options = usesSelect
                };
            }

            // A number field whose default does not parse shows 0; for example, a DefaultValue of
            // "abc" gives Value 0. A text field carries its value only in ValueText and leaves
            // Value null.
            return new UiComponentDefinition
            {
                Type = isTextInput ? "textbox" : "number",
                Id = (scopeId ?? string.Empty) + ":" + NormalizeWorkspacePart(field?.InputId ?? string.Empty),
                InputId = field?.InputId ?? string.Empty,
                Label = fieldLabel,
                Width = isTextInput ? 160 : 105,
                Min = min,
                Max = max,
                Value = isTextInput ? default(double?) : value ?? 0,
                ValueText = isTextInput ? valueText : string.Empty
            };
        }

        /// <summary>
        /// The value is formatted as text, then parsed with the invariant culture and float style,
        /// so "1.5" reads as 1.5 on any user locale. Anything that does not parse gives null rather
        /// than 0.
        /// </summary>
        private static double? TryParseWorkspaceEditorNumber(object value)
        {
            return double.TryParse(
                UiComponentBindingCatalog.FormatBindingValue(value),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed)
                    ? parsed
                    : default(double?);
        }

        /// <summary>
        /// Inputs whose ids end in "Sid" or "Id", or contain "key" anywhere, are treated as
        /// identifiers and edited as text. For example, "heroSid", "itemId" and "skillKeyName" all
        /// use a textbox.
        /// </summary>
        private static bool ShouldUseWorkspaceTextInput(DynamicCatalogEditorFieldDefinition field)
        {
            var inputId = field?.InputId ?? string.Empty;
            return inputId.EndsWith("Sid", StringComparison.OrdinalIgnoreCase)
                || inputId.EndsWith("Id", StringComparison.OrdinalIgnoreCase)
                || inputId.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An explicit non-blank "sectionId" string in the row's additional data wins. Otherwise
        /// the key prefix decides, ignoring case: "hero-data:hp" gives "hero-data", "skill:12"
        /// gives "quick", and an unrecognized key gives "default".
        /// </summary>
        private static string ResolveWorkspaceEditorSectionKey(DynamicCatalogEditorRowDefinition row)
        {
            if (TryReadString(row?.AdditionalData, "sectionId", out var sectionId)
                && !string.IsNullOrWhiteSpace(sectionId))
            {
                return sectionId;
            }

            var key = row?.Key ?? string.Empty;
            if (key.StartsWith("hero-data:", StringComparison.OrdinalIgnoreCase))
            {
                return "hero-data";
            }

            if (key.StartsWith("hero-base-stat:", StringComparison.OrdinalIgnoreCase))
            {
                return "hero-base-stat";
            }

            if (key.StartsWith("artifact-set:", StringComparison.OrdinalIgnoreCase))
            {
                return "artifact-set";
            }

            if (key.StartsWith("unit:", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("skill:", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("artifact:", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("artifact-all:", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("level:", StringComparison.OrdinalIgnoreCase))
            {
                return "quick";
            }

            return "default";
        }

        /// <summary>
        /// Section sort rank. "quick" comes first at 0, "basic" and "status" share rank 1, and
        /// unknown or null keys take 10, after every known section.
        /// </summary>
        private static int ResolveWorkspaceEditorSectionOrder(string sectionKey)
        {
            switch (sectionKey ?? string.Empty)
            {
                case "quick":
                    return 0;
                case "basic":
                case "status":
                    return 1;
                case "base-attribute":
                    return 2;
                case "battle-attribute":
                    return 3;
                case "hero-data":
                    return 4;
                case "hero-base-stat":
                    return 5;
                case "artifact-set":
                    return 6;
                default:
                    return 10;
            }
        }

        /// <summary>
        /// The output is set to empty before any check, so every false return leaves it empty. Only
        /// JSON string values count; numbers, booleans and objects give false and are not
        /// converted.
        /// </summary>
        private static bool TryReadString(
            IReadOnlyDictionary<string, JsonElement> additionalData,
            string key,
            out string value)
        {
            value = string.Empty;
            if (additionalData == null
                || string.IsNullOrWhiteSpace(key)
                || !additionalData.TryGetValue(key, out var element))
            {
                return false;
            }

            if (element.ValueKind == JsonValueKind.String)
            {
                value = element.GetString() ?? string.Empty;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An explicit non-blank "sectionLabel" string in the row's additional data wins. Otherwise
        /// the label comes from WorkspaceEditorSectionLabels by section key, falling back to its
        /// "default" entry.
        /// </summary>
        private static string ResolveWorkspaceEditorSectionLabel(
            DynamicCatalogEditorRowDefinition row,
            string sectionKey)
        {
            if (TryReadString(row?.AdditionalData, "sectionLabel", out var sectionLabel)
                && !string.IsNullOrWhiteSpace(sectionLabel))
            {
                return sectionLabel;
            }

            // This fallback relies on the label table having a "default" entry.
            return WorkspaceEditorSectionLabels.TryGetValue(sectionKey ?? string.Empty, out var label)
                ? label
                : WorkspaceEditorSectionLabels["default"];
        }

        /// <summary>
        /// Returns without doing anything when the layout has no left/right split, or when no
        /// runtime state exists for the resolved catalog id.
        /// </summary>
        private void SynchronizeWorkspaceAuthoredLayout(
            UiLayoutRuntimeBuildScope buildScope,
            UiLayoutWorkspaceEditorRenderMode workspaceEditorRenderMode)
        {
            if (!TryResolveWorkspaceSplitComponents(
                    layoutRoot,
                    out var leftComponent,
                    out var rightComponent))
            {
                return;
            }

            var catalogId = ResolveWorkspaceCatalogId();
            if (string.IsNullOrWhiteSpace(catalogId)
                || !workspaceStatesByCatalogId.TryGetValue(catalogId, out var state))
            {
                return;
            }

            var dynamicCatalog = bindingCatalog.FindDynamicCatalog(catalogId);
            // The record list is rebuilt only for the Full and WorkspaceListOnly scopes. The
            // editor panel is rebuilt for every scope except WorkspaceListOnly, so a list-only
            // build leaves the editor as it is.
            if (buildScope == UiLayoutRuntimeBuildScope.Full
                || buildScope == UiLayoutRuntimeBuildScope.WorkspaceListOnly)
            {
                SynchronizeWorkspaceLeftPanel(leftComponent, dynamicCatalog, state);
            }

            if (buildScope != UiLayoutRuntimeBuildScope.WorkspaceListOnly)
            {
                SynchronizeWorkspaceRightPanel(rightComponent, dynamicCatalog, state, workspaceEditorRenderMode);
            }
        }

        /// <summary>
        /// Rebuilds the left panel's children from scratch, keeping only the first toolbar child.
        /// It then adds, in priority order, one of three things. A loading message is shown while
        /// loading with no records. When there are no snapshots, it shows preview cards or else an
        /// empty/prompt message. Otherwise there is one card per record.
        /// </summary>
        private void SynchronizeWorkspaceLeftPanel(
            UiComponentDefinition leftComponent,
            DynamicCatalogDefinition dynamicCatalog,
            WorkspaceBlockRuntimeState state)
        {
            if (leftComponent == null)
            {
                return;
            }

            var children = leftComponent.Children ?? new List<UiComponentDefinition>();
            var toolbar = children.FirstOrDefault(child => string.Equals(child?.Type, "toolbar", StringComparison.OrdinalIgnoreCase));
            var generatedChildren = new List<UiComponentDefinition>();
            if (toolbar != null)
            {
                NormalizeWorkspaceLoadToolbar(toolbar, dynamicCatalog, state);
                generatedChildren.Add(toolbar);
            }

            var entityLabel = ResolveWorkspaceEntityLabel(dynamicCatalog);
            // The loading text appears only when no records are held yet, so a reload with records
            // already present keeps listing them.
            if (state?.IsLoading == true && (state.Records?.Count ?? 0) == 0)
            {
                generatedChildren.Add(new UiComponentDefinition
                {
                    Type = "text",
                    Id = "Workspace_RecordPlaceholder_" + NormalizeWorkspacePart(state.CatalogId),
                    Text = "正在读取 " + entityLabel + " 列表。"
                });
                leftComponent.Children = generatedChildren;
                return;
            }

            var recordSnapshots = state?.CreateSnapshot(dynamicCatalog)?.Records ?? Array.Empty<WorkspaceBlockRecordSnapshot>();
            if (recordSnapshots.Count == 0)
            {
                var placeholderComponents = CreateWorkspacePreviewRecordComponents(dynamicCatalog, state);
                if (placeholderComponents.Count > 0)
                {
                    generatedChildren.AddRange(placeholderComponents);
                    leftComponent.Children = generatedChildren;
                    return;
                }

                generatedChildren.Add(new UiComponentDefinition
                {
                    Type = "text",
                    Id = "Workspace_RecordPlaceholder_" + NormalizeWorkspacePart(state?.CatalogId),
                    Text = state?.IsLoaded == true
                        ? FirstNonEmpty(state.EmptyMessage, dynamicCatalog?.EmptyMessage, "当前没有可编辑记录。")
                        : "点击读取按钮加载信息。"
                });
                leftComponent.Children = generatedChildren;
                return;
            }

            // State is non-null here, because a null state yields no snapshots and returns above.
            // Card ids combine the automation key with the list index, e.g.
            // "Workspace_RecordCard_<key>_0" for the first record.
            var automationKey = ResolveWorkspaceAutomationKey(state.CatalogId, dynamicCatalog?.Id);
            for (var index = 0; index < recordSnapshots.Count; index++)
            {
                var snapshot = recordSnapshots[index];
                var recordComponent = new UiComponentDefinition
                {
                    Type = "text",
                    Id = "Workspace_RecordCard_" + automationKey + "_" + index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Text = snapshot?.Record?.Name ?? entityLabel,
                    Value = snapshot?.Selected == true ? 1 : 0
                };
                generatedChildren.Add(recordComponent);
                // Associates the card id with its catalog id and record, using the same id the
                // card was given.
                RegisterWorkspaceRecord(recordComponent.Id, new WorkspaceRecordRegistration(state.CatalogId, snapshot?.Record));
            }

            leftComponent.Children = generatedChildren;
        }

        /// <summary>
        /// Preview cards are produced only when the catalog allows preview records at runtime and
        /// actually has some. Preview items without a name are dropped before indexing, so the ids
        /// stay consecutive.
        /// </summary>
        private IReadOnlyList<UiComponentDefinition> CreateWorkspacePreviewRecordComponents(
            DynamicCatalogDefinition dynamicCatalog,
            WorkspaceBlockRuntimeState state)
        {
            if (!ShouldUsePreviewRecordsAtRuntime(dynamicCatalog) || !HasWorkspacePreviewRecords(dynamicCatalog))
            {
                return Array.Empty<UiComponentDefinition>();
            }

            var previewRecords = CreatePreviewDynamicCatalogItems(dynamicCatalog)
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Name))
                .ToList();
            if (previewRecords.Count == 0)
            {
                return Array.Empty<UiComponentDefinition>();
            }

            var automationKey = ResolveWorkspaceAutomationKey(state?.CatalogId, dynamicCatalog?.Id);
            // The resolved record is preferred over the summary record when deciding which preview
            // card is marked as selected.
            var selectedRecord = state?.SelectedResolvedRecord ?? state?.SelectedSummaryRecord;
            var components = new List<UiComponentDefinition>();
            for (var index = 0; index < previewRecords.Count; index++)
            {
                var record = previewRecords[index];
                var component = new UiComponentDefinition
                {
                    Type = "text",
                    Id = "Workspace_RecordPreview_" + automationKey + "_" + index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Text = record.Name,
                    Value = IsSameWorkspaceRecord(selectedRecord, record) ? 1 : 0
                };
                components.Add(component);
                RegisterWorkspaceRecord(
                    component.Id,
                    new WorkspaceRecordRegistration(state?.CatalogId ?? dynamicCatalog?.Id, record));
            }

            return components;
        }

        private static bool HasWorkspacePreviewRecords(DynamicCatalogDefinition dynamicCatalog)
        {
            return dynamicCatalog?.PreviewRecords != null && dynamicCatalog.PreviewRecords.Count > 0;
        }

        /// <summary>
        /// Reads the catalog's "editorMode" string; only the exact value "equipment", ignoring
        /// case, returns true.
        /// </summary>
        private static bool IsEquipmentEditorCatalog(DynamicCatalogDefinition dynamicCatalog)
        {
            return TryReadString(dynamicCatalog?.AdditionalData, "editorMode", out var editorMode)
                && string.Equals(editorMode, "equipment", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same "editorMode" test with the value "sectioned-character".
        /// </summary>
        private static bool IsSectionedCharacterEditorCatalog(DynamicCatalogDefinition dynamicCatalog)
        {
            return TryReadString(dynamicCatalog?.AdditionalData, "editorMode", out var editorMode)
                && string.Equals(editorMode, "sectioned-character", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes sure the editor layout exists before filling it, so the title and editor lines are
        /// present when they are looked up. The loading indicator is then set, the title filled,
        /// and every editor line synchronized. Building-grid action scopes are updated last.
        /// </summary>
        private void SynchronizeWorkspaceRightPanel(
            UiComponentDefinition rightComponent,
            DynamicCatalogDefinition dynamicCatalog,
            WorkspaceBlockRuntimeState state,
            UiLayoutWorkspaceEditorRenderMode workspaceEditorRenderMode = UiLayoutWorkspaceEditorRenderMode.Full)
        {
            if (rightComponent == null)
            {
                return;
            }

            var selectedRecord = state?.SelectedResolvedRecord ?? state?.SelectedSummaryRecord;
            EnsureWorkspaceEditorLayout(rightComponent, dynamicCatalog, workspaceEditorRenderMode);
            SynchronizeWorkspaceLoadingIndicator(rightComponent, state);
            var titleComponent = ResolveWorkspaceSelectedTitleComponent(rightComponent);
            if (titleComponent != null)
            {
                var entityLabel = ResolveWorkspaceEntityLabel(dynamicCatalog);
                // With no selection, the title tells the user to pick a record once the catalog is
                // loaded, or to fetch records first when it is not.
                titleComponent.Text = FormatWorkspaceSelectedTitle(
                    selectedRecord,
                    state?.IsLoaded == true ? "请选择左侧" + entityLabel : "请先获取" + entityLabel);
            }

            foreach (var editorLineComponent in EnumerateComponents(rightComponent).Where(IsWorkspaceEditorLine))
            {
                SynchronizeWorkspaceEditorLine(editorLineComponent, state, selectedRecord);
            }

            SynchronizeBuildingGridActionScopes(rightComponent, state, selectedRecord);
        }

        /// <summary>
        /// Refreshes the built right panel in place, and returns true only when at least one line
        /// was updated. It returns false when there is no component or selection, or when ensuring
        /// the layout reports true. It also returns false when the loading change needs a rebuild,
        /// or when any editor line lacks an id or a built element.
        /// </summary>
        private bool TryRefreshWorkspaceRightPanelVisuals(
            UiComponentDefinition rightComponent,
            DynamicCatalogDefinition dynamicCatalog,
            WorkspaceBlockRuntimeState state)
        {
            if (rightComponent == null)
            {
                return false;
            }

            ResetBuilderState(UiLayoutRuntimeBuildScope.WorkspaceDetailOnly);
            var selectedRecord = state?.SelectedResolvedRecord ?? state?.SelectedSummaryRecord;
            if (selectedRecord == null)
            {
                return false;
            }

            // Any true result from ensuring the layout ends the in-place refresh with false.
            if (EnsureWorkspaceEditorLayout(
                    rightComponent,
                    dynamicCatalog,
                    UiLayoutWorkspaceEditorRenderMode.Full))
            {
                return false;
            }

            SynchronizeWorkspaceLoadingIndicator(rightComponent, state);
            if (ShouldRebuildWorkspaceRightPanelForLoadingChange(rightComponent, state))
            {
                return false;
            }

            var titleComponent = ResolveWorkspaceSelectedTitleComponent(rightComponent);
            if (titleComponent != null)
            {
                // The selection is known to be non-null here, so its own name serves as the
                // fallback title.
                titleComponent.Text = FormatWorkspaceSelectedTitle(selectedRecord, selectedRecord.Name);
                RefreshBuiltWorkspaceText(titleComponent);
            }

            var editorLineComponents = EnumerateComponents(rightComponent)
                .Where(IsWorkspaceEditorLine)
                .ToList();
            // Every line is checked before any is touched, so a missing built element stops the
            // refresh before any line is partly updated.
            if (editorLineComponents.Any(
                    line => string.IsNullOrWhiteSpace(line?.Id)
                        || !builtElementsByComponentId.ContainsKey(line.Id)))
            {
                return false;
            }

            var refreshedLineCount = 0;
            foreach (var editorLineComponent in editorLineComponents)
            {
                SynchronizeWorkspaceEditorLine(editorLineComponent, state, selectedRecord);
                RefreshBuiltWorkspaceLineInputs(editorLineComponent);
                refreshedLineCount++;
            }

            return refreshedLineCount > 0;
        }

        /// <summary>
        /// Example: Name "Aria" with TypeName "Mage" gives "Aria  ·  Mage". A blank type, or one
        /// equal to the name ignoring case, gives just "Aria". A null record or blank name gives
        /// the fallback, or empty when that is null.
        /// </summary>
        private static string FormatWorkspaceSelectedTitle(
            HostDynamicCatalogItemDto selectedRecord,
            string fallback)
        {
            if (selectedRecord == null || string.IsNullOrWhiteSpace(selectedRecord.Name))
            {
                return fallback ?? string.Empty;
            }

            var typeName = (selectedRecord.TypeName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(typeName)
                || string.Equals(typeName, selectedRecord.Name, StringComparison.OrdinalIgnoreCase))
            {
                return selectedRecord.Name;
            }

            return selectedRecord.Name + "  ·  " + typeName;
        }

    }
}
