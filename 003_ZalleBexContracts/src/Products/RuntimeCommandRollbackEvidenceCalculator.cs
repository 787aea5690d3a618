/*
 * Walks a tree of runtime commands depth-first and totals, in one shared SummaryState, how many
 * commands need rollback on failure, how many supply a rollback frame and how many rollback steps
 * are planned. Summarize turns those totals into a status, an evidence level and sorted issue
 * codes. CreateCommandEvidence looks at one command without recursing and fills in a default
 * status and error code before passing everything to CreateEvidence, which clamps counts, picks a
 * severity and adds issue codes. Explicit rollback children are told apart from the generated
 * restore child by comparing ids with RuntimeCommandValidator.BuildRollbackRestoreCommandId.
 */
namespace ZalleBex.Contracts.Products
{
    using System.Collections.Generic;
    using System.Linq;

    public static class RuntimeCommandRollbackEvidenceCalculator
    {
        public static RuntimeCommandRollbackEvidenceSummaryDefinition Summarize(
            IEnumerable<RuntimeCommandDefinition> commands
        )
        {
            var state = new SummaryState();
            // A null list is read as empty, so a null input gives all-zero counts and status
            // "not-required".
            VisitCommandList(commands, state);

            var summary = new RuntimeCommandRollbackEvidenceSummaryDefinition
            {
                FailurePolicyCommandCount = state.FailurePolicyCommandCount,
                RollbackFrameCommandCount = state.RollbackFrameCommandCount,
                PlannedCommandCount = state.PlannedCommandCount,
                ExplicitRollbackCommandCount = state.ExplicitRollbackCommandCount,
                AutomaticSnapshotCommandCount = state.AutomaticSnapshotCommandCount,
                AutomaticRestoreCommandCount = state.AutomaticRestoreCommandCount,
                MissingRollbackCommandCount = state.MissingRollbackCommandCount,
                EvidenceLevel = ResolveEvidenceLevel(
                    state.PlannedCommandCount,
                    state.ExplicitRollbackCommandCount,
                    state.AutomaticSnapshotCommandCount
                ),
            };

            // Order matters: missing rollback wins over planned. For example, one failure-policy
            // command with no frame plus another command with two explicit rollback children gives
            // missing 1, planned 2 and status "partial". With missing 1 and planned 0 the status
            // is "not-implemented".
            if (state.MissingRollbackCommandCount > 0 && state.PlannedCommandCount > 0)
            {
                summary.Status = "partial";
            }
            else if (state.MissingRollbackCommandCount > 0)
            {
                summary.Status = "not-implemented";
            }
            else if (state.PlannedCommandCount > 0 || state.FailurePolicyCommandCount > 0)
            {
                summary.Status = "planned";
            }
            else
            {
                summary.Status = "not-required";
            }

            if (state.MissingRollbackCommandCount > 0)
            {
                // Both codes are added only here; NormalizeCodes below removes duplicates and
                // sorts them.
                summary.IssueCodes.Add("rollback-evidence-missing");
                summary.IssueCodes.Add("rollback-not-implemented-risk");
            }

            summary.IssueCodes = NormalizeCodes(summary.IssueCodes);
            summary.WarningCodes = NormalizeCodes(summary.WarningCodes);
            return summary;
        }

        public static RuntimeCommandRollbackEvidenceDefinition CreateCommandEvidence(
            RuntimeCommandDefinition command,
            string status = null,
            string errorCode = null,
            int executedCommandCount = 0,
            int failedCommandCount = 0,
            string reason = null
        )
        {
            var plannedCommandCount = CountRollbackCommands(command);
            var shouldRollback = RuntimeCommandValidator.ShouldRollbackOnFailure(command);
            // A blank status is derived from the command. It is "planned" if any rollback step
            // exists, "not-implemented" if the validator wants rollback on failure but none
            // exists, and "not-required" otherwise. A given status is only trimmed.
            var normalizedStatus = string.IsNullOrWhiteSpace(status)
                ? plannedCommandCount > 0
                    ? "planned"
                    : shouldRollback
                        ? "not-implemented"
                        : "not-required"
                : status.Trim();
            // The default code is used only when no error code is given and the status is
            // "not-implemented" (case-insensitive). For example, status "not-implemented" with a
            // null error code yields "runtime_command_rollback_not_implemented", while status
            // "failed" with a null error code yields an empty string.
            var normalizedErrorCode = !string.IsNullOrWhiteSpace(errorCode)
                || !string.Equals(normalizedStatus, "not-implemented", System.StringComparison.OrdinalIgnoreCase)
                    ? errorCode ?? string.Empty
                    : "runtime_command_rollback_not_implemented";

            // Only the command's own rollback children and snapshot are counted here; nested
            // commands are not visited, unlike in Summarize.
            return CreateEvidence(
                normalizedStatus,
                normalizedErrorCode,
                ResolveEvidenceLevel(
                    plannedCommandCount,
                    CountExplicitRollbackCommands(command),
                    CountAutomaticSnapshotCommands(command)
                ),
                plannedCommandCount,
                executedCommandCount,
                failedCommandCount,
                reason
            );
        }

        public static RuntimeCommandRollbackEvidenceDefinition CreateEvidence(
            string status,
            string errorCode,
            string evidenceLevel,
            int plannedCommandCount,
            int executedCommandCount,
            int failedCommandCount,
            string reason
        )
        {
            // A blank status falls back to "not-required", which ResolveSeverity maps to severity
            // "none".
            var normalizedStatus = string.IsNullOrWhiteSpace(status)
                ? "not-required"
                : status.Trim();
            var evidence = new RuntimeCommandRollbackEvidenceDefinition
            {
                Status = normalizedStatus,
                ErrorCode = errorCode ?? string.Empty,
                EvidenceLevel = string.IsNullOrWhiteSpace(evidenceLevel)
                    ? "none"
                    : evidenceLevel.Trim(),
                Severity = ResolveSeverity(normalizedStatus),
                PlannedCommandCount = System.Math.Max(0, plannedCommandCount),
                ExecutedCommandCount = System.Math.Max(0, executedCommandCount),
                FailedCommandCount = System.Math.Max(0, failedCommandCount),
                Reason = reason ?? string.Empty,
            };

            // Status checks are case-insensitive, but the stored Status keeps the caller's casing
            // after trimming.
            if (string.Equals(normalizedStatus, "not-implemented", System.StringComparison.OrdinalIgnoreCase))
            {
                evidence.IssueCodes.Add("rollback-evidence-missing");
            }

            if (string.Equals(normalizedStatus, "failed", System.StringComparison.OrdinalIgnoreCase))
            {
                evidence.IssueCodes.Add("rollback-execution-failed");
            }

            evidence.IssueCodes = NormalizeCodes(evidence.IssueCodes);
            return evidence;
        }

        private static void VisitCommandList(
            IEnumerable<RuntimeCommandDefinition> commands,
            SummaryState state
        )
        {
            foreach (var command in commands ?? System.Array.Empty<RuntimeCommandDefinition>())
            {
                VisitCommand(command, state);
            }
        }

        private static void VisitCommand(RuntimeCommandDefinition command, SummaryState state)
        {
            if (command == null)
            {
                return;
            }

            // A command is checked before its children are visited and before its own frame is
            // counted. It is flagged as missing only if no frame was counted earlier in the walk
            // and neither it nor any descendant in Commands, OnEnable or OnDisable has a frame.
            if (RuntimeCommandValidator.ShouldRollbackOnFailure(command))
            {
                state.FailurePolicyCommandCount += 1;
                if (state.AvailableRollbackFrameCount <= 0 && !HasAnyRollbackFrame(command))
                {
                    state.MissingRollbackCommandCount += 1;
                }
            }

            // A null Lifecycle passes null, which VisitCommandList treats as empty.
            VisitCommandList(command.Commands, state);
            VisitCommandList(command.Lifecycle?.OnEnable, state);
            VisitCommandList(command.Lifecycle?.OnDisable, state);

            var explicitRollbackCount = CountExplicitRollbackCommands(command);
            var automaticSnapshotCount = CountAutomaticSnapshotCommands(command);
            if (explicitRollbackCount > 0 || automaticSnapshotCount > 0)
            {
                // AvailableRollbackFrameCount only grows, so once any frame has been counted, no
                // later command in the walk is counted as missing.
                state.AvailableRollbackFrameCount += 1;
                state.RollbackFrameCommandCount += 1;
                state.ExplicitRollbackCommandCount += explicitRollbackCount;
                state.AutomaticSnapshotCommandCount += automaticSnapshotCount;
                // AutomaticRestoreCommandCount always moves in step with
                // AutomaticSnapshotCommandCount.
                state.AutomaticRestoreCommandCount += automaticSnapshotCount;
                state.PlannedCommandCount += explicitRollbackCount + automaticSnapshotCount;
            }

            // Rollback children are visited after the parent's frame is counted. As a result, a
            // rollback child that itself needs rollback always sees an available frame and is
            // never counted as missing.
            VisitCommandList(command.RollbackCommands, state);
        }

        private static int CountRollbackCommands(RuntimeCommandDefinition command)
        {
            return CountExplicitRollbackCommands(command) + CountAutomaticSnapshotCommands(command);
        }

        private static int CountExplicitRollbackCommands(RuntimeCommandDefinition command)
        {
            // A null rollback list counts as zero. Null entries and the generated restore child
            // are excluded, so the generated restore child is counted only as a snapshot.
            return (command?.RollbackCommands ?? new List<RuntimeCommandDefinition>())
                .Count(child => child != null && !IsGeneratedRollbackRestoreCommand(command, child));
        }

        private static int CountAutomaticSnapshotCommands(RuntimeCommandDefinition command)
        {
            // The result is at most 1 per command. A snapshot and a generated restore child
            // together still count once.
            if (RuntimeCommandValidator.HasRollbackSnapshot(command))
            {
                return 1;
            }

            return (command?.RollbackCommands ?? new List<RuntimeCommandDefinition>())
                .Any(child => IsGeneratedRollbackRestoreCommand(command, child))
                    ? 1
                    : 0;
        }

        private static bool HasAnyRollbackFrame(RuntimeCommandDefinition command)
        {
            if (command == null)
            {
                return false;
            }

            if (CountExplicitRollbackCommands(command) > 0 || CountAutomaticSnapshotCommands(command) > 0)
            {
                return true;
            }

            // The search goes into Commands, OnEnable and OnDisable but not into RollbackCommands.
            return (command.Commands ?? new List<RuntimeCommandDefinition>()).Any(HasAnyRollbackFrame)
                || (command.Lifecycle?.OnEnable ?? new List<RuntimeCommandDefinition>()).Any(HasAnyRollbackFrame)
                || (command.Lifecycle?.OnDisable ?? new List<RuntimeCommandDefinition>()).Any(HasAnyRollbackFrame);
        }

        private static bool IsGeneratedRollbackRestoreCommand(
            RuntimeCommandDefinition command,
            RuntimeCommandDefinition rollbackCommand
        )
        {
            if (command == null || rollbackCommand == null)
            {
                return false;
            }

            // Ids are compared case-insensitively, and a null id is compared as an empty string.
            return string.Equals(
                rollbackCommand.Id ?? string.Empty,
                RuntimeCommandValidator.BuildRollbackRestoreCommandId(command),
                System.StringComparison.OrdinalIgnoreCase
            );
        }

        private static string ResolveEvidenceLevel(
            int plannedCommandCount,
            int explicitRollbackCommandCount,
            int automaticSnapshotCommandCount
        )
        {
            // With nothing planned the level is "none", whatever the other counts are. For
            // example, planned 3, explicit 2 and snapshot 1 gives "mixed"; planned 1, explicit 0
            // and snapshot 1 gives "automatic-snapshot".
            if (plannedCommandCount <= 0)
            {
                return "none";
            }

            if (explicitRollbackCommandCount > 0 && automaticSnapshotCommandCount > 0)
            {
                return "mixed";
            }

            // When there is no snapshot, the level is "explicit-commands" even if the explicit
            // count is zero but the planned count is positive.
            return automaticSnapshotCommandCount > 0
                ? "automatic-snapshot"
                : "explicit-commands";
        }

        /// <summary>
        /// "failed" and "not-implemented" map to "blocking", "partial" to "warning" and
        /// "not-required" to "none". Any other status, including "planned", maps to "info".
        /// </summary>
        private static string ResolveSeverity(string status)
        {
            if (
                string.Equals(status, "failed", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(status, "not-implemented", System.StringComparison.OrdinalIgnoreCase)
            )
            {
                return "blocking";
            }

            if (string.Equals(status, "partial", System.StringComparison.OrdinalIgnoreCase))
            {
                return "warning";
            }

            return string.Equals(status, "not-required", System.StringComparison.OrdinalIgnoreCase)
                ? "none"
                : "info";
        }

        private static List<string> NormalizeCodes(IEnumerable<string> codes)
        {
            // Blank codes are dropped. Duplicates that differ only in case keep their first
            // spelling, and the result is sorted case-insensitively.
            return (codes ?? System.Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .OrderBy(value => value, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private sealed class SummaryState
        {
            /// <summary>
            /// Used only as a gate for missing-rollback checks. It rises with
            /// RollbackFrameCommandCount but is not copied into the summary.
            /// </summary>
            public int AvailableRollbackFrameCount { get; set; }

            public int FailurePolicyCommandCount { get; set; }

            public int RollbackFrameCommandCount { get; set; }

            public int PlannedCommandCount { get; set; }

            public int ExplicitRollbackCommandCount { get; set; }

            public int AutomaticSnapshotCommandCount { get; set; }

            public int AutomaticRestoreCommandCount { get; set; }

            public int MissingRollbackCommandCount { get; set; }
        }
    }
}
