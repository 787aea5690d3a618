/*
 * Detects a system clock that has been set back, and keeps its verdict in a JSON state file so it
 * survives restarts. Three checks feed a sticky RollbackDetected flag. The first fires when the
 * wall clock is behind the last locally observed time. The second fires when the wall clock
 * advances less than the Stopwatch counter between samples. The third fires when server time moves
 * backwards or differs from local time by more than two hours. Only a passing ObserveServerTime
 * clears the flag, or ResetStaleStateIfAuthorizationMissing when no authorization is cached. All
 * state access locks syncRoot and loads the file lazily on first use.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Text; using System.Text.Json;
namespace ZalleBex.Shell.Desktop.Licensing
{
    internal sealed class DesktopLicenseClockGuard
    {
        private const string SchemaVersion = "zallebex.license-clock.v1";
        /// <summary>
        /// Two minutes absorbs small clock adjustments before a backward step counts. Server and
        /// local time may disagree by up to two hours.
        /// </summary>
        private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(2); private static readonly TimeSpan ServerOffsetTolerance = TimeSpan.FromHours(2); private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };
        /// <summary>
        /// lastMonotonicTimestamp and lastWallClockSampleUtc live only in memory, so the monotonic
        /// check compares samples within one process run.
        /// </summary>
        private readonly string path; private readonly object syncRoot = new object(); private ClockState state; private bool loaded; private bool stateFilePresent; private long lastMonotonicTimestamp; private DateTime? lastWallClockSampleUtc;
        public DesktopLicenseClockGuard(string path) { this.path = path ?? string.Empty; }
        /// <summary>
        /// Once set, the flag keeps this getter returning true, and the getter writes to disk. On
        /// the first call with no saved local time it records now and passes. After that it never
        /// moves LastLocalObservedAtUtc forward; only ObserveServerTime does. Example: last
        /// observed 12:00, now 11:57, and 11:59 &lt; 12:00 means rollback.
        /// </summary>
        public bool IsRollbackDetected { get { lock (syncRoot) { EnsureLoadedLocked(); var localNow = DateTime.UtcNow; if (DetectMonotonicRollbackLocked(localNow)) { state.RollbackDetected = true; SaveLocked(); } if (state.RollbackDetected) return true; if (state.LastLocalObservedAtUtc == null) { state.LastLocalObservedAtUtc = localNow; SaveLocked(); return false; } if (localNow + RollbackTolerance < state.LastLocalObservedAtUtc.Value) { state.RollbackDetected = true; SaveLocked(); return true; } return false; } } }
        public void ObserveServerTime(DateTime serverTimeUtc)
        {
            // A default DateTime is ignored. Non-UTC kinds are converted, and ToUniversalTime
            // treats Unspecified as local time.
            if (serverTimeUtc == default) return; var serverUtc = serverTimeUtc.Kind == DateTimeKind.Utc ? serverTimeUtc : serverTimeUtc.ToUniversalTime(); var localNow = DateTime.UtcNow;
            // A passing sample clears the flag and advances both saved times. A failing one sets
            // the flag and leaves the saved times alone, so later comparisons still use the last
            // good pair. Example: local 10:00 against server 12:30 is a 2.5 h offset, over 2 h, so
            // rollback. The monotonic baseline is then reset so the next check measures from this
            // observation.
            lock (syncRoot) { EnsureLoadedLocked(); var monotonicRollback = DetectMonotonicRollbackLocked(localNow); var localRollback = state.LastLocalObservedAtUtc != null && localNow + RollbackTolerance < state.LastLocalObservedAtUtc.Value; var serverRollback = state.LastServerTimeUtc != null && serverUtc + RollbackTolerance < state.LastServerTimeUtc.Value; var hugeOffset = serverUtc > localNow + ServerOffsetTolerance || localNow > serverUtc + ServerOffsetTolerance; if (monotonicRollback || localRollback || serverRollback || hugeOffset) state.RollbackDetected = true; else { state.RollbackDetected = false; state.LastServerTimeUtc = serverUtc; state.LastLocalObservedAtUtc = localNow; } SaveLocked(); lastMonotonicTimestamp = Stopwatch.GetTimestamp(); lastWallClockSampleUtc = localNow; }
        }
        /// <summary>
        /// With a cached authorization but no state file, the flag is set, since otherwise deleting
        /// the file would erase all saved times.
        /// </summary>
        public void RequirePersistedStateIfAuthorizationCached(bool hasCachedAuthorization) { if (!hasCachedAuthorization) return; lock (syncRoot) { EnsureLoadedLocked(); if (!stateFilePresent) { state.RollbackDetected = true; SaveLocked(); } } }
        /// <summary>
        /// Without a cached authorization, a set flag is discarded and history restarts from now,
        /// so old state does not block a fresh activation.
        /// </summary>
        public void ResetStaleStateIfAuthorizationMissing(bool hasCachedAuthorization) { if (hasCachedAuthorization) return; lock (syncRoot) { EnsureLoadedLocked(); if (!state.RollbackDetected) return; state = new ClockState { LastLocalObservedAtUtc = DateTime.UtcNow, RollbackDetected = false }; SaveLocked(); } }
        private bool DetectMonotonicRollbackLocked(DateTime localNowUtc)
        {
            // The first call in a process only seeds the baseline and passes.
            if (lastMonotonicTimestamp == 0 || lastWallClockSampleUtc == null) { lastMonotonicTimestamp = Stopwatch.GetTimestamp(); lastWallClockSampleUtc = localNowUtc; return false; }
            var elapsed = TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - lastMonotonicTimestamp) / (double)Stopwatch.Frequency); var wallDelta = localNowUtc - lastWallClockSampleUtc.Value; lastMonotonicTimestamp = Stopwatch.GetTimestamp(); lastWallClockSampleUtc = localNowUtc;
            // Example: the counter shows 10 min elapsed but the wall clock moved only 5 min; 5 + 2
            // < 10, so rollback.
            return wallDelta + RollbackTolerance < elapsed;
        }
        private void EnsureLoadedLocked()
        {
            // loaded is set before reading, so a failed load is not retried and its result holds
            // for the rest of the process.
            if (loaded) return; loaded = true; state = new ClockState();
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { stateFilePresent = false; return; }
            try
            {
                stateFilePresent = true;
                using var document = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8)); var root = document.RootElement;
                // An unknown schema, like a parse failure below, sets the flag rather than
                // starting clean.
                if (!string.Equals(GetString(root, "schemaVersion"), SchemaVersion, StringComparison.Ordinal)) { state.RollbackDetected = true; return; }
                state.LastServerTimeUtc = GetDateTime(root, "lastServerTimeUtc");
                state.LastLocalObservedAtUtc = GetDateTime(root, "lastLocalObservedAtUtc");
                state.RollbackDetected = TryGetBoolean(root, "rollbackDetected");
            }
            catch { state.RollbackDetected = true; }
        }
        private void SaveLocked()
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Null times are saved as empty strings, which GetDateTime reads back as null. Write
            // errors are swallowed, so the in-memory state can be ahead of the file.
            try { Directory.CreateDirectory(Path.GetDirectoryName(path) ?? string.Empty); var value = new Dictionary<string, object?> { ["schemaVersion"] = SchemaVersion, ["lastServerTimeUtc"] = state.LastServerTimeUtc?.ToString("o") ?? string.Empty, ["lastLocalObservedAtUtc"] = state.LastLocalObservedAtUtc?.ToString("o") ?? string.Empty, ["rollbackDetected"] = state.RollbackDetected }; File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8); } catch { }
        }
        private static string GetString(JsonElement element, string propertyName) { return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty; }
        private static DateTime? GetDateTime(JsonElement element, string propertyName) { return DateTime.TryParse(GetString(element, propertyName), null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var value) ? value : (DateTime?)null; }
        /// <summary>
        /// Only a JSON true counts; a missing value, false or a string all yield false.
        /// </summary>
        private static bool TryGetBoolean(JsonElement element, string propertyName) { return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.True; }
        private sealed class ClockState { public DateTime? LastServerTimeUtc { get; set; } public DateTime? LastLocalObservedAtUtc { get; set; } public bool RollbackDetected { get; set; } }
    }
}
