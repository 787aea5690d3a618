/*
 * Turns item metadata strings into text colours, weights and sizes, and builds a bordered
 * two-column character attribute editor from component definitions. Metadata is tested in a fixed
 * order: a star count, then an exact category word, then quality, level and tier words; everything
 * else gets the description brush. The editor flattens each section's nested children into
 * apply-line and toggle-line fields. It estimates label and input widths per column across all
 * sections, so both columns line up from one section to the next. Those widths are written into
 * each field's AdditionalData before the field is built, and ResolveActionLineLabelColumnWidth and
 * ResolveActionLineInputColumnWidth read them back, clamped to the same bounds used when they were
 * estimated.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop;

namespace ZalleBex.Shell.Desktop.Rendering;

internal sealed partial class UiLayoutVisualBuilder
{
    /// <summary>
    /// Picks a brush by testing the trimmed text in priority order, so text matching an earlier
    /// test never reaches a later one. For example, "3星" yields QualityEpicBrush and "火属性" yields
    /// QualityMythBrush. "紫色/x" passes the quality test on its part before the slash and lands on
    /// QualityEpicBrush. Text matching nothing, including null or empty text, gets
    /// CategoryCheckAddDescriptionMetadataBrush.
    /// </summary>
    internal static Brush ResolveCategoryCheckAddItemMetadataBrush(string? metadataText)
    {
        if (TryResolveStarValue(metadataText, out var starValue))
        {
            return ResolveStarBrush(starValue);
        }

        if (TryResolveCategoryBrush(metadataText, out var categoryBrush))
        {
            return categoryBrush;
        }

        var normalizedQuality = ResolveQualityValue(metadataText);
        // The quality number itself is ignored here; only whether one was found matters. The
        // upgrade-state words and the listed tier names also send the text to the coloured branch.
        // ResolveCategoryCheckAddItemMetadataFontWeight repeats this test to choose SemiBold, so
        // changing one without the other lets weight and colour disagree.
        if (normalizedQuality.HasValue
            || ResolveLevelValue(metadataText).HasValue
            || string.Equals((metadataText ?? string.Empty).Trim(), "已升级", StringComparison.Ordinal)
            || string.Equals((metadataText ?? string.Empty).Trim(), "未升级", StringComparison.Ordinal)
            || string.Equals((metadataText ?? string.Empty).Trim(), "初始", StringComparison.Ordinal)
            || string.Equals((metadataText ?? string.Empty).Trim(), "优秀", StringComparison.Ordinal)
            || string.Equals((metadataText ?? string.Empty).Trim(), "基础", StringComparison.Ordinal)
            || string.Equals((metadataText ?? string.Empty).Trim(), "进阶", StringComparison.Ordinal)
            || string.Equals((metadataText ?? string.Empty).Trim(), "上乘", StringComparison.Ordinal)
            || string.Equals((metadataText ?? string.Empty).Trim(), "秘传", StringComparison.Ordinal)
            || string.Equals((metadataText ?? string.Empty).Trim(), "顶极", StringComparison.Ordinal)
            || string.Equals((metadataText ?? string.Empty).Trim(), "绝世", StringComparison.Ordinal))
        {
        // Only the part before the first slash is coloured, matching how ResolveQualityValue reads
        // qualities, so "蓝色/附加" is looked up as "蓝色".
        var coloredText = (metadataText ?? string.Empty).Trim().Split(new[] { '/' }, 2)[0].Trim();

        // A level suffix on that part wins over the word table. "4级" gives QualityLegendBrush, and
        // levels outside 1 to 5 fall to LabelBrush in ResolveLevelBrush.
        var coloredLevelValue = ResolveLevelValue(coloredText);
        if (coloredLevelValue.HasValue)
        {
            return ResolveLevelBrush(coloredLevelValue.Value);
        }

        // Several tier vocabularies share the same brushes. LabelBrush is reached for text that
        // passed the outer test but names no entry. An example is "3/4级": the whole text counts as
        // a level, yet its part before the slash, "3", has no level suffix and no table entry.
        return coloredText switch
        {
            "无" => QualityCommonBrush,
            "白色" => QualityWhiteBrush,
            "绿色" => QualityGoodBrush,
            "蓝色" => QualityFineBrush,
            "紫色" => QualityEpicBrush,
            "橙色" => QualityOrangeBrush,
            "金色" => QualityLegendBrush,
            "红色" => QualityMythBrush,
            "彩色" => QualitySpecialBrush,
            "已升级" => QualityGoodBrush,
            "未升级" => QualityCommonBrush,
            "初始" => QualityCommonBrush,
            "普通" or "基础" or "诅咒" or "残本" => QualityCommonBrush,
            "优秀" or "优质" or "罕见" or "进阶" or "仿本" => QualityGoodBrush,
            "精良" or "稀有" or "上乘" or "善本" => QualityFineBrush,
            "史诗" or "秘传" or "古本" => QualityEpicBrush,
            "传说" or "完美" or "光耀" or "顶极" or "珍本" => QualityLegendBrush,
            "特殊" => QualitySpecialBrush,
            "秘宝" or "完本" or "神话" or "绝世" => QualityMythBrush,
            _ => LabelBrush
        };
        }

        return CategoryCheckAddDescriptionMetadataBrush;
    }

    /// <summary>
    /// Succeeds only for trimmed text ending in 星 that begins with digits, and the number is read
    /// from those leading digits. So "12星" gives 12, while "星" alone or text starting with a
    /// non-digit fails with starValue 0.
    /// </summary>
    private static bool TryResolveStarValue(string? metadataText, out int starValue)
    {
        starValue = 0;
        var text = (metadataText ?? string.Empty).Trim();
        if (!text.EndsWith("星", StringComparison.Ordinal))
        {
            return false;
        }

        return int.TryParse(
            new string(text.TakeWhile(char.IsDigit).ToArray()),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out starValue);
    }

    /// <summary>
    /// Star counts 1 to 3 step through common, fine and epic. Every other count, including 0 and
    /// anything above 3, gets QualityLegendBrush.
    /// </summary>
    private static Brush ResolveStarBrush(int starValue)
    {
        return starValue switch
        {
            1 => QualityCommonBrush,
            2 => QualityFineBrush,
            3 => QualityEpicBrush,
            _ => QualityLegendBrush
        };
    }

    /// <summary>
    /// Matches the trimmed text exactly and case-sensitively, which is why both spellings of the
    /// boss and elite words are listed; "BOSS" finds nothing. On false the brush is null and must
    /// not be used.
    /// </summary>
    private static bool TryResolveCategoryBrush(string? metadataText, out Brush brush)
    {
        brush = null!;
        switch ((metadataText ?? string.Empty).Trim())
        {
            case "物理":
                brush = QualityCommonBrush;
                return true;
            case "火属性":
                brush = QualityMythBrush;
                return true;
            case "水属性":
                brush = QualityFineBrush;
                return true;
            case "土属性":
                brush = CategoryEarthBrush;
                return true;
            case "金属性":
                brush = QualityLegendBrush;
                return true;
            case "通用":
                brush = QualityGoodBrush;
                return true;
            case "阳":
                brush = QualityMythBrush;
                return true;
            case "阴":
                brush = QualityFineBrush;
                return true;
            case "觉醒":
                brush = QualityLegendBrush;
                return true;
            case "Boss":
            case "boss":
                brush = QualityMythBrush;
                return true;
            case "精英怪物":
            case "Elite":
            case "elite":
                brush = QualityFineBrush;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Only the exact trimmed word 觉醒 is bolded. Every other value, null included, is SemiBold.
    /// </summary>
    private static FontWeight ResolveCategoryCheckAddItemQualityFontWeight(string? qualityText)
    {
        return string.Equals((qualityText ?? string.Empty).Trim(), "觉醒", StringComparison.Ordinal)
            ? FontWeights.Bold
            : FontWeights.SemiBold;
    }

    /// <summary>
    /// Uses the same 觉醒 test as the weight method, so that entry is both heavier and one point
    /// larger: 14 against 13.
    /// </summary>
    private static double ResolveCategoryCheckAddItemQualityFontSize(string? qualityText)
    {
        return string.Equals((qualityText ?? string.Empty).Trim(), "觉醒", StringComparison.Ordinal)
            ? 14
            : 13;
    }

    /// <summary>
    /// Returns false when the component, its AdditionalData or the metadataKind entry is missing,
    /// and also when the entry reads as blank. The out value is trimmed and is the empty string
    /// whenever the key is absent.
    /// </summary>
    private static bool TryReadCategoryCheckAddMetadataKind(
        UiComponentDefinition? component,
        out string metadataKind)
    {
        metadataKind = string.Empty;
        if (component?.AdditionalData is null
            || !component.AdditionalData.TryGetValue("metadataKind", out var kindElement))
        {
            return false;
        }

        metadataKind = ReadAdditionalDataString(kindElement).Trim();
        return !string.IsNullOrWhiteSpace(metadataKind);
    }

    /// <summary>
    /// Reads a level from trimmed text ending in 级 by parsing its leading digits. So "5级" gives 5,
    /// while "Lv5级" gives null because no digits lead. Null means no level was found; "0级" still
    /// yields 0.
    /// </summary>
    private static int? ResolveLevelValue(string? metadataText)
    {
        var text = (metadataText ?? string.Empty).Trim();
        if (!text.EndsWith("级", StringComparison.Ordinal))
        {
            return null;
        }

        var digits = new string(text.TakeWhile(char.IsDigit).ToArray());
        return int.TryParse(
            digits,
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var level)
            ? level
            : null;
    }

    /// <summary>
    /// Only levels 1 to 5 get tier brushes, rising from common to myth. Level 0, and 6 and above,
    /// fall back to LabelBrush.
    /// </summary>
    private static Brush ResolveLevelBrush(int level)
    {
        return level switch
        {
            1 => QualityCommonBrush,
            2 => QualityGoodBrush,
            3 => QualityFineBrush,
            4 => QualityLegendBrush,
            5 => QualityMythBrush,
            _ => LabelBrush
        };
    }

    /// <summary>
    /// Repeats the coloured-branch test from ResolveCategoryCheckAddItemMetadataBrush, so texts
    /// that get a tier or level colour are SemiBold and all others Normal. Star and category texts
    /// are not tested here, so "3星" stays Normal even though it is coloured.
    /// </summary>
    internal static FontWeight ResolveCategoryCheckAddItemMetadataFontWeight(string? metadataText)
    {
        var normalizedQuality = ResolveQualityValue(metadataText);
        var normalizedMetadata = (metadataText ?? string.Empty).Trim();
        return normalizedQuality.HasValue
            || ResolveLevelValue(normalizedMetadata).HasValue
            || string.Equals(normalizedMetadata, "已升级", StringComparison.Ordinal)
            || string.Equals(normalizedMetadata, "未升级", StringComparison.Ordinal)
            || string.Equals(normalizedMetadata, "初始", StringComparison.Ordinal)
            || string.Equals(normalizedMetadata, "优秀", StringComparison.Ordinal)
            || string.Equals(normalizedMetadata, "基础", StringComparison.Ordinal)
            || string.Equals(normalizedMetadata, "进阶", StringComparison.Ordinal)
            || string.Equals(normalizedMetadata, "上乘", StringComparison.Ordinal)
            || string.Equals(normalizedMetadata, "秘传", StringComparison.Ordinal)
            || string.Equals(normalizedMetadata, "顶极", StringComparison.Ordinal)
            || string.Equals(normalizedMetadata, "绝世", StringComparison.Ordinal)
                ? FontWeights.SemiBold
                : FontWeights.Normal;
    }

    /// <summary>
    /// Maps the part before the first slash to a tier number, or null when the word is unknown. For
    /// example, "绿色/x" gives 2 and "罕见" gives 20. The methods shown here only test HasValue, so a
    /// word's presence in this table decides whether it is coloured.
    /// </summary>
    private static int? ResolveQualityValue(string? metadataText)
    {
        var normalizedText = (metadataText ?? string.Empty).Trim();
        var normalizedQualityText = normalizedText.Split(new[] { '/' }, 2)[0].Trim();
        return normalizedQualityText switch
        {
            "无" => 0,
            "白色" => 1,
            "绿色" => 2,
            "蓝色" => 3,
            "紫色" => 4,
            "橙色" => 5,
            "金色" => 6,
            "红色" => 7,
            "彩色" => 8,
            "初始" => 0,
            "诅咒" => 0,
            "残本" => 0,
            "普通" => 1,
            "仿本" => 1,
            "基础" => 0,
            "优秀" => 2,
            "进阶" => 1,
            "优质" => 2,
            "精良" => 2,
            "上乘" => 2,
            "善本" => 2,
            "史诗" => 3,
            "古本" => 3,
            "秘传" => 3,
            "传说" => 4,
            "完美" => 4,
            "珍本" => 4,
            "顶极" => 4,
            "完本" => 5,
            "绝世" => 5,
            "特殊" => 6,
            "神话" => 6,
            "罕见" => 20,
            "稀有" => 30,
            "光耀" => 40,
            "秘宝" => 50,
            _ => null
        };
    }

    /// <summary>
    /// Works like the metadataKind and metadataHeader readers but takes any key. A blank key,
    /// missing data or a blank entry all give false, and the out value is trimmed.
    /// </summary>
    private static bool TryReadCategoryCheckAddAdditionalDataString(
        UiComponentDefinition? definition,
        string key,
        out string value)
    {
        value = string.Empty;
        if (definition?.AdditionalData is null
            || string.IsNullOrWhiteSpace(key)
            || !definition.AdditionalData.TryGetValue(key, out var element))
        {
            return false;
        }

        value = ReadAdditionalDataString(element).Trim();
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Same contract as TryReadCategoryCheckAddMetadataKind, but reads the metadataHeader entry
    /// instead.
    /// </summary>
    private static bool TryReadCategoryCheckAddMetadataHeader(
        UiComponentDefinition? component,
        out string metadataHeader)
    {
        metadataHeader = string.Empty;
        if (component?.AdditionalData is null
            || !component.AdditionalData.TryGetValue("metadataHeader", out var headerElement))
        {
            return false;
        }

        metadataHeader = ReadAdditionalDataString(headerElement).Trim();
        return !string.IsNullOrWhiteSpace(metadataHeader);
    }

    /// <summary>
    /// Sections are the component's non-null direct children, minus any flagged as
    /// characterEditorRefresh. Label and input widths are computed once over all sections before
    /// any section is built, so column 0 and column 1 line up across sections rather than within
    /// each one alone.
    /// </summary>
    private FrameworkElement BuildCharacterEditorWorkbench(
        UiComponentDefinition? component,
        UiLayoutVisualBuilderOptions options)
    {
        var sections = (component?.Children ?? new List<UiComponentDefinition>())
            .Where(child => child is not null)
            .Where(section => !IsCharacterEditorRefreshComponent(section))
            .ToList();
        var fieldPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };
        var workbenchLabelWidths = ResolveCharacterEditorWorkbenchLabelWidths(sections);
        var workbenchInputWidths = ResolveCharacterEditorWorkbenchInputWidths(sections);
        for (var sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
        {
            var section = sections[sectionIndex];
            // A divider goes before every section except the first, so sections are separated
            // without a rule at the top.
            if (sectionIndex > 0)
            {
                fieldPanel.Children.Add(new Border
                {
                    Height = 1,
                    Background = PanelDividerBrush,
                    Margin = new Thickness(0, 15, 0, CatalogOptionDrawerColumnGap)
                });
            }

            fieldPanel.Children.Add(CreateCharacterEditorSectionHeader(section?.Label));
            fieldPanel.Children.Add(BuildCharacterEditorSectionFields(
                section,
                options,
                workbenchLabelWidths,
                workbenchInputWidths));
        }

        // The panel is empty only when no sections survived the filter, because every section adds
        // a header.
        if (fieldPanel.Children.Count == 0)
        {
            fieldPanel.Children.Add(BuildEmptyHint("当前没有可编辑属性。"));
        }

        // The panel sits in a rounded container with a one-pixel border that stretches
        // horizontally and keeps its natural height at the top.
        return new Border
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = PanelBackgroundBrush,
            BorderBrush = PanelBorderBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20, 17, 20, CatalogTableColumnGap),
            SnapsToDevicePixels = true,
            Child = fieldPanel
        };
    }

    /// <summary>
    /// True for a JSON true, or for a string that bool.TryParse reads as true, such as "True" or
    /// "true". Numbers such as 1, false values and a missing key all count as not a refresh
    /// component.
    /// </summary>
    private static bool IsCharacterEditorRefreshComponent(UiComponentDefinition? component)
    {
        return component?.AdditionalData is not null
            && component.AdditionalData.TryGetValue("characterEditorRefresh", out var element)
            && ((element.ValueKind == JsonValueKind.True)
                || (element.ValueKind == JsonValueKind.String
                    && bool.TryParse(element.GetString(), out var enabled)
                    && enabled));
    }

    /// <summary>
    /// Draws a thin rounded accent bar before the trimmed label. A null or blank label shows the
    /// default text 属性.
    /// </summary>
    private static FrameworkElement CreateCharacterEditorSectionHeader(string? label)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 11),
            Children =
            {
                new Border
                {
                    Width = 3,
                    Height = CategoryCheckAddTableMinimumTrailingSpace,
                    CornerRadius = new CornerRadius(1.5),
                    Background = new SolidColorBrush(Color.FromRgb(0x3C, 0x69, 0xE2)),
                    Margin = new Thickness(0, 0, 9, 0)
                },
                new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(label) ? "属性" : label!.Trim(),
                    FontSize = CatalogOptionDrawerColumnGap,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = LabelBrush,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            }
        };
    }

    /// <summary>
    /// Fields are numbered within this section, so every section's first field goes to column 0
    /// however many fields earlier sections had. The width arrays were built with the same
    /// numbering.
    /// </summary>
    private FrameworkElement BuildCharacterEditorSectionFields(
        UiComponentDefinition? section,
        UiLayoutVisualBuilderOptions options,
        IReadOnlyList<double>? labelWidths,
        IReadOnlyList<double>? inputWidths)
    {
        var fields = EnumerateCharacterEditorFields(section)
            .Where(field => field is not null)
            .ToList();
        if (fields.Count == 0)
        {
            return BuildEmptyHint("当前分组没有编辑项。");
        }

        // Widths are written into each field definition's AdditionalData before its node is built,
        // replacing any earlier value. Missing or short width lists fall back to
        // CharacterEditorLabelMinimumWidth for labels and 0 for inputs.
        for (var index = 0; index < fields.Count; index++)
        {
            var column = index % 2;
            SetActionLineLabelColumnWidth(
                fields[index],
                labelWidths is not null && labelWidths.Count > column
                    ? labelWidths[column]
                    : CharacterEditorLabelMinimumWidth);
            SetActionLineInputColumnWidth(
                fields[index],
                inputWidths is not null && inputWidths.Count > column
                    ? inputWidths[column]
                    : 0);
        }

        var grid = new Grid
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        // Two equal star columns split the available width, and rows size to their content.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var rowGap = 7d;
        // lastRowIndex lets the final row drop its bottom gap. With 5 fields the rows are 0, 1 and
        // 2; field 4 sits alone at row 2, column 0, and gets no 7-unit gap below it.
        var lastRowIndex = (fields.Count - 1) / 2;
        for (var index = 0; index < fields.Count; index++)
        {
            var rowIndex = index / 2;
            var columnIndex = index % 2;
            if (grid.RowDefinitions.Count <= rowIndex)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var node = BuildNode(fields[index], options, isRoot: false);
            node.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            node.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // Each column leaves 18 on its inner side, making a 36-unit gutter between the columns
            // and none at the outer edges.
            node.Margin = new Thickness(
                columnIndex == 0 ? 0 : 18,
                0,
                columnIndex == 0 ? 18 : 0,
                rowIndex < lastRowIndex ? rowGap : 0);
            Grid.SetRow(node, rowIndex);
            Grid.SetColumn(node, columnIndex);
            grid.Children.Add(node);
        }

        return grid;
    }

    /// <summary>
    /// Each column starts at CharacterEditorLabelMinimumWidth and grows to the widest estimated
    /// label in that column across all sections. Each estimate is capped at 140, so one long label
    /// cannot widen the column past that. For example, labels estimated at 60 and 170 in column 0
    /// give 140, unless the minimum is larger.
    /// </summary>
    private static double[] ResolveCharacterEditorWorkbenchLabelWidths(
        IReadOnlyList<UiComponentDefinition> sections)
    {
        var widths = new[]
        {
            CharacterEditorLabelMinimumWidth,
            CharacterEditorLabelMinimumWidth
        };

        foreach (var section in sections ?? Array.Empty<UiComponentDefinition>())
        {
            var fields = EnumerateCharacterEditorFields(section).ToList();
            for (var index = 0; index < fields.Count; index++)
            {
                var column = index % 2;
                var label = ResolveActionLineDisplayLabel(fields[index], useToggleSwitch: false);
                widths[column] = Math.Max(
                    widths[column],
                    Math.Min(140, EstimateCharacterEditorLabelWidth(label)));
            }
        }

        return widths;
    }

    /// <summary>
    /// Each column's input width is the widest estimated input row among that column's fields in
    /// all sections, starting from 0.
    /// </summary>
    private static double[] ResolveCharacterEditorWorkbenchInputWidths(
        IReadOnlyList<UiComponentDefinition> sections)
    {
        var widths = new[] { 0d, 0d };
        foreach (var section in sections ?? Array.Empty<UiComponentDefinition>())
        {
            var fields = EnumerateCharacterEditorFields(section).ToList();
            for (var index = 0; index < fields.Count; index++)
            {
                var column = index % 2;
                widths[column] = Math.Max(
                    widths[column],
                    EstimateCharacterEditorInputWidth(fields[index]));
            }
        }

        return widths;
    }

    /// <summary>
    /// Adds the widths of the field's non-null children, using 110 for a child with no width and
    /// treating negatives as 0, plus 8 between neighbours. For example, children of width 80 and
    /// unset give 80 + 8 + 110 = 198; a field with no children gives 0.
    /// </summary>
    private static double EstimateCharacterEditorInputWidth(UiComponentDefinition field)
    {
        var children = (field?.Children ?? new List<UiComponentDefinition>())
            .Where(child => child is not null)
            .ToList();
        if (children.Count == 0)
        {
            return 0;
        }

        var width = 0d;
        for (var index = 0; index < children.Count; index++)
        {
            if (index > 0)
            {
                width += 8;
            }

            width += Math.Max(0, (double)(children[index].Width ?? 110));
        }

        return width;
    }

    /// <summary>
    /// Starts from 8 of padding, adds each character's estimate and rounds up. For example, "HP 上限"
    /// gives 8 + 9 + 9 + 4 + 15 + 15 = 60.
    /// </summary>
    private static double EstimateCharacterEditorLabelWidth(string? label)
    {
        var width = 8d;
        var text = label ?? string.Empty;
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            width += EstimateCharacterEditorLabelCharacterWidth(character);
        }

        return Math.Ceiling(width);
    }

    /// <summary>
    /// Splits a mostly-CJK label into two lines when it overflows maxWidth but would fit in two.
    /// The original label, untrimmed, is returned in any of these cases: the text is under 4
    /// characters, maxWidth is not positive, the text already has a line break, it fits, fewer than
    /// half its visible characters are CJK, or it would need other than two lines.
    /// </summary>
    private static string ResolveBalancedCharacterEditorLabel(string? label, double maxWidth)
    {
        var text = (label ?? string.Empty).Trim();
        if (text.Length < 4
            || maxWidth <= 0
            || text.IndexOfAny(new[] { '\r', '\n' }) >= 0
            || EstimateCharacterEditorLabelWidth(text) <= maxWidth)
        {
            return label ?? string.Empty;
        }

        var visibleCharacterCount = text.Count(static character => !char.IsWhiteSpace(character));
        var cjkCharacterCount = text.Count(IsCharacterEditorCjkCharacter);
        if (visibleCharacterCount == 0 || cjkCharacterCount * 2 < visibleCharacterCount)
        {
            return label ?? string.Empty;
        }

        // This line count uses the bare character sum, without the 8 of padding used in the fit
        // check above. For example, eight CJK characters with maxWidth 100 measure 128 with
        // padding, so they overflow. Without padding they measure 120, so Ceiling(1.2) is 2 and
        // the label splits four and four.
        var lineCapacity = maxWidth;
        var estimatedWidth = text.Sum(EstimateCharacterEditorLabelCharacterWidth);
        var estimatedLineCount = (int)Math.Ceiling(estimatedWidth / lineCapacity);
        if (estimatedLineCount != 2)
        {
            return label ?? string.Empty;
        }

        // The break starts at the middle character and is then moved off punctuation that must not
        // start or end a line.
        var splitIndex = text.Length / 2;
        splitIndex = AdjustCharacterEditorBalancedBreak(text, splitIndex);
        if (splitIndex <= 0 || splitIndex >= text.Length)
        {
            return label ?? string.Empty;
        }

        var first = text.Substring(0, splitIndex).TrimEnd();
        var second = text.Substring(splitIndex).TrimStart();
        // Both halves must be non-empty after the spaces at the break are trimmed; otherwise the
        // label is left as it was.
        return first.Length > 0 && second.Length > 0 ? first + Environment.NewLine + second : label ?? string.Empty;
    }

    /// <summary>
    /// Clamps the break so at least two characters stay on each side. It then moves the break right
    /// past closing punctuation and left past an opening bracket or quote, never beyond those
    /// two-character limits. For example, "攻击力，加成" starts at 3, where "，" sits, so the break moves
    /// to 4, giving "攻击力，" and "加成".
    /// </summary>
    private static int AdjustCharacterEditorBalancedBreak(string text, int splitIndex)
    {
        var index = Math.Max(2, Math.Min(text.Length - 2, splitIndex));
        const string noLineStartCharacters = "，。！？、：；）】》」』,.!?;:)]}";
        const string noLineEndCharacters = "（【《「『([{“‘";

        while (index < text.Length - 2 && noLineStartCharacters.IndexOf(text[index]) >= 0)
        {
            index++;
        }

        while (index > 2 && noLineEndCharacters.IndexOf(text[index - 1]) >= 0)
        {
            index--;
        }

        return index;
    }

    /// <summary>
    /// Gives a rough width per character: whitespace 4, ASCII upper-case 9, other ASCII 8, and 15
    /// for any character above 127, which treats CJK and accented Latin alike.
    /// </summary>
    private static double EstimateCharacterEditorLabelCharacterWidth(char character)
    {
        if (char.IsWhiteSpace(character))
        {
            return 4;
        }

        if (character <= 127)
        {
            return char.IsUpper(character) ? 9 : 8;
        }

        return 15;
    }

    /// <summary>
    /// Covers the CJK Unified Ideographs block, Extension A and the Compatibility Ideographs block.
    /// Kana, Hangul and CJK punctuation are not counted.
    /// </summary>
    private static bool IsCharacterEditorCjkCharacter(char character)
    {
        return (character >= '\u3400' && character <= '\u4DBF')
            || (character >= '\u4E00' && character <= '\u9FFF')
            || (character >= '\uF900' && character <= '\uFAFF');
    }

    /// <summary>
    /// Stores the width as a JSON number under ActionLineLabelWidthDataKey, creating AdditionalData
    /// if needed and overwriting any earlier value. The element is cloned because the parsed
    /// document is disposed when the method returns. The value is stored unclamped, and
    /// ResolveActionLineLabelColumnWidth clamps it when read.
    /// </summary>
    private static void SetActionLineLabelColumnWidth(
        UiComponentDefinition? component,
        double width)
    {
        if (component is null)
        {
            return;
        }

        using var document = JsonDocument.Parse(
            width.ToString(CultureInfo.InvariantCulture));
        component.AdditionalData ??= new Dictionary<string, JsonElement>();
        component.AdditionalData[ActionLineLabelWidthDataKey] = document.RootElement.Clone();
    }

    /// <summary>
    /// Same as the label setter, but clamps negatives to 0 before storing under
    /// ActionLineInputWidthDataKey.
    /// </summary>
    private static void SetActionLineInputColumnWidth(
        UiComponentDefinition? component,
        double width)
    {
        if (component is null)
        {
            return;
        }

        using var document = JsonDocument.Parse(
            Math.Max(0, width).ToString(CultureInfo.InvariantCulture));
        component.AdditionalData ??= new Dictionary<string, JsonElement>();
        component.AdditionalData[ActionLineInputWidthDataKey] = document.RootElement.Clone();
    }

    /// <summary>
    /// Returns a stored finite number clamped between CharacterEditorLabelMinimumWidth and 140, the
    /// same bounds the workbench estimates use. A missing or non-numeric entry gives the minimum.
    /// </summary>
    private static double ResolveActionLineLabelColumnWidth(UiComponentDefinition? component)
    {
        if (component?.AdditionalData is not null
            && component.AdditionalData.TryGetValue(ActionLineLabelWidthDataKey, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetDouble(out var width)
            && !double.IsNaN(width)
            && !double.IsInfinity(width))
        {
            return Math.Max(CharacterEditorLabelMinimumWidth, Math.Min(140, width));
        }

        return CharacterEditorLabelMinimumWidth;
    }

    /// <summary>
    /// Returns a stored finite number floored at 0, or 0 when the entry is missing or not a number.
    /// </summary>
    private static double ResolveActionLineInputColumnWidth(UiComponentDefinition? component)
    {
        if (component?.AdditionalData is not null
            && component.AdditionalData.TryGetValue(ActionLineInputWidthDataKey, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetDouble(out var width)
            && !double.IsNaN(width)
            && !double.IsInfinity(width))
        {
            return Math.Max(0, width);
        }

        return 0;
    }

    /// <summary>
    /// Walks children depth-first in document order and yields apply-line and toggle-line children,
    /// matched after trimming and ignoring case, without looking inside them. Any other child, such
    /// as a grouping container, is searched recursively, so nested fields flatten into one list. A
    /// null child has an empty type and contributes nothing.
    /// </summary>
    private static IEnumerable<UiComponentDefinition> EnumerateCharacterEditorFields(
        UiComponentDefinition? component)
    {
        foreach (var child in component?.Children ?? new List<UiComponentDefinition>())
        {
            var type = (child?.Type ?? string.Empty).Trim();
            if (string.Equals(type, "apply-line", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "toggle-line", StringComparison.OrdinalIgnoreCase))
            {
                yield return child!;
                continue;
            }

            foreach (var nested in EnumerateCharacterEditorFields(child))
            {
                yield return nested;
            }
        }
    }
}
