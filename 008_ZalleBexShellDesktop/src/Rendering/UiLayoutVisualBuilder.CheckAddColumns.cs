/*
 * Turns catalog component settings and item definitions into the values a category check-add table
 * needs: row order, the tri-state select-all value, column headers, which optional columns to
 * show, the empty-list text, and per-item metadata text, sort keys, brushes and font weights.
 * Header and text resolvers try an explicit additional-data entry first, then a declared kind,
 * then a fixed fallback. The item resolvers feed each other: quality text comes from the metadata
 * text, and the quality and metadata sort keys reuse the quality parser. The sorter then orders
 * rows by those cached keys.
 */
using HandyControl.Controls;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using DataGrid = System.Windows.Controls.DataGrid;
using CheckBox = System.Windows.Controls.CheckBox;
using DrawingImage = System.Windows.Media.ImageSource;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Cursor = System.Windows.Input.Cursor;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using Thickness = System.Windows.Thickness;
using ToolTip = System.Windows.Controls.ToolTip;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace ZalleBex.Shell.Desktop.Rendering;

internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// Returns a new list each time and never changes the input. With no sort column, every item is
    /// kept in its incoming order, including non-selectable ones. Once a column is named, only
    /// selectable items remain. An unknown column name falls through to sorting by display text.
    /// </summary>
    private static List<CategoryCheckAddItemDefinition> ApplyCategoryCheckAddTableSort(
        IReadOnlyList<CategoryCheckAddItemDefinition> items,
        string? sortColumn,
        bool sortAscending)
    {
        if (string.IsNullOrWhiteSpace(sortColumn))
        {
            return (items ?? Array.Empty<CategoryCheckAddItemDefinition>()).ToList();
        }

        // In each keyed branch, OrderBy on the missing-value flag puts false before true. Items
        // without a sort value therefore stay last whatever the direction. With values 3, null and
        // 1, ascending gives 1, 3, null and descending gives 3, 1, null.
        var filtered = (items ?? Array.Empty<CategoryCheckAddItemDefinition>()).Where(item => item.IsSelectable);
        if (string.Equals(sortColumn, "quality", StringComparison.OrdinalIgnoreCase))
        {
            // Descending flips only the numeric key and the quality-text tie-break. Display text
            // stays ascending as the final tie-break, so equal-quality rows keep alphabetical
            // order in both directions.
            return sortAscending
                ? filtered
                    .OrderBy(item => !item.QualitySortValue.HasValue)
                    .ThenBy(item => item.QualitySortValue ?? 0)
                    .ThenBy(item => item.QualityText, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(item => item.DisplayText, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
                : filtered
                    .OrderBy(item => !item.QualitySortValue.HasValue)
                    .ThenByDescending(item => item.QualitySortValue ?? 0)
                    .ThenByDescending(item => item.QualityText, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(item => item.DisplayText, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
        }

        // Follows the same pattern as the quality branch, using the secondary-metadata value and
        // text.
        if (string.Equals(sortColumn, "secondaryMetadata", StringComparison.OrdinalIgnoreCase))
        {
            return sortAscending
                ? filtered
                    .OrderBy(item => !item.SecondaryMetadataSortValue.HasValue)
                    .ThenBy(item => item.SecondaryMetadataSortValue ?? 0)
                    .ThenBy(item => item.SecondaryMetadataText, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(item => item.DisplayText, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
                : filtered
                    .OrderBy(item => !item.SecondaryMetadataSortValue.HasValue)
                    .ThenByDescending(item => item.SecondaryMetadataSortValue ?? 0)
                    .ThenByDescending(item => item.SecondaryMetadataText, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(item => item.DisplayText, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
        }

        // Follows the same pattern again, using the metadata value and text.
        if (string.Equals(sortColumn, "metadata", StringComparison.OrdinalIgnoreCase))
        {
            return sortAscending
                ? filtered
                    .OrderBy(item => !item.MetadataSortValue.HasValue)
                    .ThenBy(item => item.MetadataSortValue ?? 0)
                    .ThenBy(item => item.MetadataText, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(item => item.DisplayText, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
                : filtered
                    .OrderBy(item => !item.MetadataSortValue.HasValue)
                    .ThenByDescending(item => item.MetadataSortValue ?? 0)
                    .ThenByDescending(item => item.MetadataText, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(item => item.DisplayText, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
        }

        return sortAscending
            ? filtered.OrderBy(item => item.DisplayText, StringComparer.CurrentCultureIgnoreCase).ToList()
            : filtered.OrderByDescending(item => item.DisplayText, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Gives the three-state value for a select-all checkbox over the filtered rows. True means all
    /// rows are selected, null (indeterminate) means some are, and false means none are. A null or
    /// empty list yields false, so a blank table never shows as checked.
    /// </summary>
    private static bool? ResolveSelectAllState(IReadOnlyList<CategoryCheckAddItemDefinition> filtered)
    {
        if (filtered == null || filtered.Count == 0)
        {
            return false;
        }

        if (filtered.All(item => item.IsSelected))
        {
            return true;
        }

        return filtered.Any(item => item.IsSelected) ? null : false;
    }

    /// <summary>
    /// An explicit header setting wins. Otherwise a known primary-metadata kind maps to a fixed
    /// header, and a missing or unknown kind gives an empty header.
    /// </summary>
    private static string ResolveCategoryCheckAddTablePrimaryMetadataHeader(UiComponentDefinition component)
    {
        if (TryReadCategoryCheckAddAdditionalDataString(component, "primaryMetadataHeader", out var explicitHeader))
        {
            return explicitHeader;
        }

        if (!TryReadCategoryCheckAddAdditionalDataString(component, "primaryMetadataKind", out var kind))
        {
            return string.Empty;
        }

        return kind switch
        {
            _ when string.Equals(kind, "category", StringComparison.OrdinalIgnoreCase) => "属性",
            _ when string.Equals(kind, "stars", StringComparison.OrdinalIgnoreCase) => "星级",
            _ when string.Equals(kind, "quality", StringComparison.OrdinalIgnoreCase) => "品质",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Resolves the header in three steps: an explicit header, then one of four known metadata
    /// kinds, then a keyword guess from the component's identifiers and label. An unknown kind does
    /// not stop the search; it falls through to the keyword guess.
    /// </summary>
    private static string ResolveCategoryCheckAddTableMetadataHeader(UiComponentDefinition? component)
    {
        if (TryReadCategoryCheckAddMetadataHeader(component, out var explicitHeader))
        {
            return explicitHeader;
        }

        if (TryReadCategoryCheckAddMetadataKind(component, out var kind))
        {
            if (string.Equals(kind, "upgradeStatus", StringComparison.OrdinalIgnoreCase))
            {
                return "升级状态";
            }

            if (string.Equals(kind, "level", StringComparison.OrdinalIgnoreCase))
            {
                return "等级";
            }

            if (string.Equals(kind, "description", StringComparison.OrdinalIgnoreCase))
            {
                return "描述";
            }

            if (string.Equals(kind, "lc2Rarity", StringComparison.OrdinalIgnoreCase))
            {
                return "稀有度";
            }
        }

        // Null members join as empty strings, so a component with only a label still gets
        // searched. The troop keywords are tested before the equipment ones, so text matching both
        // gets the troop header.
        var searchText = string.Join(" ", component?.DynamicCatalogId, component?.Id, component?.FeatureGroupId, component?.Label);
        if (ContainsAny(searchText, new[] { "troop", "troops", "兵种" }))
        {
            return "等级";
        }

        return ContainsAny(searchText, new[] { "equipment", "装备" })
            ? "品质/等级"
            : "品质";
    }

    /// <summary>
    /// Only the "levelType" kind produces a default header. Any other kind, or no setting at all,
    /// gives an empty string.
    /// </summary>
    private static string ResolveCategoryCheckAddTableSecondaryMetadataHeader(UiComponentDefinition component)
    {
        if (TryReadCategoryCheckAddAdditionalDataString(component, "secondaryMetadataHeader", out var explicitHeader))
        {
            return explicitHeader;
        }

        return TryReadCategoryCheckAddAdditionalDataString(component, "secondaryMetadataKind", out var kind) &&
               string.Equals(kind, "levelType", StringComparison.OrdinalIgnoreCase)
            ? "等级 / 类型"
            : string.Empty;
    }

    /// <summary>
    /// The metadata column is shown only when some selectable item has metadata text that is not
    /// blank and not ordinally equal to its quality text. This avoids a column that would just
    /// repeat the quality column. Null categories, item lists and items are skipped.
    /// </summary>
    private static bool ShouldShowCategoryCheckAddTableMetadata(IReadOnlyList<CategoryCheckAddCategoryDefinition> categories)
    {
        return (categories ?? Array.Empty<CategoryCheckAddCategoryDefinition>())
            .SelectMany(category => category?.Items ?? Array.Empty<CategoryCheckAddItemDefinition>())
            .Any(item => item?.IsSelectable == true
                && !string.IsNullOrWhiteSpace(item.MetadataText)
                && !string.Equals(item.MetadataText, item.QualityText, StringComparison.Ordinal));
    }

    /// <summary>
    /// A runtime catalog status message from the component replaces the default empty-list text
    /// whenever the setting can be read.
    /// </summary>
    private static string ResolveCategoryCheckAddTableEmptyMessage(UiComponentDefinition component)
    {
        return TryReadCategoryCheckAddAdditionalDataString(component, "runtimeCatalogStatusMessage", out var statusMessage)
            ? statusMessage
            : "当前分类下没有匹配项。";
    }

    /// <summary>
    /// The quality column appears only if at least one selectable item has non-blank quality text.
    /// Null entries are ignored.
    /// </summary>
    private static bool ShouldShowCategoryCheckAddTableQuality(IReadOnlyList<CategoryCheckAddCategoryDefinition> categories)
    {
        return (categories ?? Array.Empty<CategoryCheckAddCategoryDefinition>())
            .SelectMany(category => category?.Items ?? Array.Empty<CategoryCheckAddItemDefinition>())
            .Any(item => item?.IsSelectable == true
                && !string.IsNullOrWhiteSpace(item.QualityText));
    }

    private static bool ShouldShowCategoryCheckAddTableSecondaryMetadata(IReadOnlyList<CategoryCheckAddCategoryDefinition> categories)
    {
        return (categories ?? Array.Empty<CategoryCheckAddCategoryDefinition>())
            .SelectMany(category => category?.Items ?? Array.Empty<CategoryCheckAddItemDefinition>())
            .Any(item => item?.IsSelectable == true
                && !string.IsNullOrWhiteSpace(item.SecondaryMetadataText));
    }

    private static bool IsDescriptionMetadataKind(UiComponentDefinition? component)
    {
        return TryReadCategoryCheckAddMetadataKind(component, out var kind)
            && string.Equals(kind, "description", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The item's placeholder, trimmed, serves as its metadata text. A null definition or
    /// placeholder gives an empty string, so callers never receive null.
    /// </summary>
    private static string ResolveCategoryCheckAddItemMetadataText(UiComponentDefinition? definition)
    {
        return definition?.Placeholder?.Trim() ?? string.Empty;
    }

    private static string ResolveCategoryCheckAddItemSecondaryMetadataText(UiComponentDefinition definition)
    {
        return TryReadCategoryCheckAddAdditionalDataString(definition, "secondaryMetadataText", out var secondaryMetadataText)
            ? secondaryMetadataText.Trim()
            : string.Empty;
    }

    /// <summary>
    /// A non-blank explicit quality text wins. Otherwise quality is taken from the metadata text,
    /// but only when the quality parser recognises it. In that case the text before the first '/'
    /// is kept, so "A / 30" becomes "A". Unrecognised text gives an empty string.
    /// </summary>
    private static string ResolveCategoryCheckAddItemQualityText(UiComponentDefinition? definition)
    {
        if (TryReadCategoryCheckAddAdditionalDataString(definition, "qualityText", out var metadataQualityText)
            && !string.IsNullOrWhiteSpace(metadataQualityText))
        {
            return metadataQualityText.Trim();
        }

        var metadataText = ResolveCategoryCheckAddItemMetadataText(definition);
        if (!ResolveQualityValue(metadataText).HasValue)
        {
            return string.Empty;
        }

        var qualitySegment = (metadataText ?? string.Empty).Split(new[] { '/' }, 2)[0].Trim();
        return qualitySegment;
    }

    /// <summary>
    /// An explicit quality value is parsed with invariant culture, so "2.5" always means two and a
    /// half. If it is absent or unparsable, the value is parsed from the quality text. Null means
    /// the item sorts after all valued rows.
    /// </summary>
    private static double? ResolveCategoryCheckAddItemQualitySortValue(UiComponentDefinition? definition, string qualityText)
    {
        if (TryReadCategoryCheckAddAdditionalDataString(definition, "qualityValue", out var metadataQualityValue)
            && double.TryParse(metadataQualityValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var qualityValue))
        {
            return qualityValue;
        }

        var resolvedQualityValue = ResolveQualityValue(qualityText);
        return resolvedQualityValue.HasValue ? resolvedQualityValue.Value : null;
    }

    /// <summary>
    /// Sort keys are tried in order: the definition's own numeric value, then a recognised quality
    /// in the text, then the run of leading digits. "12 stars" gives 12. Text starting with a
    /// non-digit leaves no digits, parsing fails, and the result is null.
    /// </summary>
    private static double? ResolveCategoryCheckAddItemMetadataSortValue(UiComponentDefinition? definition, string metadataText)
    {
        if (definition?.Value is { } definedValue)
        {
            return definedValue;
        }

        var qualityValue = ResolveQualityValue(metadataText);
        if (qualityValue.HasValue)
        {
            return qualityValue.Value;
        }

        var digits = new string((metadataText ?? string.Empty).TakeWhile(char.IsDigit).ToArray());
        return double.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out var numericValue)
            ? numericValue
            : null;
    }

    /// <summary>
    /// An explicit numeric value wins. Otherwise the key is the leading level count, so "3级 A"
    /// gives 3. Text without that digit-then-级 prefix gives null.
    /// </summary>
    private static double? ResolveCategoryCheckAddItemSecondaryMetadataSortValue(UiComponentDefinition definition, string secondaryMetadataText)
    {
        if (TryReadCategoryCheckAddAdditionalDataString(definition, "secondaryMetadataValue", out var explicitValueText)
            && double.TryParse(explicitValueText, NumberStyles.Number, CultureInfo.InvariantCulture, out var explicitValue))
        {
            return explicitValue;
        }

        return TryResolveLeadingLevelValue(secondaryMetadataText, out var levelValue)
            ? levelValue
            : null;
    }

    /// <summary>
    /// Under the "blue-purple-orange" scale, levels 1, 2 and 3 pick the fine, epic and legend
    /// brushes. Any other level, an unparsable level, or a different scale falls back to the
    /// general metadata brush for the text.
    /// </summary>
    private static Brush ResolveCategoryCheckAddItemSecondaryMetadataBrush(UiComponentDefinition definition, string secondaryMetadataText)
    {
        if (TryReadCategoryCheckAddAdditionalDataString(definition, "secondaryMetadataColorScale", out var colorScale)
            && string.Equals(colorScale, "blue-purple-orange", StringComparison.OrdinalIgnoreCase)
            && TryResolveLeadingLevelValue(secondaryMetadataText, out var level))
        {
            return level switch
            {
                1 => QualityFineBrush,
                2 => QualityEpicBrush,
                3 => QualityLegendBrush,
                _ => ResolveCategoryCheckAddItemMetadataBrush(secondaryMetadataText)
            };
        }

        return ResolveCategoryCheckAddItemMetadataBrush(secondaryMetadataText);
    }

    /// <summary>
    /// Any component using the "blue-purple-orange" scale gets semi-bold text, even when no level
    /// can be parsed. This differs from the brush rule, which also needs a parsed level.
    /// </summary>
    private static FontWeight ResolveCategoryCheckAddItemSecondaryMetadataFontWeight(UiComponentDefinition definition, string secondaryMetadataText)
    {
        return TryReadCategoryCheckAddAdditionalDataString(definition, "secondaryMetadataColorScale", out var colorScale)
            && string.Equals(colorScale, "blue-purple-orange", StringComparison.OrdinalIgnoreCase)
                ? FontWeights.SemiBold
                : ResolveCategoryCheckAddItemMetadataFontWeight(secondaryMetadataText);
    }

    /// <summary>
    /// Succeeds only for trimmed text that starts with digits immediately followed by '级'. " 12级"
    /// gives 12, while "12", "级" and "12 级" fail. Digits too long for an int make the parse fail.
    /// On any failure, level is left at 0.
    /// </summary>
    private static bool TryResolveLeadingLevelValue(string metadataText, out int level)
    {
        level = 0;
        var trimmed = (metadataText ?? string.Empty).Trim();
        var digits = new string(trimmed.TakeWhile(char.IsDigit).ToArray());
        return digits.Length > 0
            && trimmed.Length > digits.Length
            && trimmed[digits.Length] == '级'
            && int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out level);
    }
}
