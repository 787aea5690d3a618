using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Native.HostCore
{
    public interface IHostActionHandler
    {
        HostActionHandlerDescriptorDto Descriptor { get; }

        HostActionDispatchResultDto Handle(
            HostActionExecutionRequestDto request,
            HostActionDispatchContext context,
            CancellationToken cancellationToken);
    }

    public sealed class PreviewOnlyHostActionHandler : IHostActionHandler
    {
        private readonly string previewMessage;

        public PreviewOnlyHostActionHandler(HostActionHandlerDescriptorDto descriptor, string previewMessage)
        {
            Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
            this.previewMessage = previewMessage ?? string.Empty;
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

            HashSet<string> knownIds = new HashSet<string>(Descriptor.InputIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            HashSet<string> inputIds = new HashSet<string>(
                (request?.Inputs ?? new List<HostActionExecutionInputDto>())
                .Where(input => !string.IsNullOrWhiteSpace(input?.InputId))
                .Select(input => input.InputId),
                StringComparer.OrdinalIgnoreCase);

            List<string> missingInputIds = knownIds.Except(inputIds).ToList();
            List<string> unexpectedInputIds = inputIds.Except(knownIds).ToList();
            string status = string.Equals(request?.RequestKind, "set-input-values", StringComparison.OrdinalIgnoreCase) ? "staged" : "preview-only";
            string message = string.IsNullOrWhiteSpace(previewMessage) ? "已命中 host handler，但真实执行尚未接入。" : previewMessage;
            if (missingInputIds.Count > 0 || unexpectedInputIds.Count > 0)
            {
                message += " 输入摘要: missing = [" + string.Join(", ", missingInputIds) + "]，unexpected = [" + string.Join(", ", unexpectedInputIds) + "]。";
            }

            return HostActionDispatchDtoFactory.CreateResult(
                request,
                status,
                true,
                true,
                false,
                Descriptor.RuntimeFamily,
                Descriptor.ModuleId,
                Descriptor.HandlerId,
                message,
                missingInputIds,
                unexpectedInputIds,
                null,
                missingInputIds.Count > 0 ? "missing_inputs" : null);
        }
    }
}
