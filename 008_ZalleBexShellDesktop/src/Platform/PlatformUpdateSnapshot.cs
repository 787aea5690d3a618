/*
 * The platform self-update state that PlatformUpdateCoordinator publishes: an immutable snapshot
 * built by one factory per stage, the staged package it hands to the updater, and the small state
 * file kept between launches (the same fields the updater writes after a failed install).
 */
using System;

namespace ZalleBex.Shell.Desktop.Platform
{
    internal enum PlatformUpdateStage
    {
        NotChecked,
        Checking,
        UpToDate,
        Downloading,
        ReadyToRestart,
        WaitingForProductExit,
        Applying,
        Failed
    }

    internal sealed class PlatformUpdateSnapshot
    {
        private PlatformUpdateSnapshot(
            PlatformUpdateStage stage,
            string currentVersion,
            string latestVersion,
            DateTime? lastCheckedAtUtc,
            string message,
            string releaseNotes,
            double progressPercentage,
            bool updateRequired,
            PlatformPreparedUpdate preparedUpdate)
        {
            Stage = stage;
            CurrentVersion = currentVersion ?? string.Empty;
            LatestVersion = latestVersion ?? string.Empty;
            LastCheckedAtUtc = lastCheckedAtUtc;
            Message = message ?? string.Empty;
            ReleaseNotes = releaseNotes ?? string.Empty;
            ProgressPercentage = progressPercentage;
            UpdateRequired = updateRequired;
            PreparedUpdate = preparedUpdate;
        }

        public PlatformUpdateStage Stage { get; }
        public string CurrentVersion { get; }
        public string LatestVersion { get; }
        public DateTime? LastCheckedAtUtc { get; }
        public string Message { get; }
        public string ReleaseNotes { get; }
        /// <summary>
        /// 0 to 100, meaningful while Downloading.
        /// </summary>
        public double ProgressPercentage { get; }
        /// <summary>
        /// A verified newer release exists that this installation must install.
        /// </summary>
        public bool UpdateRequired { get; }
        public PlatformPreparedUpdate PreparedUpdate { get; }

        /// <summary>
        /// A new check may start unless one is running or a staged update is on its way in.
        /// </summary>
        public bool CanCheck => Stage is PlatformUpdateStage.NotChecked or PlatformUpdateStage.UpToDate or PlatformUpdateStage.Failed;

        /// <summary>
        /// Games may not be opened while a staged update waits to be installed, or while a required
        /// update has failed.
        /// </summary>
        public bool ProductLaunchBlocked =>
            Stage is PlatformUpdateStage.ReadyToRestart or PlatformUpdateStage.WaitingForProductExit or PlatformUpdateStage.Applying
            || (Stage == PlatformUpdateStage.Failed && UpdateRequired);

        public static PlatformUpdateSnapshot NotChecked(string currentVersion, DateTime? lastCheckedAtUtc)
        {
            return new PlatformUpdateSnapshot(PlatformUpdateStage.NotChecked, currentVersion, string.Empty, lastCheckedAtUtc, "尚未检查更新", string.Empty, 0d, false, null);
        }

        public static PlatformUpdateSnapshot Checking(string currentVersion, DateTime? lastCheckedAtUtc, string message)
        {
            return new PlatformUpdateSnapshot(PlatformUpdateStage.Checking, currentVersion, string.Empty, lastCheckedAtUtc, message, string.Empty, 0d, false, null);
        }

        public static PlatformUpdateSnapshot UpToDate(string currentVersion, string latestVersion, DateTime checkedAtUtc, string message, string releaseNotes = null)
        {
            return new PlatformUpdateSnapshot(PlatformUpdateStage.UpToDate, currentVersion, latestVersion, checkedAtUtc, message, releaseNotes, 0d, false, null);
        }

        /// <summary>
        /// artifactIndex is zero-based, so the first of four artifacts reports 0 percent.
        /// </summary>
        public static PlatformUpdateSnapshot Downloading(string currentVersion, string latestVersion, DateTime checkedAtUtc, int artifactIndex, int artifactCount, string message, string releaseNotes)
        {
            var progress = artifactCount > 0 ? Math.Clamp(artifactIndex * 100d / artifactCount, 0d, 100d) : 0d;
            return new PlatformUpdateSnapshot(PlatformUpdateStage.Downloading, currentVersion, latestVersion, checkedAtUtc, message, releaseNotes, progress, true, null);
        }

        public static PlatformUpdateSnapshot ReadyToRestart(string currentVersion, string latestVersion, DateTime checkedAtUtc, PlatformPreparedUpdate preparedUpdate, string releaseNotes)
        {
            return new PlatformUpdateSnapshot(PlatformUpdateStage.ReadyToRestart, currentVersion, latestVersion, checkedAtUtc, "更新已准备完成，即将重启", releaseNotes, 100d, true, preparedUpdate);
        }

        public static PlatformUpdateSnapshot Failed(string currentVersion, string latestVersion, DateTime checkedAtUtc, bool updateRequired, string message, string releaseNotes = null)
        {
            return new PlatformUpdateSnapshot(PlatformUpdateStage.Failed, currentVersion, latestVersion, checkedAtUtc, message, releaseNotes, 0d, updateRequired, null);
        }

        public PlatformUpdateSnapshot With(PlatformUpdateStage stage, string message)
        {
            return new PlatformUpdateSnapshot(stage, CurrentVersion, LatestVersion, LastCheckedAtUtc, message, ReleaseNotes, ProgressPercentage, UpdateRequired, PreparedUpdate);
        }
    }

    /// <summary>
    /// A verified update staged under the incoming folder, as PlatformUpdater takes it.
    /// </summary>
    internal sealed class PlatformPreparedUpdate
    {
        public string PreparedRoot { get; set; } = string.Empty;
        public string ManifestPath { get; set; } = string.Empty;
        public string ArtifactsRoot { get; set; } = string.Empty;
        public string PlatformVersion { get; set; } = string.Empty;
        public long ReleaseSequence { get; set; }
    }

    /// <summary>
    /// user-data\platform\platform-update-state.json, shared with the updater.
    /// </summary>
    internal sealed class PlatformUpdatePersistentState
    {
        public DateTime? LastCheckedAtUtc { get; set; }
        public DateTime? LastFailureAtUtc { get; set; }
        public string LastFailureStage { get; set; } = string.Empty;
        public string LastFailureCode { get; set; } = string.Empty;
        public string LastFailureMessage { get; set; } = string.Empty;
        public bool LastFailureUpdateRequired { get; set; }
        public string LastFailureLatestVersion { get; set; } = string.Empty;
        public string LastFailureSupportReference { get; set; } = string.Empty;
    }
}
