/*
 * What the equipment editor workbench needs from the page runtime: the selected item, its
 * affix groups with their current rows, and the result of one affix command that the runtime ran
 * through the host.
 */
using System;
using System.Collections.Generic;

namespace ZalleBex.Shell.Desktop.Rendering
{
    internal sealed class EquipmentEditorState
    {
        public string CatalogId { get; set; } = string.Empty;

        public string SelectionKey { get; set; } = string.Empty;

        public string EntityName { get; set; } = string.Empty;

        public string StatusMessage { get; set; } = string.Empty;

        public IReadOnlyList<EquipmentEditorAffixGroupState> AffixGroups { get; set; } = Array.Empty<EquipmentEditorAffixGroupState>();
    }

    internal sealed class EquipmentEditorAffixGroupState
    {
        public string Key { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        /// <summary>Null means the group takes any number of affixes.</summary>
        public int? AddLimit { get; set; }

        public IReadOnlyList<EquipmentEditorAffixRowState> Rows { get; set; } = Array.Empty<EquipmentEditorAffixRowState>();

        public Func<IReadOnlyList<CatalogOptionDrawerItem>> LoadOptions { get; set; }
    }

    internal sealed class EquipmentEditorAffixRowState
    {
        public string OptionId { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public double Value { get; set; }
    }

    internal sealed class EquipmentAffixCommandRequest
    {
        public string CatalogId { get; set; } = string.Empty;

        public string SelectionKey { get; set; } = string.Empty;

        public string GroupKey { get; set; } = string.Empty;

        /// <summary>"add", "update" or "delete".</summary>
        public string Command { get; set; } = string.Empty;

        public int RowIndex { get; set; } = -1;

        public string OptionId { get; set; } = string.Empty;

        public double Value { get; set; }
    }

    internal sealed class EquipmentAffixCommandResult
    {
        public bool Success { get; set; }

        public string Message { get; set; } = string.Empty;

        /// <summary>The state after the command; null keeps the current view.</summary>
        public EquipmentEditorState State { get; set; }
    }

    internal sealed class CatalogOptionDrawerLevelOption
    {
        public int? Value { get; set; }

        public string Label { get; set; } = string.Empty;
    }
}
