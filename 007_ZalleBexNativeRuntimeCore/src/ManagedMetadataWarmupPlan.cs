/*
 * Immutable input for the metadata warmup: a plan holds runtime-wide queries plus per-feature
 * requests, each request bundling the queries one feature depends on. Every constructor turns null
 * strings into empty ones and drops null list entries, so the evaluator can walk every list
 * without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalleBex.Native.RuntimeCore
{
    /// <summary>
    /// Describes one value the warmup reads; ValueType selects which reader call is made and must
    /// be one of the type names the evaluator accepts, otherwise that query fails.
    /// </summary>
    public sealed class ManagedMetadataWarmupQuery
    {
        public ManagedMetadataWarmupQuery(
            string label,
            string query,
            string valueType,
            bool requireNonZero = false)
        {
            Label = label ?? string.Empty;
            Query = query ?? string.Empty;
            ValueType = valueType ?? string.Empty;
            // When true, a read that returns exactly 0 counts as a failure instead of a pass.
            RequireNonZero = requireNonZero;
        }

        public string Label { get; }
        public string Query { get; }
        public string ValueType { get; }
        public bool RequireNonZero { get; }
    }

    public sealed class ManagedFeatureWarmupRequest
    {
        public ManagedFeatureWarmupRequest(
            string featureId,
            string actionId,
            string label,
            IReadOnlyCollection<ManagedMetadataWarmupQuery> queries)
        {
            FeatureId = featureId ?? string.Empty;
            ActionId = actionId ?? string.Empty;
            Label = label ?? string.Empty;
            // Copies the input into a new list with nulls filtered out; a null collection gives an
            // empty list, and a request with no queries is later reported ready.
            Queries = (queries ?? Array.Empty<ManagedMetadataWarmupQuery>()).Where(query => query != null).ToList();
        }

        public string FeatureId { get; }
        public string ActionId { get; }
        public string Label { get; }
        public IReadOnlyList<ManagedMetadataWarmupQuery> Queries { get; }
    }

    public sealed class ManagedMetadataWarmupPlan
    {
        public ManagedMetadataWarmupPlan(
            IReadOnlyCollection<ManagedMetadataWarmupQuery> runtimeQueries,
            IReadOnlyCollection<ManagedFeatureWarmupRequest> featureRequests)
        {
            RuntimeQueries = (runtimeQueries ?? Array.Empty<ManagedMetadataWarmupQuery>()).Where(query => query != null).ToList();
            FeatureRequests = (featureRequests ?? Array.Empty<ManagedFeatureWarmupRequest>()).Where(request => request != null).ToList();
        }

        public IReadOnlyList<ManagedMetadataWarmupQuery> RuntimeQueries { get; }
        public IReadOnlyList<ManagedFeatureWarmupRequest> FeatureRequests { get; }
    }
}
