/*
 * Builds the component definitions for a check-and-add picker: a search toolbar, checkbox items
 * grouped by category, and a footer with select-all, a selected-count text and one action button
 * per distinct feature. Options come first from the options on the section rows' fields. Only when
 * none survive does LoadWorkspaceEditorCheckAddOptions read a JSON catalog named by the dynamic
 * catalog's optionCatalogSource entry. Both sources build WorkspaceEditorCheckAddOption records
 * whose ids come from ResolveWorkspaceEditorCheckAddItemId, so a given value gets the same
 * checkbox id whichever source supplied it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using ZalleBex.Contracts;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.Binding;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;

namespace ZalleBex.Shell.Desktop.Runtime;

internal sealed partial class UiLayoutRuntimePageController
{
    /// <summary>
    /// The toolbar id and its search child's id are both derived from the section key through
    /// NormalizeWorkspacePart. The placeholder puts the catalog label after a fixed prefix and
    /// falls back to "项目" when the label is blank.
    /// </summary>
    private static UiComponentDefinition CreateWorkspaceEditorCheckAddSearchToolbar(WorkspaceEditorSectionGroup section, string catalogLabel)
    {
        return new UiComponentDefinition
        {
            Type = "toolbar",
            Id = $"Workspace_CheckAddSearch_{NormalizeWorkspacePart(section?.Key)}_toolbar",
            ComponentCatalogId = "generic-layout-top-search-bar",
            ComponentCatalogVersion = "zallebex.designer-component-catalog.v1",
            ComponentSource = "template",
            Children = new List<UiComponentDefinition>
            {
                new()
                {
                    Type = "search",
                    Id = $"Workspace_CheckAddSearch_{NormalizeWorkspacePart(section?.Key)}",
                    Placeholder = $"搜索{FirstNonEmpty(catalogLabel, "项目")}",
                    ComponentCatalogId = "search",
                    ComponentCatalogVersion = "zallebex.designer-component-catalog.v1",
                    ComponentSource = "handy-control"
                }
            }
        };
    }

    /// <summary>
    /// select_all and selected_count have fixed ids. The "{count}" token in the count text is left
    /// literal here, for whatever renders the footer to fill in.
    /// </summary>
    private static UiComponentDefinition CreateWorkspaceEditorCheckAddFooterToolbar(WorkspaceEditorSectionGroup section)
    {
        var children = new List<UiComponentDefinition>
        {
            new()
            {
                Type = "checkbox",
                Id = "select_all",
                Text = "全选",
                ComponentCatalogId = "checkbox",
                ComponentCatalogVersion = "zallebex.designer-component-catalog.v1",
                ComponentSource = "handy-control"
            },
            new()
            {
                Type = "text",
                Id = "selected_count",
                Text = "已选 {count} 项",
                ComponentCatalogId = "text",
                ComponentCatalogVersion = "zallebex.designer-component-catalog.v1",
                ComponentSource = "handy-control"
            }
        };
        // The action buttons are appended after the select-all box and the count text, so they
        // always come last in the footer.
        children.AddRange(CreateWorkspaceEditorCheckAddActionButtons(section));

        return new UiComponentDefinition
        {
            Type = "toolbar",
            Id = $"Workspace_CheckAddFooter_{NormalizeWorkspacePart(section?.Key)}",
            ComponentCatalogId = "generic-layout-bottom-apply-bar",
            ComponentCatalogVersion = "zallebex.designer-component-catalog.v1",
            ComponentSource = "template",
            Children = children
        };
    }

    /// <summary>
    /// Yields one button per distinct FeatureId, compared ignoring case, and the first row wins.
    /// For example, rows with FeatureIds "A", "a" and "B" give two buttons: add_button for "A" and
    /// action_button_ plus the normalized "B".
    /// </summary>
    private static IReadOnlyList<UiComponentDefinition> CreateWorkspaceEditorCheckAddActionButtons(WorkspaceEditorSectionGroup section)
    {
        var rows = (section?.Rows ?? Array.Empty<DynamicCatalogEditorRowDefinition>())
            .Where(row => row != null && !string.IsNullOrWhiteSpace(row.FeatureId))
            .GroupBy(row => row.FeatureId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        // No row has a usable FeatureId here, so ResolveWorkspaceEditorPrimaryFeatureId, which
        // applies the same non-blank test, returns an empty string, and the single add button gets
        // an empty FeatureId.
        if (rows.Count == 0)
        {
            return new[] { CreateWorkspaceEditorCheckAddActionButton("add_button", "添加", ResolveWorkspaceEditorPrimaryFeatureId(section)) };
        }

        // The first distinct row always gets the id add_button and the default text "添加". Later
        // rows get ids built from their normalized FeatureId and the default text "操作".
        var first = rows[0];
        var buttons = new List<UiComponentDefinition>
        {
            CreateWorkspaceEditorCheckAddActionButton(
                "add_button",
                ResolveWorkspaceEditorCheckAddActionText(first, "添加"),
                first.FeatureId)
        };
        buttons.AddRange(rows.Skip(1).Select(row => CreateWorkspaceEditorCheckAddActionButton(
            $"action_button_{NormalizeWorkspacePart(row.FeatureId)}",
            ResolveWorkspaceEditorCheckAddActionText(row, "操作"),
            row.FeatureId)));
        return buttons;
    }

    /// <summary>
    /// Null id or text becomes an empty string. Every action button gets the same fixed width of
    /// 84.
    /// </summary>
    private static UiComponentDefinition CreateWorkspaceEditorCheckAddActionButton(string id, string text, string featureId)
    {
        var button = new UiComponentDefinition
        {
            Type = "button",
            Id = id ?? string.Empty,
            Text = text ?? string.Empty,
            FeatureId = featureId ?? string.Empty,
            Width = 84,
            ComponentCatalogId = "button",
            ComponentCatalogVersion = "zallebex.designer-component-catalog.v1",
            ComponentSource = "handy-control"
        };
        // The danger intent is set only when the whole text equals one of these two labels.
        // Because ResolveWorkspaceEditorCheckAddActionText returns just the matched keyword, a row
        // labeled "删除X" still gets the intent.
        if (string.Equals(text, "删除", StringComparison.OrdinalIgnoreCase)
            || string.Equals(text, "移除", StringComparison.OrdinalIgnoreCase))
        {
            button.AdditionalData["intent"] = CreateJsonElement("danger");
        }

        return button;
    }

    /// <summary>
    /// Takes Label, or ActionLabel when Label is empty, and checks whether it starts or ends with
    /// one of six keywords, trying them in array order. The first keyword that matches becomes the
    /// whole text. With no match, the result is ActionLabel, then the caller's fallback, then "操作".
    /// </summary>
    private static string ResolveWorkspaceEditorCheckAddActionText(
        DynamicCatalogEditorRowDefinition row,
        string fallback)
    {
        var label = FirstNonEmpty(row?.Label, row?.ActionLabel).Trim();
        var action = new[] { "添加", "新增", "删除", "移除", "学习", "解锁" }
            .FirstOrDefault(actionName =>
                label.StartsWith(actionName, StringComparison.OrdinalIgnoreCase)
                || label.EndsWith(actionName, StringComparison.OrdinalIgnoreCase));
        return action ?? FirstNonEmpty(row?.ActionLabel, fallback, "操作");
    }

    /// <summary>
    /// Grouping is lazy: the returned sequence runs its GroupBy steps each time it is enumerated,
    /// but the options list behind it is already fully built.
    /// </summary>
    private IEnumerable<WorkspaceEditorCheckAddGroup> BuildWorkspaceEditorCheckAddGroups(
        DynamicCatalogDefinition dynamicCatalog,
        WorkspaceEditorSectionGroup section)
    {
        var options = (section?.Rows ?? Array.Empty<DynamicCatalogEditorRowDefinition>())
            .Where(row => row != null)
            .SelectMany(
                row => (row.Fields ?? new List<DynamicCatalogEditorFieldDefinition>())
                    .Where(field => field != null && !string.IsNullOrWhiteSpace(field.InputId))
                    .SelectMany(field => (field.Options ?? new List<FeatureInputOptionDefinition>())
                        .Where(option => option != null)
                        .Select(option => ParseWorkspaceEditorCheckAddOption(row, field, option, section))))
            .Where(option => option != null && !string.IsNullOrWhiteSpace(option.ValueText))
            .ToList();
        // The catalog file is read only when the rows yield no usable option at all, so the two
        // sources are never mixed.
        if (options.Count == 0)
        {
            options.AddRange(LoadWorkspaceEditorCheckAddOptions(dynamicCatalog, section));
        }
        // Deduplication by ValueText runs before grouping and keeps the first occurrence. A value
        // listed under two categories therefore appears only in its first one. Blank categories
        // become "全部". Groups follow the order in which their keys first appear.
        return options
            .GroupBy(option => option.ValueText, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .GroupBy(option => FirstNonEmpty(option.Category, "全部"), StringComparer.OrdinalIgnoreCase)
            .Select(group => new WorkspaceEditorCheckAddGroup(group.Key, group.ToList()));
    }

    private IReadOnlyList<WorkspaceEditorCheckAddOption> LoadWorkspaceEditorCheckAddOptions(
        DynamicCatalogDefinition dynamicCatalog,
        WorkspaceEditorSectionGroup section)
    {
        // Without an optionCatalogSource string in AdditionalData, there is no fallback and the
        // picker gets no options.
        if (!TryReadString(dynamicCatalog?.AdditionalData, "optionCatalogSource", out var sourcePath))
        {
            return Array.Empty<WorkspaceEditorCheckAddOption>();
        }

        // The path is resolved through ResolveProductRelativePath. A blank result or a missing
        // file yields an empty list rather than an error.
        var resolvedPath = ResolveProductRelativePath(sourcePath);
        if (string.IsNullOrWhiteSpace(resolvedPath) || !File.Exists(resolvedPath))
        {
            return Array.Empty<WorkspaceEditorCheckAddOption>();
        }

        // Any read or parse failure is caught and returns an empty list, so a malformed catalog
        // looks the same as an empty one.
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(resolvedPath));
            var root = document.RootElement;
            // The root may be the array itself, or an object holding an "entries" array, or
            // failing that an "items" array. default(JsonElement) has ValueKind Undefined, so it
            // fails the array check below. A scalar root makes TryGetProperty throw, and the catch
            // handles it.
            var entriesElement = root.ValueKind == JsonValueKind.Array
                ? root
                : root.TryGetProperty("entries", out var entries)
                    ? entries
                    : root.TryGetProperty("items", out var items)
                        ? items
                        : default;
            if (entriesElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<WorkspaceEditorCheckAddOption>();
            }

            // Entries that are not JSON objects are dropped before any field matching.
            var entryList = entriesElement.EnumerateArray()
                .Where(entry => entry.ValueKind == JsonValueKind.Object)
                .ToList();
            // Picks the first row with any field whose InputId at least one entry supplies a value
            // for. The field is then the first such field inside that row. All options are taken
            // from this single row and field, however many rows the section has.
            var row = section?.Rows?.FirstOrDefault(candidate =>
                candidate?.Fields != null
                && candidate.Fields.Any(field =>
                    field != null
                    && !string.IsNullOrWhiteSpace(field.InputId)
                    && entryList.Any(entry =>
                        !string.IsNullOrWhiteSpace(ResolveWorkspaceEditorCatalogInputValue(entry, field.InputId)))));
            var field = row?.Fields?.FirstOrDefault(candidate =>
                candidate != null
                && !string.IsNullOrWhiteSpace(candidate.InputId)
                && entryList.Any(entry =>
                    !string.IsNullOrWhiteSpace(ResolveWorkspaceEditorCatalogInputValue(entry, candidate.InputId))));
            if (row == null || field == null)
            {
                return Array.Empty<WorkspaceEditorCheckAddOption>();
            }

            // Every entry is parsed against the same row and field. Entries with no value for that
            // InputId return null and are filtered out.
            return entryList
                .Select(entry => ParseWorkspaceEditorCatalogOption(entry, row, field, section))
                .Where(option => option != null && !string.IsNullOrWhiteSpace(option.ValueText))
                .ToList();
        }
        catch
        {
            return Array.Empty<WorkspaceEditorCheckAddOption>();
        }
    }

    /// <summary>
    /// Text falls back through name, label, then the value itself. Category falls back through
    /// categoryLabelZh, category and typeName, then "全部". The quality label is resolved like an
    /// input value, so it can also come from inputValues.
    /// </summary>
    private static WorkspaceEditorCheckAddOption ParseWorkspaceEditorCatalogOption(
        JsonElement entry,
        DynamicCatalogEditorRowDefinition row,
        DynamicCatalogEditorFieldDefinition field,
        WorkspaceEditorSectionGroup section)
    {
        var value = ResolveWorkspaceEditorCatalogInputValue(entry, field?.InputId);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return new WorkspaceEditorCheckAddOption(
            ResolveWorkspaceEditorCheckAddItemId(section, value),
            FirstNonEmpty(GetJsonString(entry, "name"), GetJsonString(entry, "label"), value),
            FirstNonEmpty(GetJsonString(entry, "categoryLabelZh"), GetJsonString(entry, "category"), GetJsonString(entry, "typeName"), "全部"),
            row?.FeatureId ?? string.Empty,
            field?.InputId ?? string.Empty,
            value,
            FirstNonEmpty(ResolveWorkspaceEditorCatalogInputValue(entry, "qualityLabel"), GetJsonString(entry, "quality")),
            GetJsonString(entry, "quality"),
            GetJsonString(entry, "description"));
    }

    /// <summary>
    /// Looks for inputId as a top-level property first, then inside an "inputValues" object. For
    /// example, with inputId "id", the entry {"inputValues":{"id":"7"}} resolves to "7". A
    /// non-object entry or a missing inputValues gives an empty string.
    /// </summary>
    private static string ResolveWorkspaceEditorCatalogInputValue(JsonElement entry, string inputId)
    {
        var direct = GetJsonString(entry, inputId);
        if (!string.IsNullOrWhiteSpace(direct))
        {
            return direct;
        }

        return entry.ValueKind == JsonValueKind.Object
            && entry.TryGetProperty("inputValues", out var inputValues)
            && inputValues.ValueKind == JsonValueKind.Object
                ? GetJsonString(inputValues, inputId)
                : string.Empty;
    }

    /// <summary>
    /// Strips one trailing "编辑" from the label. For example, "X编辑" becomes "X", and a blank label
    /// becomes "项目".
    /// </summary>
    private static string ResolveWorkspaceEditorCheckAddCatalogLabel(string sectionLabel)
    {
        var label = FirstNonEmpty(sectionLabel, "项目");
        return label.EndsWith("编辑", StringComparison.OrdinalIgnoreCase)
            ? label.Substring(0, label.Length - "编辑".Length)
            : label;
    }

    /// <summary>
    /// Options from the section rows carry no quality or description, so those three arguments are
    /// always empty.
    /// </summary>
    private static WorkspaceEditorCheckAddOption ParseWorkspaceEditorCheckAddOption(
        DynamicCatalogEditorRowDefinition row,
        DynamicCatalogEditorFieldDefinition field,
        FeatureInputOptionDefinition option,
        WorkspaceEditorSectionGroup section)
    {
        // The raw option value is formatted through UiComponentBindingCatalog.FormatBindingValue.
        // A blank result drops the option, so it never becomes a checkbox.
        var value = UiComponentBindingCatalog.FormatBindingValue(option?.Value);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var label = option?.Label ?? string.Empty;
        var category = string.Empty;
        var text = string.Empty;
        // The label is split on '·', with empty and whitespace-only parts removed.
        var parts = label
            .Split(new[] { '·' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .ToList();
        // With three or more parts, the second is the category and the third the text, and any
        // further parts are ignored. For example, "A · B · C · D" gives category "B" and text "C".
        if (parts.Count >= 3)
        {
            category = parts[1];
            text = parts[2];
        }
        else if (parts.Count == 2)
        {
            category = parts[0];
            text = parts[1];
        }
        else
        {
            // With one part or none, the category falls back to the top-level section label and
            // the text to the whole label, or to the value if the label is empty.
            category = ResolveWorkspaceEditorTopLevelSectionLabel(section);
            text = FirstNonEmpty(label, value);
        }

        // The text is passed through RemoveTrailingOptionValue together with the value before it
        // is stored.
        return new WorkspaceEditorCheckAddOption(
            ResolveWorkspaceEditorCheckAddItemId(section, value),
            RemoveTrailingOptionValue(text, value),
            FirstNonEmpty(category, ResolveWorkspaceEditorTopLevelSectionLabel(section)),
            row?.FeatureId ?? string.Empty,
            field?.InputId ?? string.Empty,
            value,
            string.Empty,
            string.Empty,
            string.Empty);
    }

    /// <summary>
    /// The option's Id is used when present. Otherwise the id is built from the given prefix and
    /// the normalized value. The description is carried in Placeholder. Quality text and value go
    /// into a case-insensitive AdditionalData map, set even when empty.
    /// </summary>
    private static UiComponentDefinition CreateWorkspaceEditorCheckAddItem(
        WorkspaceEditorCheckAddOption option,
        string prefix)
    {
        return new UiComponentDefinition
        {
            Type = "checkbox",
            Id = FirstNonEmpty(option?.Id, $"CatalogItem_{prefix}_{NormalizeWorkspacePart(option?.ValueText)}"),
            Text = FirstNonEmpty(option?.Text, option?.ValueText),
            FeatureId = option?.FeatureId ?? string.Empty,
            InputId = option?.InputId ?? string.Empty,
            ValueText = option?.ValueText ?? string.Empty,
            Placeholder = option?.Description ?? string.Empty,
            ComponentCatalogId = "checkbox",
            ComponentCatalogVersion = "zallebex.designer-component-catalog.v1",
            ComponentSource = "handy-control",
            AdditionalData = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase)
            {
                ["qualityText"] = CreateJsonElement(option?.QualityText ?? string.Empty),
                ["qualityValue"] = CreateJsonElement(option?.QualityValue ?? string.Empty)
            }
        };
    }

    /// <summary>
    /// The prefix depends only on IsWorkspaceEditorOriginBonusSection, so all items in one section
    /// share either "origin_bonus" or "trait". The normalized value supplies the rest of the id.
    /// </summary>
    private static string ResolveWorkspaceEditorCheckAddItemId(
        WorkspaceEditorSectionGroup section,
        string valueText)
    {
        var prefix = IsWorkspaceEditorOriginBonusSection(section) ? "origin_bonus" : "trait";
        return $"CatalogItem_{prefix}_{NormalizeWorkspacePart(valueText)}";
    }

    /// <summary>
    /// Returns the first non-blank FeatureId in row order, skipping null rows. It returns an empty
    /// string when there is none.
    /// </summary>
    private static string ResolveWorkspaceEditorPrimaryFeatureId(WorkspaceEditorSectionGroup section)
    {
        return (section?.Rows ?? Array.Empty<DynamicCatalogEditorRowDefinition>())
            .Select(row => row?.FeatureId ?? string.Empty)
            .FirstOrDefault(featureId => !string.IsNullOrWhiteSpace(featureId)) ?? string.Empty;
    }
}
