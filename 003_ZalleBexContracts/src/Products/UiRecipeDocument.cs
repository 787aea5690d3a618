/*
 * The UI recipe that UiRecipeValidator checks: pages built from a fixed template set
 * (BasicFunction, CharacterEditor, StaticCatalog, DynamicCatalog, EquipmentEditor), each with its
 * sections, items or rows, inputs and execution settings, plus the validator's options, issues
 * and result. Optional blocks stay null when the recipe leaves them out, which the validator
 * reports per template.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZalleBex.Contracts.Products;

public sealed class UiRecipeDocument
{
    public string SchemaVersion { get; set; } = string.Empty;

    public string TemplateSetVersion { get; set; } = string.Empty;

    public List<UiRecipePageDefinition> Pages { get; set; } = new List<UiRecipePageDefinition>();
}

public sealed class UiRecipePageDefinition
{
    public string PageId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string LabelKey { get; set; } = string.Empty;

    public string Template { get; set; } = string.Empty;

    public string CustomTemplateReason { get; set; } = string.Empty;

    public string GroupId { get; set; } = string.Empty;

    public List<UiRecipeSectionDefinition> Sections { get; set; } = new List<UiRecipeSectionDefinition>();

    public UiRecipeStaticCatalogDefinition? Catalog { get; set; }

    public UiRecipeDynamicCatalogDefinition? DynamicCatalog { get; set; }

    public UiRecipeStaticCatalogSelectionDefinition? Selection { get; set; }

    public UiRecipeInputDefinition? CountInput { get; set; }

    public UiRecipeActionDefinition? Action { get; set; }

    public UiRecipeDynamicCatalogRightPaneDefinition? RightPane { get; set; }
}

public sealed class UiRecipeSectionDefinition
{
    public string SectionId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string LabelKey { get; set; } = string.Empty;

    public List<UiRecipeItemDefinition> Items { get; set; } = new List<UiRecipeItemDefinition>();

    public List<UiRecipeItemDefinition> Rows { get; set; } = new List<UiRecipeItemDefinition>();
}

/// <summary>
/// A BasicFunction item names its kind in Control; editor and dynamic-catalog rows use Row.
/// </summary>
public sealed class UiRecipeItemDefinition
{
    public string FeatureId { get; set; } = string.Empty;

    public string ActionId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string LabelKey { get; set; } = string.Empty;

    public string Control { get; set; } = string.Empty;

    public string Row { get; set; } = string.Empty;

    public bool? Hotkey { get; set; }

    public UiRecipeExecutionDefinition? Execution { get; set; }

    public List<UiRecipeInputDefinition> Inputs { get; set; } = new List<UiRecipeInputDefinition>();

    public List<UiRecipeInputBindingDefinition> InputBindings { get; set; } = new List<UiRecipeInputBindingDefinition>();
}

public sealed class UiRecipeInputDefinition
{
    public string InputId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string LabelKey { get; set; } = string.Empty;

    public string Type { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;
}

public sealed class UiRecipeInputBindingDefinition
{
    public string ProductInputId { get; set; } = string.Empty;

    /// <summary>
    /// selectedRecord, input or constant.
    /// </summary>
    public string Source { get; set; } = string.Empty;

    public string Field { get; set; } = string.Empty;
}

/// <summary>
/// Tier is runtimeCommands (needs RuntimeQuery), sharedTemplate (TemplateId), customModule
/// (ModuleId) or draftOnly.
/// </summary>
public sealed class UiRecipeExecutionDefinition
{
    public string Tier { get; set; } = string.Empty;

    public string TemplateId { get; set; } = string.Empty;

    public string RuntimeQuery { get; set; } = string.Empty;

    public string ModuleId { get; set; } = string.Empty;
}

public sealed class UiRecipeActionDefinition
{
    public string FeatureId { get; set; } = string.Empty;

    public string ActionId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string LabelKey { get; set; } = string.Empty;

    public UiRecipeExecutionDefinition? Execution { get; set; }
}

public sealed class UiRecipeStaticCatalogDefinition
{
    public string CatalogId { get; set; } = string.Empty;

    public string ItemKeyField { get; set; } = string.Empty;

    public string DisplayField { get; set; } = string.Empty;

    public List<UiRecipeCatalogColumnDefinition> Columns { get; set; } = new List<UiRecipeCatalogColumnDefinition>();

    public string Source { get; set; } = string.Empty;

    public string EntityLabel { get; set; } = string.Empty;

    public string EntityLabelKey { get; set; } = string.Empty;

    public string ProviderId { get; set; } = string.Empty;

    public string LoadActionId { get; set; } = string.Empty;

    public string LoadButtonLabel { get; set; } = string.Empty;

    public string LoadButtonLabelKey { get; set; } = string.Empty;

    public string SearchPlaceholder { get; set; } = string.Empty;

    public string SearchPlaceholderKey { get; set; } = string.Empty;
}

public sealed class UiRecipeCatalogColumnDefinition
{
    public string ColumnId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string LabelKey { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;
}

public sealed class UiRecipeStaticCatalogSelectionDefinition
{
    /// <summary>
    /// multi or single.
    /// </summary>
    public string Mode { get; set; } = string.Empty;

    /// <summary>
    /// dispatchEachSelected, dispatchBatch or singleSelected.
    /// </summary>
    public string Submit { get; set; } = string.Empty;

    public string ItemInputId { get; set; } = string.Empty;
}

public sealed class UiRecipeDynamicCatalogDefinition
{
    public string CatalogId { get; set; } = string.Empty;

    public string ProviderId { get; set; } = string.Empty;

    public string LoadActionId { get; set; } = string.Empty;

    public string EntityLabel { get; set; } = string.Empty;

    public string EntityLabelKey { get; set; } = string.Empty;

    public string LoadButtonLabel { get; set; } = string.Empty;

    public string LoadButtonLabelKey { get; set; } = string.Empty;

    public string SearchPlaceholder { get; set; } = string.Empty;

    public string SearchPlaceholderKey { get; set; } = string.Empty;
}

public sealed class UiRecipeDynamicCatalogRightPaneDefinition
{
    public UiRecipeSelectedTitleDefinition? SelectedTitle { get; set; }

    public List<UiRecipeSectionDefinition> Sections { get; set; } = new List<UiRecipeSectionDefinition>();
}

public sealed class UiRecipeSelectedTitleDefinition
{
    public string Source { get; set; } = string.Empty;
}

public sealed class UiRecipeValidationOptions
{
    /// <summary>
    /// Folder that relative catalog sources resolve against; blank means the current directory.
    /// </summary>
    public string BaseDirectory { get; set; } = string.Empty;

    /// <summary>
    /// When set, each StaticCatalog source must name an existing file.
    /// </summary>
    public bool ValidateCatalogSources { get; set; }
}

public sealed class UiRecipeValidationIssue
{
    public string Severity { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    /// <summary>
    /// Dotted path into the recipe, e.g. pages[0].sections[1].items[2].execution.tier.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;
}

public sealed class UiRecipeValidationResult
{
    public UiRecipeValidationResult(IEnumerable<UiRecipeValidationIssue> issues)
    {
        Issues = (issues ?? Enumerable.Empty<UiRecipeValidationIssue>()).Where(issue => issue != null).ToList();
    }

    public IReadOnlyList<UiRecipeValidationIssue> Issues { get; }

    /// <summary>
    /// True when no issue has severity error.
    /// </summary>
    public bool Success => !Issues.Any(issue => string.Equals(issue.Severity, "error", System.StringComparison.OrdinalIgnoreCase));
}
