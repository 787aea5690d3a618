/*
 * What an execution handler reports back to PlannedHostActionHandler. Status, the executed flag and
 * the message are fixed at construction, with nulls stored as empty strings. The error code,
 * failure texts, per-command results, rollback evidence and maintenance data are settable; the
 * texts default to empty strings and the command results to an empty list.
 */
using System.Collections.Generic;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Native.HostCore
{
    /// <summary>
    /// What an execution handler reports back to PlannedHostActionHandler: status, whether the action
    /// ran, its messages and error classification, per-command results and rollback evidence.
    /// </summary>
    public sealed class HostActionPlanExecutionOutcome
    {
        public HostActionPlanExecutionOutcome(string status, bool executed, string message)
        {
            Status = status ?? string.Empty;
            Executed = executed;
            Message = message ?? string.Empty;
        }

        public string Status { get; }
        public bool Executed { get; }
        public string Message { get; }
        public string ErrorCode { get; set; } = string.Empty;
        public IEnumerable<RuntimeCommandResultDefinition> CommandResults { get; set; } = new List<RuntimeCommandResultDefinition>();
        public RuntimeCommandRollbackEvidenceSummaryDefinition RollbackEvidenceSummary { get; set; }
        public string FailureCategory { get; set; } = string.Empty;
        public string UserMessage { get; set; } = string.Empty;
        public string DeveloperMessage { get; set; } = string.Empty;
        public string RetryAction { get; set; } = string.Empty;
        public HostActionMaintenanceDto Maintenance { get; set; }
    }
}
