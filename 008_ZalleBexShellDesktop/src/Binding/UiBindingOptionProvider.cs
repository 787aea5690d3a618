/*
 * Immutable candidate records for the values a layout component can be bound to: a feature, an
 * input, a feature group or a dynamic catalog. It also holds the flattened drop-down result
 * produced at run time. Every constructor turns null strings into empty strings, so callers can
 * compare IDs without null checks. Each candidate type has a shared Empty instance whose ID is
 * empty. For features and inputs that instance clears the binding, and for groups and catalogs it
 * means the page's own value is used. UiResolvedSelectOptions bundles UiSelectBindingOption items
 * with the selected value and a description of where they came from.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Shell.Desktop.Binding;

/// <summary>功能引用的候选值。</summary>
internal sealed class UiFeatureBindingOption
{
    /// <summary>创建功能候选。</summary>
    public UiFeatureBindingOption(string featureId, string displayName, string groupId, string statusKind = "", string statusText = "")
    {
        // Null IDs, names and group IDs become empty, so these properties are never null, and an
        // empty FeatureId is how Empty expresses "no feature bound".
        FeatureId = featureId ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
        GroupId = groupId ?? string.Empty;
        // A null, empty or whitespace-only status kind collapses to "unknown", so StatusKind is
        // never blank (for example "  " becomes "unknown"), while status text keeps whitespace and
        // only null becomes empty.
        StatusKind = string.IsNullOrWhiteSpace(statusKind) ? "unknown" : statusKind;
        StatusText = statusText ?? string.Empty;
    }

    /// <summary>功能 ID。</summary>
    public string FeatureId { get; }

    /// <summary>显示名称。</summary>
    public string DisplayName { get; }

    /// <summary>功能组 ID。</summary>
    public string GroupId { get; }

    /// <summary>状态分类。</summary>
    public string StatusKind { get; }

    /// <summary>状态说明。</summary>
    public string StatusText { get; }

    /// <summary>清除绑定候选。</summary>
    public static UiFeatureBindingOption Empty { get; } = new(string.Empty, "(未绑定功能)", string.Empty);
}

/// <summary>输入项引用的候选值。</summary>
internal sealed class UiInputBindingOption
{
    /// <summary>创建输入项候选。</summary>
    public UiInputBindingOption(string inputId, string displayName, string sourceInputId, string type, object? defaultValue, object? min, object? max)
    {
        InputId = inputId ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
        SourceInputId = sourceInputId ?? string.Empty;
        Type = type ?? string.Empty;
        // Default, minimum and maximum are kept exactly as passed, untyped and possibly null;
        // nothing checks that Min is not above Max or that the values fit Type.
        DefaultValue = defaultValue;
        Min = min;
        Max = max;
    }

    /// <summary>标准化输入项 ID。</summary>
    public string InputId { get; }

    /// <summary>显示名称。</summary>
    public string DisplayName { get; }

    /// <summary>旧版原始输入项 ID。</summary>
    public string SourceInputId { get; }

    /// <summary>输入类型。</summary>
    public string Type { get; }

    /// <summary>默认值。</summary>
    public object? DefaultValue { get; }

    /// <summary>最小值。</summary>
    public object? Min { get; }

    /// <summary>最大值。</summary>
    public object? Max { get; }

    /// <summary>清除绑定候选。</summary>
    public static UiInputBindingOption Empty { get; } = new(string.Empty, "(未绑定输入)", string.Empty, string.Empty, null, null, null);
}

/// <summary>功能组引用的候选值。</summary>
internal sealed class UiFeatureGroupBindingOption
{
    /// <summary>创建功能组候选。</summary>
    public UiFeatureGroupBindingOption(string groupId, string displayName)
    {
        GroupId = groupId ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
    }

    /// <summary>功能组 ID；为空表示沿用页面当前功能组。</summary>
    public string GroupId { get; }

    /// <summary>显示名称。</summary>
    public string DisplayName { get; }

    /// <summary>页面默认（继承）候选。</summary>
    public static UiFeatureGroupBindingOption Empty { get; } = new(string.Empty, "(沿用当前页面功能分组)");
}

/// <summary>动态目录引用的候选值。</summary>
internal sealed class UiDynamicCatalogBindingOption
{
    /// <summary>创建动态目录候选。</summary>
    public UiDynamicCatalogBindingOption(string catalogId, string displayName, string statusKind = "", string statusText = "")
    {
        CatalogId = catalogId ?? string.Empty;
        DisplayName = displayName ?? string.Empty;
        // Follows the same status rule as feature candidates: a blank kind becomes "unknown" and
        // null text becomes empty.
        StatusKind = string.IsNullOrWhiteSpace(statusKind) ? "unknown" : statusKind;
        StatusText = statusText ?? string.Empty;
    }

    /// <summary>动态目录 ID；为空表示沿用页面默认动态目录。</summary>
    public string CatalogId { get; }

    /// <summary>显示名称。</summary>
    public string DisplayName { get; }

    /// <summary>状态分类。</summary>
    public string StatusKind { get; }

    /// <summary>状态说明。</summary>
    public string StatusText { get; }

    /// <summary>页面默认（继承）候选。</summary>
    public static UiDynamicCatalogBindingOption Empty { get; } = new(string.Empty, "(沿用当前页面动态目录)");
}

/// <summary>运行期解析后的选项源（选项已铺平）。</summary>
internal sealed class UiResolvedSelectOptions
{
    /// <summary>创建解析结果。</summary>
    public UiResolvedSelectOptions(IReadOnlyList<UiSelectBindingOption> options, string selectedValue, string sourceDescription, bool isBindingDriven)
    {
        // A null option list becomes an empty array, so Options can always be enumerated; a
        // non-null list is stored as the same reference rather than copied.
        Options = options ?? Array.Empty<UiSelectBindingOption>();
        SelectedValue = selectedValue ?? string.Empty;
        SourceDescription = sourceDescription ?? string.Empty;
        IsBindingDriven = isBindingDriven;
    }

    /// <summary>铺平后的下拉项。</summary>
    public IReadOnlyList<UiSelectBindingOption> Options { get; }

    /// <summary>当前选中值。</summary>
    public string SelectedValue { get; }

    /// <summary>解析来源说明。</summary>
    public string SourceDescription { get; }

    /// <summary>是否由绑定驱动（而非手动 options）。</summary>
    public bool IsBindingDriven { get; }

    /// <summary>空结果。</summary>
    public static UiResolvedSelectOptions Empty { get; } = new(Array.Empty<UiSelectBindingOption>(), string.Empty, string.Empty, false);
}

/// <summary>下拉项选项。</summary>
internal sealed class UiSelectBindingOption
{
    /// <summary>
    /// Both value and text fall back to empty on null, so an option built from missing data has
    /// Value "" and can be matched against an empty SelectedValue.
    /// </summary>
    public UiSelectBindingOption(string value, string text)
    {
        Value = value ?? string.Empty;
        Text = text ?? string.Empty;
    }

    /// <summary>选项值。</summary>
    public string Value { get; }

    /// <summary>选项显示文本。</summary>
    public string Text { get; }
}
