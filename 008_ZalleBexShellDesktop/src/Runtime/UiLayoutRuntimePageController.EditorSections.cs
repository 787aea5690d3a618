/*
 * Turns a catalog's editor rows into the component tree for its editing area. Rows are grouped
 * into ordered sections. BuildWorkspaceEditorSections first tries a segmented section switcher,
 * driven either by author-defined groups read from the catalog's "editorSectionGroups" JSON or by
 * the presence of top-level sections. Without a switcher it falls back to one flat section or one
 * section per group. A top-level section renders as a check-add panel when its rows yield
 * categorised options, otherwise as a grid. Small helpers build a skeleton, a selected-title
 * placeholder, and detect authored editor lines or specialized workbenches in an existing tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Runtime;

internal sealed partial class UiLayoutRuntimePageController : IDisposable
{
    /// <summary>
    /// A null catalog is tolerated through the null-conditional accesses, and a blank catalog label
    /// falls back to the fixed label text instead of being prefixed.
    /// </summary>
    private static UiComponentDefinition CreateWorkspaceEditorSkeleton(DynamicCatalogDefinition dynamicCatalog) =>
        new()
        {
            Type = "workspace-editor-skeleton",
            Id = $"Workspace_EditorSkeleton_{NormalizeWorkspacePart(dynamicCatalog?.Id)}",
            Label = string.IsNullOrWhiteSpace(dynamicCatalog?.Label)
                ? "编辑项"
                : $"{dynamicCatalog.Label}编辑项"
        };
    /// <summary>
    /// Walks the whole component tree through EnumerateComponents, so a matching editor line nested
    /// at any depth counts.
    /// </summary>
    private static bool HasAuthoredWorkspaceEditorLine(UiComponentDefinition? component) =>
        EnumerateComponents(component).Any(IsWorkspaceEditorLine);
    /// <summary>
    /// Either workbench type matches case-insensitively, and a null candidate simply compares
    /// unequal.
    /// </summary>
    private static bool HasSpecializedWorkspaceWorkbench(UiComponentDefinition? component) =>
        EnumerateComponents(component).Any(candidate => string.Equals(candidate?.Type, "equipment-editor-workbench", StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate?.Type, "building-grid-workbench", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// ResolveWorkspaceSelectedTitleComponent later finds this component only by its
    /// "Workspace_SelectedTitle_" id prefix, so that prefix must stay unchanged.
    /// </summary>
    private UiComponentDefinition CreateWorkspaceSelectedTitle(DynamicCatalogDefinition dynamicCatalog) =>
        new()
        {
            Type = "text",
            Id = $"Workspace_SelectedTitle_{ResolveWorkspaceAutomationKey(dynamicCatalog?.Id)}",
            Text = $"请选择左侧 {ResolveWorkspaceEntityLabel(dynamicCatalog)}"
        };
    /// <summary>
    /// Matches the id prefix case-insensitively anywhere in the tree and yields null when no such
    /// component exists.
    /// </summary>
    private static UiComponentDefinition ResolveWorkspaceSelectedTitleComponent(UiComponentDefinition? rightComponent) =>
        EnumerateComponents(rightComponent).FirstOrDefault(component =>
            !string.IsNullOrWhiteSpace(component?.Id)
            && component.Id.StartsWith("Workspace_SelectedTitle_", StringComparison.OrdinalIgnoreCase));

    private IReadOnlyList<UiComponentDefinition> BuildWorkspaceEditorSections(DynamicCatalogDefinition dynamicCatalog)
    {
        // The catalog and its EditorRows are dereferenced directly, so both must be non-null; only
        // null rows are filtered out.
        var rows = dynamicCatalog.EditorRows.Where(row => row is not null).ToList();
        if (rows.Count == 0)
        {
            return Array.Empty<UiComponentDefinition>();
        }

        // Groups are built once here because both the switcher and the per-group fallback below
        // use them.
        var groups = BuildWorkspaceEditorSectionGroups(rows).ToList();
        var switcher = TryCreateWorkspaceEditorSectionSwitcher(dynamicCatalog, groups);
        if (switcher is not null)
        {
            // When a switcher exists it holds every section, so nothing else is returned beside
            // it.
            return new[] { switcher };
        }

        // With no switcher, small catalogs stay flat. For example, 12 rows spread over three keys
        // still give one section, while 13 rows give one section per group.
        if (rows.Count <= 12)
        {
            var label = string.IsNullOrWhiteSpace(dynamicCatalog.Label) ? "操作" : $"{dynamicCatalog.Label}操作";
            return new[] { CreateWorkspaceEditorSection(label, rows) };
        }

        // Groups arrive already ordered by ResolveWorkspaceEditorSectionOrder.
        return groups
            .Select(section => CreateWorkspaceEditorSection(section.Label, section.Rows))
            .ToList();
    }

    /// <summary>
    /// A null list is treated as empty. GroupBy keeps row order inside each group and OrderBy is
    /// stable, so groups with equal order keep first-seen order. Each label is resolved from the
    /// group's first row.
    /// </summary>
    private static IEnumerable<WorkspaceEditorSectionGroup> BuildWorkspaceEditorSectionGroups(IReadOnlyList<DynamicCatalogEditorRowDefinition> rows)
        => (rows ?? Array.Empty<DynamicCatalogEditorRowDefinition>())
            .GroupBy(ResolveWorkspaceEditorSectionKey)
            .OrderBy(group => ResolveWorkspaceEditorSectionOrder(group.Key))
            .Select(group => new WorkspaceEditorSectionGroup(
                group.Key,
                ResolveWorkspaceEditorSectionLabel(group.FirstOrDefault(), group.Key),
                group.ToList()));

    /// <summary>
    /// Returns null whenever no switcher should be shown, which sends the caller to its
    /// plain-section fallback.
    /// </summary>
    private UiComponentDefinition? TryCreateWorkspaceEditorSectionSwitcher(
        DynamicCatalogDefinition dynamicCatalog,
        IReadOnlyList<WorkspaceEditorSectionGroup> sections)
    {
        if (sections is null || sections.Count == 0)
        {
            return null;
        }

        // Author-defined groups take precedence, and when any exist, top-level detection is not
        // consulted at all.
        var authoredGroups = ReadAuthoredWorkspaceEditorSectionGroups(dynamicCatalog);
        if (authoredGroups.Count > 0)
        {
            var authoredChildren = BuildAuthoredWorkspaceEditorSectionSwitcherChildren(dynamicCatalog, sections, authoredGroups);
            // A single tab is not worth a switcher, so one or zero children yield null.
            return authoredChildren.Count <= 1 ? null : CreateWorkspaceEditorSectionSwitcher(dynamicCatalog, authoredChildren);
        }

        if (!sections.Any(IsWorkspaceEditorTopLevelSection))
        {
            return null;
        }

        var children = new List<UiComponentDefinition>();
        // All non-top-level sections share a single leading tab, placed before the top-level tabs.
        var basicSections = sections
            .Where(section => !IsWorkspaceEditorTopLevelSection(section))
            .ToList();
        if (basicSections.Count > 0)
        {
            children.Add(new UiComponentDefinition
            {
                Type = "group",
                Id = $"Workspace_TopSection_{NormalizeWorkspacePart(dynamicCatalog?.Id)}_basic",
                Label = "基础功能",
                Children = basicSections
                    .Select(section => CreateWorkspaceEditorSection(section.Label, section.Rows))
                    .ToList()
            });
        }

        // Each top-level section gets its own tab whose only child is a check-add panel or a grid.
        children.AddRange(sections
            .Where(IsWorkspaceEditorTopLevelSection)
            .OrderBy(ResolveWorkspaceEditorTopLevelSectionOrder)
            .Select(section => new UiComponentDefinition
            {
                Type = "group",
                Id = $"Workspace_TopSection_{NormalizeWorkspacePart(dynamicCatalog?.Id)}_{NormalizeWorkspacePart(section.Key)}",
                Label = ResolveWorkspaceEditorTopLevelSectionLabel(section),
                Children = new List<UiComponentDefinition>
                {
                    CreateWorkspaceEditorTopLevelSectionContent(dynamicCatalog, section)
                }
            }));

        // For example, one top-level section and no basic sections give one child, so no switcher
        // is created.
        return children.Count <= 1 ? null : CreateWorkspaceEditorSectionSwitcher(dynamicCatalog, children);
    }

    /// <summary>
    /// The children are copied into a new list, so later changes to the caller's list do not reach
    /// the switcher.
    /// </summary>
    private static UiComponentDefinition CreateWorkspaceEditorSectionSwitcher(
        DynamicCatalogDefinition dynamicCatalog,
        IReadOnlyList<UiComponentDefinition> children) =>
        new()
        {
            Type = "section-switcher",
            Id = $"Workspace_SectionSwitcher_{NormalizeWorkspacePart(dynamicCatalog?.Id)}",
            AdditionalData =
            {
                ["visualStyle"] = CreateJsonElement("segmented")
            },
            Children = children.ToList()
        };

    private IReadOnlyList<UiComponentDefinition> BuildAuthoredWorkspaceEditorSectionSwitcherChildren(
        DynamicCatalogDefinition dynamicCatalog,
        IReadOnlyList<WorkspaceEditorSectionGroup> sections,
        IReadOnlyList<WorkspaceEditorAuthoredSectionGroup> authoredGroups)
    {
        var catalogId = NormalizeWorkspacePart(dynamicCatalog?.Id);
        // Keys are matched case-insensitively. When keys differ only by case, the first section
        // wins, which keeps ToDictionary from throwing on duplicates.
        var sectionsById = sections
            .Where(section => section is not null && !string.IsNullOrWhiteSpace(section.Key))
            .GroupBy(section => section.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToDictionary(section => section.Key, section => section, StringComparer.OrdinalIgnoreCase);
        // Records claimed section ids so each section appears only in the first authored group
        // that lists it.
        var assignedSectionIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var children = new List<UiComponentDefinition>();

        foreach (var authored in authoredGroups.Where(group => group is not null))
        {
            var groupSections = new List<WorkspaceEditorSectionGroup>();
            foreach (var sectionId in authored.SectionIds)
            {
                // Blank ids, ids already claimed and ids with no matching section are skipped. An
                // id is recorded as claimed before the lookup.
                if (string.IsNullOrWhiteSpace(sectionId)
                    || !assignedSectionIds.Add(sectionId)
                    || !sectionsById.TryGetValue(sectionId, out var section))
                {
                    continue;
                }

                groupSections.Add(section);
            }

            // An authored group whose ids match no section produces no tab.
            if (groupSections.Count == 0)
            {
                continue;
            }

            // Inside an authored tab, top-level sections keep their panel or grid content, while
            // the rest render as ordinary sections.
            children.Add(new UiComponentDefinition
            {
                Type = "group",
                Id = $"Workspace_TopSection_{catalogId}_{NormalizeWorkspacePart(authored.Id)}",
                Label = authored.Label,
                Children = groupSections
                    .Select(section => IsWorkspaceEditorTopLevelSection(section)
                        ? CreateWorkspaceEditorTopLevelSectionContent(dynamicCatalog, section)
                        : CreateWorkspaceEditorSection(section.Label, section.Rows))
                    .ToList()
            });
        }

        // Sections no authored group claimed end up in a trailing fixed-label tab. There they
        // render as ordinary sections, even when they are top-level.
        var remainingSections = sections
            .Where(section => section is not null && !assignedSectionIds.Contains(section.Key))
            .ToList();
        if (remainingSections.Count > 0)
        {
            children.Add(new UiComponentDefinition
            {
                Type = "group",
                Id = $"Workspace_TopSection_{catalogId}_other",
                Label = "其他",
                Children = remainingSections
                    .Select(section => CreateWorkspaceEditorSection(section.Label, section.Rows))
                    .ToList()
            });
        }

        return children;
    }

    private static bool HasAuthoredWorkspaceEditorSectionGroups(DynamicCatalogDefinition dynamicCatalog) =>
        ReadAuthoredWorkspaceEditorSectionGroups(dynamicCatalog).Count > 0;

    /// <summary>
    /// Expects an array of objects shaped like {"id":"a","label":"A","sections":["s1","s2"]}. A
    /// missing or non-array value gives an empty list. Entries with the wrong types, a blank id or
    /// label, or no usable section ids are skipped.
    /// </summary>
    private static IReadOnlyList<WorkspaceEditorAuthoredSectionGroup> ReadAuthoredWorkspaceEditorSectionGroups(DynamicCatalogDefinition dynamicCatalog)
    {
        if (dynamicCatalog?.AdditionalData is null
            || !dynamicCatalog.AdditionalData.TryGetValue("editorSectionGroups", out var element)
            || element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<WorkspaceEditorAuthoredSectionGroup>();
        }

        var groups = new List<WorkspaceEditorAuthoredSectionGroup>();
        foreach (var groupElement in element.EnumerateArray())
        {
            if (groupElement.ValueKind != JsonValueKind.Object
                || !groupElement.TryGetProperty("id", out var idElement)
                || idElement.ValueKind != JsonValueKind.String
                || !groupElement.TryGetProperty("label", out var labelElement)
                || labelElement.ValueKind != JsonValueKind.String
                || !groupElement.TryGetProperty("sections", out var sectionsElement)
                || sectionsElement.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var id = idElement.GetString() ?? string.Empty;
            var label = labelElement.GetString() ?? string.Empty;
            // Non-string entries and blank strings are dropped, so ["s1", 3, " "] becomes ["s1"].
            var sectionIds = sectionsElement.EnumerateArray()
                .Where(sectionElement => sectionElement.ValueKind == JsonValueKind.String)
                .Select(sectionElement => sectionElement.GetString() ?? string.Empty)
                .Where(sectionId => !string.IsNullOrWhiteSpace(sectionId))
                .ToList();
            if (!string.IsNullOrWhiteSpace(id)
                && !string.IsNullOrWhiteSpace(label)
                && sectionIds.Count > 0)
            {
                groups.Add(new WorkspaceEditorAuthoredSectionGroup(id, label, sectionIds));
            }
        }

        return groups;
    }

    /// <summary>
    /// Falls back to a grid of the section's rows when no check-add panel can be built.
    /// </summary>
    private UiComponentDefinition CreateWorkspaceEditorTopLevelSectionContent(
        DynamicCatalogDefinition dynamicCatalog,
        WorkspaceEditorSectionGroup section)
    {
        return TryCreateWorkspaceEditorCheckAddPanel(dynamicCatalog, section)
            ?? CreateWorkspaceEditorGrid(section?.Rows);
    }

    /// <summary>
    /// Returns null for an empty section or when no categorised options come out of its rows, which
    /// triggers the grid fallback.
    /// </summary>
    private UiComponentDefinition? TryCreateWorkspaceEditorCheckAddPanel(
        DynamicCatalogDefinition dynamicCatalog,
        WorkspaceEditorSectionGroup section)
    {
        if (section is null || section.Rows is null || section.Rows.Count == 0)
        {
            return null;
        }

        var groups = BuildWorkspaceEditorCheckAddGroups(dynamicCatalog, section).ToList();
        if (groups.Count == 0)
        {
            return null;
        }

        var catalogLabel = ResolveWorkspaceEditorCheckAddCatalogLabel(ResolveWorkspaceEditorTopLevelSectionLabel(section));
        // The prefix goes into every group and item id, keeping origin-bonus and trait ids apart.
        var prefix = IsWorkspaceEditorOriginBonusSection(section) ? "origin_bonus" : "trait";
        // Any option carrying quality text or a description switches the panel to the table
        // layout, which has metadata columns.
        var hasRichOptions = groups.SelectMany(group => group.Options ?? Array.Empty<WorkspaceEditorCheckAddOption>())
            .Any(option => option is not null
                && (!string.IsNullOrWhiteSpace(option.QualityText)
                    || !string.IsNullOrWhiteSpace(option.Description)));
        // Children end up ordered as search toolbar, then one group per category, then footer
        // toolbar.
        var panel = new UiComponentDefinition
        {
            Type = hasRichOptions ? "category-check-add-table-split" : "check-add-panel",
            Id = $"Workspace_CheckAddPanel_{NormalizeWorkspacePart(dynamicCatalog?.Id)}_{NormalizeWorkspacePart(section.Key)}",
            Label = catalogLabel,
            FeatureGroupId = FirstNonEmpty(dynamicCatalog?.Id, "workspace-editor"),
            ComponentCatalogId = hasRichOptions
                ? "generic-template-static-catalog-add-table"
                : "generic-layout-grouped-check-add-panel",
            ComponentCatalogVersion = "zallebex.designer-component-catalog.v1",
            ComponentSource = "template",
            AdditionalData =
            {
                ["allCategoryLabel"] = CreateJsonElement("全部")
            },
            Children = new List<UiComponentDefinition>
            {
                CreateWorkspaceEditorCheckAddSearchToolbar(section, catalogLabel)
            }
        };
        // Quality and description column settings are added only for the table layout, which is
        // the only one that shows them.
        if (hasRichOptions)
        {
            panel.AdditionalData["primaryMetadataKind"] = CreateJsonElement("quality");
            panel.AdditionalData["primaryMetadataHeader"] = CreateJsonElement("品质");
            panel.AdditionalData["metadataKind"] = CreateJsonElement("description");
            panel.AdditionalData["metadataHeader"] = CreateJsonElement("描述");
        }

        // Each category becomes a group whose id combines the prefix and the category, and which
        // inherits the panel's FeatureGroupId.
        panel.Children.AddRange(groups.Select(group => new UiComponentDefinition
        {
            Type = "group",
            Id = $"Workspace_CheckAddGroup_{prefix}_{NormalizeWorkspacePart(group.Category)}",
            Label = group.Category,
            FeatureGroupId = panel.FeatureGroupId,
            ComponentCatalogId = "group",
            ComponentCatalogVersion = "zallebex.designer-component-catalog.v1",
            ComponentSource = "handy-control",
            Children = group.Options.Select(option => CreateWorkspaceEditorCheckAddItem(option, prefix)).ToList()
        }));
        // The footer is appended after the category groups, so it always comes last.
        panel.Children.Add(CreateWorkspaceEditorCheckAddFooterToolbar(section));
        return panel;
    }
}
