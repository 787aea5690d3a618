/*
 * Builds handler descriptors and dispatch results from nullable inputs. Every missing string
 * becomes empty, every missing list becomes empty, and every missing nested object becomes a
 * default instance, so these fields of the produced DTOs are never null. Id and code lists are
 * cleaned the same way throughout: blank values are dropped and duplicates that differ only in
 * case are removed, with code and input-id lists also sorted. CreateResult derives the toggle
 * state and the failure severity from the request and the executed flag, using
 * HostActionFailureSeverityResolver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Contracts.Host
{
    public static class HostActionDispatchDtoFactory
    {
        /// <summary>
        /// Action, feature, trigger, attach and license-gate values come from the registry entry,
        /// and the remaining values come from the arguments. An explicit requiredCapabilities
        /// argument replaces the entry's list even when it is empty, before normalization.
        /// SupportedRequestKinds and InputIds keep the first spelling and their input order, while
        /// issue and warning codes are sorted case-insensitively. For example, ["Amount","amount","
        /// ","Speed"] becomes ["Amount","Speed"].
        /// </summary>
        public static HostActionHandlerDescriptorDto CreateDescriptor(
            HostActionRegistryEntryDto? entry,
            string? runtimeFamily,
            string? moduleId,
            string? handlerId,
            IEnumerable<string> supportedRequestKinds,
            IEnumerable<string>? requiredCapabilities = null,
            string? implementationStatus = null,
            IEnumerable<string>? implementationIssueCodes = null,
            IEnumerable<string>? implementationWarningCodes = null,
            RuntimeCommandRollbackEvidenceSummaryDefinition? rollbackEvidenceSummary = null)
        {
            // ExpectedInputs drops items that are null or have a blank InputId. It then keeps only
            // the first item for each InputId, ignoring case, in first-seen order, so a later
            // duplicate with a different type or required flag is discarded.
            return new HostActionHandlerDescriptorDto
            {
                ActionId = entry?.ActionId ?? string.Empty,
                FeatureId = entry?.FeatureId ?? string.Empty,
                TriggerMode = entry?.TriggerMode ?? string.Empty,
                RequiresAttach = entry?.RequiresAttach ?? false,
                LicenseGate = entry?.LicenseGate ?? string.Empty,
                RuntimeFamily = runtimeFamily ?? string.Empty,
                ModuleId = moduleId ?? string.Empty,
                HandlerId = handlerId ?? string.Empty,
                RequiredCapabilities =
                    FeatureActionCapabilityResolver.NormalizeCapabilities(
                        requiredCapabilities ?? entry?.RequiredCapabilities ?? new List<string>()),
                SupportedRequestKinds =
                    (supportedRequestKinds ?? new string[0])
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                ImplementationStatus = implementationStatus ?? string.Empty,
                ImplementationIssueCodes =
                    (implementationIssueCodes ?? new string[0])
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                ImplementationWarningCodes =
                    (implementationWarningCodes ?? new string[0])
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                RollbackEvidenceSummary = rollbackEvidenceSummary ?? new RuntimeCommandRollbackEvidenceSummaryDefinition(),
                InputIds =
                    (entry?.InputIds ?? new List<string>())
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                ExpectedInputs =
                    (entry?.ExpectedInputs ?? new List<HostActionExpectedInputDto>())
                        .Where(value => !string.IsNullOrWhiteSpace(value?.InputId))
                        .GroupBy(value => value.InputId, StringComparer.OrdinalIgnoreCase)
                        .Select(group => group.First())
                        .ToList()
            };
        }

        /// <summary>
        /// licenseGateOverride takes precedence over the request's own gate whenever it is
        /// non-null, and that includes an empty string. FailureSeverity is "none" whenever executed
        /// is true, even if an error code is also passed. Otherwise it is resolved from errorCode,
        /// failureCategory and retryAction. Example: executed false with "runtime_timeout" gives
        /// transient.
        /// </summary>
        public static HostActionDispatchResultDto CreateResult(
            HostActionExecutionRequestDto? request,
            string? status,
            bool handlerFound,
            bool handled,
            bool executed,
            string? runtimeFamily,
            string? moduleId,
            string? handlerId,
            string? message,
            IEnumerable<string>? missingInputIds = null,
            IEnumerable<string>? unexpectedInputIds = null,
            HostActionDispatchPlanDto? executionPlan = null,
            string? errorCode = null,
            string? licenseGateOverride = null,
            IEnumerable<RuntimeCommandResultDefinition>? commandResults = null,
            RuntimeCommandRollbackEvidenceSummaryDefinition? rollbackEvidenceSummary = null,
            string? failureCategory = null,
            string? userMessage = null,
            string? developerMessage = null,
            string? retryAction = null)
        {
            // Only a request kind of "toggle", compared without regard to case, sets
            // DesiredEnabled and a real application state. An executed toggle with Enabled false
            // gives "disabled", with Enabled true or null gives "applied", and an unexecuted
            // toggle gives "not-applied". Any other kind, or a null request, gives a null
            // DesiredEnabled and "not-applicable". CommandResults drops null entries and keeps the
            // order of the rest.
            return new HostActionDispatchResultDto
            {
                ActionId = request?.ActionId ?? string.Empty,
                FeatureId = request?.FeatureId ?? string.Empty,
                RequestKind = request?.RequestKind ?? string.Empty,
                Status = status ?? string.Empty,
                ErrorCode = errorCode ?? string.Empty,
                LicenseGate = licenseGateOverride ?? request?.LicenseGate ?? string.Empty,
                HandlerFound = handlerFound,
                Handled = handled,
                Executed = executed,
                DesiredEnabled =
                    string.Equals(request?.RequestKind, "toggle", StringComparison.OrdinalIgnoreCase)
                        ? request?.Enabled
                        : null,
                RuntimeApplicationState =
                    string.Equals(request?.RequestKind, "toggle", StringComparison.OrdinalIgnoreCase)
                        ? (executed
                            ? (request?.Enabled == false ? "disabled" : "applied")
                            : "not-applied")
                        : "not-applicable",
                RuntimeFamily = runtimeFamily ?? string.Empty,
                ModuleId = moduleId ?? string.Empty,
                HandlerId = handlerId ?? string.Empty,
                Message = message ?? string.Empty,
                FailureCategory = failureCategory ?? string.Empty,
                UserMessage = userMessage ?? string.Empty,
                DeveloperMessage = developerMessage ?? string.Empty,
                RetryAction = retryAction ?? string.Empty,
                FailureSeverity = executed
                    ? "none"
                    : HostActionFailureSeverityResolver.Resolve(errorCode, failureCategory, retryAction),
                MissingInputIds =
                    (missingInputIds ?? new string[0])
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                UnexpectedInputIds =
                    (unexpectedInputIds ?? new string[0])
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                ExecutionPlan = executionPlan ?? new HostActionDispatchPlanDto(),
                CommandResults =
                    (commandResults ?? new RuntimeCommandResultDefinition[0])
                        .Where(value => value is not null)
                        .ToList(),
                RollbackEvidenceSummary = rollbackEvidenceSummary ?? new RuntimeCommandRollbackEvidenceSummaryDefinition()
            };
        }
    }
}
