/*
 * The checks every handler runs before it plans or executes: the request must match the handler's
 * route, runtime family and request kinds, the licence gate must be granted by the host's own
 * validated ticket (never by the client's claim), and attach-only actions need an attached process.
 * A gated request must then carry the authorization proof the dispatch context issued for it.
 */
using System;
using System.Linq;
using ZalleBex.Contracts.Host;

namespace ZalleBex.Native.HostCore
{
    internal static class HostActionAuthorizationGuard
    {
        public static bool TryCreateRejectedResult(
            HostActionExecutionRequestDto request,
            HostActionDispatchContext context,
            HostActionHandlerDescriptorDto descriptor,
            out HostActionDispatchResultDto rejectedResult)
        {
            string errorCode;
            string message;
            string licenseGate = string.IsNullOrWhiteSpace(descriptor?.LicenseGate) ? request?.LicenseGate : descriptor.LicenseGate;
            if (request == null || context == null || descriptor == null)
            {
                errorCode = HostActionDispatchErrorCodes.InvalidRequest;
                message = "执行请求无效。";
            }
            else if (!string.Equals(request.FeatureId, descriptor.FeatureId, StringComparison.OrdinalIgnoreCase)
                     || !string.Equals(request.ActionId, descriptor.ActionId, StringComparison.OrdinalIgnoreCase))
            {
                errorCode = HostActionDispatchErrorCodes.FeatureRouteMismatch;
                message = "执行请求与功能路由不一致。";
            }
            else if (!string.IsNullOrWhiteSpace(context.RuntimeFamily)
                     && !string.Equals(context.RuntimeFamily, descriptor.RuntimeFamily, StringComparison.OrdinalIgnoreCase))
            {
                errorCode = HostActionDispatchErrorCodes.RuntimeFamilyMismatch;
                message = "执行请求的运行时与当前 Host 不一致。";
            }
            else if (!(descriptor.SupportedRequestKinds ?? new System.Collections.Generic.List<string>())
                         .Contains(request.RequestKind ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                errorCode = HostActionDispatchErrorCodes.RequestKindUnsupported;
                message = "当前功能不支持该请求类型: " + request.RequestKind;
            }
            else if (!context.IsLicenseGateGranted(licenseGate))
            {
                errorCode = context.ResolveAccessErrorCode(licenseGate);
                message = "当前功能需要有效授权。";
            }
            else if (descriptor.RequiresAttach
                     && !context.IsAttached
                     && !string.Equals(request.RequestKind, "set-input-values", StringComparison.OrdinalIgnoreCase))
            {
                errorCode = HostActionDispatchErrorCodes.AttachRequired;
                message = "未检测到正在运行的游戏。";
            }
            else
            {
                rejectedResult = null;
                return false;
            }

            rejectedResult = CreateRejectedResult(request, descriptor, errorCode, message);
            return true;
        }

        public static bool TryCreateAuthorizationProofRejectedResult(
            HostActionExecutionRequestDto request,
            HostActionDispatchContext context,
            HostActionHandlerDescriptorDto descriptor,
            out HostActionDispatchResultDto rejectedResult)
        {
            if (context != null && context.TryValidateExecutionAuthorizationProof(request, descriptor, out _))
            {
                rejectedResult = null;
                return false;
            }

            rejectedResult = CreateRejectedResult(request, descriptor, HostActionDispatchErrorCodes.AuthorizationProofInvalid, "执行授权校验未通过。");
            return true;
        }

        private static HostActionDispatchResultDto CreateRejectedResult(
            HostActionExecutionRequestDto request,
            HostActionHandlerDescriptorDto descriptor,
            string errorCode,
            string message)
        {
            return HostActionDispatchDtoFactory.CreateResult(
                request,
                "rejected",
                true,
                false,
                false,
                descriptor?.RuntimeFamily,
                descriptor?.ModuleId,
                descriptor?.HandlerId,
                message,
                errorCode: errorCode);
        }
    }
}
