/*
 * Accepts time-limited leases (runtime passes, execution-key envelopes) against a clock that cannot
 * run backwards: the first check anchors the wall clock to a Stopwatch, and later checks use the
 * later of the wall clock and the anchored Stopwatch time. A lease id once accepted keeps its
 * issue and expiry times; the same id with other times is refused as invalid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ZalleBex.Native.HostCore
{
    public enum MonotonicRuntimeLeaseFailure
    {
        None,
        Invalid,
        Expired
    }

    public sealed class MonotonicRuntimeLeaseValidationResult
    {
        private MonotonicRuntimeLeaseValidationResult(MonotonicRuntimeLeaseFailure failure)
        {
            Failure = failure;
        }

        public MonotonicRuntimeLeaseFailure Failure { get; }

        public bool IsValid => Failure == MonotonicRuntimeLeaseFailure.None;

        internal static MonotonicRuntimeLeaseValidationResult Create(MonotonicRuntimeLeaseFailure failure)
        {
            return new MonotonicRuntimeLeaseValidationResult(failure);
        }
    }

    public sealed class MonotonicRuntimeLeaseTracker
    {
        /// <summary>
        /// A lease issued further ahead than this of the tracker's clock is refused as invalid.
        /// </summary>
        private static readonly TimeSpan MaxIssuedAheadSkew = TimeSpan.FromMinutes(5);

        private readonly object syncRoot = new object();
        private readonly Dictionary<string, KeyValuePair<DateTime, DateTime>> leases =
            new Dictionary<string, KeyValuePair<DateTime, DateTime>>(StringComparer.Ordinal);
        private readonly Stopwatch stopwatch = new Stopwatch();
        private DateTime anchorUtc;

        public MonotonicRuntimeLeaseValidationResult ValidateOrAccept(string leaseId, DateTime issuedAtUtc, DateTime expiresAtUtc)
        {
            DateTime issued = issuedAtUtc.ToUniversalTime();
            DateTime expires = expiresAtUtc.ToUniversalTime();
            if (string.IsNullOrWhiteSpace(leaseId) || expires <= issued)
            {
                return MonotonicRuntimeLeaseValidationResult.Create(MonotonicRuntimeLeaseFailure.Invalid);
            }

            lock (syncRoot)
            {
                DateTime now = ResolveNowUtc();
                if (leases.TryGetValue(leaseId, out KeyValuePair<DateTime, DateTime> known)
                    && (known.Key != issued || known.Value != expires))
                {
                    return MonotonicRuntimeLeaseValidationResult.Create(MonotonicRuntimeLeaseFailure.Invalid);
                }

                if (issued > now + MaxIssuedAheadSkew)
                {
                    return MonotonicRuntimeLeaseValidationResult.Create(MonotonicRuntimeLeaseFailure.Invalid);
                }

                if (now >= expires)
                {
                    return MonotonicRuntimeLeaseValidationResult.Create(MonotonicRuntimeLeaseFailure.Expired);
                }

                leases[leaseId] = new KeyValuePair<DateTime, DateTime>(issued, expires);
                return MonotonicRuntimeLeaseValidationResult.Create(MonotonicRuntimeLeaseFailure.None);
            }
        }

        private DateTime ResolveNowUtc()
        {
            DateTime wallClock = DateTime.UtcNow;
            if (!stopwatch.IsRunning)
            {
                anchorUtc = wallClock;
                stopwatch.Start();
                return wallClock;
            }

            DateTime monotonic = anchorUtc + stopwatch.Elapsed;
            return wallClock > monotonic ? wallClock : monotonic;
        }
    }
}
