/*
 * Builds host routes from a product's execution definition, taking either the packed document or
 * the source document, and turns feature actions and dynamic catalog editor rows into a flat list
 * of feature routes plus one route per catalog. Both document shapes follow the same path: action
 * routes come first, then catalog rows whose prefix settings are present add extra feature routes,
 * skipping feature ids already taken. Catalog settings come from a runtime configuration object
 * for packs and from the loose AdditionalData JSON map for source documents. For a whole product,
 * feature routes without their own licence gate then get the product's default gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Contracts.Packs;

public static class ExecPackHostRouteProjector
{
    /// <summary>
    /// Keys looked up in a source catalog's AdditionalData map; the pack path reads the same
    /// settings from typed configuration properties instead.
    /// </summary>
    private const string RouteActionIdPrefixPropertyName = "routeActionIdPrefix";
    private const string RouteTriggerModePropertyName = "routeTriggerMode";
    private const string RouteRequiresAttachPropertyName = "routeRequiresAttach";
    private const string RouteLicenseGatePropertyName = "routeLicenseGate";
    private const string RouteHiddenInputIdsPropertyName = "routeHiddenInputIds";

    /// <summary>
    /// A null product gives the shared empty projection, and no default gate is applied.
    /// </summary>
    public static ExecPackHostRouteProjection Project(ProductDefinition product)
    {
        if (product == null)
        {
            return ExecPackHostRouteProjection.Empty;
        }

        // When both are present, the packed document wins and the source document is ignored.
        var projection = product.ExecPack == null
            ? Project(product.ExecSource)
            : Project(product.ExecPack);
        // The default gate is applied only after projection, so it reaches action routes and
        // catalog-derived routes alike.
        return ApplyDefaultLicenseGate(projection, ProductLicenseModes.ResolveDefaultGate(product));
    }

    public static ExecPackHostRouteProjection Project(ExecPackDocument execPack)
    {
        if (execPack == null)
        {
            return ExecPackHostRouteProjection.Empty;
        }

        // Actions with a null entry or a blank feature id are dropped entirely; the remaining
        // fields are copied as they are, even when blank.
        var featureRoutes = (execPack.FeatureActions ?? new List<ExecPackFeatureAction>())
            .Where(action => action != null && !string.IsNullOrWhiteSpace(action.FeatureId))
            .Select(action => new ExecPackFeatureRoute(
                action.FeatureId,
                action.ActionId,
                action.TriggerMode,
                action.SideEffectLevel,
                action.RequiresAttach,
                action.LicenseGate,
                (action.Inputs ?? new List<ExecPackInputBinding>())
                    .Where(input => input != null && (input.ExecutionInput ?? true) && !string.IsNullOrWhiteSpace(input.ProductInputId))
                    .Select(input => input.ProductInputId)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .ToList();
        // Existing action feature ids are passed in so that a catalog row never adds a second
        // route for a feature that already has an action.
        featureRoutes.AddRange(CreateDynamicCatalogFeatureRoutes(execPack, execPack.DynamicCatalogs, featureRoutes.Select(route => route.FeatureId)));
        // Every catalog with an id gets a catalog route, whether or not its prefix setting lets it
        // add feature routes.
        var dynamicCatalogRoutes = (execPack.DynamicCatalogs ?? new List<ExecPackDynamicCatalog>())
            .Where(catalog => catalog != null && !string.IsNullOrWhiteSpace(catalog.Id))
            .Select(catalog =>
            {
                var configuration = GetDynamicCatalogRuntimeConfiguration(execPack, catalog);
                // The hidden input ids are put first in every editor row's input list for this
                // catalog.
                var hiddenInputIds = ReadStringArray(configuration?.RouteHiddenInputIds).ToList();
                return new ExecPackDynamicCatalogRoute(
                    catalog.Id,
                    configuration?.ProviderId ?? string.Empty,
                    catalog.Runtime,
                    catalog.Editor,
                    (catalog.EditorRows ?? new List<ExecPackDynamicCatalogEditorRow>())
                        .Select(row => new ExecPackDynamicCatalogEditorRoute(
                            row?.Key,
                            row?.FeatureId,
                            row?.Layout,
                            BuildDynamicCatalogRouteInputIds(
                                hiddenInputIds,
                                row?.Fields)))
                        .ToList());
            })
            .ToList();
        // Feature routes are ordered with action routes before catalog-derived ones.
        return new ExecPackHostRouteProjection(featureRoutes, dynamicCatalogRoutes);
    }

    /// <summary>
    /// Returns a copy in which only blank feature-route gates are replaced; catalog routes are
    /// passed on unchanged.
    /// </summary>
    private static ExecPackHostRouteProjection ApplyDefaultLicenseGate(
        ExecPackHostRouteProjection projection,
        string defaultLicenseGate)
    {
        // A blank default leaves the projection as it is rather than stamping an empty gate; a
        // null projection becomes the empty one.
        if (projection == null || string.IsNullOrWhiteSpace(defaultLicenseGate))
        {
            return projection ?? ExecPackHostRouteProjection.Empty;
        }

        // Null routes are dropped here, so the result's list holds no nulls even if the input did.
        var featureRoutes = (projection.FeatureRoutes ?? Array.Empty<ExecPackFeatureRoute>())
            .Select(route => route == null
                ? null
                : new ExecPackFeatureRoute(
                    route.FeatureId,
                    route.ActionId,
                    route.TriggerMode,
                    route.SideEffectLevel,
                    route.RequiresAttach,
                    string.IsNullOrWhiteSpace(route.LicenseGate)
                        ? defaultLicenseGate
                        : route.LicenseGate,
                    route.InputIds))
            .Where(route => route != null)
            .ToList();
        // FeatureRoutes and DynamicCatalogRoutes in the result hold the mapped list and the
        // incoming catalog routes.
        return new ExecPackHostRouteProjection(
            featureRoutes,
            projection.DynamicCatalogRoutes);
    }

    /// <summary>
    /// Mirrors the pack overload, with the catalog provider id and route settings read from
    /// AdditionalData rather than from a runtime configuration.
    /// </summary>
    public static ExecPackHostRouteProjection Project(ExecSourceDocument execSource)
    {
        if (execSource == null)
        {
            return ExecPackHostRouteProjection.Empty;
        }

        var featureRoutes = (execSource.FeatureActions ?? new List<FeatureActionDefinition>())
            .Where(action => action != null && !string.IsNullOrWhiteSpace(action.FeatureId))
            .Select(action => new ExecPackFeatureRoute(
                action.FeatureId,
                action.ActionId,
                action.TriggerMode,
                action.SideEffectLevel,
                action.RequiresAttach,
                action.LicenseGate,
                (action.InputBindings ?? new List<FeatureInputBindingDefinition>())
                    .Where(input => input != null && (input.ExecutionInput ?? true) && !string.IsNullOrWhiteSpace(input.ProductInputId))
                    .Select(input => input.ProductInputId)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .ToList();
        // This overload takes no document, because the source catalogs carry their settings
        // inline.
        featureRoutes.AddRange(CreateDynamicCatalogFeatureRoutes(execSource.DynamicCatalogs, featureRoutes.Select(route => route.FeatureId)));
        var dynamicCatalogRoutes = (execSource.DynamicCatalogs ?? new List<DynamicCatalogDefinition>())
            .Where(catalog => catalog != null && !string.IsNullOrWhiteSpace(catalog.Id))
            .Select(catalog =>
            {
                // A missing key or a non-array value yields no hidden inputs rather than an error.
                var hiddenInputIds = ReadStringArray(catalog?.AdditionalData, RouteHiddenInputIdsPropertyName).ToList();
                return new ExecPackDynamicCatalogRoute(
                    catalog.Id,
                    ReadString(catalog?.AdditionalData, "providerId"),
                    catalog.Runtime,
                    catalog.Editor,
                    (catalog.EditorRows ?? new List<DynamicCatalogEditorRowDefinition>())
                        .Select(row => new ExecPackDynamicCatalogEditorRoute(
                            row?.Key,
                            row?.FeatureId,
                            row?.Layout,
                            BuildDynamicCatalogRouteInputIds(
                                hiddenInputIds,
                                row?.Fields)))
                        .ToList());
            })
            .ToList();
        return new ExecPackHostRouteProjection(featureRoutes, dynamicCatalogRoutes);
    }

    /// <summary>
    /// The set is shared across all catalogs, so when two catalogs list the same feature id, only
    /// the first catalog to list it adds a route.
    /// </summary>
    private static IReadOnlyList<ExecPackFeatureRoute> CreateDynamicCatalogFeatureRoutes(
        ExecPackDocument execPack,
        IEnumerable<ExecPackDynamicCatalog> catalogs,
        IEnumerable<string> existingFeatureIds)
    {
        // Case-insensitive, so "Speed" from an action blocks a catalog row with "speed".
        var featureIds = new HashSet<string>(existingFeatureIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var routes = new List<ExecPackFeatureRoute>();
        foreach (var catalog in catalogs ?? Array.Empty<ExecPackDynamicCatalog>())
        {
            // A null catalog or document gives an empty configuration, which has no prefix and so
            // skips the catalog.
            var configuration = GetDynamicCatalogRuntimeConfiguration(execPack, catalog);
            if (!TryReadDynamicCatalogRouteSettings(
                    configuration,
                    out var actionIdPrefix,
                    out var triggerMode,
                    out var requiresAttach,
                    out var licenseGate,
                    out var hiddenInputIds))
            {
                continue;
            }

            foreach (var row in catalog.EditorRows ?? new List<ExecPackDynamicCatalogEditorRow>())
            {
                // Rows with a blank feature id are skipped silently, as are rows whose feature
                // already has a route.
                if (string.IsNullOrWhiteSpace(row?.FeatureId) || featureIds.Contains(row.FeatureId))
                {
                    continue;
                }

                // Catalog-derived routes always have an empty side-effect level, because no
                // per-row value exists to copy.
                routes.Add(new ExecPackFeatureRoute(
                    row.FeatureId,
                    BuildDynamicCatalogActionId(actionIdPrefix, row.FeatureId),
                    triggerMode,
                    string.Empty,
                    requiresAttach,
                    licenseGate,
                    BuildDynamicCatalogRouteInputIds(hiddenInputIds, row.Fields)));
                // The id is recorded straight away so that a later duplicate row in the same
                // catalog is also skipped.
                featureIds.Add(row.FeatureId);
            }
        }

        return routes;
    }

    /// <summary>
    /// Never returns null, so callers may read properties without checks; the actual settings come
    /// from ExecPackLocalExecutionProtector.
    /// </summary>
    private static ExecPackDynamicCatalogRuntimeConfiguration GetDynamicCatalogRuntimeConfiguration(
        ExecPackDocument execPack,
        ExecPackDynamicCatalog catalog)
    {
        if (execPack == null || catalog == null)
        {
            return new ExecPackDynamicCatalogRuntimeConfiguration();
        }

        return ExecPackLocalExecutionProtector.UnprotectDynamicCatalogConfiguration(execPack, catalog)
            ?? new ExecPackDynamicCatalogRuntimeConfiguration();
    }

    private static IReadOnlyList<ExecPackFeatureRoute> CreateDynamicCatalogFeatureRoutes(
        IEnumerable<DynamicCatalogDefinition> catalogs,
        IEnumerable<string> existingFeatureIds)
    {
        var featureIds = new HashSet<string>(existingFeatureIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        var routes = new List<ExecPackFeatureRoute>();
        foreach (var catalog in catalogs ?? Array.Empty<DynamicCatalogDefinition>())
        {
            if (!TryReadDynamicCatalogRouteSettings(
                    catalog?.AdditionalData,
                    out var actionIdPrefix,
                    out var triggerMode,
                    out var requiresAttach,
                    out var licenseGate,
                    out var hiddenInputIds))
            {
                continue;
            }

            foreach (var row in catalog.EditorRows ?? new List<DynamicCatalogEditorRowDefinition>())
            {
                if (string.IsNullOrWhiteSpace(row?.FeatureId) || featureIds.Contains(row.FeatureId))
                {
                    continue;
                }

                routes.Add(new ExecPackFeatureRoute(
                    row.FeatureId,
                    BuildDynamicCatalogActionId(actionIdPrefix, row.FeatureId),
                    triggerMode,
                    string.Empty,
                    requiresAttach,
                    licenseGate,
                    BuildDynamicCatalogRouteInputIds(hiddenInputIds, row.Fields)));
                featureIds.Add(row.FeatureId);
            }
        }

        return routes;
    }

    /// <summary>
    /// Returns false only when the action id prefix is blank; all out values are still set, with
    /// missing ones read as empty, false or an empty list.
    /// </summary>
    private static bool TryReadDynamicCatalogRouteSettings(
        ExecPackDynamicCatalogRuntimeConfiguration configuration,
        out string actionIdPrefix,
        out string triggerMode,
        out bool requiresAttach,
        out string licenseGate,
        out IReadOnlyList<string> hiddenInputIds)
    {
        actionIdPrefix = configuration?.RouteActionIdPrefix ?? string.Empty;
        triggerMode = configuration?.RouteTriggerMode ?? string.Empty;
        requiresAttach = configuration?.RouteRequiresAttach ?? false;
        licenseGate = configuration?.RouteLicenseGate ?? string.Empty;
        hiddenInputIds = ReadStringArray(configuration?.RouteHiddenInputIds).ToList();
        if (string.IsNullOrWhiteSpace(actionIdPrefix))
        {
            return false;
        }

        // A missing trigger mode falls back to "apply", so every catalog-derived route has a mode.
        if (string.IsNullOrWhiteSpace(triggerMode))
        {
            triggerMode = "apply";
        }

        return true;
    }

    /// <summary>
    /// Same rules as the configuration overload, but reads each setting from the JSON map through
    /// the lenient ReadString and ReadBoolean helpers.
    /// </summary>
    private static bool TryReadDynamicCatalogRouteSettings(
        IReadOnlyDictionary<string, JsonElement> additionalData,
        out string actionIdPrefix,
        out string triggerMode,
        out bool requiresAttach,
        out string licenseGate,
        out IReadOnlyList<string> hiddenInputIds)
    {
        actionIdPrefix = ReadString(additionalData, RouteActionIdPrefixPropertyName);
        triggerMode = ReadString(additionalData, RouteTriggerModePropertyName);
        requiresAttach = ReadBoolean(additionalData, RouteRequiresAttachPropertyName);
        licenseGate = ReadString(additionalData, RouteLicenseGatePropertyName);
        hiddenInputIds = ReadStringArray(additionalData, RouteHiddenInputIdsPropertyName).ToList();
        if (string.IsNullOrWhiteSpace(actionIdPrefix))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(triggerMode))
        {
            triggerMode = "apply";
        }

        return true;
    }

    /// <summary>
    /// Lazy iterator; a null or non-array element yields nothing, and non-string or blank items are
    /// skipped without error.
    /// </summary>
    private static IEnumerable<string> ReadStringArray(JsonElement? element)
    {
        if (element == null || element.Value.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var item in element.Value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var value = item.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                yield return value;
            }
        }
    }

    /// <summary>
    /// Example: prefix " catalog.items.. " and feature " sword " give "catalog.items.sword":
    /// trimming and removing every trailing dot means the separator is never doubled.
    /// </summary>
    private static string BuildDynamicCatalogActionId(string actionIdPrefix, string featureId)
    {
        return (actionIdPrefix ?? string.Empty).Trim().TrimEnd('.') + "." + (featureId ?? string.Empty).Trim();
    }

    /// <summary>
    /// Hidden ids come first, then field input ids; blanks and null fields are dropped, and
    /// duplicates are removed case-insensitively. Example: hidden ["slot"] with fields "Slot",
    /// "count" and null gives ["slot", "count"].
    /// </summary>
    private static IReadOnlyList<string> BuildDynamicCatalogRouteInputIds(
        IEnumerable<string> hiddenInputIds,
        IEnumerable<ExecPackDynamicCatalogEditorField> fields)
    {
        return (hiddenInputIds ?? Array.Empty<string>())
            .Concat((fields ?? new List<ExecPackDynamicCatalogEditorField>()).Select(field => field?.InputId ?? string.Empty))
            .Where(inputId => !string.IsNullOrWhiteSpace(inputId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static IReadOnlyList<string> BuildDynamicCatalogRouteInputIds(
        IEnumerable<string> hiddenInputIds,
        IEnumerable<DynamicCatalogEditorFieldDefinition> fields)
    {
        return (hiddenInputIds ?? Array.Empty<string>())
            .Concat((fields ?? new List<DynamicCatalogEditorFieldDefinition>()).Select(field => field?.InputId ?? string.Empty))
            .Where(inputId => !string.IsNullOrWhiteSpace(inputId))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Never returns null: a missing map, a missing key, null, object or array all give an empty
    /// string.
    /// </summary>
    internal static string ReadString(
        IReadOnlyDictionary<string, JsonElement> additionalData,
        string propertyName)
    {
        if (additionalData == null || string.IsNullOrWhiteSpace(propertyName) || !additionalData.TryGetValue(propertyName, out var element))
        {
            return string.Empty;
        }

        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return element.GetString() ?? string.Empty;
            // Number and boolean values are turned into their text, so a numeric prefix or gate is
            // still accepted.
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                return element.ToString();
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Real JSON booleans are used directly; any other value is false unless its text parses as a
    /// boolean.
    /// </summary>
    private static bool ReadBoolean(
        IReadOnlyDictionary<string, JsonElement> additionalData,
        string propertyName)
    {
        if (additionalData == null || string.IsNullOrWhiteSpace(propertyName) || !additionalData.TryGetValue(propertyName, out var element))
        {
            return false;
        }

        if (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
        {
            return element.GetBoolean();
        }

        // A string such as "TRUE" parses as true, while "yes" or the number 1 give false.
        return bool.TryParse(ReadString(additionalData, propertyName), out var parsed) && parsed;
    }

    /// <summary>
    /// The map-based twin of the element reader above, with the same skipping rules.
    /// </summary>
    private static IEnumerable<string> ReadStringArray(
        IReadOnlyDictionary<string, JsonElement> additionalData,
        string propertyName)
    {
        if (additionalData == null ||
            string.IsNullOrWhiteSpace(propertyName) ||
            !additionalData.TryGetValue(propertyName, out var element) ||
            element.ValueKind != JsonValueKind.Array)
        {
            yield break;
        }

        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var value = item.GetString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                yield return value;
            }
        }
    }
}
