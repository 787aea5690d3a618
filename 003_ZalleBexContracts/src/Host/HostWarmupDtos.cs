/*
 * Results of the host's initialization warm-up: per feature, whether its runtime checks passed,
 * and for the whole product a state (completed, partial or failed) with a message and whether a retry
 * may help. Warm-up modules return HostInitializationWarmupResult; the client receives the summary
 * under the warmupSummary result key.
 */
using System.Collections.Generic;

namespace ZalleBex.Contracts.Host
{
    public sealed class HostFeatureWarmupResultDto
    {
        public string FeatureId { get; set; } = string.Empty;

        public string ActionId { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public List<string> CheckLabels { get; set; } = new List<string>();
    }

    public sealed class HostInitializationWarmupSummaryDto
    {
        public string State { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Null when the host gives no advice; the client then decides from State.
        /// </summary>
        public bool? RetryRecommended { get; set; }

        /// <summary>
        /// Per-feature verdicts; the Shell marks suspect or unavailable features from them.
        /// </summary>
        public List<HostFeatureWarmupResultDto> FeatureResults { get; set; } = new List<HostFeatureWarmupResultDto>();
    }

    public sealed class HostInitializationWarmupResult
    {
        public string State { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public bool RetryRecommended { get; set; }

        public List<HostFeatureWarmupResultDto> FeatureResults { get; set; } = new List<HostFeatureWarmupResultDto>();
    }
}
