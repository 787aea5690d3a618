/*
 * The routes that ExecPackHostRouteProjector derives from a product: one per feature that the host
 * can run, and one per dynamic catalog with its editor rows. Routes are immutable; null strings and
 * lists become empty. The projection indexes both kinds by id, ignoring case, with the first route
 * for an id winning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZalleBex.Contracts.Packs
{
    public sealed class ExecPackHostRouteProjection
    {
        public ExecPackHostRouteProjection(
            IEnumerable<ExecPackFeatureRoute> featureRoutes,
            IEnumerable<ExecPackDynamicCatalogRoute> dynamicCatalogRoutes)
        {
            FeatureRoutes = (featureRoutes ?? Array.Empty<ExecPackFeatureRoute>()).Where(route => route != null).ToList();
            DynamicCatalogRoutes = (dynamicCatalogRoutes ?? Array.Empty<ExecPackDynamicCatalogRoute>()).Where(route => route != null).ToList();
            FeatureRoutesById = IndexById(FeatureRoutes, route => route.FeatureId);
            DynamicCatalogRoutesById = IndexById(DynamicCatalogRoutes, route => route.CatalogId);
        }

        public static ExecPackHostRouteProjection Empty { get; } =
            new ExecPackHostRouteProjection(Array.Empty<ExecPackFeatureRoute>(), Array.Empty<ExecPackDynamicCatalogRoute>());

        public IReadOnlyList<ExecPackFeatureRoute> FeatureRoutes { get; }

        public IReadOnlyList<ExecPackDynamicCatalogRoute> DynamicCatalogRoutes { get; }

        public IReadOnlyDictionary<string, ExecPackFeatureRoute> FeatureRoutesById { get; }

        public IReadOnlyDictionary<string, ExecPackDynamicCatalogRoute> DynamicCatalogRoutesById { get; }

        private static IReadOnlyDictionary<string, TRoute> IndexById<TRoute>(IEnumerable<TRoute> routes, Func<TRoute, string> idSelector)
        {
            var index = new Dictionary<string, TRoute>(StringComparer.OrdinalIgnoreCase);
            foreach (var route in routes)
            {
                string id = idSelector(route);
                if (!string.IsNullOrWhiteSpace(id) && !index.ContainsKey(id))
                {
                    index.Add(id, route);
                }
            }

            return index;
        }
    }

    public sealed class ExecPackFeatureRoute
    {
        /// <summary>
        /// A null requiresAttach counts as false.
        /// </summary>
        public ExecPackFeatureRoute(
            string featureId,
            string actionId,
            string triggerMode,
            string sideEffectLevel,
            bool? requiresAttach,
            string licenseGate,
            IEnumerable<string> inputIds)
        {
            FeatureId = featureId ?? string.Empty;
            ActionId = actionId ?? string.Empty;
            TriggerMode = triggerMode ?? string.Empty;
            SideEffectLevel = sideEffectLevel ?? string.Empty;
            RequiresAttach = requiresAttach ?? false;
            LicenseGate = licenseGate ?? string.Empty;
            InputIds = (inputIds ?? Array.Empty<string>()).ToList();
        }

        public string FeatureId { get; }

        public string ActionId { get; }

        public string TriggerMode { get; }

        public string SideEffectLevel { get; }

        public bool RequiresAttach { get; }

        public string LicenseGate { get; }

        public IReadOnlyList<string> InputIds { get; }

        /// <summary>
        /// True when the route names the host action it runs.
        /// </summary>
        public bool HasStableActionRoute => !string.IsNullOrWhiteSpace(ActionId);
    }

    public sealed class ExecPackDynamicCatalogRoute
    {
        public ExecPackDynamicCatalogRoute(
            string catalogId,
            string providerId,
            JsonElement? runtime,
            JsonElement? editor,
            IEnumerable<ExecPackDynamicCatalogEditorRoute> editorRoutes)
        {
            CatalogId = catalogId ?? string.Empty;
            ProviderId = providerId ?? string.Empty;
            Runtime = runtime;
            Editor = editor;
            EditorRoutes = (editorRoutes ?? Array.Empty<ExecPackDynamicCatalogEditorRoute>()).Where(route => route != null).ToList();
        }

        public string CatalogId { get; }

        public string ProviderId { get; }

        public JsonElement? Runtime { get; }

        public JsonElement? Editor { get; }

        public IReadOnlyList<ExecPackDynamicCatalogEditorRoute> EditorRoutes { get; }

        /// <summary>
        /// The distinct non-blank feature ids of the editor rows, in row order.
        /// </summary>
        public IReadOnlyList<string> FeatureIds =>
            EditorRoutes
                .Select(route => route.FeatureId)
                .Where(featureId => !string.IsNullOrWhiteSpace(featureId))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
    }

    public sealed class ExecPackDynamicCatalogEditorRoute
    {
        public ExecPackDynamicCatalogEditorRoute(
            string key,
            string featureId,
            string layout,
            IEnumerable<string> inputIds)
        {
            Key = key ?? string.Empty;
            FeatureId = featureId ?? string.Empty;
            Layout = layout ?? string.Empty;
            InputIds = (inputIds ?? Array.Empty<string>()).ToList();
        }

        public string Key { get; }

        public string FeatureId { get; }

        public string Layout { get; }

        public IReadOnlyList<string> InputIds { get; }
    }
}
