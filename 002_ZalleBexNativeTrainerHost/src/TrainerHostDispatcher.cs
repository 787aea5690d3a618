/*
 * Serves one request of the pipe at a time. Feature requests are routed by feature id to the
 * handler of the route's action: the request is built by HostActionExecutionDtoFactory, carries the
 * client's licence context, and runs under a HostActionDispatchContext that validates the signed
 * ticket itself; claimed gates from the client are passed only as the context's ignored gates.
 * Every answer holds plain DTOs, serialized by the pipe server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;
using ZalleBex.Native.HostCore;

namespace ZalleBex.Native.TrainerHost
{
    internal sealed class TrainerHostDispatcher
    {
        private const string AppName = "TrainerHost";
        /// <summary>
        /// The production licence signing key is not part of this repository: with no trusted key,
        /// every signed ticket fails validation and only ungated features run.
        /// </summary>
        private const string LicenseSigningKeyId = "";
        private const string LicensePublicKeyPem = "";

        private readonly TrainerHostRuntimeServices services;
        private readonly Dictionary<string, IHostActionHandler> handlersByActionId = new Dictionary<string, IHostActionHandler>(StringComparer.OrdinalIgnoreCase);
        private readonly MonotonicRuntimeLeaseTracker runtimePassLeaseTracker = new MonotonicRuntimeLeaseTracker();
        private readonly MonotonicRuntimeLeaseTracker executionKeyEnvelopeLeaseTracker = new MonotonicRuntimeLeaseTracker();
        private readonly HostRuntimeBuildEvidenceDto buildEvidence;
        private readonly TrainerHostRuntimeCommandModule module;
        private readonly IReadOnlyList<string> runtimeCapabilities;
        private byte[] authorizationProofKey = HostExecutionAuthorizationProof.CreateKey();

        public TrainerHostDispatcher(TrainerHostRuntimeServices services)
        {
            this.services = services ?? throw new ArgumentNullException(nameof(services));
            ExecPackDocument pack = services.ExecPack;
            using (SHA256 sha256 = SHA256.Create())
            {
                buildEvidence = new HostRuntimeBuildEvidenceDto
                {
                    BuildId = pack.ProductBuildVersion ?? pack.ProductVersion ?? string.Empty,
                    ExecPackHash = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(services.LoadResult.PackPath))).Replace("-", string.Empty).ToLowerInvariant()
                };
            }

            List<HostActionRegistryEntryDto> entries = services.RouteProjection.FeatureRoutes
                .Where(route => route.HasStableActionRoute)
                .GroupBy(route => route.ActionId, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Select(route => new HostActionRegistryEntryDto
                {
                    ActionId = route.ActionId,
                    FeatureId = route.FeatureId,
                    TriggerMode = route.TriggerMode,
                    RequiresAttach = route.RequiresAttach,
                    SideEffectLevel = route.SideEffectLevel,
                    LicenseGate = route.LicenseGate,
                    InputIds = route.InputIds.ToList()
                })
                .ToList();
            runtimeCapabilities = TrainerHostRuntimeKitLoader.ReadCapabilities(services);
            module = new TrainerHostRuntimeCommandModule(services);
            HostActionRegistryDto registry = new HostActionRegistryDto
            {
                Entries = entries,
                Summary = new HostActionRegistrySummaryDto
                {
                    EntryCount = entries.Count,
                    RequiresAttachCount = entries.Count(entry => entry.RequiresAttach),
                    LicenseGatedCount = entries.Count(entry => !string.IsNullOrWhiteSpace(entry.LicenseGate))
                }
            };
            foreach (IHostActionHandler handler in module.CreateHandlers(registry))
            {
                handlersByActionId[handler.Descriptor.ActionId] = handler;
            }
        }

        public HostResponseDto Handle(HostRequestDto request, CancellationToken cancellationToken)
        {
            Dictionary<string, object> arguments = request?.Arguments ?? new Dictionary<string, object>();
            switch (request?.Method ?? string.Empty)
            {
                case "app.getInfo":
                    return Ok(
                        "appName", AppName,
                        "handlerRegistry", handlersByActionId.Values.Select(handler => handler.Descriptor).ToList());
                case "runtime.attach":
                    RuntimeSessionSnapshot attached = services.SessionManager.Attach(GetString(arguments, "processName"));
                    HostResponseDto attachResponse = Ok("attached", attached.IsAttached, "connectionState", TrainerHostConnectionStateMapper.ToDto(services, attached));
                    if (!attached.IsAttached)
                    {
                        attachResponse.Success = false;
                        attachResponse.Error = new HostErrorDto { Code = HostActionDispatchErrorCodes.RuntimeAttachFailed, Message = attached.ValidationMessage };
                    }

                    return attachResponse;
                case "runtime.connectionState":
                    return Ok("connectionState", TrainerHostConnectionStateMapper.ToDto(services, services.SessionManager.GetSnapshot()));
                case "features.list":
                    return ListFeatures(arguments);
                case "features.setInputValues":
                    return Dispatch("set-input-values", arguments, null, cancellationToken);
                case "features.apply":
                    return Dispatch("apply", arguments, null, cancellationToken);
                case "features.toggle":
                    return Dispatch("toggle", arguments, Get<bool?>(arguments, "enabled") ?? false, cancellationToken);
                case "catalogs.resolveItem":
                    return ResolveCatalogItem(arguments);
                case "host.prewarm":
                    return Prewarm(arguments, cancellationToken);
                case "host.invalidateLicense":
                    authorizationProofKey = HostExecutionAuthorizationProof.CreateKey();
                    module.InvalidateLicense();
                    return Ok("invalidated", true);
                default:
                    return Fail(HostActionDispatchErrorCodes.InvalidRequest, "未知的 Host 方法: " + request?.Method);
            }
        }

        private HostResponseDto Dispatch(string requestKind, Dictionary<string, object> arguments, bool? enabled, CancellationToken cancellationToken)
        {
            string featureId = GetString(arguments, "featureId");
            if (!services.RouteProjection.FeatureRoutesById.TryGetValue(featureId, out ExecPackFeatureRoute route)
                || !handlersByActionId.TryGetValue(route.ActionId ?? string.Empty, out IHostActionHandler handler))
            {
                return Fail(HostActionDispatchErrorCodes.HandlerMissing, "未找到功能的 Host 处理器: " + featureId);
            }

            HostActionExecutionRequestDto request = HostActionExecutionDtoFactory.Create(
                requestKind,
                route,
                GetInputValues(arguments),
                enabled,
                Get<HostDynamicCatalogItemDto>(arguments, "selectedRecord"));
            HostLicenseContextDto licenseContext = Get<HostLicenseContextDto>(arguments, "licenseContext");
            request.LicenseContext = licenseContext;
            RuntimeSessionSnapshot snapshot = services.SessionManager.GetSnapshot();
            HostActionDispatchContext context = CreateContext(licenseContext, snapshot, Get<List<string>>(arguments, "grantedLicenseGates"));
            context.IssueExecutionAuthorizationProof(request, handler.Descriptor);
            HostActionDispatchResultDto result = handler.Handle(request, context, cancellationToken);
            return Ok(
                "dispatchResult", result,
                "connectionState", TrainerHostConnectionStateMapper.ToDto(services, services.SessionManager.GetSnapshot()),
                "routeReady", request.RouteReady);
        }

        private HostActionDispatchContext CreateContext(HostLicenseContextDto licenseContext, RuntimeSessionSnapshot snapshot, IEnumerable<string> claimedGates)
        {
            ExecPackDocument pack = services.ExecPack;
            return new HostActionDispatchContext(
                pack.ProductId,
                pack.VariantId,
                pack.ProductBuildVersion ?? pack.ProductVersion,
                pack.RuntimeFamily,
                snapshot.AttachedProcessName,
                runtimeCapabilities,
                LicenseSigningKeyId,
                LicensePublicKeyPem,
                pack.RuntimePassSigningKeyId,
                false,
                buildEvidence,
                claimedGates,
                licenseContext,
                (request, cancellationToken) => FindCatalogItem(request.SelectedRecord.CatalogId, request.SelectedRecord.Key, request.SelectedRecord.IdentityKey),
                attachedProcessId: snapshot.AttachedProcessId,
                attachedProcessStartedAtUtc: snapshot.AttachedProcessStartedAtUtc,
                targetProcessName: pack.TargetProcess,
                authorizationProofKey: authorizationProofKey,
                runtimePassLeaseTracker: runtimePassLeaseTracker,
                executionKeyEnvelopeLeaseTracker: executionKeyEnvelopeLeaseTracker);
        }

        private HostResponseDto ListFeatures(Dictionary<string, object> arguments)
        {
            HostResponseDto response = Ok("features", handlersByActionId.Values.Select(handler => handler.Descriptor).ToList());
            string catalogId = GetString(arguments, "dynamicCatalogGroupId");
            if (!string.IsNullOrWhiteSpace(catalogId))
            {
                if (!services.RouteProjection.DynamicCatalogRoutesById.TryGetValue(catalogId, out ExecPackDynamicCatalogRoute catalogRoute))
                {
                    return Fail(HostActionDispatchErrorCodes.SelectedRecordCatalogMissing, "未找到动态目录: " + catalogId);
                }

                List<HostDynamicCatalogItemDto> items;
                try
                {
                    items = TrainerHostCatalogProvider.LoadItems(services.SessionManager.Session, catalogRoute, false);
                }
                catch (Exception ex)
                {
                    return Fail(ex is HostSelectedRecordResolveException resolveException ? resolveException.ErrorCode : HostActionDispatchErrorCodes.RuntimeOperationFailed, ex.Message);
                }

                response.Result["catalogGroup"] = new HostDynamicCatalogGroupDto
                {
                    CatalogId = catalogRoute.CatalogId,
                    Label = catalogRoute.CatalogId,
                    Editor = catalogRoute.Editor,
                    Count = items.Count,
                    Items = items
                };
            }

            return response;
        }

        private HostResponseDto ResolveCatalogItem(Dictionary<string, object> arguments)
        {
            try
            {
                HostDynamicCatalogItemDto item = FindCatalogItem(GetString(arguments, "catalogId"), GetString(arguments, "itemKey"), GetString(arguments, "identityKey"));
                return item == null
                    ? Fail(HostActionDispatchErrorCodes.SelectedRecordNotFound, "未找到动态目录条目: " + GetString(arguments, "itemKey"))
                    : Ok("item", item);
            }
            catch (Exception ex)
            {
                return Fail(ex is HostSelectedRecordResolveException resolveException ? resolveException.ErrorCode : HostActionDispatchErrorCodes.RuntimeOperationFailed, ex.Message);
            }
        }

        private HostDynamicCatalogItemDto FindCatalogItem(string catalogId, string itemKey, string identityKey)
        {
            if (!services.RouteProjection.DynamicCatalogRoutesById.TryGetValue(catalogId ?? string.Empty, out ExecPackDynamicCatalogRoute catalogRoute))
            {
                throw new HostSelectedRecordResolveException(HostActionDispatchErrorCodes.SelectedRecordCatalogMissing, "未找到动态目录: " + catalogId);
            }

            return TrainerHostCatalogProvider.FindItem(services.SessionManager.Session, catalogRoute, itemKey, identityKey);
        }

        private HostResponseDto Prewarm(Dictionary<string, object> arguments, CancellationToken cancellationToken)
        {
            HostInitializationWarmupResult result = module.Warmup(
                CreateContext(Get<HostLicenseContextDto>(arguments, "licenseContext"), services.SessionManager.GetSnapshot(), Get<List<string>>(arguments, "grantedLicenseGates")),
                cancellationToken);
            return Ok(
                "completed", !string.Equals(result.State, "failed", StringComparison.OrdinalIgnoreCase),
                "message", result.Message,
                "warmupSummary", new HostInitializationWarmupSummaryDto
                {
                    State = result.State,
                    Message = result.Message,
                    RetryRecommended = result.RetryRecommended,
                    FeatureResults = result.FeatureResults
                });
        }

        private static HostResponseDto Ok(params object[] keysAndValues)
        {
            HostResponseDto response = new HostResponseDto { Success = true, Result = new Dictionary<string, object>() };
            for (int index = 0; index + 1 < keysAndValues.Length; index += 2)
            {
                response.Result[(string)keysAndValues[index]] = keysAndValues[index + 1];
            }

            return response;
        }

        private static HostResponseDto Fail(string code, string message)
        {
            return new HostResponseDto { Success = false, Error = new HostErrorDto { Code = code, Message = message } };
        }

        private static string GetString(Dictionary<string, object> arguments, string key)
        {
            return Get<string>(arguments, key) ?? string.Empty;
        }

        private static T Get<T>(Dictionary<string, object> arguments, string key)
        {
            if (!arguments.TryGetValue(key, out object value) || value == null)
            {
                return default(T);
            }

            return value is JsonElement element
                ? element.ValueKind == JsonValueKind.Null ? default(T) : element.Deserialize<T>()
                : (T)value;
        }

        /// <summary>
        /// JSON scalars become plain values (string, bool, long or double) so the runtime codecs can
        /// convert them; objects and arrays stay JsonElement.
        /// </summary>
        private static Dictionary<string, object> GetInputValues(Dictionary<string, object> arguments)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, JsonElement> pair in Get<Dictionary<string, JsonElement>>(arguments, "inputValues") ?? new Dictionary<string, JsonElement>())
            {
                JsonElement value = pair.Value;
                values[pair.Key] = value.ValueKind == JsonValueKind.String ? value.GetString()
                    : value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False ? value.GetBoolean()
                    : value.ValueKind == JsonValueKind.Number ? (value.TryGetInt64(out long whole) ? whole : (object)value.GetDouble())
                    : value.ValueKind == JsonValueKind.Null ? null
                    : (object)value.Clone();
            }

            return values;
        }
    }
}
