/*
 * Runs a warmup plan against a metadata reader and reports, for each feature, whether the values
 * it needs can still be read. Runtime queries are checked first, and any failure there escapes as
 * an exception that ends the whole run. Feature queries are then checked one request at a time: a
 * request stops at its first failing query and the feature is marked suspect instead of throwing.
 * The outcome is partial when any feature is suspect and completed otherwise, together with a
 * count of successful reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Native.RuntimeCore
{
    /// <summary>
    /// Summary of one evaluation; negative counts are clamped to 0 and null feature results are
    /// dropped.
    /// </summary>
    public sealed class ManagedMetadataWarmupEvaluationResult
    {
        public ManagedMetadataWarmupEvaluationResult(
            string state,
            string message,
            bool retryRecommended,
            int probedQueryCount,
            int preparedQueryCount,
            IReadOnlyCollection<HostFeatureWarmupResultDto> featureResults)
        {
            State = state ?? string.Empty;
            Message = message ?? string.Empty;
            RetryRecommended = retryRecommended;
            ProbedQueryCount = probedQueryCount < 0 ? 0 : probedQueryCount;
            PreparedQueryCount = preparedQueryCount < 0 ? 0 : preparedQueryCount;
            FeatureResults = (featureResults ?? Array.Empty<HostFeatureWarmupResultDto>()).Where(result => result != null).ToList();
        }

        public string State { get; }
        public string Message { get; }
        public bool RetryRecommended { get; }
        public int ProbedQueryCount { get; }
        public int PreparedQueryCount { get; }
        public IReadOnlyList<HostFeatureWarmupResultDto> FeatureResults { get; }
        /// <summary>
        /// Only the state "failed", in any casing, makes this false; Evaluate returns only
        /// "partial" or "completed", so every result it builds reports true.
        /// </summary>
        public bool Completed => !string.Equals(State, "failed", StringComparison.OrdinalIgnoreCase);
    }

    public static class ManagedMetadataWarmupEvaluator
    {
        /// <summary>
        /// A null plan is treated as empty and gives a completed result with zero probes and no
        /// features; a null reader throws ArgumentNullException before anything is read.
        /// </summary>
        public static ManagedMetadataWarmupEvaluationResult Evaluate(
            ManagedMetadataWarmupPlan plan,
            IManagedMetadataWarmupReader reader,
            CancellationToken cancellationToken)
        {
            if (reader == null)
            {
                throw new ArgumentNullException(nameof(reader));
            }

            var effectivePlan = plan ?? new ManagedMetadataWarmupPlan(
                Array.Empty<ManagedMetadataWarmupQuery>(),
                Array.Empty<ManagedFeatureWarmupRequest>());
            var probedQueryCount = 0;
            var featureResults = new List<HostFeatureWarmupResultDto>();

            // Runtime queries have no try/catch, so the first one that throws ends Evaluate with
            // that exception and no result.
            foreach (var runtimeQuery in effectivePlan.RuntimeQueries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ValidateMetadataQuery(runtimeQuery, reader, cancellationToken);
                // Only successful reads are counted: with 2 runtime queries and one feature whose
                // 3 queries fail at the second, probedQueryCount ends at 3.
                probedQueryCount++;
            }

            foreach (var featureRequest in effectivePlan.FeatureRequests)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var checkLabels = new List<string>();
                ManagedMetadataWarmupQuery failedQuery = null;
                var failureDetail = string.Empty;
                foreach (var metadataQuery in featureRequest.Queries ?? Array.Empty<ManagedMetadataWarmupQuery>())
                {
                    // The label is recorded before the query runs, so CheckLabels lists every
                    // query attempted, including the failing one, and none after it; a blank label
                    // falls back to the query text.
                    checkLabels.Add(string.IsNullOrWhiteSpace(metadataQuery.Label) ? metadataQuery.Query : metadataQuery.Label);
                    try
                    {
                        ValidateMetadataQuery(metadataQuery, reader, cancellationToken);
                        probedQueryCount++;
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
                    {
                        failedQuery = metadataQuery;
                        failureDetail = ex.Message;
                        // Later queries of this feature are not read, and failureDetail keeps this
                        // exception's message for the suspect result.
                        break;
                    }
                }

                if (failedQuery == null)
                {
                    featureResults.Add(new HostFeatureWarmupResultDto
                    {
                        FeatureId = featureRequest.FeatureId,
                        ActionId = featureRequest.ActionId,
                        Label = featureRequest.Label,
                        Status = "ready",
                        Message = "当前版本元数据校验通过。",
                        CheckLabels = checkLabels
                    });
                    continue;
                }

                featureResults.Add(new HostFeatureWarmupResultDto
                {
                    FeatureId = featureRequest.FeatureId,
                    ActionId = featureRequest.ActionId,
                    Label = featureRequest.Label,
                    Status = "suspect",
                    Message = BuildFeatureWarmupFailureMessage(featureRequest, failedQuery, failureDetail),
                    CheckLabels = checkLabels
                });
            }

            // Status is compared ignoring case; one suspect feature makes the whole run partial,
            // and neither outcome recommends a retry.
            var hasSuspectFeature = featureResults.Any(result => string.Equals(result.Status, "suspect", StringComparison.OrdinalIgnoreCase));
            if (hasSuspectFeature)
            {
                return new ManagedMetadataWarmupEvaluationResult(
                    state: "partial",
                    message: "已完成基础初始化，部分功能当前版本可能失效。",
                    retryRecommended: false,
                    probedQueryCount: probedQueryCount,
                    preparedQueryCount: 0,
                    featureResults: featureResults);
            }

            return new ManagedMetadataWarmupEvaluationResult(
                state: "completed",
                message: "后台预热完成。",
                retryRecommended: false,
                probedQueryCount: probedQueryCount,
                preparedQueryCount: 0,
                featureResults: featureResults);
        }

        /// <summary>
        /// Throws on an empty query, an unknown value type, or a required non-zero value that reads
        /// as 0; returning normally means the read passed. The type name is trimmed and lower-cased
        /// first, so " I32 " and "int32" both reach the 32-bit read.
        /// </summary>
        private static void ValidateMetadataQuery(
            ManagedMetadataWarmupQuery query,
            IManagedMetadataWarmupReader reader,
            CancellationToken cancellationToken)
        {
            if (query == null || string.IsNullOrWhiteSpace(query.Query))
            {
                throw new InvalidOperationException("metadata query is empty");
            }

            cancellationToken.ThrowIfCancellationRequested();
            var normalizedValueType = (query.ValueType ?? string.Empty).Trim().ToLowerInvariant();
            switch (normalizedValueType)
            {
                case "int32":
                case "i32":
                // Unsigned 32-bit names use the same Int32 read; only zero versus non-zero is
                // tested, so the sign of the value never matters.
                case "u32":
                case "uint32":
                {
                    var value = reader.ReadInt32Value(query.Query, cancellationToken);
                    if (query.RequireNonZero && value == 0)
                    {
                        throw new InvalidOperationException(BuildWarmupLabel(query.Label) + " resolved to 0.");
                    }
                    break;
                }
                case "int64":
                case "i64":
                case "u64":
                case "uint64":
                {
                    var value = reader.ReadUInt64Value(query.Query, cancellationToken);
                    if (query.RequireNonZero && value == 0)
                    {
                        throw new InvalidOperationException(BuildWarmupLabel(query.Label) + " resolved to 0x0.");
                    }
                    break;
                }
                default:
                    throw new InvalidOperationException("unsupported warmup valueType: " + query.ValueType);
            }
        }

        /// <summary>
        /// Joins the feature label, the failed query's label and the exception text, using fixed
        /// fallback text for any blank part; a feature "Speed" whose query "base" threw "base
        /// resolved to 0x0." gives Speed, the failure marker, then "base / base resolved to 0x0.".
        /// </summary>
        private static string BuildFeatureWarmupFailureMessage(
            ManagedFeatureWarmupRequest featureRequest,
            ManagedMetadataWarmupQuery failedQuery,
            string detail)
        {
            var featureLabel = string.IsNullOrWhiteSpace(featureRequest?.Label)
                ? "当前功能"
                : featureRequest.Label.Trim();
            var queryLabel = string.IsNullOrWhiteSpace(failedQuery?.Label)
                ? "metadata query"
                : failedQuery.Label.Trim();
            var normalizedDetail = string.IsNullOrWhiteSpace(detail)
                ? "metadata check failed"
                : detail.Trim();
            return featureLabel + " 校验未通过：" + queryLabel + " / " + normalizedDetail;
        }

        /// <summary>
        /// A blank label becomes "managed warmup" so the zero-value messages still name something.
        /// </summary>
        private static string BuildWarmupLabel(string label)
        {
            return string.IsNullOrWhiteSpace(label) ? "managed warmup" : label.Trim();
        }
    }
}
