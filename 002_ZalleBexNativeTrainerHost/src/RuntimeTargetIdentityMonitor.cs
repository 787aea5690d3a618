/*
 * Tracks the identity of each external target and logs when it first becomes readable, when it
 * changes, and when reads keep failing. Each distinct identity query and value type shares one
 * state record and a monitor id, both held in a dictionary under a single lock. Observe looks up
 * or creates that record, and may return the last result if it is fresh enough. Otherwise it calls
 * the injected reader and updates the record. ObserveUnique forces a fresh read once per distinct
 * key, and Clear drops every record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalleBex.Contracts.Host;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.TrainerHost
{
    internal sealed class RuntimeTargetIdentityMonitor
    {
        /// <summary>
        /// Delegate that performs the real read. It is called while syncRoot is held, so reads for
        /// all keys run one at a time.
        /// </summary>
        private readonly TryReadRuntimeTargetIdentity reader;
        /// <summary>
        /// A negative duration is clamped to zero in the constructor. With zero, a cached result is
        /// reused only when no time has passed since the last read.
        /// </summary>
        private readonly TimeSpan cacheDuration;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Keyed by the string from BuildMonitorKey, compared ordinally. Entries are created on
        /// first observation and removed only by Clear.
        /// </summary>
        private readonly Dictionary<string, RuntimeTargetIdentityState> statesByKey = new Dictionary<string, RuntimeTargetIdentityState>(StringComparer.Ordinal);
        /// <summary>
        /// Clear never resets this counter, so monitor ids stay unique for the instance's lifetime,
        /// even after a clear.
        /// </summary>
        private int nextMonitorId;

        public RuntimeTargetIdentityMonitor(TryReadRuntimeTargetIdentity reader, TimeSpan cacheDuration)
        {
            this.reader = reader ?? throw new ArgumentNullException(nameof(reader));
            this.cacheDuration = cacheDuration < TimeSpan.Zero ? TimeSpan.Zero : cacheDuration;
        }

        /// <summary>
        /// Returns an observation for the target that maintenance describes. With allowCached true
        /// and a read inside cacheDuration, the stored result is returned without calling the
        /// reader.
        /// </summary>
        public RuntimeTargetIdentityObservation Observe(HostActionMaintenanceDto maintenance, bool allowCached)
        {
            string key = BuildMonitorKey(maintenance);
            // A null maintenance or a blank IdentityQuery yields an empty, unsuccessful
            // observation. No state record is created for it.
            if (string.IsNullOrWhiteSpace(key))
            {
                return new RuntimeTargetIdentityObservation(
                    string.Empty,
                    string.Empty,
                    false,
                    string.Empty,
                    string.Empty,
                    false,
                    "identityQuery 为空。",
                    false);
            }

            // The whole lookup, read and update sequence runs under the lock, so two callers with
            // the same key cannot interleave state changes.
            lock (syncRoot)
            {
                RuntimeTargetIdentityState state;
                if (!statesByKey.TryGetValue(key, out state))
                {
                    state = new RuntimeTargetIdentityState("target-" + (++nextMonitorId).ToString(CultureInfo.InvariantCulture));
                    statesByKey[key] = state;
                }

                DateTime now = DateTime.UtcNow;
                if (allowCached
                    && state.HasRead
                    && now - state.LastReadAtUtc <= cacheDuration)
                {
                    // A cached result reports changed as false and fromCache as true. Its previous
                    // identity is the currently stored identity.
                    return CreateObservation(key, state, false, state.LastError, true);
                }

                // Captured before the read so that change detection and the returned observation
                // can refer to the prior value.
                string previousIdentity = state.Identity;
                bool previousSucceeded = state.LastReadSucceeded;
                string identity;
                string error;
                bool success;
                try
                {
                    success = reader(maintenance, out identity, out error);
                }
                catch (Exception ex)
                {
                    success = false;
                    identity = string.Empty;
                    // An exception thrown by the reader is treated as a failed read. Its innermost
                    // message becomes the error.
                    error = ex.GetBaseException()?.Message ?? ex.Message;
                }

                // The read time is stamped on success and failure alike, so a cached failure is
                // also reused within cacheDuration.
                state.HasRead = true;
                state.LastReadAtUtc = now;
                if (success)
                {
                    bool hadIdentity = state.HasIdentity;
                    // The first successful read is never reported as a change, because HasIdentity
                    // starts false. A failed read does not clear Identity, so after a failure the
                    // new value is still compared with the last good identity.
                    bool identityChanged = hadIdentity
                        && !string.Equals(state.Identity, identity ?? string.Empty, StringComparison.Ordinal);
                    int previousFailureCount = state.ConsecutiveFailureCount;
                    state.LastReadSucceeded = true;
                    state.LastError = string.Empty;
                    state.ConsecutiveFailureCount = 0;
                    state.HasIdentity = true;
                    state.Identity = identity ?? string.Empty;
                    // LastReadSucceeded starts false, so the first success logs "ready" with
                    // recoveredFailures=0. A success after failures reports how many failures were
                    // recovered from.
                    if (!previousSucceeded)
                    {
                        ZalleBexTraceWriter.Write(
                            "RuntimeTargetIdentityMonitor",
                            "event=target-monitor-ready monitor=" + state.MonitorId
                            + " recoveredFailures=" + previousFailureCount.ToString(CultureInfo.InvariantCulture)
                            + " identity=" + state.Identity);
                    }

                    if (identityChanged)
                    {
                        ZalleBexTraceWriter.Write(
                            "RuntimeTargetIdentityMonitor",
                            "event=target-identity-changed monitor=" + state.MonitorId
                            + " previousIdentity=" + previousIdentity
                            + " identity=" + state.Identity);
                    }

                    return new RuntimeTargetIdentityObservation(
                        key,
                        state.MonitorId,
                        true,
                        state.Identity,
                        previousIdentity,
                        identityChanged,
                        string.Empty,
                        false);
                }

                state.LastReadSucceeded = false;
                state.LastError = error ?? string.Empty;
                // The stored Identity is left untouched on failure, but the returned observation
                // reports an empty identity.
                state.ConsecutiveFailureCount++;
                // Repeated failures are logged only at counts 1, 2, 4, 8 and so on, which keeps
                // the log from flooding.
                if (ShouldLogFailure(state.ConsecutiveFailureCount))
                {
                    ZalleBexTraceWriter.Write(
                        "RuntimeTargetIdentityMonitor",
                        "event=target-monitor-unavailable severity=transient monitor=" + state.MonitorId
                        + " consecutiveFailures=" + state.ConsecutiveFailureCount.ToString(CultureInfo.InvariantCulture)
                        + " message=" + state.LastError);
                }

                return new RuntimeTargetIdentityObservation(
                    key,
                    state.MonitorId,
                    false,
                    string.Empty,
                    previousIdentity,
                    false,
                    state.LastError,
                    false);
            }
        }

        /// <summary>
        /// Deduplicates the inputs by monitor key and reads each key once, always fresh. The result
        /// maps each key to its observation.
        /// </summary>
        public IReadOnlyDictionary<string, RuntimeTargetIdentityObservation> ObserveUnique(IEnumerable<HostActionMaintenanceDto> maintenances)
        {
            Dictionary<string, RuntimeTargetIdentityObservation> results
                = new Dictionary<string, RuntimeTargetIdentityObservation>(StringComparer.Ordinal);
            // Null entries are skipped, and so are groups whose key is blank. Only the first
            // maintenance of each group is passed to the reader.
            foreach (HostActionMaintenanceDto maintenance in (maintenances ?? Array.Empty<HostActionMaintenanceDto>())
                .Where(value => value != null)
                .GroupBy(BuildMonitorKey, StringComparer.Ordinal)
                .Where(group => !string.IsNullOrWhiteSpace(group.Key))
                .Select(group => group.First()))
            {
                RuntimeTargetIdentityObservation observation = Observe(maintenance, false);
                results[observation.MonitorKey] = observation;
            }

            return results;
        }

        /// <summary>
        /// Removes every record, so the next observation of any key starts as a first read with a
        /// new monitor id.
        /// </summary>
        public void Clear(string reason)
        {
            int count;
            lock (syncRoot)
            {
                count = statesByKey.Count;
                statesByKey.Clear();
            }

            // The log is written outside the lock, and only when at least one record was removed.
            if (count > 0)
            {
                ZalleBexTraceWriter.Write(
                    "RuntimeTargetIdentityMonitor",
                    "event=target-monitors-cleared count=" + count.ToString(CultureInfo.InvariantCulture)
                    + " reason=" + (reason ?? string.Empty));
            }
        }

        /// <summary>
        /// The key is the trimmed query and the trimmed, lower-cased value type, joined by a
        /// newline. For example, query " hp " with type "Int32" gives "hp\nint32", so case and
        /// spacing differences in the type share one monitor.
        /// </summary>
        public static string BuildMonitorKey(HostActionMaintenanceDto maintenance)
        {
            if (maintenance == null || string.IsNullOrWhiteSpace(maintenance.IdentityQuery))
            {
                return string.Empty;
            }

            return maintenance.IdentityQuery.Trim()
                + "\n" + (maintenance.IdentityValueType ?? string.Empty).Trim().ToLowerInvariant();
        }

        private static RuntimeTargetIdentityObservation CreateObservation(
            string monitorKey,
            RuntimeTargetIdentityState state,
            bool changed,
            string error,
            bool fromCache)
        {
            return new RuntimeTargetIdentityObservation(
                monitorKey,
                state.MonitorId,
                state.LastReadSucceeded,
                state.LastReadSucceeded ? state.Identity : string.Empty,
                state.Identity,
                changed,
                error,
                fromCache);
        }

        private static bool ShouldLogFailure(int count)
        {
            // The bit test is true only for powers of two. For count 4, 4 & 3 is 0, so it logs;
            // for count 6, 6 & 5 is 4, so it does not.
            return count == 1 || (count & (count - 1)) == 0;
        }

        private sealed class RuntimeTargetIdentityState
        {
            public RuntimeTargetIdentityState(string monitorId)
            {
                MonitorId = monitorId ?? string.Empty;
            }

            public string MonitorId { get; }
            public bool HasRead { get; set; }
            public DateTime LastReadAtUtc { get; set; }
            public bool LastReadSucceeded { get; set; }
            public bool HasIdentity { get; set; }
            public int ConsecutiveFailureCount { get; set; }
            public string Identity { get; set; } = string.Empty;
            public string LastError { get; set; } = string.Empty;
        }
    }
}
