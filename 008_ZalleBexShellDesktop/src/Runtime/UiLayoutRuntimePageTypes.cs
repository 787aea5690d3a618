/*
 * Small holders the page controller keeps per built page: input accessors and hotkey bindings of
 * built controls, the equipment affix groups, rows and option catalog items read from JSON, the
 * section groups and check-add options of a generated workspace editor, and the scopes that say
 * which part of a page is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Runtime
{
    /// <summary>
    /// Reads and writes the value of one built input control as text.
    /// </summary>
    internal sealed class BoundInputAccessor
    {
        private readonly Func<string> getValue;
        private readonly Action<string> setValue;

        public BoundInputAccessor(
            string featureId,
            string inputId,
            Func<string> getValue,
            Action<string> setValue,
            string initialValue,
            UiComponentDefinition component)
        {
            FeatureId = featureId ?? string.Empty;
            InputId = inputId ?? string.Empty;
            this.getValue = getValue;
            this.setValue = setValue;
            InitialValue = initialValue ?? string.Empty;
            Component = component;
        }

        public string FeatureId { get; }

        public string InputId { get; }

        /// <summary>
        /// The control's value when the accessor was created.
        /// </summary>
        public string InitialValue { get; }

        public UiComponentDefinition Component { get; }

        public object GetValue()
        {
            return getValue?.Invoke() ?? string.Empty;
        }

        public void SetValue(string value)
        {
            setValue?.Invoke(value ?? string.Empty);
        }
    }

    internal sealed class BoundHotkeyButton
    {
        public BoundHotkeyButton(string featureId, Button button)
        {
            FeatureId = featureId ?? string.Empty;
            Button = button;
        }

        public string FeatureId { get; }

        public Button Button { get; }
    }

    internal sealed class BoundHotkeyToggleButton
    {
        public BoundHotkeyToggleButton(string featureId, ToggleButton button)
        {
            FeatureId = featureId ?? string.Empty;
            Button = button;
        }

        public string FeatureId { get; }

        public ToggleButton Button { get; }
    }

    /// <summary>
    /// One affix group of an equipment editor: the inputs that hold its option list and its rows
    /// as JSON, the option categories it accepts and how many rows it may add.
    /// </summary>
    internal sealed class EquipmentAffixGroupDefinition
    {
        public string Key { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string ListInputId { get; set; } = string.Empty;

        public string JsonInputId { get; set; } = string.Empty;

        public string ListFieldName { get; set; } = string.Empty;

        public IReadOnlyList<string> AllowedCategoryGroups { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Null means no limit.
        /// </summary>
        public int? AddLimit { get; set; }
    }

    internal sealed class EquipmentAffixRow
    {
        public int OptionIndex { get; set; }

        public string OptionObject { get; set; } = string.Empty;

        public string OptionId { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public double FixedValue { get; set; }

        public double Scale { get; set; } = 1;

        public int BonusType { get; set; }

        public int Precision { get; set; }
    }

    internal sealed class EquipmentOptionCatalogItem
    {
        public string OptionId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string EffectName { get; set; } = string.Empty;

        public bool PercentDisplay { get; set; }

        public string Category { get; set; } = string.Empty;

        public string CategoryGroup { get; set; } = string.Empty;

        public string CategoryKey { get; set; } = string.Empty;

        public string EffectText { get; set; } = string.Empty;

        public string EffectTemplate { get; set; } = string.Empty;

        public string Detail { get; set; } = string.Empty;

        public int PartRaw { get; set; }

        public int ItemLevelMin { get; set; }

        public int ItemLevelMax { get; set; }

        public double FixedValue { get; set; }

        public double MaxValue { get; set; }

        public double Scale { get; set; } = 1;

        public int BonusType { get; set; }

        public int Precision { get; set; }

        public double PValue { get; set; }

        public double PScale { get; set; } = 1;

        public double TValue { get; set; }

        public double TScale { get; set; } = 1;

        public double MValue { get; set; }

        public double MScale { get; set; } = 1;

        public string SearchText { get; set; } = string.Empty;
    }

    /// <summary>
    /// Labels and add limits of the three built-in affix groups.
    /// </summary>
    internal static class EquipmentAffixLimitRules
    {
        public static string ResolveGroupLabel(string groupKey)
        {
            return (groupKey ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "default" => "基础词条",
                "extra" => "额外词条",
                "legend" => "传奇词条",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Only the legend group has a rule: one legend affix per item, whatever the slot.
        /// </summary>
        public static bool TryResolveAddLimit(string groupKey, string slotKey, out int limit)
        {
            limit = 0;
            if (!string.Equals((groupKey ?? string.Empty).Trim(), "legend", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            limit = 1;
            return true;
        }
    }

    internal sealed class WorkspaceEditorSectionGroup
    {
        public WorkspaceEditorSectionGroup(string key, string label, IReadOnlyList<DynamicCatalogEditorRowDefinition> rows)
        {
            Key = key ?? string.Empty;
            Label = label ?? string.Empty;
            Rows = rows ?? Array.Empty<DynamicCatalogEditorRowDefinition>();
        }

        public string Key { get; }

        public string Label { get; }

        public IReadOnlyList<DynamicCatalogEditorRowDefinition> Rows { get; }
    }

    internal sealed class WorkspaceEditorAuthoredSectionGroup
    {
        public WorkspaceEditorAuthoredSectionGroup(string id, string label, IReadOnlyList<string> sectionIds)
        {
            Id = id ?? string.Empty;
            Label = label ?? string.Empty;
            SectionIds = sectionIds ?? Array.Empty<string>();
        }

        public string Id { get; }

        public string Label { get; }

        public IReadOnlyList<string> SectionIds { get; }
    }

    internal sealed class WorkspaceEditorCheckAddGroup
    {
        public WorkspaceEditorCheckAddGroup(string category, IEnumerable<WorkspaceEditorCheckAddOption> options)
        {
            Category = category ?? string.Empty;
            Options = (options ?? Array.Empty<WorkspaceEditorCheckAddOption>()).ToArray();
        }

        public string Category { get; }

        public WorkspaceEditorCheckAddOption[] Options { get; }
    }

    internal sealed class WorkspaceEditorCheckAddOption
    {
        public WorkspaceEditorCheckAddOption(
            string id,
            string text,
            string category,
            string featureId,
            string inputId,
            string valueText,
            string qualityText,
            string qualityValue,
            string description)
        {
            Id = id ?? string.Empty;
            Text = text ?? string.Empty;
            Category = category ?? string.Empty;
            FeatureId = featureId ?? string.Empty;
            InputId = inputId ?? string.Empty;
            ValueText = valueText ?? string.Empty;
            QualityText = qualityText ?? string.Empty;
            QualityValue = qualityValue ?? string.Empty;
            Description = description ?? string.Empty;
        }

        public string Id { get; }

        public string Text { get; }

        public string Category { get; }

        public string FeatureId { get; }

        public string InputId { get; }

        public string ValueText { get; }

        public string QualityText { get; }

        public string QualityValue { get; }

        public string Description { get; }
    }

    /// <summary>
    /// What the controller resets and regenerates before the builder runs: the whole page, the
    /// whole workspace, or one of its two panes.
    /// </summary>
    internal enum UiLayoutRuntimeBuildScope
    {
        AllComponents,
        Full,
        WorkspaceListOnly,
        WorkspaceDetailOnly
    }

    /// <summary>
    /// A generated workspace editor is first shown as a skeleton and materialized in full later.
    /// </summary>
    internal enum UiLayoutWorkspaceEditorRenderMode
    {
        Skeleton,
        Full
    }
}
