/*
 * Sorts a failed action into one of four severity words: transient, session-lost, fatal or
 * permanent. It checks the error code first, then the failure category, then the retry action, and
 * returns the first match it finds. Anything still unmatched is permanent.
 * HostActionDispatchDtoFactory.CreateResult calls Resolve only for results that did not execute,
 * and IsTransient lets callers test the word it produces.
 */
using System;

namespace ZalleBex.Contracts.Host
{
    public static class HostActionFailureSeverityResolver
    {
        /// <summary>
        /// All three inputs are compared exactly and case-sensitively, with null treated as empty.
        /// Example: code "license_expired", category "authorization" and retry "retry" gives
        /// permanent. The code has no case of its own, so the category decides, and the retry
        /// action is never consulted.
        /// </summary>
        public static string Resolve(string? errorCode, string? failureCategory, string? retryAction)
        {
            switch (errorCode ?? string.Empty)
            {
                case HostActionDispatchErrorCodes.RuntimeTimeout:
                case HostActionDispatchErrorCodes.RuntimeOperationFailed:
                case HostActionDispatchErrorCodes.RuntimeAssertionFailed:
                case HostActionDispatchErrorCodes.RuntimeTargetUnavailable:
                case HostActionDispatchErrorCodes.SelectedRecordStale:
                case HostActionDispatchErrorCodes.CompatibilitySelectionPending:
                    return "transient";

                case HostActionDispatchErrorCodes.AttachRequired:
                case HostActionDispatchErrorCodes.RuntimeRestartRequired:
                case HostActionDispatchErrorCodes.RuntimeAttachFailed:
                case HostActionDispatchErrorCodes.RuntimeConnectionUnavailable:
                    return "session-lost";

                case HostActionDispatchErrorCodes.RuntimeEnvironmentInvalid:
                case HostActionDispatchErrorCodes.RuntimeInternalError:
                    return "fatal";

                default:
                    // Once the category matches, the method returns without looking at the retry
                    // action, even when the two would disagree.
                    switch ((failureCategory ?? string.Empty))
                    {
                        case "runtime":
                        case "game-state":
                            return "transient";
                        case "environment":
                            return "session-lost";
                        case "internal":
                            return "fatal";
                        case "authorization":
                        case "business-rule":
                        case "compatibility":
                        case "input":
                            return "permanent";
                    }

                    switch ((retryAction ?? string.Empty))
                    {
                        case "retry":
                        case "change-game-state":
                            return "transient";
                        case "restart-game":
                            return "session-lost";
                        case "restart-application":
                            return "fatal";
                        case "update-trainer":
                            return "permanent";
                    }

                    // Reached when nothing matches, including when all three inputs are null or
                    // empty.
                    return "permanent";
            }
        }

        /// <summary>
        /// Unlike Resolve, this comparison ignores case, so "Transient" counts as transient. A null
        /// severity gives false.
        /// </summary>
        public static bool IsTransient(string? severity)
        {
            return string.Equals(
                severity,
                "transient",
                StringComparison.OrdinalIgnoreCase);
        }
    }
}
