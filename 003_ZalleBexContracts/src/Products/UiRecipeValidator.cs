/*
 * Validates a parsed UI recipe document and collects every structural problem as an error issue,
 * without stopping at the first one. Validate checks the two version strings and the page list.
 * ValidatePage then hands each page to a routine chosen by its template name, and those routines
 * descend through shared helpers into sections, items or rows, inputs, execution settings, catalog
 * columns and input bindings. Every check appends to the one issue list passed down the call
 * chain, tagging each issue with a dotted path built from property names and zero-based indexes.
 * Only the catalog-source check touches the file system, and only when the options ask for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZalleBex.Contracts.Products
{
    /// <summary>
    /// Holds no instance state; all helpers are static and share only the issue list created inside
    /// each Validate call, so one instance can check any number of documents.
    /// </summary>
    public sealed class UiRecipeValidator
    {
        /// <summary>
        /// A stable id starts with an ASCII letter or digit, followed by any mix of letters,
        /// digits, underscore, dot, colon and hyphen. For example, hp.max and slot:2 match, while
        /// _hp, a b and an empty string do not.
        /// </summary>
        private static readonly Regex StableIdPattern = new Regex("^[A-Za-z0-9][A-Za-z0-9_.:-]*$", RegexOptions.Compiled);
        /// <summary>
        /// Matching is ordinal and case-sensitive, so staticCatalog is rejected while StaticCatalog
        /// is accepted; only these five names get template-specific checks in ValidatePage.
        /// </summary>
        private static readonly HashSet<string> KnownTemplates = new HashSet<string>(
            new[] { "BasicFunction", "CharacterEditor", "StaticCatalog", "DynamicCatalog", "EquipmentEditor" },
            StringComparer.Ordinal);
        /// <summary>
        /// Includes textApply, which EditorRows below lacks, so textApply is accepted only on
        /// BasicFunction items and rejected on editor and dynamic-catalog rows.
        /// </summary>
        private static readonly HashSet<string> BasicControls = new HashSet<string>(
            new[] { "toggle", "apply", "numberApply", "selectApply", "textApply" },
            StringComparer.Ordinal);
        private static readonly HashSet<string> EditorRows = new HashSet<string>(
            new[] { "toggle", "apply", "numberApply", "selectApply" },
            StringComparer.Ordinal);
        /// <summary>
        /// Unlike the other sets, this one ignores case, so Int32, BOOL and Enum all pass; aliases
        /// such as bool and boolean are both accepted.
        /// </summary>
        private static readonly HashSet<string> InputTypes = new HashSet<string>(
            new[] { "bool", "boolean", "int", "int32", "int64", "float", "double", "decimal", "string", "text", "enum" },
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The tier chosen here decides which extra field ValidateExecution requires: templateId,
        /// runtimeQuery, moduleId, or none for draftOnly.
        /// </summary>
        private static readonly HashSet<string> ExecutionTiers = new HashSet<string>(
            new[] { "runtimeCommands", "sharedTemplate", "customModule", "draftOnly" },
            StringComparer.Ordinal);
        /// <summary>
        /// Values for selection.submit on StaticCatalog pages; ordinal, so any change in case
        /// fails.
        /// </summary>
        private static readonly HashSet<string> StaticCatalogSubmitModes = new HashSet<string>(
            new[] { "dispatchEachSelected", "dispatchBatch", "singleSelected" },
            StringComparer.Ordinal);
        /// <summary>
        /// Values for selection.mode on StaticCatalog pages.
        /// </summary>
        private static readonly HashSet<string> StaticCatalogSelectionModes = new HashSet<string>(
            new[] { "multi", "single" },
            StringComparer.Ordinal);
        /// <summary>
        /// Values accepted for a dynamic row's inputBindings source; a selectedRecord binding is
        /// also screened by IsUnsafeSelectedRecordField.
        /// </summary>
        private static readonly HashSet<string> DynamicBindingSources = new HashSet<string>(
            new[] { "selectedRecord", "input", "constant" },
            StringComparer.Ordinal);

        /// <summary>
        /// Returns every issue found in one pass. A null document yields a single issue at path $,
        /// and nothing else is inspected.
        /// </summary>
        public UiRecipeValidationResult Validate(UiRecipeDocument document, UiRecipeValidationOptions? options = null)
        {
            List<UiRecipeValidationIssue> issues = new List<UiRecipeValidationIssue>();
            if (document == null)
            {
                AddError(issues, "ui-recipe-document-required", "$", "UI recipe document is required.");
                return new UiRecipeValidationResult(issues);
            }

            // Missing options are replaced with a fresh instance, so the helpers can read its
            // settings without their own null checks.
            options = options ?? new UiRecipeValidationOptions();
            // Both versions must match exactly with ordinal comparison; a null value is compared
            // as empty, so a missing version gets the same issue as a wrong one.
            RequireEquals(issues, document.SchemaVersion, "zallebex.ui-recipe.v1", "schemaVersion", "ui-recipe-schema-version-invalid", "schemaVersion must be zallebex.ui-recipe.v1.");
            RequireEquals(issues, document.TemplateSetVersion, "zallebex.ui-templates.v1", "templateSetVersion", "ui-recipe-template-set-version-invalid", "templateSetVersion must be zallebex.ui-templates.v1.");

            // A null page list is treated as empty. It is reported as pages-required, and the rest
            // of validation still runs without failing.
            List<UiRecipePageDefinition> pages = document.Pages ?? new List<UiRecipePageDefinition>();
            if (pages.Count == 0)
            {
                AddError(issues, "ui-recipe-pages-required", "pages", "At least one page is required.");
            }

            // A document-wide pass that reports badly formed page ids and ids repeated across
            // pages, ignoring case. Null pages yield null ids, which this pass skips; ValidatePage
            // reports them instead.
            ValidateStableIdList(
                issues,
                pages.Select(page => page?.PageId),
                "pages.pageId",
                "ui-recipe-page-id-invalid",
                "ui-recipe-page-id-duplicate");

            // Every page is checked even after earlier errors, so a single run lists all problems.
            for (int i = 0; i < pages.Count; i++)
            {
                ValidatePage(issues, pages[i], i, options);
            }

            return new UiRecipeValidationResult(issues);
        }

        /// <summary>
        /// Checks the fields common to all pages, then runs the routine for the page's template.
        /// </summary>
        private static void ValidatePage(IList<UiRecipeValidationIssue> issues, UiRecipePageDefinition? page, int pageIndex, UiRecipeValidationOptions options)
        {
            // Invariant culture keeps the index in plain digits whatever the thread culture is,
            // giving paths like pages[3].
            string pagePath = "pages[" + pageIndex.ToString(CultureInfo.InvariantCulture) + "]";
            if (page == null)
            {
                AddError(issues, "ui-recipe-page-required", pagePath, "Page is required.");
                return;
            }

            RequireStableId(issues, page.PageId, pagePath + ".pageId", "ui-recipe-page-id-invalid", "pageId must be a stable ASCII id.");
            RequireLocalizedValue(issues, page.Label, page.LabelKey, pagePath, "ui-recipe-label-required", "Page label or labelKey is required.");
            // An unknown or missing template passes this check when customTemplateReason is
            // non-blank. Such a page then matches no case in the switch below, so it gets no
            // template-specific checks.
            if (!KnownTemplates.Contains(page.Template ?? string.Empty) && string.IsNullOrWhiteSpace(page.CustomTemplateReason))
            {
                AddError(issues, "ui-recipe-template-invalid", pagePath + ".template", "template must be one of BasicFunction, CharacterEditor, StaticCatalog, DynamicCatalog, EquipmentEditor unless customTemplateReason is provided.");
            }

            // A null template becomes empty and matches no case. DynamicCatalog and
            // EquipmentEditor share one set of rules.
            switch (page.Template ?? string.Empty)
            {
                case "BasicFunction":
                    ValidateBasicFunctionPage(issues, page, pagePath);
                    break;
                case "CharacterEditor":
                    ValidateCharacterEditorPage(issues, page, pagePath);
                    break;
                case "StaticCatalog":
                    ValidateStaticCatalogPage(issues, page, pagePath, options);
                    break;
                case "DynamicCatalog":
                case "EquipmentEditor":
                    ValidateDynamicCatalogPage(issues, page, pagePath);
                    break;
            }
        }

        /// <summary>
        /// A BasicFunction page needs non-empty sections. Each section holds items whose Control
        /// kind comes from BasicControls, and every item must set hotkey to true.
        /// </summary>
        private static void ValidateBasicFunctionPage(IList<UiRecipeValidationIssue> issues, UiRecipePageDefinition page, string pagePath)
        {
            // groupId is optional. When it is non-blank it must be exactly basic.
            if (!string.IsNullOrWhiteSpace(page.GroupId) && !string.Equals(page.GroupId, "basic", StringComparison.Ordinal))
            {
                AddError(issues, "ui-recipe-basic-group-invalid", pagePath + ".groupId", "BasicFunction groupId must be basic.");
            }

            List<UiRecipeSectionDefinition> sections = page.Sections ?? new List<UiRecipeSectionDefinition>();
            if (sections.Count == 0)
            {
                AddError(issues, "ui-recipe-basic-section-required", pagePath + ".sections", "BasicFunction requires at least one section.");
            }

            ValidateStableIdList(
                issues,
                sections.Select(section => section?.SectionId),
                pagePath + ".sections.sectionId",
                "ui-recipe-section-id-invalid",
                "ui-recipe-section-id-duplicate");

            // A null section is reported by ValidateSectionHeader, and its items are then treated
            // as empty, so that section also gets the items-required issue.
            for (int sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
            {
                UiRecipeSectionDefinition section = sections[sectionIndex];
                string sectionPath = pagePath + ".sections[" + sectionIndex.ToString(CultureInfo.InvariantCulture) + "]";
                ValidateSectionHeader(issues, section, sectionPath);
                List<UiRecipeItemDefinition> items = section?.Items ?? new List<UiRecipeItemDefinition>();
                if (items.Count == 0)
                {
                    AddError(issues, "ui-recipe-basic-items-required", sectionPath + ".items", "BasicFunction section requires items.");
                }

                // Feature ids must be unique only within this section; the same featureId in two
                // different sections does not trigger this check.
                ValidateStableIdList(
                    issues,
                    items.Select(item => item?.FeatureId),
                    sectionPath + ".items.featureId",
                    "ui-recipe-feature-id-invalid",
                    "ui-recipe-feature-id-duplicate");

                for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                {
                    UiRecipeItemDefinition item = items[itemIndex];
                    string itemPath = sectionPath + ".items[" + itemIndex.ToString(CultureInfo.InvariantCulture) + "]";
                    // A BasicFunction item declares its kind in Control, while editor rows use
                    // Row, so the kind is passed in separately.
                    ValidateActionItem(issues, item, itemPath, item?.Control, BasicControls, "ui-recipe-basic-control-invalid");
                    // Hotkey is a nullable flag, so a missing value counts as false and fails. A
                    // null item gets this issue as well as item-required.
                    if (item == null || !item.Hotkey.GetValueOrDefault())
                    {
                        AddError(issues, "ui-recipe-basic-hotkey-required", itemPath, "BasicFunction item must include hotkey=true.");
                    }

                    // Also runs for a null item: with no control and no inputs it adds nothing.
                    ValidateInputsForControl(issues, item, itemPath, item?.Control);
                }
            }
        }

        /// <summary>
        /// Same shape as BasicFunction, but each section lists Rows instead of Items, the kind is
        /// read from Row and checked against EditorRows, and no hotkey is required.
        /// </summary>
        private static void ValidateCharacterEditorPage(IList<UiRecipeValidationIssue> issues, UiRecipePageDefinition page, string pagePath)
        {
            if (!string.IsNullOrWhiteSpace(page.GroupId) && !string.Equals(page.GroupId, "character-editor", StringComparison.Ordinal))
            {
                AddError(issues, "ui-recipe-character-group-invalid", pagePath + ".groupId", "CharacterEditor groupId must be character-editor.");
            }

            List<UiRecipeSectionDefinition> sections = page.Sections ?? new List<UiRecipeSectionDefinition>();
            if (sections.Count == 0)
            {
                AddError(issues, "ui-recipe-character-section-required", pagePath + ".sections", "CharacterEditor requires at least one section.");
            }

            ValidateStableIdList(
                issues,
                sections.Select(section => section?.SectionId),
                pagePath + ".sections.sectionId",
                "ui-recipe-section-id-invalid",
                "ui-recipe-section-id-duplicate");

            for (int sectionIndex = 0; sectionIndex < sections.Count; sectionIndex++)
            {
                UiRecipeSectionDefinition section = sections[sectionIndex];
                string sectionPath = pagePath + ".sections[" + sectionIndex.ToString(CultureInfo.InvariantCulture) + "]";
                ValidateSectionHeader(issues, section, sectionPath);
                // Reads Rows only. Items placed on a CharacterEditor section are never inspected,
                // and the section counts as empty.
                List<UiRecipeItemDefinition> rows = section?.Rows ?? new List<UiRecipeItemDefinition>();
                if (rows.Count == 0)
                {
                    AddError(issues, "ui-recipe-character-rows-required", sectionPath + ".rows", "CharacterEditor section requires rows.");
                }

                ValidateStableIdList(
                    issues,
                    rows.Select(row => row?.FeatureId),
                    sectionPath + ".rows.featureId",
                    "ui-recipe-feature-id-invalid",
                    "ui-recipe-feature-id-duplicate");

                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    UiRecipeItemDefinition row = rows[rowIndex];
                    string rowPath = sectionPath + ".rows[" + rowIndex.ToString(CultureInfo.InvariantCulture) + "]";
                    ValidateActionItem(issues, row, rowPath, row?.Row, EditorRows, "ui-recipe-character-row-invalid");
                    ValidateInputsForControl(issues, row, rowPath, row?.Row);
                }
            }
        }

        /// <summary>
        /// A StaticCatalog page needs a catalog with an id, key and display fields, columns and a
        /// source, plus a selection block, an optional count input and one action.
        /// </summary>
        private static void ValidateStaticCatalogPage(IList<UiRecipeValidationIssue> issues, UiRecipePageDefinition page, string pagePath, UiRecipeValidationOptions options)
        {
            UiRecipeStaticCatalogDefinition? catalog = page.Catalog;
            // A missing catalog or blank catalogId produces one issue, and every other catalog
            // check is skipped for that page.
            if (catalog == null || string.IsNullOrWhiteSpace(catalog.CatalogId))
            {
                AddError(issues, "ui-recipe-static-catalog-required", pagePath + ".catalog", "StaticCatalog requires catalog.catalogId.");
            }
            else
            {
                RequireStableId(issues, catalog.CatalogId, pagePath + ".catalog.catalogId", "ui-recipe-catalog-id-invalid", "catalogId must be a stable ASCII id.");
                RequireValue(issues, catalog.ItemKeyField, pagePath + ".catalog.itemKeyField", "ui-recipe-catalog-item-key-required", "StaticCatalog catalog.itemKeyField is required.");
                RequireValue(issues, catalog.DisplayField, pagePath + ".catalog.displayField", "ui-recipe-catalog-display-required", "StaticCatalog catalog.displayField is required.");
                // An empty or null column list is reported here; ValidateCatalogColumns then has
                // nothing to loop over.
                if ((catalog.Columns ?? new List<UiRecipeCatalogColumnDefinition>()).Count == 0)
                {
                    AddError(issues, "ui-recipe-static-catalog-columns-required", pagePath + ".catalog.columns", "StaticCatalog requires at least one column.");
                }

                ValidateCatalogColumns(issues, catalog.Columns, pagePath + ".catalog.columns");
                // Always requires a source value; whether the file must exist depends on the
                // options.
                ValidateCatalogSource(issues, catalog.Source, pagePath + ".catalog.source", options);
            }

            // A missing selection block is replaced by an empty one. It then fails the mode,
            // submit and itemInputId checks, producing three issues.
            UiRecipeStaticCatalogSelectionDefinition selection = page.Selection ?? new UiRecipeStaticCatalogSelectionDefinition();
            if (!StaticCatalogSelectionModes.Contains(selection.Mode ?? string.Empty))
            {
                AddError(issues, "ui-recipe-static-catalog-selection-mode-invalid", pagePath + ".selection.mode", "StaticCatalog selection.mode must be multi or single.");
            }

            if (!StaticCatalogSubmitModes.Contains(selection.Submit ?? string.Empty))
            {
                AddError(issues, "ui-recipe-static-catalog-submit-invalid", pagePath + ".selection.submit", "StaticCatalog selection.submit must be dispatchEachSelected, dispatchBatch, or singleSelected.");
            }

            RequireStableId(issues, selection.ItemInputId, pagePath + ".selection.itemInputId", "ui-recipe-input-id-invalid", "selection.itemInputId must be a stable ASCII id.");
            // The count input is checked only when present and enabled, so a disabled one may be
            // incomplete without issues.
            if (page.CountInput != null && page.CountInput.Enabled)
            {
                ValidateInput(issues, page.CountInput, pagePath + ".countInput");
            }

            // Unlike items, the catalog action's kind is not checked; only its ids, label and
            // execution are.
            ValidateCatalogAction(issues, page.Action, pagePath + ".action");
        }

        /// <summary>
        /// Shared by DynamicCatalog and EquipmentEditor pages. The page needs catalog ids, a
        /// provider, and a right pane of sections whose rows may bind inputs to the selected
        /// record.
        /// </summary>
        private static void ValidateDynamicCatalogPage(IList<UiRecipeValidationIssue> issues, UiRecipePageDefinition page, string pagePath)
        {
            // Always returns an object, never null, so the three checks below always run. A page
            // with no catalog data fails all three.
            UiRecipeDynamicCatalogDefinition catalog = ResolveDynamicCatalog(page);
            RequireStableId(issues, catalog.CatalogId ?? string.Empty, pagePath + ".catalog.catalogId", "ui-recipe-catalog-id-invalid", "DynamicCatalog catalog.catalogId must be a stable ASCII id.");
            RequireValue(issues, catalog.ProviderId ?? string.Empty, pagePath + ".catalog.providerId", "ui-recipe-dynamic-provider-required", "DynamicCatalog catalog.providerId is required.");
            RequireStableId(issues, catalog.LoadActionId ?? string.Empty, pagePath + ".catalog.loadActionId", "ui-recipe-action-id-invalid", "DynamicCatalog catalog.loadActionId must be a stable ASCII id.");

            // A missing right pane or selected title is replaced by an empty one. Only the
            // sections check below can then fail for it.
            UiRecipeDynamicCatalogRightPaneDefinition rightPane = page.RightPane ?? new UiRecipeDynamicCatalogRightPaneDefinition();
            UiRecipeSelectedTitleDefinition selectedTitle = rightPane.SelectedTitle ?? new UiRecipeSelectedTitleDefinition();
            // The title source is optional. When set, it must be exactly selectedRecord.
            if (!string.IsNullOrWhiteSpace(selectedTitle.Source) &&
                !string.Equals(selectedTitle.Source, "selectedRecord", StringComparison.Ordinal))
            {
                AddError(issues, "ui-recipe-dynamic-selected-title-source-invalid", pagePath + ".rightPane.selectedTitle.source", "DynamicCatalog selectedTitle.source must be selectedRecord.");
            }

            if (rightPane.Sections == null || rightPane.Sections.Count == 0)
            {
                AddError(issues, "ui-recipe-dynamic-sections-required", pagePath + ".rightPane.sections", "DynamicCatalog rightPane requires sections.");
            }

            // The ?? 0 lets a null section list skip the loop after the issue above has been
            // added.
            for (int sectionIndex = 0; sectionIndex < (rightPane.Sections?.Count ?? 0); sectionIndex++)
            {
                UiRecipeSectionDefinition section = rightPane.Sections[sectionIndex];
                string sectionPath = pagePath + ".rightPane.sections[" + sectionIndex.ToString(CultureInfo.InvariantCulture) + "]";
                ValidateSectionHeader(issues, section, sectionPath);
                List<UiRecipeItemDefinition> rows = section?.Rows ?? new List<UiRecipeItemDefinition>();
                if (rows.Count == 0)
                {
                    AddError(issues, "ui-recipe-dynamic-rows-required", sectionPath + ".rows", "DynamicCatalog section requires rows.");
                }

                for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                {
                    UiRecipeItemDefinition row = rows[rowIndex];
                    string rowPath = sectionPath + ".rows[" + rowIndex.ToString(CultureInfo.InvariantCulture) + "]";
                    ValidateActionItem(issues, row, rowPath, row?.Row, EditorRows, "ui-recipe-dynamic-row-invalid");
                    ValidateInputsForControl(issues, row, rowPath, row?.Row);
                    // Only dynamic-catalog rows have their inputBindings checked; the other
                    // templates ignore any bindings a row carries.
                    ValidateInputBindings(issues, row?.InputBindings, rowPath + ".inputBindings");
                }
            }
        }

        /// <summary>
        /// Picks which catalog settings a dynamic page is checked against. DynamicCatalog is used
        /// when it has a non-blank catalogId, providerId or loadActionId. Otherwise the fields of
        /// Catalog are copied, or, if there is no Catalog, an empty definition is returned.
        /// </summary>
        private static UiRecipeDynamicCatalogDefinition ResolveDynamicCatalog(UiRecipePageDefinition page)
        {
            // A DynamicCatalog that sets only labels, with all three ids blank, is ignored in
            // favour of Catalog.
            if (page?.DynamicCatalog != null &&
                (!string.IsNullOrWhiteSpace(page.DynamicCatalog.CatalogId) ||
                 !string.IsNullOrWhiteSpace(page.DynamicCatalog.ProviderId) ||
                 !string.IsNullOrWhiteSpace(page.DynamicCatalog.LoadActionId)))
            {
                return page.DynamicCatalog;
            }

            UiRecipeStaticCatalogDefinition? catalog = page?.Catalog;
            if (catalog == null)
            {
                return new UiRecipeDynamicCatalogDefinition();
            }

            // Builds a new object from the static catalog's fields and leaves the document itself
            // unchanged.
            return new UiRecipeDynamicCatalogDefinition
            {
                CatalogId = catalog.CatalogId,
                EntityLabel = catalog.EntityLabel,
                EntityLabelKey = catalog.EntityLabelKey,
                ProviderId = catalog.ProviderId,
                LoadActionId = catalog.LoadActionId,
                LoadButtonLabel = catalog.LoadButtonLabel,
                LoadButtonLabelKey = catalog.LoadButtonLabelKey,
                SearchPlaceholder = catalog.SearchPlaceholder,
                SearchPlaceholderKey = catalog.SearchPlaceholderKey
            };
        }

        /// <summary>
        /// Requires a non-null section with a well-formed sectionId and either a label or a
        /// labelKey.
        /// </summary>
        private static void ValidateSectionHeader(IList<UiRecipeValidationIssue> issues, UiRecipeSectionDefinition? section, string sectionPath)
        {
            if (section == null)
            {
                AddError(issues, "ui-recipe-section-required", sectionPath, "Section is required.");
                return;
            }

            RequireStableId(issues, section.SectionId, sectionPath + ".sectionId", "ui-recipe-section-id-invalid", "sectionId must be a stable ASCII id.");
            RequireLocalizedValue(issues, section.Label, section.LabelKey, sectionPath, "ui-recipe-label-required", "Section label or labelKey is required.");
        }

        /// <summary>
        /// Shared by BasicFunction items and editor or dynamic rows. Each must have well-formed
        /// feature and action ids, a label or labelKey, a kind from the allowed set and an
        /// execution block.
        /// </summary>
        private static void ValidateActionItem(
            IList<UiRecipeValidationIssue> issues,
            UiRecipeItemDefinition? item,
            string itemPath,
            string? kind,
            ISet<string> allowedKinds,
            string invalidKindCode)
        {
            if (item == null)
            {
                AddError(issues, "ui-recipe-item-required", itemPath, "Item is required.");
                return;
            }

            RequireStableId(issues, item.FeatureId, itemPath + ".featureId", "ui-recipe-feature-id-invalid", "featureId must be a stable ASCII id.");
            RequireStableId(issues, item.ActionId, itemPath + ".actionId", "ui-recipe-action-id-invalid", "actionId must be a stable ASCII id.");
            RequireLocalizedValue(issues, item.Label, item.LabelKey, itemPath, "ui-recipe-label-required", "Item label or labelKey is required.");
            // The message shows the rejected kind, with null shown as an empty string, and the
            // caller supplies the issue code so each template reports its own code.
            if (!allowedKinds.Contains(kind ?? string.Empty))
            {
                AddError(issues, invalidKindCode, itemPath, "Unsupported control or row kind: " + (kind ?? string.Empty));
            }

            // Execution is mandatory for every item and row.
            ValidateExecution(issues, item.Execution, itemPath + ".execution");
        }

        /// <summary>
        /// The single action a StaticCatalog page submits. A missing action is one issue, and its
        /// inner checks are skipped.
        /// </summary>
        private static void ValidateCatalogAction(IList<UiRecipeValidationIssue> issues, UiRecipeActionDefinition? action, string actionPath)
        {
            if (action == null)
            {
                AddError(issues, "ui-recipe-action-required", actionPath, "StaticCatalog action is required.");
                return;
            }

            RequireStableId(issues, action.FeatureId, actionPath + ".featureId", "ui-recipe-feature-id-invalid", "action.featureId must be a stable ASCII id.");
            RequireStableId(issues, action.ActionId, actionPath + ".actionId", "ui-recipe-action-id-invalid", "action.actionId must be a stable ASCII id.");
            RequireLocalizedValue(issues, action.Label, action.LabelKey, actionPath, "ui-recipe-label-required", "Action label or labelKey is required.");
            ValidateExecution(issues, action.Execution, actionPath + ".execution");
        }

        /// <summary>
        /// numberApply, selectApply and textApply need at least one input. toggle and apply may
        /// have none, but any inputs they do list are still checked.
        /// </summary>
        private static void ValidateInputsForControl(IList<UiRecipeValidationIssue> issues, UiRecipeItemDefinition? item, string itemPath, string? control)
        {
            List<UiRecipeInputDefinition> inputs = item?.Inputs ?? new List<UiRecipeInputDefinition>();
            if ((string.Equals(control, "numberApply", StringComparison.Ordinal) ||
                 string.Equals(control, "selectApply", StringComparison.Ordinal) ||
                 string.Equals(control, "textApply", StringComparison.Ordinal)) &&
                inputs.Count == 0)
            {
                AddError(issues, "ui-recipe-input-required", itemPath + ".inputs", control + " requires at least one input.");
            }

            // Input ids must be unique within one item only, ignoring case.
            ValidateStableIdList(
                issues,
                inputs.Select(input => input?.InputId),
                itemPath + ".inputs.inputId",
                "ui-recipe-input-id-invalid",
                "ui-recipe-input-id-duplicate");

            for (int i = 0; i < inputs.Count; i++)
            {
                ValidateInput(issues, inputs[i], itemPath + ".inputs[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }
        }

        /// <summary>
        /// Also used for a StaticCatalog countInput. It checks the id, the label or labelKey, and
        /// that the type is in InputTypes.
        /// </summary>
        private static void ValidateInput(IList<UiRecipeValidationIssue> issues, UiRecipeInputDefinition? input, string inputPath)
        {
            if (input == null)
            {
                AddError(issues, "ui-recipe-input-required", inputPath, "Input is required.");
                return;
            }

            RequireStableId(issues, input.InputId, inputPath + ".inputId", "ui-recipe-input-id-invalid", "inputId must be a stable ASCII id.");
            RequireLocalizedValue(issues, input.Label, input.LabelKey, inputPath, "ui-recipe-label-required", "Input label or labelKey is required.");
            if (!InputTypes.Contains(input.Type ?? string.Empty))
            {
                AddError(issues, "ui-recipe-input-type-invalid", inputPath + ".type", "Unsupported input type: " + (input.Type ?? string.Empty));
            }
        }

        /// <summary>
        /// Checks the execution block every item and action must carry.
        /// </summary>
        private static void ValidateExecution(IList<UiRecipeValidationIssue> issues, UiRecipeExecutionDefinition? execution, string executionPath)
        {
            if (execution == null)
            {
                AddError(issues, "ui-recipe-execution-required", executionPath, "Execution is required.");
                return;
            }

            // An unknown tier returns early, so the per-tier field checks below are skipped for
            // it.
            if (!ExecutionTiers.Contains(execution.Tier ?? string.Empty))
            {
                AddError(issues, "ui-recipe-execution-tier-invalid", executionPath + ".tier", "execution.tier must be runtimeCommands, sharedTemplate, customModule, or draftOnly.");
                return;
            }

            // Each tier needs only its own field. For example, runtimeCommands with a moduleId and
            // no templateId is accepted as long as runtimeQuery is set.
            if (string.Equals(execution.Tier, "sharedTemplate", StringComparison.Ordinal) &&
                string.IsNullOrWhiteSpace(execution.TemplateId))
            {
                AddError(issues, "ui-recipe-shared-template-id-required", executionPath + ".templateId", "sharedTemplate execution requires templateId.");
            }

            if (string.Equals(execution.Tier, "runtimeCommands", StringComparison.Ordinal) &&
                string.IsNullOrWhiteSpace(execution.RuntimeQuery))
            {
                AddError(issues, "ui-recipe-runtime-query-required", executionPath + ".runtimeQuery", "runtimeCommands execution requires runtimeQuery.");
            }

            if (string.Equals(execution.Tier, "customModule", StringComparison.Ordinal) &&
                string.IsNullOrWhiteSpace(execution.ModuleId))
            {
                AddError(issues, "ui-recipe-custom-module-id-required", executionPath + ".moduleId", "customModule execution requires moduleId.");
            }
        }

        /// <summary>
        /// Checks column ids as a list, then requires each column to have a label or labelKey and a
        /// source field.
        /// </summary>
        private static void ValidateCatalogColumns(IList<UiRecipeValidationIssue> issues, IEnumerable<UiRecipeCatalogColumnDefinition>? columns, string columnsPath)
        {
            // Made into a list because it is walked twice: once for ids and once per column.
            List<UiRecipeCatalogColumnDefinition> list = (columns ?? Enumerable.Empty<UiRecipeCatalogColumnDefinition>()).ToList();
            ValidateStableIdList(
                issues,
                list.Select(column => column?.ColumnId),
                columnsPath + ".columnId",
                "ui-recipe-catalog-column-id-invalid",
                "ui-recipe-catalog-column-id-duplicate");
            for (int i = 0; i < list.Count; i++)
            {
                UiRecipeCatalogColumnDefinition? column = list[i];
                string columnPath = columnsPath + "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                // A null column is reported and skipped. Its null id was already skipped by the
                // list check.
                if (column == null)
                {
                    AddError(issues, "ui-recipe-catalog-column-required", columnPath, "Catalog column is required.");
                    continue;
                }

                RequireStableId(issues, column.ColumnId, columnPath + ".columnId", "ui-recipe-catalog-column-id-invalid", "columnId must be a stable ASCII id.");
                RequireLocalizedValue(issues, column.Label, column.LabelKey, columnPath, "ui-recipe-label-required", "Catalog column label or labelKey is required.");
                RequireValue(issues, column.Source, columnPath + ".source", "ui-recipe-catalog-column-source-required", "Catalog column source is required.");
            }
        }

        /// <summary>
        /// A blank source is always an issue. The file must exist only when ValidateCatalogSources
        /// is set.
        /// </summary>
        private static void ValidateCatalogSource(IList<UiRecipeValidationIssue> issues, string? source, string sourcePath, UiRecipeValidationOptions? options)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                AddError(issues, "ui-recipe-catalog-source-required", sourcePath, "StaticCatalog source is required.");
                return;
            }

            // Comparing with true also covers null options.
            if (options?.ValidateCatalogSources != true)
            {
                return;
            }

            string resolvedPath = ResolvePath(options.BaseDirectory, source);
            // File.Exists is true only for files, so a source naming a directory is reported as
            // missing.
            if (!File.Exists(resolvedPath))
            {
                AddError(issues, "ui-recipe-catalog-source-missing", sourcePath, "Catalog source does not exist: " + source);
            }
        }

        /// <summary>
        /// Each binding needs a well-formed productInputId and a known source. selectedRecord
        /// bindings also have their field screened.
        /// </summary>
        private static void ValidateInputBindings(IList<UiRecipeValidationIssue> issues, IEnumerable<UiRecipeInputBindingDefinition>? inputBindings, string bindingsPath)
        {
            List<UiRecipeInputBindingDefinition> list = (inputBindings ?? Enumerable.Empty<UiRecipeInputBindingDefinition>()).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                UiRecipeInputBindingDefinition? binding = list[i];
                string bindingPath = bindingsPath + "[" + i.ToString(CultureInfo.InvariantCulture) + "]";
                if (binding == null)
                {
                    AddError(issues, "ui-recipe-input-binding-required", bindingPath, "Input binding is required.");
                    continue;
                }

                RequireStableId(issues, binding.ProductInputId, bindingPath + ".productInputId", "ui-recipe-input-id-invalid", "productInputId must be a stable ASCII id.");
                if (!DynamicBindingSources.Contains(binding.Source ?? string.Empty))
                {
                    AddError(issues, "ui-recipe-input-binding-source-invalid", bindingPath + ".source", "Input binding source must be selectedRecord, input, or constant.");
                }

                // An unknown source and a screened field are separate checks, so one binding can
                // produce both issues.
                if (string.Equals(binding.Source, "selectedRecord", StringComparison.Ordinal) &&
                    IsUnsafeSelectedRecordField(binding.Field))
                {
                    AddError(issues, "ui-recipe-dynamic-selected-record-unsafe-field", bindingPath + ".field", "selectedRecord binding cannot expose raw handle, object pointer, or address fields.");
                }
            }
        }

        /// <summary>
        /// Matches handle, pointer or address anywhere in the field name, ignoring case. For
        /// example, ownerHandleId and BasePointer match, while maxHealth does not; a blank field
        /// never matches.
        /// </summary>
        private static bool IsUnsafeSelectedRecordField(string? field)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                return false;
            }

            return field.IndexOf("handle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   field.IndexOf("pointer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   field.IndexOf("address", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Checks a whole list of ids under one unindexed path. It reports each badly formed id,
        /// then each id that appears more than once.
        /// </summary>
        private static void ValidateStableIdList(IList<UiRecipeValidationIssue> issues, IEnumerable<string?>? values, string path, string invalidCode, string duplicateCode)
        {
            List<string?> list = (values ?? Enumerable.Empty<string?>()).ToList();
            foreach (string? value in list)
            {
                // Blank ids are skipped here, because the per-element RequireStableId call reports
                // them at the element's own indexed path.
                if (!string.IsNullOrWhiteSpace(value) && !StableIdPattern.IsMatch(value))
                {
                    AddError(issues, invalidCode, path, "Stable ids must use ASCII letters, numbers, dot, underscore, colon, or hyphen.");
                }
            }

            // Grouping ignores case, and each repeated id is reported once however often it
            // occurs. For example, the ids speed, Speed and speed give one issue naming speed, the
            // first spelling seen.
            foreach (string duplicate in list
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .GroupBy(value => value!, StringComparer.OrdinalIgnoreCase)
                .Where(group => group.Count() > 1)
                .Select(group => group.Key))
            {
                AddError(issues, duplicateCode, path, "Duplicate stable id: " + duplicate);
            }
        }

        /// <summary>
        /// Fails for blank values and for values not matching StableIdPattern, adding one issue
        /// with the caller's code and message.
        /// </summary>
        private static void RequireStableId(IList<UiRecipeValidationIssue> issues, string? value, string path, string code, string message)
        {
            if (string.IsNullOrWhiteSpace(value) || !StableIdPattern.IsMatch(value!))
            {
                AddError(issues, code, path, message);
            }
        }

        private static void RequireValue(IList<UiRecipeValidationIssue> issues, string? value, string path, string code, string message)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                AddError(issues, code, path, message);
            }
        }

        /// <summary>
        /// Ordinal and case-sensitive, with null compared as empty.
        /// </summary>
        private static void RequireEquals(IList<UiRecipeValidationIssue> issues, string? actual, string expected, string path, string code, string message)
        {
            if (!string.Equals(actual ?? string.Empty, expected, StringComparison.Ordinal))
            {
                AddError(issues, code, path, message);
            }
        }

        /// <summary>
        /// Either the literal label or the labelKey is enough; the issue is added only when both
        /// are blank.
        /// </summary>
        private static void RequireLocalizedValue(IList<UiRecipeValidationIssue> issues, string? label, string? labelKey, string path, string code, string message)
        {
            if (string.IsNullOrWhiteSpace(label) && string.IsNullOrWhiteSpace(labelKey))
            {
                AddError(issues, code, path, message);
            }
        }

        /// <summary>
        /// A rooted path ignores the base directory. A relative path is joined to the base, so
        /// recipes plus data/items.json becomes recipes/data/items.json made absolute. With no base
        /// it resolves against the process's current directory.
        /// </summary>
        private static string ResolvePath(string? baseDirectory, string path)
        {
            if (Path.IsPathRooted(path))
            {
                return Path.GetFullPath(path);
            }

            if (string.IsNullOrWhiteSpace(baseDirectory))
            {
                return Path.GetFullPath(path);
            }

            return Path.GetFullPath(Path.Combine(baseDirectory!, path));
        }

        /// <summary>
        /// Every issue this validator creates has severity error, and issues appear in the order
        /// the checks run.
        /// </summary>
        private static void AddError(IList<UiRecipeValidationIssue> issues, string code, string path, string message)
        {
            issues.Add(new UiRecipeValidationIssue
            {
                Severity = "error",
                Code = code,
                Path = path,
                Message = message
            });
        }
    }
}
