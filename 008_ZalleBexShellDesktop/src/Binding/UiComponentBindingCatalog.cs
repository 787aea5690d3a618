/*
 * Turns a product definition into case-insensitive lookups and picker lists for UI component
 * binding, and resolves the choices a select component should offer. The constructor builds every
 * map once, in an order that matters: editor rows are taken from the catalog map, and the feature,
 * group and catalog option lists read the maps built before them. Lookups and the input and select
 * resolvers only read those maps after that. ResolveSelectOptions tries bound input options, then
 * a named runtime option list, then editor field options, then the component's own options. Static
 * helpers turn JSON elements and boxed values into invariant-culture text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Binding
{
    internal sealed class UiComponentBindingCatalog
    {
        /// <summary>
        /// A list whose only entry is the blank option, so a feature with no route still gives
        /// pickers a blank first entry, like the lists built below that insert Empty at index 0.
        /// </summary>
        private static readonly IReadOnlyList<UiFeatureBindingOption> EmptyFeatureOptions = new[] { UiFeatureBindingOption.Empty };
        private static readonly IReadOnlyList<UiInputBindingOption> EmptyInputOptions = new[] { UiInputBindingOption.Empty };
        /// <summary>
        /// Zero entries means "no options found", which makes ResolveSelectOptions move on to its
        /// next source.
        /// </summary>
        private static readonly IReadOnlyList<UiSelectBindingOption> EmptySelectOptions = Array.Empty<UiSelectBindingOption>();

        /// <summary>
        /// When two features share an id, ignoring case, the one listed first in the product is
        /// kept.
        /// </summary>
        private readonly Dictionary<string, SurfaceFeatureDefinition> featuresById;
        /// <summary>
        /// Maps both group ids and group labels to a display name, so callers may pass either; see
        /// BuildFeatureGroups.
        /// </summary>
        private readonly Dictionary<string, string> featureGroupsById;
        private readonly Dictionary<string, FeatureActionDefinition> actionsByFeatureId;
        private readonly Dictionary<string, DynamicCatalogDefinition> dynamicCatalogsById;
        /// <summary>
        /// Editor rows from every dynamic catalog, keyed by the row's FeatureId, so a feature can
        /// be routed through an editor row even when it has no action.
        /// </summary>
        private readonly Dictionary<string, DynamicCatalogEditorRowBinding> editorRowsByFeatureId;
        /// <summary>
        /// Named option lists read from runtime metadata; a list with no usable entries is never
        /// stored.
        /// </summary>
        private readonly Dictionary<string, IReadOnlyList<UiSelectBindingOption>> runtimeOptionListsById;

        public UiComponentBindingCatalog(ProductDefinition product)
        {
            Product = product;
            // Blank ids are dropped, and GroupBy merges ids that differ only in case before
            // ToDictionary, so duplicates never make it throw. The action and catalog maps below
            // follow the same rule.
            featuresById = (product?.Surface?.Features ?? new List<SurfaceFeatureDefinition>())
                .Where(feature => !string.IsNullOrWhiteSpace(feature.FeatureId))
                .GroupBy(feature => feature.FeatureId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            featureGroupsById = BuildFeatureGroups(product);
            actionsByFeatureId = (product?.ExecSource?.FeatureActions ?? new List<FeatureActionDefinition>())
                .Where(action => !string.IsNullOrWhiteSpace(action.FeatureId))
                .GroupBy(action => action.FeatureId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            dynamicCatalogsById = (product?.ExecSource?.DynamicCatalogs ?? new List<DynamicCatalogDefinition>())
                .Where(catalog => !string.IsNullOrWhiteSpace(catalog.Id))
                .GroupBy(catalog => catalog.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // Must run after dynamicCatalogsById is filled; only the first catalog kept for each
            // id gives rows.
            editorRowsByFeatureId = BuildEditorRowsByFeatureId(dynamicCatalogsById.Values);
            runtimeOptionListsById = BuildRuntimeOptionLists(product);
            // These three lists are built once here and are not rebuilt later.
            FeatureOptions = BuildFeatureOptions();
            FeatureGroupOptions = BuildFeatureGroupOptions();
            DynamicCatalogOptions = BuildDynamicCatalogOptions();
        }

        public ProductDefinition Product { get; }

        public IReadOnlyList<UiFeatureBindingOption> FeatureOptions { get; }

        public IReadOnlyList<UiFeatureGroupBindingOption> FeatureGroupOptions { get; }

        public IReadOnlyList<UiDynamicCatalogBindingOption> DynamicCatalogOptions { get; }

        /// <summary>
        /// Returns null for a blank or unknown id; matching ignores case.
        /// </summary>
        public SurfaceFeatureDefinition FindFeature(string featureId)
        {
            if (string.IsNullOrWhiteSpace(featureId))
            {
                return null;
            }

            featuresById.TryGetValue(featureId, out var feature);
            return feature;
        }

        public FeatureActionDefinition FindAction(string featureId)
        {
            if (string.IsNullOrWhiteSpace(featureId))
            {
                return null;
            }

            actionsByFeatureId.TryGetValue(featureId, out var action);
            return action;
        }

        public DynamicCatalogDefinition FindDynamicCatalog(string dynamicCatalogId)
        {
            if (string.IsNullOrWhiteSpace(dynamicCatalogId))
            {
                return null;
            }

            dynamicCatalogsById.TryGetValue(dynamicCatalogId, out var catalog);
            return catalog;
        }

        /// <summary>
        /// Gives only the row; the catalog that owns it stays inside the private binding.
        /// </summary>
        public DynamicCatalogEditorRowDefinition FindDynamicCatalogEditorRow(string featureId)
        {
            if (string.IsNullOrWhiteSpace(featureId))
            {
                return null;
            }

            return editorRowsByFeatureId.TryGetValue(featureId, out var binding) ? binding.Row : null;
        }

        /// <summary>
        /// Returns the first field of the row whose InputId matches, ignoring case, or null when
        /// the row or field is missing.
        /// </summary>
        public DynamicCatalogEditorFieldDefinition FindDynamicCatalogEditorField(string featureId, string inputId)
        {
            if (string.IsNullOrWhiteSpace(featureId) || string.IsNullOrWhiteSpace(inputId))
            {
                return null;
            }

            return (FindDynamicCatalogEditorRow(featureId)?.Fields ?? new List<DynamicCatalogEditorFieldDefinition>())
                .FirstOrDefault(field => string.Equals(field?.InputId, inputId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True for a feature listed on the surface or one that only an editor row routes.
        /// </summary>
        public bool HasFeatureBinding(string featureId)
        {
            return !string.IsNullOrWhiteSpace(featureId)
                   && (featuresById.ContainsKey(featureId) || editorRowsByFeatureId.ContainsKey(featureId));
        }

        /// <summary>
        /// True when a feature can be run through an action or edited through an editor row.
        /// </summary>
        public bool HasActionOrEditorRoute(string featureId)
        {
            return !string.IsNullOrWhiteSpace(featureId)
                   && (actionsByFeatureId.ContainsKey(featureId) || editorRowsByFeatureId.ContainsKey(featureId));
        }

        /// <summary>
        /// Reads Product directly rather than featuresById, so features that share an id all appear
        /// here. Features hidden everywhere or named in HiddenFeatures are left out. The argument
        /// may match either GroupId or the Group label: passing "g1" or "Tools" gives the same set
        /// when those two name one group. Results are sorted by Label.
        /// </summary>
        public IReadOnlyList<SurfaceFeatureDefinition> GetVisibleFeaturesForGroup(string featureGroupIdOrLabel)
        {
            if (string.IsNullOrWhiteSpace(featureGroupIdOrLabel))
            {
                return Array.Empty<SurfaceFeatureDefinition>();
            }

            var hiddenFeatures = new HashSet<string>(Product?.Surface?.HiddenFeatures ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            return (Product?.Surface?.Features ?? new List<SurfaceFeatureDefinition>())
                .Where(feature => !string.IsNullOrWhiteSpace(feature.FeatureId))
                .Where(feature => !feature.HiddenInAll)
                .Where(feature => !hiddenFeatures.Contains(feature.FeatureId))
                .Where(feature => string.Equals(feature.GroupId, featureGroupIdOrLabel, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(feature.Group, featureGroupIdOrLabel, StringComparison.OrdinalIgnoreCase))
                .OrderBy(feature => feature.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// An id or label that is not known comes back unchanged, so callers always get something
        /// to show.
        /// </summary>
        public string ResolveFeatureGroupDisplayName(string featureGroupIdOrLabel)
        {
            if (string.IsNullOrWhiteSpace(featureGroupIdOrLabel))
            {
                return string.Empty;
            }

            return featureGroupsById.TryGetValue(featureGroupIdOrLabel, out var label) ? label : featureGroupIdOrLabel;
        }

        /// <summary>
        /// An unknown catalog gives back the id it was asked for, or empty for null; a catalog with
        /// a blank label shows its Id.
        /// </summary>
        public string ResolveDynamicCatalogDisplayName(string dynamicCatalogId)
        {
            var catalog = FindDynamicCatalog(dynamicCatalogId);
            if (catalog == null)
            {
                return dynamicCatalogId ?? string.Empty;
            }

            return string.IsNullOrWhiteSpace(catalog.Label) ? catalog.Id : catalog.Label;
        }

        /// <summary>
        /// An action takes priority over an editor row when both exist for one feature id. A null
        /// id becomes "", which never matches because blank keys are never stored, so the result is
        /// the one-entry blank list.
        /// </summary>
        public IReadOnlyList<UiInputBindingOption> GetInputOptions(string featureId)
        {
            if (!actionsByFeatureId.TryGetValue(featureId ?? string.Empty, out var action))
            {
                if (editorRowsByFeatureId.TryGetValue(featureId ?? string.Empty, out var editorRow))
                {
                    // Fields with a blank InputId are skipped; InputId fills both id slots, and
                    // the type is worked out by ResolveEditorFieldType.
                    var editorInputOptions = (editorRow.Row?.Fields ?? new List<DynamicCatalogEditorFieldDefinition>())
                        .Where(field => !string.IsNullOrWhiteSpace(field?.InputId))
                        .Select(field => new UiInputBindingOption(
                            field.InputId,
                            ResolveEditorFieldDisplayName(field),
                            field.InputId,
                            ResolveEditorFieldType(field),
                            field.DefaultValue,
                            field.Min,
                            field.Max))
                        .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // The blank entry goes in after sorting so it stays first.
                    editorInputOptions.Insert(0, UiInputBindingOption.Empty);
                    return editorInputOptions;
                }

                return EmptyInputOptions;
            }

            // Hidden bindings are left out, so FindInputOption cannot find them even though
            // FindInputBinding still can.
            var inputOptions = (action.InputBindings ?? new List<FeatureInputBindingDefinition>())
                .Where(binding => binding != null && !binding.Hidden)
                .Select(binding => new UiInputBindingOption(
                    binding.ProductInputId,
                    ResolveInputDisplayName(binding),
                    binding.SourceInputId,
                    binding.Type,
                    binding.DefaultValue,
                    binding.Min,
                    binding.Max))
                .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            inputOptions.Insert(0, UiInputBindingOption.Empty);
            return inputOptions;
        }

        /// <summary>
        /// Searches the list that GetInputOptions builds, so it follows the same
        /// action-before-editor-row rule and does not see hidden bindings.
        /// </summary>
        public UiInputBindingOption FindInputOption(string featureId, string inputId)
        {
            return GetInputOptions(featureId)
                .FirstOrDefault(option => string.Equals(option.InputId, inputId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks only at action bindings, hidden ones included, and matches either ProductInputId
        /// or SourceInputId; editor rows are not searched here.
        /// </summary>
        public FeatureInputBindingDefinition FindInputBinding(string featureId, string inputId)
        {
            if (!actionsByFeatureId.TryGetValue(featureId ?? string.Empty, out var action)
                || string.IsNullOrWhiteSpace(inputId))
            {
                return null;
            }

            return (action.InputBindings ?? new List<FeatureInputBindingDefinition>())
                .FirstOrDefault(binding => binding != null && (string.Equals(binding.ProductInputId, inputId, StringComparison.OrdinalIgnoreCase)
                                           || string.Equals(binding.SourceInputId, inputId, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Checks action bindings first, then the feature's editor row fields; blank arguments give
        /// false.
        /// </summary>
        public bool HasInputBindingOrEditorField(string featureId, string inputId)
        {
            if (string.IsNullOrWhiteSpace(featureId) || string.IsNullOrWhiteSpace(inputId))
            {
                return false;
            }

            if (FindInputBinding(featureId, inputId) != null)
            {
                return true;
            }

            return editorRowsByFeatureId.TryGetValue(featureId, out var editorRow)
                   && (editorRow.Row?.Fields ?? new List<DynamicCatalogEditorFieldDefinition>())
                   .Any(field => string.Equals(field?.InputId, inputId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Uses the component's own FeatureId as the effective feature.
        /// </summary>
        public UiResolvedSelectOptions ResolveSelectOptions(UiComponentDefinition component)
        {
            return ResolveSelectOptions(component, component?.FeatureId ?? string.Empty);
        }

        /// <summary>
        /// A non-blank effectiveFeatureId overrides the component's FeatureId. Each bound branch
        /// returns true as its last argument; the static-options branch returns false.
        /// </summary>
        public UiResolvedSelectOptions ResolveSelectOptions(UiComponentDefinition component, string effectiveFeatureId)
        {
            if (component == null)
            {
                return UiResolvedSelectOptions.Empty;
            }

            var featureId = !string.IsNullOrWhiteSpace(effectiveFeatureId) ? effectiveFeatureId : component.FeatureId ?? string.Empty;
            UiInputBindingOption inputOption = null;
            if (!string.IsNullOrWhiteSpace(featureId) && !string.IsNullOrWhiteSpace(component.InputId))
            {
                // A hidden binding is found here while inputOption stays null, so a default then
                // falls back to the component values only.
                var binding = FindInputBinding(featureId, component.InputId);
                inputOption = FindInputOption(featureId, component.InputId);
                if (binding != null)
                {
                    // Options listed on the binding itself win first.
                    var bindingOptions = ConvertFeatureInputOptions(binding.Options);
                    if (bindingOptions.Count > 0)
                    {
                        return new UiResolvedSelectOptions(
                            bindingOptions,
                            ResolveSelectDefaultValue(component, inputOption),
                            "真实输入选项",
                            true);
                    }

                    // Next comes a named runtime list; the id comes from OptionListId or from keys
                    // in AdditionalData. A list that is unknown or empty falls through.
                    var optionListId = ResolveOptionListId(binding);
                    if (!string.IsNullOrWhiteSpace(optionListId)
                        && runtimeOptionListsById.TryGetValue(optionListId, out var runtimeOptions)
                        && runtimeOptions.Count > 0)
                    {
                        return new UiResolvedSelectOptions(
                            runtimeOptions,
                            ResolveSelectDefaultValue(component, inputOption),
                            "真实选项列表：" + optionListId,
                            true);
                    }
                }

                // Editor field options are still tried when a binding existed but gave no options.
                var editorField = FindDynamicCatalogEditorField(featureId, component.InputId);
                var editorOptions = ConvertFeatureInputOptions(editorField?.Options);
                if (editorOptions.Count > 0)
                {
                    // With no action the input option is null, so one is made from the editor
                    // field and its DefaultValue can still be used.
                    return new UiResolvedSelectOptions(
                        editorOptions,
                        ResolveSelectDefaultValue(component, inputOption ?? CreateEditorInputOption(editorField)),
                        "编辑字段选项",
                        true);
                }
            }

            // Only reached when no bound source gave options. The default here comes from the
            // component's Value alone, not from ValueText or an input default.
            var componentOptions = ConvertComponentOptions(component.Options);
            if (componentOptions.Count > 0)
            {
                return new UiResolvedSelectOptions(
                    componentOptions,
                    ResolveComponentDefaultValue(component),
                    "组件静态选项",
                    false);
            }

            return UiResolvedSelectOptions.Empty;
        }

        /// <summary>
        /// The list runs: blank entry, features that have an action sorted by name, then editor
        /// rows sorted on their own. Features with no action are left out. The third value is the
        /// feature's GroupId for features and the catalog Id for editor rows.
        /// </summary>
        private IReadOnlyList<UiFeatureBindingOption> BuildFeatureOptions()
        {
            var options = (Product?.Surface?.Features ?? new List<SurfaceFeatureDefinition>())
                .Where(feature => !string.IsNullOrWhiteSpace(feature.FeatureId))
                .Where(feature => actionsByFeatureId.ContainsKey(feature.FeatureId))
                .Select(feature => new UiFeatureBindingOption(
                    feature.FeatureId,
                    ResolveFeatureDisplayName(feature),
                    feature.GroupId,
                    string.Empty,
                    string.Empty))
                .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Editor rows are appended after the action features and sorted separately, so the two
            // sections do not mix.
            options.AddRange(editorRowsByFeatureId.Values
                .Select(binding => new UiFeatureBindingOption(
                    binding.Row.FeatureId,
                    ResolveEditorRowDisplayName(binding),
                    binding.Catalog.Id,
                    string.Empty,
                    string.Empty))
                .OrderBy(option => option.DisplayName, StringComparer.OrdinalIgnoreCase));
            options.Insert(0, UiFeatureBindingOption.Empty);
            return options;
        }

        /// <summary>
        /// Catalogs and their rows are scanned in order; the first row for a FeatureId is kept and
        /// later rows with the same id, ignoring case, are skipped.
        /// </summary>
        private static Dictionary<string, DynamicCatalogEditorRowBinding> BuildEditorRowsByFeatureId(IEnumerable<DynamicCatalogDefinition> dynamicCatalogs)
        {
            var rows = new Dictionary<string, DynamicCatalogEditorRowBinding>(StringComparer.OrdinalIgnoreCase);
            foreach (var catalog in dynamicCatalogs ?? Array.Empty<DynamicCatalogDefinition>())
            {
                foreach (var row in catalog?.EditorRows ?? new List<DynamicCatalogEditorRowDefinition>())
                {
                    if (string.IsNullOrWhiteSpace(row?.FeatureId) || rows.ContainsKey(row.FeatureId))
                    {
                        continue;
                    }

                    rows[row.FeatureId] = new DynamicCatalogEditorRowBinding(catalog, row);
                }
            }

            return rows;
        }

        /// <summary>
        /// Sorted by display name, with the blank entry put first after sorting.
        /// </summary>
        private IReadOnlyList<UiFeatureGroupBindingOption> BuildFeatureGroupOptions()
        {
            var options = featureGroupsById
                .OrderBy(pair => pair.Value, StringComparer.OrdinalIgnoreCase)
                .Select(pair => new UiFeatureGroupBindingOption(pair.Key, pair.Value))
                .ToList();
            options.Insert(0, UiFeatureGroupBindingOption.Empty);
            return options;
        }

        /// <summary>
        /// Shown as "Label / Id" when a label exists, otherwise the Id alone; for example Label
        /// "Items" and Id "cat1" show as "Items / cat1". Sorting uses the label or the Id.
        /// </summary>
        private IReadOnlyList<UiDynamicCatalogBindingOption> BuildDynamicCatalogOptions()
        {
            var options = dynamicCatalogsById.Values
                .OrderBy(catalog => string.IsNullOrWhiteSpace(catalog.Label) ? catalog.Id : catalog.Label, StringComparer.OrdinalIgnoreCase)
                .Select(catalog => new UiDynamicCatalogBindingOption(catalog.Id, string.IsNullOrWhiteSpace(catalog.Label) ? catalog.Id : catalog.Label + " / " + catalog.Id, string.Empty, string.Empty))
                .ToList();
            options.Insert(0, UiDynamicCatalogBindingOption.Empty);
            return options;
        }

        /// <summary>
        /// Declared groups are read first, then ids and labels found on features are added only
        /// when the key is not there yet. For group {GroupId "g1", Label "Tools"} and a feature
        /// {GroupId "g1", Group "Tools"}, the map gets "g1" -&gt; "Tools" and "Tools" -&gt;
        /// "Tools".
        /// </summary>
        private static Dictionary<string, string> BuildFeatureGroups(ProductDefinition product)
        {
            var groups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in product?.Surface?.Groups ?? new List<SurfaceGroupDefinition>())
            {
                if (!string.IsNullOrWhiteSpace(group?.GroupId))
                {
                    // The indexer write means a later declared group with the same id replaces an
                    // earlier one's label.
                    groups[group.GroupId] = string.IsNullOrWhiteSpace(group.Label) ? group.GroupId : group.Label;
                }
            }

            foreach (var feature in product?.Surface?.Features ?? new List<SurfaceFeatureDefinition>())
            {
                if (!string.IsNullOrWhiteSpace(feature?.GroupId) && !groups.ContainsKey(feature.GroupId))
                {
                    // A feature's GroupId gets the feature's Group text, or itself when that text
                    // is blank.
                    groups[feature.GroupId] = string.IsNullOrWhiteSpace(feature.Group) ? feature.GroupId : feature.Group;
                }

                if (!string.IsNullOrWhiteSpace(feature?.Group) && !groups.ContainsKey(feature.Group))
                {
                    // The label maps to itself, so a label can also be looked up as a key.
                    groups[feature.Group] = feature.Group;
                }
            }

            return groups;
        }

        /// <summary>
        /// Gives "Group / Label", for example "Tools / Export"; the group prefix is dropped when it
        /// is blank, and the FeatureId stands in for a blank label.
        /// </summary>
        private static string ResolveFeatureDisplayName(SurfaceFeatureDefinition feature)
        {
            if (feature == null)
            {
                return string.Empty;
            }

            var group = string.IsNullOrWhiteSpace(feature.Group) ? string.Empty : feature.Group + " / ";
            return group + (string.IsNullOrWhiteSpace(feature.Label) ? feature.FeatureId : feature.Label);
        }

        /// <summary>
        /// Catalog label, or Id, joined to the row label, or FeatureId, with " / "; a blank catalog
        /// part leaves just the row part.
        /// </summary>
        private static string ResolveEditorRowDisplayName(DynamicCatalogEditorRowBinding binding)
        {
            var catalog = !string.IsNullOrWhiteSpace(binding?.Catalog?.Label) ? binding.Catalog.Label : binding?.Catalog?.Id ?? string.Empty;
            var row = !string.IsNullOrWhiteSpace(binding?.Row?.Label) ? binding.Row.Label : binding?.Row?.FeatureId ?? string.Empty;
            return string.IsNullOrWhiteSpace(catalog) ? row : catalog + " / " + row;
        }

        /// <summary>
        /// Label, or ProductInputId, followed by the type in brackets when there is one, for
        /// example "Speed (number)".
        /// </summary>
        private static string ResolveInputDisplayName(FeatureInputBindingDefinition binding)
        {
            if (binding == null)
            {
                return string.Empty;
            }

            var label = string.IsNullOrWhiteSpace(binding.Label) ? binding.ProductInputId : binding.Label;
            var type = string.IsNullOrWhiteSpace(binding.Type) ? string.Empty : " (" + binding.Type + ")";
            return label + type;
        }

        /// <summary>
        /// Always adds a type, because ResolveEditorFieldType never returns blank.
        /// </summary>
        private static string ResolveEditorFieldDisplayName(DynamicCatalogEditorFieldDefinition field)
        {
            if (field == null)
            {
                return string.Empty;
            }

            var label = string.IsNullOrWhiteSpace(field.Label) ? field.InputId : field.Label;
            return label + " (" + ResolveEditorFieldType(field) + ")";
        }

        /// <summary>
        /// An explicit Type is used first. Otherwise an InputId ending in "Sid" or "Id", or
        /// containing "key", counts as "string", and any other counts as "number": "itemId" becomes
        /// string, "count" becomes number.
        /// </summary>
        private static string ResolveEditorFieldType(DynamicCatalogEditorFieldDefinition field)
        {
            if (!string.IsNullOrWhiteSpace(field?.Type))
            {
                return field.Type;
            }

            var inputId = field?.InputId ?? string.Empty;
            return inputId.EndsWith("Sid", StringComparison.OrdinalIgnoreCase)
                   || inputId.EndsWith("Id", StringComparison.OrdinalIgnoreCase)
                   || inputId.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                ? "string"
                : "number";
        }

        private static UiInputBindingOption CreateEditorInputOption(DynamicCatalogEditorFieldDefinition field)
        {
            if (field == null)
            {
                return UiInputBindingOption.Empty;
            }

            return new UiInputBindingOption(
                field.InputId,
                ResolveEditorFieldDisplayName(field),
                field.InputId,
                ResolveEditorFieldType(field),
                field.DefaultValue,
                field.Min,
                field.Max);
        }

        /// <summary>
        /// Reads the "xOptionLists" object from runtime metadata; each property name is a list id
        /// and its value should be an array. A missing or non-object value gives an empty map.
        /// </summary>
        private static Dictionary<string, IReadOnlyList<UiSelectBindingOption>> BuildRuntimeOptionLists(ProductDefinition product)
        {
            var optionLists = new Dictionary<string, IReadOnlyList<UiSelectBindingOption>>(StringComparer.OrdinalIgnoreCase);
            var runtimeMetadata = product?.ExecSource?.SourceRuntimeMetadata?.AdditionalData;
            if (runtimeMetadata == null
                || !TryGetJsonProperty(runtimeMetadata, out var optionListsElement, "xOptionLists")
                || optionListsElement.ValueKind != JsonValueKind.Object)
            {
                return optionLists;
            }

            foreach (var property in optionListsElement.EnumerateObject())
            {
                var options = ConvertJsonOptionList(property.Value);
                if (options.Count > 0)
                {
                    optionLists[property.Name] = options;
                }
            }

            return optionLists;
        }

        /// <summary>
        /// For object items, the value comes from the first non-blank of value, id, label, text,
        /// and the text from label, text, value, id. So {"id":"3","text":"Three"} gives value "3"
        /// and text "Three". Plain scalars fill both slots, and null or nested array items are
        /// ignored.
        /// </summary>
        private static IReadOnlyList<UiSelectBindingOption> ConvertJsonOptionList(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Array)
            {
                return EmptySelectOptions;
            }

            var list = new List<UiSelectBindingOption>();
            foreach (var item in element.EnumerateArray())
            {
                switch (item.ValueKind)
                {
                    case JsonValueKind.Object:
                        list.Add(new UiSelectBindingOption(
                            GetJsonPropertyText(item, "value", "id", "label", "text"),
                            GetJsonPropertyText(item, "label", "text", "value", "id")));
                        break;
                    case JsonValueKind.String:
                    case JsonValueKind.Number:
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        var text = FormatBindingValue(item);
                        list.Add(new UiSelectBindingOption(text, text));
                        break;
                }
            }

            // Entries where both value and text are blank are dropped.
            return list
                .Where(option => !string.IsNullOrWhiteSpace(option.Value) || !string.IsNullOrWhiteSpace(option.Text))
                .ToList();
        }

        /// <summary>
        /// A blank label falls back to the formatted value; null entries are skipped.
        /// </summary>
        private static IReadOnlyList<UiSelectBindingOption> ConvertFeatureInputOptions(IReadOnlyList<FeatureInputOptionDefinition> options)
        {
            if (options == null || options.Count == 0)
            {
                return EmptySelectOptions;
            }

            return options
                .Where(option => option != null)
                .Select(option => new UiSelectBindingOption(
                    FormatBindingValue(option.Value),
                    string.IsNullOrWhiteSpace(option.Label) ? FormatBindingValue(option.Value) : option.Label))
                .Where(option => !string.IsNullOrWhiteSpace(option.Value) || !string.IsNullOrWhiteSpace(option.Text))
                .ToList();
        }

        /// <summary>
        /// Id and Text each fall back to the other, so an option with only a Text uses it for both.
        /// </summary>
        private static IReadOnlyList<UiSelectBindingOption> ConvertComponentOptions(IReadOnlyList<UiComponentOptionDefinition> options)
        {
            if (options == null || options.Count == 0)
            {
                return EmptySelectOptions;
            }

            return options
                .Where(option => option != null)
                .Select(option => new UiSelectBindingOption(
                    string.IsNullOrWhiteSpace(option.Id) ? option.Text : option.Id,
                    string.IsNullOrWhiteSpace(option.Text) ? option.Id : option.Text))
                .Where(option => !string.IsNullOrWhiteSpace(option.Value) || !string.IsNullOrWhiteSpace(option.Text))
                .ToList();
        }

        /// <summary>
        /// JSON strings lose their quotes; JSON numbers and booleans use JsonElement.ToString;
        /// objects, arrays and JSON null give their raw JSON text. Other formattable values use the
        /// invariant culture, so 1.5 always gives "1.5" whatever the locale.
        /// </summary>
        public static string FormatBindingValue(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value is JsonElement jsonElement)
            {
                switch (jsonElement.ValueKind)
                {
                    case JsonValueKind.String:
                        return jsonElement.GetString() ?? string.Empty;
                    case JsonValueKind.Number:
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        return jsonElement.ToString();
                    default:
                        return jsonElement.GetRawText();
                }
            }

            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.InvariantCulture);
            }

            return value.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Parses the text from FormatBindingValue: "2.5" gives 2.5, while "abc" or a null value
        /// gives null.
        /// </summary>
        public static double? ToNullableDouble(object value)
        {
            var text = FormatBindingValue(value);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? number
                : (double?)null;
        }

        /// <summary>
        /// Boolean text is parsed first. A number counts as true when it is not zero, so "0" is
        /// false and "0.5" is true; any other text gives null.
        /// </summary>
        public static bool? ToNullableBool(object value)
        {
            var text = FormatBindingValue(value);
            if (bool.TryParse(text, out var boolValue))
            {
                return boolValue;
            }

            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                ? Math.Abs(number) > double.Epsilon
                : (bool?)null;
        }

        /// <summary>
        /// The component's numeric Value comes first, then its ValueText, then the bound input's
        /// DefaultValue; if none is set the result is empty.
        /// </summary>
        private static string ResolveSelectDefaultValue(UiComponentDefinition component, UiInputBindingOption inputOption)
        {
            var componentDefault = ResolveComponentDefaultValue(component);
            if (!string.IsNullOrWhiteSpace(componentDefault))
            {
                return componentDefault;
            }

            if (!string.IsNullOrWhiteSpace(component?.ValueText))
            {
                return component.ValueText;
            }

            var inputDefault = FormatBindingValue(inputOption?.DefaultValue);
            return string.IsNullOrWhiteSpace(inputDefault) ? string.Empty : inputDefault;
        }

        /// <summary>
        /// Value is a nullable number, written in the invariant culture; null gives empty.
        /// </summary>
        private static string ResolveComponentDefaultValue(UiComponentDefinition component)
        {
            return component?.Value != null ? component.Value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// An explicit OptionListId wins; otherwise the first key found in AdditionalData, in the
        /// order listed, supplies the id.
        /// </summary>
        private static string ResolveOptionListId(FeatureInputBindingDefinition binding)
        {
            if (binding == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(binding.OptionListId))
            {
                return binding.OptionListId;
            }

            return TryGetJsonProperty(
                       binding.AdditionalData,
                       out var value,
                       "optionListId",
                       "optionList",
                       "optionsRef",
                       "optionRef")
                ? FormatBindingValue(value)
                : string.Empty;
        }

        /// <summary>
        /// The outer loop runs over the names, so a name listed earlier wins whatever the
        /// dictionary's order. Keys are compared ignoring case with a linear scan, so the
        /// dictionary's own comparer does not matter.
        /// </summary>
        private static bool TryGetJsonProperty(
            IReadOnlyDictionary<string, JsonElement> values,
            out JsonElement element,
            params string[] propertyNames)
        {
            if (values != null && propertyNames != null)
            {
                foreach (var propertyName in propertyNames)
                {
                    foreach (var pair in values)
                    {
                        if (!string.Equals(pair.Key, propertyName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        element = pair.Value;
                        return true;
                    }
                }
            }

            element = default;
            return false;
        }

        /// <summary>
        /// Blank values are skipped and the next name is tried: for {"value":"","id":"7"} with
        /// names value, id, the result is "7".
        /// </summary>
        private static string GetJsonPropertyText(JsonElement element, params string[] propertyNames)
        {
            if (element.ValueKind != JsonValueKind.Object || propertyNames == null)
            {
                return string.Empty;
            }

            foreach (var propertyName in propertyNames)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var text = FormatBindingValue(property.Value);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        return text;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Pairs an editor row with the catalog that owns it, so display names and feature options
        /// can show the catalog's label and id.
        /// </summary>
        private sealed class DynamicCatalogEditorRowBinding
        {
            public DynamicCatalogEditorRowBinding(
                DynamicCatalogDefinition catalog,
                DynamicCatalogEditorRowDefinition row)
            {
                Catalog = catalog;
                Row = row;
            }

            public DynamicCatalogDefinition Catalog { get; }

            public DynamicCatalogEditorRowDefinition Row { get; }
        }
    }
}
