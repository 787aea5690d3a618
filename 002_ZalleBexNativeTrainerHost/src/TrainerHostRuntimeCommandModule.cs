/*
 * The host module for the exec pack's runtime family. Each action's execution is the pack's
 * FeatureActionExecutionDefinition: a free action's entry is opened from the local execution
 * section, a shared template is compiled into runtime commands, and a gated action's sealed
 * execution stays closed here (it needs the licence's execution key). Handlers plan the action and
 * run its commands through the runtime session after RuntimeCommandValidator accepts them: reads,
 * writes with snapshot rollback, restores, freezes (removeFreeze or writeNeutral when toggled off),
 * asserts, invokes with fallbacks, batches and lifecycle hooks, with guards, repeat, value sources,
 * value transforms and failure policies, under the resolved action time limit. Values saved by
 * saveAs, snapshots and freezes live in one state map for the host's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Products;
using ZalleBex.Native.HostCore;
using ZalleBex.Native.RuntimeCore;

namespace ZalleBex.Native.TrainerHost
{
    internal sealed class TrainerHostRuntimeCommandModule : IHostActionModule, IHostInitializationWarmupModuleWithContext, IHostLicenseInvalidationModule
    {
        private readonly TrainerHostRuntimeServices services;
        private readonly Dictionary<string, object> state = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly object executionLock = new object();
        private readonly Dictionary<string, string> openFailures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, FeatureActionExecutionDefinition> executionsByActionId;

        public TrainerHostRuntimeCommandModule(TrainerHostRuntimeServices services)
        {
            this.services = services;
            executionsByActionId = LoadExecutions();
        }

        public string ModuleId => "runtime-commands." + services.ExecPack.RuntimeFamily;

        public IReadOnlyCollection<string> ExpectedActionIds => services.ExecPack.FeatureActions.Select(action => action.ActionId).ToList();

        public IReadOnlyCollection<IHostActionHandler> CreateHandlers(HostActionRegistryDto actionRegistry)
        {
            List<IHostActionHandler> handlers = new List<IHostActionHandler>();
            foreach (HostActionRegistryEntryDto entry in actionRegistry.Entries)
            {
                executionsByActionId.TryGetValue(entry.ActionId, out FeatureActionExecutionDefinition execution);
                HostActionHandlerDescriptorDto descriptor = HostActionDispatchDtoFactory.CreateDescriptor(
                    entry,
                    services.ExecPack.RuntimeFamily,
                    ModuleId,
                    entry.ActionId,
                    new[] { "set-input-values", string.Equals(entry.TriggerMode, "toggle", StringComparison.OrdinalIgnoreCase) ? "toggle" : "apply" },
                    implementationStatus: execution == null ? "preview-only" : "runtime-commands",
                    rollbackEvidenceSummary: RuntimeCommandRollbackEvidenceCalculator.Summarize(execution?.RuntimeCommands));
                IHostActionHandler handler = execution == null
                    ? new PreviewOnlyHostActionHandler(descriptor, string.Empty)
                    : (IHostActionHandler)new PlannedHostActionHandler(
                        descriptor,
                        (request, context) => new HostActionDispatchPlanDto { Maintenance = ResolveMaintenance(execution.RuntimeCommands) },
                        string.Empty,
                        (request, context, handlerDescriptor, plan, cancellationToken) => Execute(execution, request, context, cancellationToken));
                handlers.Add(new LicensedHostActionHandler(handler));
            }

            return handlers;
        }

        public HostInitializationWarmupResult Warmup(CancellationToken cancellationToken)
        {
            return Warmup(null, cancellationToken);
        }

        /// <summary>
        /// Probes, through the runtime session, the integer reads each opened action depends on
        /// (those that need no state or selected record).
        /// </summary>
        public HostInitializationWarmupResult Warmup(HostActionDispatchContext context, CancellationToken cancellationToken)
        {
            IProductRuntimeSession session = services.SessionManager.Session;
            if (session == null)
            {
                return new HostInitializationWarmupResult { State = "failed", Message = "未检测到正在运行的游戏。", RetryRecommended = true };
            }

            List<ManagedFeatureWarmupRequest> requests = services.ExecPack.FeatureActions
                .Where(action => executionsByActionId.ContainsKey(action.ActionId))
                .Select(action => new ManagedFeatureWarmupRequest(
                    action.FeatureId,
                    action.ActionId,
                    action.FeatureId,
                    Flatten(executionsByActionId[action.ActionId].RuntimeCommands)
                        .Where(command => Normalize(command.Op) == "readvalue" && IsWarmupValueType(command.ValueType) && !command.Query.Contains("${"))
                        .Select(command => new ManagedMetadataWarmupQuery(command.Id, command.Query, command.ValueType))
                        .ToList()))
                .ToList();
            ManagedMetadataWarmupEvaluationResult result = ManagedMetadataWarmupEvaluator.Evaluate(
                new ManagedMetadataWarmupPlan(Array.Empty<ManagedMetadataWarmupQuery>(), requests),
                new SessionWarmupReader(session),
                cancellationToken);
            return new HostInitializationWarmupResult
            {
                State = result.State,
                Message = result.Message,
                RetryRecommended = result.RetryRecommended,
                FeatureResults = result.FeatureResults.ToList()
            };
        }

        /// <summary>
        /// Drops the opened executions and the runtime state, so both are rebuilt from the pack.
        /// </summary>
        public void InvalidateLicense()
        {
            lock (executionLock)
            {
                state.Clear();
                executionsByActionId = LoadExecutions();
            }
        }

        private Dictionary<string, FeatureActionExecutionDefinition> LoadExecutions()
        {
            Dictionary<string, FeatureActionExecutionDefinition> executions = new Dictionary<string, FeatureActionExecutionDefinition>(StringComparer.OrdinalIgnoreCase);
            ExecPackDocument pack = services.ExecPack;
            openFailures.Clear();
            foreach (ExecPackFeatureAction action in pack.FeatureActions.Where(ExecPackLocalExecutionProtector.HasProtectedExecution))
            {
                FeatureActionExecutionDefinition execution = ExecPackLocalExecutionProtector.CreatePlaceholderExecution(action, pack.RuntimeFamily);
                try
                {
                    if (!string.IsNullOrWhiteSpace(action.LocalExecutionReference))
                    {
                        execution = ExecPackLocalExecutionProtector.UnprotectAction(pack, action);
                    }

                    if (string.Equals(execution.Mode, "sharedTemplate", StringComparison.OrdinalIgnoreCase))
                    {
                        execution = RuntimeCommandSharedTemplateCompiler.CompileExecutionOrNull(execution, pack.RuntimeFamily, out IReadOnlyList<string> reasons)
                            ?? throw new InvalidOperationException("shared template 无法编译: " + string.Join("; ", reasons));
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.InvalidDataException || ex is ArgumentException || ex is System.Security.Cryptography.CryptographicException)
                {
                    openFailures[action.ActionId] = "功能执行内容无法打开: " + ex.Message;
                }

                executions[action.ActionId] = execution;
            }

            return executions;
        }

        private HostActionPlanExecutionOutcome Execute(
            FeatureActionExecutionDefinition execution,
            HostActionExecutionRequestDto request,
            HostActionDispatchContext context,
            CancellationToken cancellationToken)
        {
            if (ExecPackLocalExecutionProtector.IsPlaceholderExecution(execution))
            {
                return Failed(new CommandFailure(
                    HostActionDispatchErrorCodes.RuntimeEnvironmentInvalid,
                    openFailures.TryGetValue(request.ActionId, out string openFailure) ? openFailure : "受保护的功能执行内容需要授权执行密钥，当前无法打开。",
                    "environment",
                    string.Empty), null);
            }

            RuntimeCommandValidationResult validation = RuntimeCommandValidator.ValidateExecution(execution, services.ExecPack.RuntimeFamily);
            if (!validation.Success)
            {
                return Failed(new CommandFailure(HostActionDispatchErrorCodes.RuntimeEnvironmentInvalid, string.Join(" ", validation.Errors), "compatibility", "update-trainer"), null);
            }

            if (!context.TryResolveSelectedRecord(request, cancellationToken, out HostDynamicCatalogItemDto selectedRecord, out string errorCode, out string message))
            {
                return Failed(new CommandFailure(errorCode, message, "game-state", "change-game-state"), null);
            }

            IProductRuntimeSession session = services.SessionManager.Session;
            if (session == null)
            {
                return Failed(new CommandFailure(HostActionDispatchErrorCodes.AttachRequired, "未检测到正在运行的游戏。", "environment", string.Empty), null);
            }

            CommandRun run = new CommandRun(session, state, request, context, selectedRecord, RuntimeCommandValidator.ResolveLimits(execution.RuntimeCommandLimits), cancellationToken);
            lock (executionLock)
            {
                try
                {
                    foreach (RuntimeCommandDefinition command in execution.RuntimeCommands)
                    {
                        RunCommand(command, run);
                    }
                }
                catch (CommandFailure failure)
                {
                    return Failed(failure, run.Results);
                }
            }

            return new HostActionPlanExecutionOutcome("executed", true, "执行完成。")
            {
                CommandResults = run.Results,
                RollbackEvidenceSummary = RuntimeCommandRollbackEvidenceCalculator.Summarize(execution.RuntimeCommands)
            };
        }

        private void RunCommand(RuntimeCommandDefinition command, CommandRun run)
        {
            run.CheckTime();
            CheckGuards(command, run);
            int count = 1;
            if (command.Repeat != null)
            {
                count = command.Repeat.Count == null ? 1 : Convert.ToInt32(ResolveValue(command.Repeat.Count, run), CultureInfo.InvariantCulture);
                count = Math.Max(count, command.Repeat.Min ?? 1);
                count = Math.Min(count, command.Repeat.Max ?? run.Limits.MaxCommands ?? count);
            }

            for (int index = 0; index < count; index++)
            {
                try
                {
                    RunOperation(command, run);
                }
                catch (CommandFailure) when (RuntimeCommandValidator.ShouldContinueOnFailure(command))
                {
                }
                catch (CommandFailure) when (RuntimeCommandValidator.ShouldRollbackOnFailure(command))
                {
                    foreach (RuntimeCommandDefinition rollback in command.RollbackCommands)
                    {
                        RunOperation(rollback, run);
                    }

                    if (RuntimeCommandValidator.HasRollbackSnapshot(command) && state.TryGetValue(RuntimeCommandValidator.ResolveRollbackStateKey(command), out object before))
                    {
                        run.Write(RuntimeCommandValidator.ResolveRollbackRestoreQuery(command), RuntimeCommandValidator.ResolveRollbackValueType(command), before);
                    }

                    throw;
                }
            }
        }

        private void RunOperation(RuntimeCommandDefinition command, CommandRun run)
        {
            object value;
            switch (Normalize(command.Op))
            {
                case "readvalue":
                case "resolvetarget":
                case "snapshot":
                    value = run.Read(command.Query, command.ValueType);
                    if (!string.IsNullOrWhiteSpace(command.SaveAs))
                    {
                        state[command.SaveAs] = value;
                    }

                    break;
                case "writevalue":
                    if (run.Disabling)
                    {
                        if (!RuntimeCommandValidator.HasRollbackSnapshot(command) || !state.TryGetValue(RuntimeCommandValidator.ResolveRollbackStateKey(command), out value))
                        {
                            return;
                        }

                        run.Write(RuntimeCommandValidator.ResolveRollbackRestoreQuery(command), RuntimeCommandValidator.ResolveRollbackValueType(command), value);
                        break;
                    }

                    if (RuntimeCommandValidator.HasRollbackSnapshot(command))
                    {
                        state[RuntimeCommandValidator.ResolveRollbackStateKey(command)] = run.Read(RuntimeCommandValidator.ResolveRollbackSnapshotQuery(command), RuntimeCommandValidator.ResolveRollbackValueType(command));
                    }

                    value = Transform(ResolveValue(command.Value, run), command.ValueTransform, command.ValueType, run);
                    run.Write(command.Query, command.ValueType, value);
                    break;
                case "restore":
                    value = ResolveValue(command.Value, run);
                    run.Write(command.Query, command.ValueType, value);
                    break;
                case "setfreeze":
                    string neutralKey = command.FreezeKey + ".neutral";
                    if (run.Disabling)
                    {
                        value = null;
                        run.Freeze(command.Query, command.ValueType, null, false);
                        if (string.Equals(command.OnDisable, "writeNeutral", StringComparison.OrdinalIgnoreCase) && state.TryGetValue(neutralKey, out value))
                        {
                            run.Write(command.Query, command.ValueType, value);
                        }

                        state.Remove(neutralKey);
                        break;
                    }

                    if (!state.ContainsKey(neutralKey))
                    {
                        state[neutralKey] = run.Read(command.Query, command.ValueType);
                    }

                    value = Transform(ResolveValue(command.Value, run), command.ValueTransform, command.ValueType, run);
                    run.Freeze(command.Query, command.ValueType, value, true);
                    break;
                case "assert":
                    value = run.Read(command.Actual.Query, FirstNonEmpty(command.Actual.ValueType, command.ValueType));
                    object expected = ResolveExpectation(command.Expect, run);
                    if (!ValuesEqual(value, expected))
                    {
                        throw new CommandFailure(HostActionDispatchErrorCodes.RuntimeAssertionFailed, command.Id + " 校验未通过: " + value + " != " + expected, "runtime", "retry");
                    }

                    break;
                case "invoke":
                    List<object> arguments = command.Arguments
                        .Select(argument => Transform(ResolveValue(argument.Value, run), argument.ValueTransform, argument.ValueType, run))
                        .ToList();
                    value = run.Invoke(command.Query, arguments);
                    if (!string.IsNullOrWhiteSpace(command.SaveAs))
                    {
                        state[command.SaveAs] = value;
                    }

                    break;
                case "invokefallback":
                    CommandFailure last = null;
                    foreach (RuntimeCommandDefinition candidate in command.Commands)
                    {
                        try
                        {
                            RunCommand(candidate, run);
                            return;
                        }
                        catch (CommandFailure failure)
                        {
                            last = failure;
                        }
                    }

                    throw last ?? new CommandFailure(HostActionDispatchErrorCodes.RuntimeOperationFailed, command.Id + " 没有可用的调用候选。", "runtime", "retry");
                case "batch":
                    foreach (RuntimeCommandDefinition child in command.Commands)
                    {
                        RunCommand(child, run);
                    }

                    return;
                case "lifecycle":
                    foreach (RuntimeCommandDefinition child in (run.Disabling ? command.Lifecycle?.OnDisable : command.Lifecycle?.OnEnable) ?? new List<RuntimeCommandDefinition>())
                    {
                        RunCommand(child, run);
                    }

                    return;
                default:
                    throw new CommandFailure(HostActionDispatchErrorCodes.RuntimeUnsupported, command.Id + " 不支持的 op: " + command.Op, "compatibility", "update-trainer");
            }

            run.Results.Add(new RuntimeCommandResultDefinition { Observed = value });
        }

        private void CheckGuards(RuntimeCommandDefinition command, CommandRun run)
        {
            foreach (RuntimeCommandGuardDefinition guard in command.Guards)
            {
                switch (RuntimeCommandValidator.ResolveGuardKind(guard))
                {
                    case "runtimefamily":
                        if (!string.Equals(guard.RuntimeFamily, services.ExecPack.RuntimeFamily, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new CommandFailure(HostActionDispatchErrorCodes.RuntimeFamilyMismatch, command.Id + " 运行时不匹配: " + guard.RuntimeFamily, "compatibility", "update-trainer");
                        }

                        break;
                    case "capability":
                        if (!RuntimeCommandValidator.ResolveGuardCapabilityValues(guard).All(run.Context.HasRuntimeCapability))
                        {
                            throw new CommandFailure(HostActionDispatchErrorCodes.RuntimeUnsupported, command.Id + " 运行库缺少所需能力。", "compatibility", "update-trainer");
                        }

                        break;
                    case "objectexists":
                        bool exists = string.IsNullOrWhiteSpace(guard.Query)
                            ? state.TryGetValue(guard.StateKey, out object saved) && saved != null
                            : run.TryRead(guard.Query, "uint64", out object target) && Convert.ToUInt64(target, CultureInfo.InvariantCulture) != 0;
                        if (!exists)
                        {
                            throw new CommandFailure(HostActionDispatchErrorCodes.RuntimeTargetUnavailable, command.Id + " 目标对象当前不存在。", "game-state", "change-game-state");
                        }

                        break;
                    case "range":
                        double actual = Convert.ToDouble(
                            guard.Actual != null ? run.Read(guard.Actual.Query, guard.Actual.ValueType) : state.TryGetValue(guard.StateKey, out object stateValue) ? stateValue : null,
                            CultureInfo.InvariantCulture);
                        if ((guard.Min != null && actual < Convert.ToDouble(ResolveValue(guard.Min, run), CultureInfo.InvariantCulture))
                            || (guard.Max != null && actual > Convert.ToDouble(ResolveValue(guard.Max, run), CultureInfo.InvariantCulture)))
                        {
                            throw new CommandFailure(HostActionDispatchErrorCodes.BusinessRuleFailed, command.Id + " 当前游戏状态不满足执行条件: " + actual.ToString(CultureInfo.InvariantCulture), "game-state", "change-game-state");
                        }

                        break;
                }
            }
        }

        private object ResolveValue(RuntimeCommandValueDefinition value, CommandRun run)
        {
            switch (Normalize(RuntimeCommandValidator.ResolveValueSource(value)))
            {
                case "input":
                    return run.Request.Inputs.FirstOrDefault(input => string.Equals(input.InputId, value.InputId, StringComparison.OrdinalIgnoreCase))?.Value;
                case "state":
                    return state.TryGetValue(value.StateKey, out object saved)
                        ? saved
                        : throw new CommandFailure(HostActionDispatchErrorCodes.RuntimeOperationFailed, "state 缺少 " + value.StateKey, "runtime", "retry");
                case "selectedrecord":
                    return SelectedRecordValue(
                        run.SelectedRecord ?? throw new CommandFailure(HostActionDispatchErrorCodes.SelectedRecordIdentityMissing, "执行需要选中的目录条目。", "input", string.Empty),
                        value.SelectedRecordField);
                case "enabled":
                    return run.Request.Enabled ?? true;
                default:
                    return ToPlain(value?.Constant);
            }
        }

        private object ResolveExpectation(RuntimeCommandExpectationDefinition expect, CommandRun run)
        {
            return ResolveValue(new RuntimeCommandValueDefinition
            {
                Source = RuntimeCommandValidator.ResolveExpectationSource(expect),
                Constant = expect?.Constant,
                InputId = expect?.InputId ?? string.Empty,
                StateKey = expect?.StateKey ?? string.Empty
            }, run);
        }

        private object Transform(object value, RuntimeCommandValueTransformDefinition transform, string valueType, CommandRun run)
        {
            if (transform == null)
            {
                return value;
            }

            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            if (Normalize(transform.Kind) == "baselinemultiplier")
            {
                object multiplier = string.IsNullOrWhiteSpace(transform.InputId)
                    ? value
                    : run.Request.Inputs.FirstOrDefault(input => string.Equals(input.InputId, transform.InputId, StringComparison.OrdinalIgnoreCase))?.Value;
                number = Convert.ToDouble(run.Read(transform.BaselineReadQuery, valueType), CultureInfo.InvariantCulture)
                    * Convert.ToDouble(multiplier, CultureInfo.InvariantCulture);
            }
            else
            {
                number = number * (transform.Multiplier ?? 1) + (transform.Delta ?? 0);
            }

            number = Math.Max(number, transform.Min ?? double.MinValue);
            return Math.Min(number, transform.Max ?? double.MaxValue);
        }

        /// <summary>
        /// An input value of the record, or else one of its own fields (key, identityKey, ...).
        /// </summary>
        private static object SelectedRecordValue(HostDynamicCatalogItemDto record, string field)
        {
            if (record == null)
            {
                return null;
            }

            return record.InputValues.TryGetValue(field, out object value)
                ? value
                : typeof(HostDynamicCatalogItemDto).GetProperty(field, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(record);
        }

        private static HostActionMaintenanceDto ResolveMaintenance(IEnumerable<RuntimeCommandDefinition> commands)
        {
            RuntimeCommandDefinition command = Flatten(commands).FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate.ValueTransform?.BaselineIdentityQuery));
            return command == null
                ? null
                : new HostActionMaintenanceDto { IdentityQuery = command.ValueTransform.BaselineIdentityQuery, IdentityValueType = command.ValueType };
        }

        private static HostActionPlanExecutionOutcome Failed(CommandFailure failure, List<RuntimeCommandResultDefinition> results)
        {
            return new HostActionPlanExecutionOutcome("failed", false, failure.Message)
            {
                ErrorCode = failure.ErrorCode,
                FailureCategory = failure.Category,
                RetryAction = failure.RetryAction,
                UserMessage = failure.Message,
                DeveloperMessage = failure.Message,
                CommandResults = results ?? new List<RuntimeCommandResultDefinition>()
            };
        }

        private static IEnumerable<RuntimeCommandDefinition> Flatten(IEnumerable<RuntimeCommandDefinition> commands)
        {
            foreach (RuntimeCommandDefinition command in commands ?? Enumerable.Empty<RuntimeCommandDefinition>())
            {
                yield return command;
                foreach (RuntimeCommandDefinition child in Flatten(command.Commands.Concat(command.Lifecycle?.OnEnable ?? new List<RuntimeCommandDefinition>())))
                {
                    yield return child;
                }
            }
        }

        private static bool IsWarmupValueType(string valueType)
        {
            return new[] { "int32", "i32", "u32", "uint32", "int64", "i64", "u64", "uint64" }.Contains((valueType ?? string.Empty).Trim().ToLowerInvariant());
        }

        private static bool ValuesEqual(object actual, object expected)
        {
            return actual is IConvertible && expected is IConvertible && !(actual is string) && !(expected is string)
                ? Convert.ToDouble(actual, CultureInfo.InvariantCulture) == Convert.ToDouble(expected, CultureInfo.InvariantCulture)
                : string.Equals(Convert.ToString(actual, CultureInfo.InvariantCulture), Convert.ToString(expected, CultureInfo.InvariantCulture), StringComparison.Ordinal);
        }

        private static object ToPlain(object value)
        {
            if (!(value is JsonElement element))
            {
                return value;
            }

            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                case JsonValueKind.Number:
                    return element.TryGetInt64(out long whole) ? whole : (object)element.GetDouble();
                default:
                    return null;
            }
        }

        private static string FirstNonEmpty(string first, string second)
        {
            return string.IsNullOrWhiteSpace(first) ? second : first;
        }

        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        }

        private sealed class CommandRun
        {
            private readonly Stopwatch elapsed = Stopwatch.StartNew();
            private readonly CancellationToken cancellationToken;

            private readonly IProductRuntimeSession session;
            private readonly Dictionary<string, object> state;

            public CommandRun(IProductRuntimeSession session, Dictionary<string, object> state, HostActionExecutionRequestDto request, HostActionDispatchContext context, HostDynamicCatalogItemDto selectedRecord, RuntimeCommandLimitsDefinition limits, CancellationToken cancellationToken)
            {
                this.session = session;
                this.state = state;
                Request = request;
                Context = context;
                SelectedRecord = selectedRecord;
                Limits = limits;
                this.cancellationToken = cancellationToken;
            }

            public HostActionExecutionRequestDto Request { get; }
            public HostActionDispatchContext Context { get; }
            public HostDynamicCatalogItemDto SelectedRecord { get; }
            public RuntimeCommandLimitsDefinition Limits { get; }
            public bool Disabling => string.Equals(Request.RequestKind, "toggle", StringComparison.OrdinalIgnoreCase) && Request.Enabled == false;
            public List<RuntimeCommandResultDefinition> Results { get; } = new List<RuntimeCommandResultDefinition>();

            public object Read(string query, string valueType) => Call(() => session.ReadValue(Expand(query), valueType));

            public void Write(string query, string valueType, object value) => Call(() =>
            {
                session.WriteValue(Expand(query), valueType, value);
                return value;
            });

            public void Freeze(string query, string valueType, object value, bool enabled) => Call(() =>
            {
                session.SetFreeze(Expand(query), valueType, value, enabled);
                return value;
            });

            public object Invoke(string query, IReadOnlyList<object> arguments) => Call(() => session.Invoke(Expand(query), arguments));

            public bool TryRead(string query, string valueType, out object value)
            {
                try
                {
                    value = Read(query, valueType);
                    return true;
                }
                catch (CommandFailure)
                {
                    value = null;
                    return false;
                }
            }

            /// <summary>
            /// Fills ${state.key} and ${selectedRecord.field} markers of a query from the state map
            /// and the selected record.
            /// </summary>
            private string Expand(string query)
            {
                return Regex.Replace(query ?? string.Empty, @"\$\{(state|selectedRecord)\.([^}]+)\}", match =>
                {
                    object value = string.Equals(match.Groups[1].Value, "state", StringComparison.Ordinal)
                        ? (state.TryGetValue(match.Groups[2].Value, out object saved) ? saved : null)
                        : SelectedRecordValue(SelectedRecord, match.Groups[2].Value);
                    return Convert.ToString(value ?? throw new CommandFailure(HostActionDispatchErrorCodes.RuntimeTargetUnavailable, "query 引用的值不可用: " + match.Value, "game-state", "change-game-state"), CultureInfo.InvariantCulture);
                });
            }

            private static T Call<T>(Func<T> operation)
            {
                try
                {
                    return operation();
                }
                catch (Exception ex) when (!(ex is CommandFailure) && !(ex is OutOfMemoryException))
                {
                    throw new CommandFailure(HostActionDispatchErrorCodes.RuntimeOperationFailed, ex.Message, "runtime", "retry");
                }
            }

            public void CheckTime()
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (elapsed.ElapsedMilliseconds > (Limits.ActionTimeoutMs ?? int.MaxValue))
                {
                    throw new CommandFailure(HostActionDispatchErrorCodes.RuntimeTimeout, "执行超过 actionTimeoutMs。", "runtime", "retry");
                }
            }
        }

        private sealed class CommandFailure : Exception
        {
            public CommandFailure(string errorCode, string message, string category, string retryAction)
                : base(message)
            {
                ErrorCode = errorCode;
                Category = category;
                RetryAction = retryAction;
            }

            public string ErrorCode { get; }
            public string Category { get; }
            public string RetryAction { get; }
        }

        private sealed class SessionWarmupReader : IManagedMetadataWarmupReader
        {
            private readonly IProductRuntimeSession session;

            public SessionWarmupReader(IProductRuntimeSession session)
            {
                this.session = session;
            }

            public int ReadInt32Value(string query, CancellationToken cancellationToken)
            {
                return Convert.ToInt32(session.ReadValue(query, "int32"), CultureInfo.InvariantCulture);
            }

            public ulong ReadUInt64Value(string query, CancellationToken cancellationToken)
            {
                return Convert.ToUInt64(session.ReadValue(query, "uint64"), CultureInfo.InvariantCulture);
            }
        }
    }
}
