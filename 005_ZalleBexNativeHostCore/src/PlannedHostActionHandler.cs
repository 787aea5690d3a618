using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Native.HostCore
{
    public sealed class PlannedHostActionHandler : IHostActionHandler
    {
        private readonly Func<HostActionExecutionRequestDto, HostActionDispatchContext, HostActionDispatchPlanDto> planFactory;
        private readonly Func<HostActionExecutionRequestDto, HostActionDispatchContext, HostActionHandlerDescriptorDto, HostActionDispatchPlanDto, CancellationToken, HostActionPlanExecutionOutcome> executionHandler;
        private readonly string previewMessage;

        public PlannedHostActionHandler(
            HostActionHandlerDescriptorDto descriptor,
            Func<HostActionExecutionRequestDto, HostActionDispatchContext, HostActionDispatchPlanDto> planFactory,
            string previewMessage,
            Func<HostActionExecutionRequestDto, HostActionDispatchContext, HostActionHandlerDescriptorDto, HostActionDispatchPlanDto, CancellationToken, HostActionPlanExecutionOutcome> executionHandler = null)
        {
            Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
            this.planFactory = planFactory ?? throw new ArgumentNullException(nameof(planFactory));
            this.previewMessage = previewMessage ?? string.Empty;
            this.executionHandler = executionHandler;
        }

        public HostActionHandlerDescriptorDto Descriptor { get; }

        public HostActionDispatchResultDto Handle(
            HostActionExecutionRequestDto request,
            HostActionDispatchContext context,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (HostActionAuthorizationGuard.TryCreateRejectedResult(request, context, Descriptor, out HostActionDispatchResultDto rejectedResult))
            {
                return rejectedResult;
            }

            if (HostActionAuthorizationGuard.TryCreateAuthorizationProofRejectedResult(request, context, Descriptor, out HostActionDispatchResultDto proofRejectedResult))
            {
                return proofRejectedResult;
            }

            HashSet<string> knownIds = new HashSet<string>(Descriptor.InputIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> inputIds = new HashSet<string>(
                (request?.Inputs ?? new List<HostActionExecutionInputDto>())
                .Where(input => !string.IsNullOrWhiteSpace(input?.InputId))
                .Select(input => input.InputId),
                StringComparer.OrdinalIgnoreCase);

            List<string> missingInputIds = knownIds.Except(inputIds).ToList();
            List<string> unexpectedInputIds = inputIds.Except(knownIds).ToList();
            HostActionDispatchPlanDto executionPlan = planFactory(request, context) ?? new HostActionDispatchPlanDto();
            if (string.Equals(request?.RequestKind, "set-input-values", StringComparison.OrdinalIgnoreCase))
            {
                return CreateResult(
                    request,
                    "staged",
                    false,
                    BuildMessage(
                        string.IsNullOrWhiteSpace(previewMessage) ? "已暂存输入值。" : previewMessage,
                        missingInputIds,
                        unexpectedInputIds),
                    missingInputIds,
                    unexpectedInputIds,
                    executionPlan,
                    "missing_inputs");
            }

            if (missingInputIds.Count > 0)
            {
                return CreateResult(
                    request,
                    "rejected",
                    false,
                    BuildMessage("执行请求缺少必填输入，已拒绝真实执行。", missingInputIds, unexpectedInputIds),
                    missingInputIds,
                    unexpectedInputIds,
                    executionPlan,
                    "missing_inputs");
            }

            if (executionHandler == null)
            {
                return CreateResult(
                    request,
                    "preview-only",
                    false,
                    BuildMessage(
                        string.IsNullOrWhiteSpace(previewMessage) ? "已生成执行计划，但真实执行尚未接入。" : previewMessage,
                        missingInputIds,
                        unexpectedInputIds),
                    missingInputIds,
                    unexpectedInputIds,
                    executionPlan);
            }

            HostActionPlanExecutionOutcome outcome = executionHandler(request, context, Descriptor, executionPlan, cancellationToken)
                                                     ?? new HostActionPlanExecutionOutcome("execution-failed", false, "真实执行未返回结果。");
            if (outcome.Maintenance != null)
            {
                executionPlan.Maintenance = outcome.Maintenance;
            }

            return CreateResult(
                request,
                outcome.Status,
                outcome.Executed,
                BuildMessage(outcome.Message, missingInputIds, unexpectedInputIds),
                missingInputIds,
                unexpectedInputIds,
                executionPlan,
                outcome.ErrorCode,
                outcome.CommandResults,
                outcome.RollbackEvidenceSummary,
                outcome.FailureCategory,
                outcome.UserMessage,
                outcome.DeveloperMessage,
                outcome.RetryAction);
        }

        private HostActionDispatchResultDto CreateResult(
            HostActionExecutionRequestDto request,
            string status,
            bool executed,
            string message,
            IReadOnlyCollection<string> missingInputIds,
            IReadOnlyCollection<string> unexpectedInputIds,
            HostActionDispatchPlanDto executionPlan,
            string errorCode = null,
            IEnumerable<RuntimeCommandResultDefinition> commandResults = null,
            RuntimeCommandRollbackEvidenceSummaryDefinition rollbackEvidenceSummary = null,
            string failureCategory = null,
            string userMessage = null,
            string developerMessage = null,
            string retryAction = null)
        {
            return HostActionDispatchDtoFactory.CreateResult(
                request,
                status,
                true,
                true,
                executed,
                Descriptor.RuntimeFamily,
                Descriptor.ModuleId,
                Descriptor.HandlerId,
                message,
                missingInputIds,
                unexpectedInputIds,
                executionPlan,
                errorCode,
                commandResults: commandResults,
                rollbackEvidenceSummary: rollbackEvidenceSummary,
                failureCategory: failureCategory,
                userMessage: userMessage,
                developerMessage: developerMessage,
                retryAction: retryAction);
        }

        private static string BuildMessage(
            string baseMessage,
            IReadOnlyCollection<string> missingInputIds,
            IReadOnlyCollection<string> unexpectedInputIds)
        {
            string message = baseMessage ?? string.Empty;
            if ((missingInputIds?.Count ?? 0) > 0 || (unexpectedInputIds?.Count ?? 0) > 0)
            {
                message += " 输入摘要: missing = [" + string.Join(", ", missingInputIds ?? Array.Empty<string>())
                          + "]，unexpected = [" + string.Join(", ", unexpectedInputIds ?? Array.Empty<string>()) + "]。";
            }

            return message;
        }
    }
}
