using System;
using System.Threading;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Native.HostCore
{
    internal sealed class LicensedHostActionHandler : IHostActionHandler
    {
        private readonly IHostActionHandler inner;

        internal LicensedHostActionHandler(IHostActionHandler inner)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public HostActionHandlerDescriptorDto Descriptor => inner.Descriptor;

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

            return inner.Handle(request, context, cancellationToken);
        }
    }
}
