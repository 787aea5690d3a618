/*
 * Shapes of a dispatched feature action: the handler descriptor the host publishes for each
 * action, the execution plan with its maintenance identity query, and the result sent back to
 * the client. HostActionDispatchDtoFactory fills the descriptor and the result; every string
 * starts empty and every list starts empty.
 */
using System.Collections.Generic;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Contracts.Host
{
    public sealed class HostActionHandlerDescriptorDto
    {
        public string ActionId { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string TriggerMode { get; set; } = string.Empty;

        public bool RequiresAttach { get; set; }

        public string LicenseGate { get; set; } = string.Empty;

        public string RuntimeFamily { get; set; } = string.Empty;

        public string ModuleId { get; set; } = string.Empty;

        public string HandlerId { get; set; } = string.Empty;

        public IReadOnlyList<string> RequiredCapabilities { get; set; } = new List<string>();

        public List<string> SupportedRequestKinds { get; set; } = new List<string>();

        public string ImplementationStatus { get; set; } = string.Empty;

        public List<string> ImplementationIssueCodes { get; set; } = new List<string>();

        public List<string> ImplementationWarningCodes { get; set; } = new List<string>();

        public RuntimeCommandRollbackEvidenceSummaryDefinition RollbackEvidenceSummary { get; set; } =
            new RuntimeCommandRollbackEvidenceSummaryDefinition();

        public List<string> InputIds { get; set; } = new List<string>();

        public List<HostActionExpectedInputDto> ExpectedInputs { get; set; } = new List<HostActionExpectedInputDto>();
    }

    public sealed class HostActionDispatchPlanDto
    {
        /// <summary>
        /// Null unless the executed plan reports how the target's identity is read back.
        /// </summary>
        public HostActionMaintenanceDto? Maintenance { get; set; }
    }

    /// <summary>
    /// The runtime query that reads the target's identity, and the type of the value it returns.
    /// </summary>
    public sealed class HostActionMaintenanceDto
    {
        public string IdentityQuery { get; set; } = string.Empty;

        public string IdentityValueType { get; set; } = string.Empty;
    }

    public sealed class HostActionDispatchResultDto
    {
        public string ActionId { get; set; } = string.Empty;

        public string FeatureId { get; set; } = string.Empty;

        public string RequestKind { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string ErrorCode { get; set; } = string.Empty;

        public string LicenseGate { get; set; } = string.Empty;

        public bool HandlerFound { get; set; }

        public bool Handled { get; set; }

        public bool Executed { get; set; }

        /// <summary>
        /// Set only for toggle requests.
        /// </summary>
        public bool? DesiredEnabled { get; set; }

        /// <summary>
        /// True when the host keeps the desired toggle state to apply later, with
        /// RuntimeApplicationState pending-enable or pending-disable.
        /// </summary>
        public bool DesiredStateRetained { get; set; }

        public string RuntimeApplicationState { get; set; } = string.Empty;

        public string RuntimeFamily { get; set; } = string.Empty;

        public string ModuleId { get; set; } = string.Empty;

        public string HandlerId { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        public string FailureCategory { get; set; } = string.Empty;

        public string FailureSeverity { get; set; } = string.Empty;

        public string UserMessage { get; set; } = string.Empty;

        public string DeveloperMessage { get; set; } = string.Empty;

        public string RetryAction { get; set; } = string.Empty;

        public List<string> MissingInputIds { get; set; } = new List<string>();

        public List<string> UnexpectedInputIds { get; set; } = new List<string>();

        public HostActionDispatchPlanDto ExecutionPlan { get; set; } = new HostActionDispatchPlanDto();

        public List<RuntimeCommandResultDefinition> CommandResults { get; set; } = new List<RuntimeCommandResultDefinition>();

        public RuntimeCommandRollbackEvidenceSummaryDefinition RollbackEvidenceSummary { get; set; } =
            new RuntimeCommandRollbackEvidenceSummaryDefinition();
    }
}
