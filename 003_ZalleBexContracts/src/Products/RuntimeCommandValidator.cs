/*
 * Checks a runtime-command execution definition before it runs and collects every error and
 * warning instead of throwing. It also exposes resolver helpers that normalize ops, value sources,
 * failure policies and rollback settings, and that work out which capability names a command
 * needs. ValidateExecution first resolves the limits. It then flattens the whole command tree,
 * adding synthetic rollback snapshot and restore entries, to enforce the command count and unique
 * ids. After that it walks the tree recursively through ValidateCommand with a depth counter.
 * ValidateCommand calls the guard, repeat, value-transform, query and per-op checks, which all
 * append to the same shared error and warning collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZalleBex.Contracts.Products
{
    /// <summary>
    /// Holds no state: each method works only on its arguments. The validators report problems by
    /// appending messages to caller-owned collections, so one pass reports every problem rather
    /// than stopping at the first. Most string comparisons go through Normalize or ignore case, so
    /// the public resolvers and the validators treat spellings such as "write_value" and
    /// "writeValue" the same way.
    /// </summary>
    public static class RuntimeCommandValidator
    {
        /// <summary>
        /// Fallback that ResolveLimits uses when maxCommands is missing or not positive. It caps
        /// both the flattened command count and the largest allowed repeat.max.
        /// </summary>
        private const int DefaultMaxCommands = 32;
        /// <summary>
        /// Fallback for maxBatchDepth. With 2, a batch may sit at depth 0 or 1, and a batch at
        /// depth 2 (a third nested batch level) is rejected.
        /// </summary>
        private const int DefaultMaxBatchDepth = 2;

        /// <summary>
        /// Returns Failed when any error was recorded and Succeeded with the collected warnings
        /// otherwise. runtimeFamily sets the expected query scheme and is compared with the family
        /// named on each command and on each runtimeFamily guard.
        /// </summary>
        public static RuntimeCommandValidationResult ValidateExecution(
            FeatureActionExecutionDefinition execution,
            string runtimeFamily)
        {
            var errors = new List<string>();
            var warnings = new List<string>();
            // A null execution is the only case that returns at once. The warnings argument is
            // null here, unlike the later Failed call.
            if (execution == null)
            {
                errors.Add("execution 不能为空。");
                return RuntimeCommandValidationResult.Failed(errors, null);
            }

            // A blank mode is accepted as runtimeCommands, and only an explicit different mode is
            // an error. The comparison ignores case but does not use Normalize, so
            // "runtime_commands" is rejected.
            if (!string.IsNullOrWhiteSpace(execution.Mode)
                && !string.Equals(execution.Mode, "runtimeCommands", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("execution.mode 不是 runtimeCommands。");
            }

            // A null list is treated as empty, so the remaining checks still run and the empty
            // list is reported instead of throwing.
            var commands = execution.RuntimeCommands ?? new List<RuntimeCommandDefinition>();
            if (commands.Count == 0)
            {
                errors.Add("execution.runtimeCommands 不能为空。");
            }

            // A blank schema version falls back to the one supported value, so leaving it out
            // never fails. A supplied value is trimmed and compared ignoring case.
            var schemaVersion = string.IsNullOrWhiteSpace(execution.RuntimeCommandSchemaVersion)
                ? "zallebex.runtime-commands.v1"
                : execution.RuntimeCommandSchemaVersion.Trim();
            if (!string.Equals(schemaVersion, "zallebex.runtime-commands.v1", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("不支持的 runtimeCommandSchemaVersion: " + schemaVersion);
            }

            // Limits are resolved once and passed down unchanged, so nested batch-depth and repeat
            // checks compare against the same effective values.
            var limits = ResolveLimits(execution.RuntimeCommandLimits);
            var flattened = new List<RuntimeCommandDefinition>();
            // Flattening counts every nested command: batch children, invokeFallback candidates,
            // rollbackCommands and both lifecycle hooks. It also adds two synthetic entries for
            // each command whose rollback helper takes a snapshot. For example, a batch "b"
            // containing one snapshotting writeValue "hp" flattens to four entries: b, hp,
            // hp.rollback.snapshot and hp.rollback.restore.
            Flatten(commands, flattened);
            if (limits.MaxCommands.HasValue && flattened.Count > limits.MaxCommands.Value)
            {
                errors.Add("runtimeCommands 超过 maxCommands: " + flattened.Count + " > " + limits.MaxCommands.Value);
            }

            // Ids are trimmed and compared ignoring case across the whole flattened tree, so "Hp"
            // in an onEnable hook and " hp" at top level collide. Synthetic rollback ids take part
            // as well, so an authored id "hp.rollback.snapshot" next to a snapshotting "hp" is
            // reported as a duplicate.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var command in flattened)
            {
                // Flatten skips null entries, so this branch only catches blank ids. Each one is
                // reported once and kept out of the duplicate set.
                if (string.IsNullOrWhiteSpace(command?.Id))
                {
                    errors.Add("runtime command 缺少 id。");
                    continue;
                }

                if (!ids.Add(command.Id.Trim()))
                {
                    errors.Add("runtime command id 重复: " + command.Id);
                }
            }

            // Only top-level commands are walked here, at depth 0. ValidateCommand recurses into
            // children itself, so nested commands are not validated twice from this loop.
            foreach (var command in commands)
            {
                ValidateCommand(command, runtimeFamily, 0, limits, errors, warnings);
            }

            if (errors.Count > 0)
            {
                return RuntimeCommandValidationResult.Failed(errors, warnings);
            }

            return RuntimeCommandValidationResult.Succeeded(warnings);
        }

        /// <summary>
        /// Each limit falls back on its own when it is missing, zero or negative: maxCommands 32,
        /// maxBatchDepth 2, action timeout 10000 ms, command timeout 3000 ms, max sleep 1000 ms.
        /// For example, maxCommands -5 with maxSleepMs 250 resolves to 32 and 250. A new object is
        /// returned and the input is left untouched.
        /// </summary>
        public static RuntimeCommandLimitsDefinition ResolveLimits(RuntimeCommandLimitsDefinition? limits)
        {
            return new RuntimeCommandLimitsDefinition
            {
                MaxCommands = ResolvePositive(limits?.MaxCommands, DefaultMaxCommands),
                MaxBatchDepth = ResolvePositive(limits?.MaxBatchDepth, DefaultMaxBatchDepth),
                ActionTimeoutMs = ResolvePositive(limits?.ActionTimeoutMs, 10000),
                CommandTimeoutMs = ResolvePositive(limits?.CommandTimeoutMs, 3000),
                MaxSleepMs = ResolvePositive(limits?.MaxSleepMs, 1000),
            };
        }

        /// <summary>
        /// Maps a command's op to the single capability its own operation needs. Normalize turns
        /// "Read_Value" and "read-value" into "readvalue". The read-only ops share readValue,
        /// restore shares writeValue, and invokeFallback shares invoke. A blank or unknown op gives
        /// an empty string, which callers treat as needing nothing.
        /// </summary>
        public static string ResolveRequiredCapability(RuntimeCommandDefinition? command)
        {
            return Normalize(command?.Op) switch
            {
                "readvalue" or "resolvetarget" or "snapshot" or "assert" => "readValue",
                "writevalue" or "restore" => "writeValue",
                "setfreeze" => "setFreeze",
                "invoke" or "invokefallback" => "invoke",
                "batch" => "executeBatch",
                "lifecycle" => "executeLifecycle",
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Collects capabilities for this one command only, not its children: readValue for each
        /// argument with a baselineMultiplier transform, then the op's own capability, then
        /// readValue for a rollback snapshot or a baselineMultiplier main transform, then
        /// writeValue for onDisable writeNeutral. The same name may be added several times before
        /// the list goes through FeatureActionCapabilityResolver.NormalizeCapabilities.
        /// </summary>
        public static IReadOnlyList<string> ResolveRequiredCapabilities(RuntimeCommandDefinition? command)
        {
            var capabilities = new List<string>();
            foreach (var argument in command?.Arguments ?? new List<RuntimeCommandArgumentDefinition>())
            {
                if (RequiresReadForValueTransform(argument?.ValueTransform))
                {
                    capabilities.Add("readValue");
                }
            }

            var requiredCapability = ResolveRequiredCapability(command);
            if (!string.IsNullOrWhiteSpace(requiredCapability))
            {
                capabilities.Add(requiredCapability);
            }

            if (HasRollbackSnapshot(command))
            {
                capabilities.Add("readValue");
            }

            if (RequiresReadForValueTransform(command?.ValueTransform))
            {
                capabilities.Add("readValue");
            }

            // onDisable is compared ignoring case but without Normalize, the same way the
            // setFreeze branch of ValidateCommand checks it.
            if (string.Equals(command?.OnDisable, "writeNeutral", StringComparison.OrdinalIgnoreCase))
            {
                capabilities.Add("writeValue");
            }

            return FeatureActionCapabilityResolver.NormalizeCapabilities(capabilities);
        }

        /// <summary>
        /// Only the baselineMultiplier kind needs a read. A null transform or one with no kind
        /// resolves to linear and gives false.
        /// </summary>
        public static bool RequiresReadForValueTransform(RuntimeCommandValueTransformDefinition? transform)
        {
            return string.Equals(
                ResolveValueTransformKind(transform),
                "baselinemultiplier",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lets callers pass a whole command; a null command or null guard list yields the result
        /// for no guards.
        /// </summary>
        public static IReadOnlyList<string> ResolveGuardCapabilities(RuntimeCommandDefinition? command)
        {
            return ResolveGuardCapabilities(command?.Guards);
        }

        /// <summary>
        /// Each guard contributes its declared capability names. An objectExists guard that uses a
        /// query also adds readValue, while one that uses only a stateKey adds none. The kind can
        /// be inferred by ResolveGuardKind, so a guard with a query and no kind still counts as
        /// objectExists.
        /// </summary>
        public static IReadOnlyList<string> ResolveGuardCapabilities(IEnumerable<RuntimeCommandGuardDefinition>? guards)
        {
            var capabilities = new List<string>();
            foreach (var guard in guards ?? Array.Empty<RuntimeCommandGuardDefinition>())
            {
                capabilities.AddRange(ResolveGuardCapabilityValues(guard));
                if (string.Equals(ResolveGuardKind(guard), "objectexists", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(guard?.Query))
                {
                    capabilities.Add("readValue");
                }
            }

            return FeatureActionCapabilityResolver.NormalizeCapabilities(capabilities);
        }

        /// <summary>
        /// Merges the single capability field with the capabilities list and skips blank entries;
        /// the values are not trimmed here. ValidateCapabilityGuard and ResolveGuardKind both
        /// depend on whether this result is empty.
        /// </summary>
        public static IReadOnlyList<string> ResolveGuardCapabilityValues(RuntimeCommandGuardDefinition? guard)
        {
            var capabilities = new List<string>();
            if (!string.IsNullOrWhiteSpace(guard?.Capability))
            {
                capabilities.Add(guard.Capability);
            }

            foreach (var capability in guard?.Capabilities ?? new List<string>())
            {
                if (!string.IsNullOrWhiteSpace(capability))
                {
                    capabilities.Add(capability);
                }
            }

            return FeatureActionCapabilityResolver.NormalizeCapabilities(capabilities);
        }


        /// <summary>
        /// Every branch returns the normalized family itself, so the result always equals
        /// Normalize(runtimeFamily): "IL2CPP" gives "il2cpp" and "Game_Maker" gives "gamemaker". A
        /// blank family gives an empty string, which turns off the scheme check in
        /// ValidateQueryScheme.
        /// </summary>
        public static string ResolveExpectedScheme(string runtimeFamily)
        {
            var family = Normalize(runtimeFamily);
            return family switch
            {
                "mono" => "mono",
                "il2cpp" => "il2cpp",
                "ue" => "ue",
                "gamemaker" => "gamemaker",
                "re" => "re",
                _ => family,
            };
        }

        /// <summary>
        /// A query counts as re-resolvable when any of these markers appears anywhere in it,
        /// matched as substrings ignoring case; a null query gives false. ValidateRuntimeQuery uses
        /// this to accept a setFreeze query that contains target=0x as long as it also carries a
        /// marker such as "${state.".
        /// </summary>
        public static bool HasRecoverableRuntimeQuery(string? runtimeQuery)
        {
            var query = runtimeQuery ?? string.Empty;
            return query.IndexOf("target=auto", StringComparison.OrdinalIgnoreCase) >= 0
                || query.IndexOf("autoTarget", StringComparison.OrdinalIgnoreCase) >= 0
                || query.IndexOf("targetQuery", StringComparison.OrdinalIgnoreCase) >= 0
                || query.IndexOf("readTargetQuery", StringComparison.OrdinalIgnoreCase) >= 0
                || query.IndexOf("writeTargetQuery", StringComparison.OrdinalIgnoreCase) >= 0
                || query.IndexOf("${state.", StringComparison.OrdinalIgnoreCase) >= 0
                || query.IndexOf("${selectedRecord.", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An explicit source wins and is returned trimmed but not normalized. Otherwise the first
        /// of inputId, stateKey and selectedRecordField that is present picks the source. A null
        /// value, or one with none of these fields, is constant. Callers normalize the result, so
        /// "selectedRecord" is compared as "selectedrecord".
        /// </summary>
        public static string ResolveValueSource(RuntimeCommandValueDefinition? value)
        {
            if (!string.IsNullOrWhiteSpace(value?.Source))
            {
                return value!.Source!.Trim();
            }

            if (!string.IsNullOrWhiteSpace(value?.InputId))
            {
                return "input";
            }

            if (!string.IsNullOrWhiteSpace(value?.StateKey))
            {
                return "state";
            }

            if (!string.IsNullOrWhiteSpace(value?.SelectedRecordField))
            {
                return "selectedRecord";
            }

            return "constant";
        }

        /// <summary>
        /// Uses the same order as ResolveValueSource but has no selectedRecord branch, so an
        /// expectation with neither inputId nor stateKey resolves to constant.
        /// </summary>
        public static string ResolveExpectationSource(RuntimeCommandExpectationDefinition? expect)
        {
            if (!string.IsNullOrWhiteSpace(expect?.Source))
            {
                return expect.Source.Trim();
            }

            if (!string.IsNullOrWhiteSpace(expect?.InputId))
            {
                return "input";
            }

            if (!string.IsNullOrWhiteSpace(expect?.StateKey))
            {
                return "state";
            }

            return "constant";
        }

        /// <summary>
        /// A blank policy means stop. The three known policies come back in canonical lower case
        /// whatever their casing. Anything else is returned trimmed but otherwise unchanged, which
        /// lets ValidateCommand report it. Hyphens and underscores are kept, so "Roll_back" stays
        /// "Roll_back" and is not treated as rollback.
        /// </summary>
        public static string ResolveFailurePolicy(RuntimeCommandDefinition? command)
        {
            var raw = string.IsNullOrWhiteSpace(command?.FailurePolicy)
                ? "stop"
                : command!.FailurePolicy!.Trim();
            if (string.Equals(raw, "continue", StringComparison.OrdinalIgnoreCase))
            {
                return "continue";
            }

            if (string.Equals(raw, "rollback", StringComparison.OrdinalIgnoreCase))
            {
                return "rollback";
            }

            return string.Equals(raw, "stop", StringComparison.OrdinalIgnoreCase)
                ? "stop"
                : raw;
        }

        /// <summary>
        /// True only for continue; stop, blank and unrecognized policies all give false.
        /// </summary>
        public static bool ShouldContinueOnFailure(RuntimeCommandDefinition? command)
        {
            return string.Equals(
                ResolveFailurePolicy(command),
                "continue",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for rollback. ValidateRepeat and ValidateInvokeFallbackCandidate use it to
        /// reject rollback policies where they are not allowed.
        /// </summary>
        public static bool ShouldRollbackOnFailure(RuntimeCommandDefinition? command)
        {
            return string.Equals(
                ResolveFailurePolicy(command),
                "rollback",
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only an explicit true counts. A rollback object whose snapshotBeforeWrite is false gives
        /// false, as does a missing rollback. Flatten and ResolveRequiredCapabilities use this same
        /// test, so the synthetic ids and the extra readValue appear together.
        /// </summary>
        public static bool HasRollbackSnapshot(RuntimeCommandDefinition? command)
        {
            return command?.Rollback?.SnapshotBeforeWrite == true;
        }

        /// <summary>
        /// Returns an empty string when absent and, unlike the restore query, has no fallback.
        /// ValidateRollbackHelper reports that case as a missing snapshotQuery.
        /// </summary>
        public static string ResolveRollbackSnapshotQuery(RuntimeCommandDefinition? command)
        {
            return command?.Rollback?.SnapshotQuery?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// A blank rollback.restoreQuery falls back to the command's own query, so a writeValue
        /// restores through the same query it writes with. The fallback is returned as written,
        /// without trimming.
        /// </summary>
        public static string ResolveRollbackRestoreQuery(RuntimeCommandDefinition? command)
        {
            var restoreQuery = command?.Rollback?.RestoreQuery?.Trim() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(restoreQuery) ? restoreQuery : command?.Query ?? string.Empty;
        }

        /// <summary>
        /// Same fallback pattern: rollback.valueType if it is set, otherwise the command's
        /// valueType, otherwise an empty string.
        /// </summary>
        public static string ResolveRollbackValueType(RuntimeCommandDefinition? command)
        {
            var valueType = command?.Rollback?.ValueType?.Trim() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(valueType) ? valueType : command?.ValueType ?? string.Empty;
        }

        /// <summary>
        /// The default key is built from the trimmed id, so command " hp " gets
        /// "hp.rollback.before". An explicit stateKey is trimmed and used instead.
        /// </summary>
        public static string ResolveRollbackStateKey(RuntimeCommandDefinition? command)
        {
            var stateKey = command?.Rollback?.StateKey?.Trim() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(stateKey)
                ? stateKey
                : (command?.Id ?? string.Empty).Trim() + ".rollback.before";
        }

        /// <summary>
        /// Validates one command and, by recursion, everything nested under it. depth counts levels
        /// below the top-level list and grows by one for each batch child, lifecycle hook,
        /// invokeFallback candidate and rollback command. The shared checks run first (family,
        /// rollback placement, guards, failure policy, repeat, value transform), then the
        /// op-specific switch, and rollbackCommands are walked last for every op.
        /// </summary>
        private static void ValidateCommand(
            RuntimeCommandDefinition? command,
            string runtimeFamily,
            int depth,
            RuntimeCommandLimitsDefinition limits,
            ICollection<string> errors,
            ICollection<string> warnings)
        {
            // A null entry or a blank op stops here because every later check depends on the op,
            // so none of its children are visited.
            if (command == null)
            {
                errors.Add("runtime command 不能为空。");
                return;
            }

            var op = Normalize(command.Op);
            if (string.IsNullOrWhiteSpace(op))
            {
                errors.Add(Describe(command) + " 缺少 op。");
                return;
            }

            // The command's family is checked only when both sides are given. The comparison
            // ignores case but not punctuation, so "il_2cpp" does not match "il2cpp".
            if (!string.IsNullOrWhiteSpace(command.RuntimeFamily)
                && !string.IsNullOrWhiteSpace(runtimeFamily)
                && !string.Equals(command.RuntimeFamily, runtimeFamily, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(Describe(command) + " runtimeFamily 不匹配: " + command.RuntimeFamily + " != " + runtimeFamily);
            }

            // A rollback helper on any op other than writeValue is reported here.
            // ValidateRollbackHelper is then called only from the writevalue branch.
            if (command.Rollback != null && !string.Equals(op, "writevalue", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(Describe(command) + " rollback helper 仅支持 op=writeValue。");
            }

            ValidateGuards(command, runtimeFamily, errors);

            // Unrecognized policies pass through ResolveFailurePolicy unchanged, which is what
            // lets this check catch them.
            var failurePolicy = ResolveFailurePolicy(command);
            if (!string.Equals(failurePolicy, "stop", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(failurePolicy, "continue", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(failurePolicy, "rollback", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(Describe(command) + " MVP 仅支持 failurePolicy=stop/continue/rollback。");
            }

            // Both helpers receive the normalized op, so their op-based rules line up with the
            // switch labels below.
            ValidateRepeat(command, op, limits, errors);

            ValidateValueTransform(command, op, errors);

            // The case labels are normalized forms, so authored ops such as "resolve-target" or
            // "setFreeze" still reach their branch.
            switch (op)
            {
                // The read ops need a side-effect-free query and a value type. resolveTarget and
                // snapshot also need saveAs.
                case "readvalue":
                    ValidateRuntimeQuery(command, runtimeFamily, "read", errors);
                    RequireValueType(command, errors);
                    break;
                case "resolvetarget":
                    ValidateRuntimeQuery(command, runtimeFamily, "read", errors);
                    RequireValueType(command, errors);
                    if (string.IsNullOrWhiteSpace(command.SaveAs))
                    {
                        errors.Add(Describe(command) + " resolveTarget 缺少 saveAs。");
                    }
                    break;
                case "snapshot":
                    ValidateRuntimeQuery(command, runtimeFamily, "read", errors);
                    RequireValueType(command, errors);
                    if (string.IsNullOrWhiteSpace(command.SaveAs))
                    {
                        errors.Add(Describe(command) + " snapshot 缺少 saveAs。");
                    }
                    break;
                // writeValue needs a write operation in its query, a value type and a recognized
                // value source; a missing value resolves to constant and passes. Any rollback
                // helper is checked here.
                case "writevalue":
                    ValidateRuntimeQuery(command, runtimeFamily, "write", errors);
                    RequireValueType(command, errors);
                    ValidateValue(command.Value, Describe(command), errors);
                    ValidateRollbackHelper(command, runtimeFamily, errors);
                    break;
                // restore writes back a stored value. Its value must be present, must come from
                // state and must name a stateKey.
                case "restore":
                    ValidateRuntimeQuery(command, runtimeFamily, "write", errors);
                    RequireValueType(command, errors);
                    ValidateStateValue(command.Value, Describe(command) + ".restore", errors);
                    break;
                // The setFreeze query is checked as a write and must also avoid a fixed target=0x
                // address unless it carries a re-resolvable marker. freezeKey is required.
                case "setfreeze":
                    ValidateRuntimeQuery(command, runtimeFamily, "freeze", errors);
                    RequireValueType(command, errors);
                    ValidateValue(command.Value, Describe(command), errors);
                    if (string.IsNullOrWhiteSpace(command.FreezeKey))
                    {
                        errors.Add(Describe(command) + " setFreeze 缺少 freezeKey。");
                    }
                    // A missing onDisable only raises a warning, and the message says it is
                    // handled as removeFreeze. Any value other than removeFreeze or writeNeutral
                    // is an error.
                    if (string.IsNullOrWhiteSpace(command.OnDisable))
                    {
                        warnings.Add(Describe(command) + " setFreeze 未声明 onDisable，默认按 removeFreeze 处理。");
                    }
                    else if (!string.Equals(command.OnDisable, "removeFreeze", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(command.OnDisable, "writeNeutral", StringComparison.OrdinalIgnoreCase))
                    {
                        errors.Add(Describe(command) + " MVP 不支持 onDisable: " + command.OnDisable);
                    }
                    break;
                // assert has no query of its own. Its actual must be a readValue, and a blank
                // actual op defaults to readvalue.
                case "assert":
                    if (command.Actual == null)
                    {
                        errors.Add(Describe(command) + " assert 缺少 actual。");
                    }
                    else
                    {
                        var actualOp = Normalize(command.Actual.Op);
                        if (string.IsNullOrWhiteSpace(actualOp))
                        {
                            actualOp = "readvalue";
                        }
                        if (!string.Equals(actualOp, "readvalue", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(Describe(command) + " assert.actual 只能使用 readValue。");
                        }
                        // The actual query is still validated after an op mismatch, so both
                        // problems are reported.
                        ValidateReadQuery(command.Actual.Query, runtimeFamily, Describe(command) + ".actual", errors);
                    }

                    if (command.Expect == null)
                    {
                        errors.Add(Describe(command) + " assert 缺少 expect。");
                    }
                    else
                    {
                        // A blank kind is accepted and only an explicit kind other than equals
                        // fails. The expected value itself is not checked here.
                        var expectKind = command.Expect.Kind;
                        if (!string.IsNullOrWhiteSpace(expectKind)
                            && !string.Equals(expectKind, "equals", StringComparison.OrdinalIgnoreCase))
                        {
                            errors.Add(Describe(command) + " MVP 仅支持 assert.expect.kind=equals。");
                        }
                    }
                    break;
                case "batch":
                    // The limit is compared with the depth of the batch itself. With the default
                    // 2, a top-level batch and a batch inside it pass, and a batch nested one
                    // level deeper fails. Children are still validated when the batch is too deep
                    // or has no commands.
                    if (depth >= limits.MaxBatchDepth)
                    {
                        errors.Add(Describe(command) + " batch 嵌套超过 maxBatchDepth。");
                    }
                    if (command.Commands == null || command.Commands.Count == 0)
                    {
                        errors.Add(Describe(command) + " batch 缺少 commands。");
                    }
                    foreach (var child in command.Commands ?? new List<RuntimeCommandDefinition>())
                    {
                        ValidateCommand(child, runtimeFamily, depth + 1, limits, errors, warnings);
                    }
                    break;
                case "lifecycle":
                    // A lifecycle is allowed only at depth 0. Its hooks are validated at depth 1,
                    // so under the default limit a batch inside a hook can hold one more batch
                    // level.
                    if (depth > 0)
                    {
                        errors.Add(Describe(command) + " MVP 不支持嵌套 lifecycle。");
                    }
                    var onEnable = command.Lifecycle?.OnEnable ?? new List<RuntimeCommandDefinition>();
                    var onDisable = command.Lifecycle?.OnDisable ?? new List<RuntimeCommandDefinition>();
                    // Having either hook is enough; both lists are validated even if one is empty.
                    if (onEnable.Count == 0 && onDisable.Count == 0)
                    {
                        errors.Add(Describe(command) + " lifecycle 缺少 onEnable/onDisable commands。");
                    }
                    ValidateLifecyclePersistence(command, errors);
                    foreach (var child in onEnable)
                    {
                        ValidateCommand(child, runtimeFamily, depth + 1, limits, errors, warnings);
                    }
                    foreach (var child in onDisable)
                    {
                        ValidateCommand(child, runtimeFamily, depth + 1, limits, errors, warnings);
                    }
                    break;
                // The invoke query must name a call operation. Each argument then needs a value
                // type, an acceptable value source and, where present, a valid numeric transform.
                case "invoke":
                    ValidateInvokeQuery(command.Query, runtimeFamily, Describe(command), errors);
                    foreach (var argument in command.Arguments ?? new List<RuntimeCommandArgumentDefinition>())
                    {
                        ValidateArgument(command, argument, errors);
                    }
                    break;
                case "invokefallback":
                    // Between 2 and 8 candidates are required. Each bound is reported on its own,
                    // and each candidate is checked for shape before it is validated as an
                    // ordinary command.
                    if (command.Commands == null || command.Commands.Count < 2)
                    {
                        errors.Add(Describe(command) + " invokeFallback 至少需要 2 个 invoke 候选。");
                    }
                    if ((command.Commands ?? new List<RuntimeCommandDefinition>()).Count > 8)
                    {
                        errors.Add(Describe(command) + " invokeFallback 候选数量超过 8。");
                    }
                    foreach (var candidate in command.Commands ?? new List<RuntimeCommandDefinition>())
                    {
                        ValidateInvokeFallbackCandidate(command, candidate, runtimeFamily, depth, limits, errors, warnings);
                    }
                    break;
                // The shared checks above have already run, so an unknown op can bring other
                // errors too, for example a valueTransform rejected for its op.
                default:
                    errors.Add(Describe(command) + " unknown op: " + command.Op);
                    break;
            }

            // Rollback commands are validated one level deeper for every op, including unknown
            // ones, which also counts toward batch depth.
            foreach (var rollbackCommand in command.RollbackCommands ?? new List<RuntimeCommandDefinition>())
            {
                ValidateCommand(rollbackCommand, runtimeFamily, depth + 1, limits, errors, warnings);
            }
        }

        /// <summary>
        /// A repeat is allowed only on leaf ops with no rollback of any kind. It needs a count from
        /// input, constant or state, and a max that is positive, at least min and at most
        /// maxCommands. min defaults to 1. For example, with default limits, min 5 and max 3
        /// reports that max is below min, and max 40 reports that it exceeds 32.
        /// </summary>
        private static void ValidateRepeat(
            RuntimeCommandDefinition? command,
            string op,
            RuntimeCommandLimitsDefinition limits,
            ICollection<string> errors)
        {
            var repeat = command?.Repeat;
            if (repeat == null)
            {
                return;
            }

            var label = Describe(command) + ".repeat";
            // Unknown fields on repeat, and separately on repeat.count, are errors instead of
            // being ignored.
            RejectUnsupportedAdditionalData(repeat.AdditionalData, label, errors);
            if (string.Equals(op, "batch", StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, "lifecycle", StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, "invokefallback", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(label + " 暂不支持 op=batch/lifecycle/invokeFallback。");
            }

            // Rejects a rollback helper, any non-null rollbackCommands entry, or a rollback
            // policy; null placeholders in rollbackCommands do not count here.
            if (command!.Rollback != null
                || (command.RollbackCommands ?? new List<RuntimeCommandDefinition>()).Any(child => child != null)
                || ShouldRollbackOnFailure(command))
            {
                errors.Add(label + " 暂不支持 rollback/failurePolicy=rollback。");
            }

            if (repeat.Count == null)
            {
                errors.Add(label + " 缺少 count。");
            }
            else
            {
                RejectUnsupportedAdditionalData(repeat.Count.AdditionalData, label + ".count", errors);
                ValidateValue(repeat.Count, label + ".count", errors);
                // ValidateValue also accepts the enabled and selectedRecord sources, so this
                // narrower check is what keeps them out of count.
                var countSource = Normalize(ResolveValueSource(repeat.Count));
                if (!string.Equals(countSource, "input", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(countSource, "constant", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(countSource, "state", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(label + ".count 仅支持 source=input/constant/state。");
                }
            }

            var min = repeat.Min ?? 1;
            if (min < 0)
            {
                errors.Add(label + ".min 不能小于 0。");
            }

            // These max checks return early, so at most one max error is reported; the min error
            // above is independent of them.
            if (!repeat.Max.HasValue)
            {
                errors.Add(label + " 必须声明 max。");
                return;
            }

            if (repeat.Max.Value <= 0)
            {
                errors.Add(label + ".max 必须大于 0。");
                return;
            }

            if (repeat.Max.Value < min)
            {
                errors.Add(label + ".max 不能小于 min。");
                return;
            }

            if (repeat.Max.Value > limits.MaxCommands)
            {
                errors.Add(label + ".max 超过 runtimeCommandLimits.maxCommands: " + repeat.Max.Value + " > " + limits.MaxCommands);
            }
        }

        /// <summary>
        /// Null candidates and candidates whose op is not invoke stop at once. The structural
        /// checks then run, and finally the candidate is validated as a normal invoke one level
        /// deeper. rollbackCommands on a candidate are therefore reported here and still walked by
        /// the recursive call.
        /// </summary>
        private static void ValidateInvokeFallbackCandidate(
            RuntimeCommandDefinition? command,
            RuntimeCommandDefinition? candidate,
            string runtimeFamily,
            int depth,
            RuntimeCommandLimitsDefinition limits,
            ICollection<string> errors,
            ICollection<string> warnings)
        {
            if (candidate == null)
            {
                errors.Add(Describe(command) + " invokeFallback candidate 不能为空。");
                return;
            }

            if (!string.Equals(Normalize(candidate.Op), "invoke", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(Describe(command) + " invokeFallback candidate 只能使用 op=invoke: " + (candidate.Op ?? string.Empty));
                return;
            }

            if (candidate.Commands != null && candidate.Commands.Count > 0)
            {
                errors.Add(Describe(candidate) + " invokeFallback candidate 不能包含 commands。");
            }

            if (candidate.RollbackCommands != null && candidate.RollbackCommands.Count > 0)
            {
                errors.Add(Describe(candidate) + " invokeFallback candidate 暂不支持 rollbackCommands。");
            }

            if (candidate.Lifecycle != null)
            {
                errors.Add(Describe(candidate) + " invokeFallback candidate 不能包含 lifecycle。");
            }

            if (candidate.Rollback != null)
            {
                errors.Add(Describe(candidate) + " invokeFallback candidate 暂不支持 rollback helper。");
            }

            if (ShouldRollbackOnFailure(candidate))
            {
                errors.Add(Describe(candidate) + " invokeFallback candidate 不支持 failurePolicy=rollback。");
            }

            ValidateCommand(candidate, runtimeFamily, depth + 1, limits, errors, warnings);
        }

        /// <summary>
        /// Each guard's kind is explicit or inferred by ResolveGuardKind. Null guards and
        /// unrecognized or uninferrable kinds are errors, and "range" and "valueRange" share the
        /// same checks.
        /// </summary>
        private static void ValidateGuards(RuntimeCommandDefinition? command, string runtimeFamily, ICollection<string> errors)
        {
            foreach (var guard in command?.Guards ?? new List<RuntimeCommandGuardDefinition>())
            {
                if (guard == null)
                {
                    errors.Add(Describe(command) + " guard 不能为空。");
                    continue;
                }

                var kind = ResolveGuardKind(guard);
                switch (kind)
                {
                    case "runtimefamily":
                        ValidateRuntimeFamilyGuard(command, guard, runtimeFamily, errors);
                        break;
                    case "capability":
                        ValidateCapabilityGuard(command, guard, errors);
                        break;
                    case "objectexists":
                        ValidateObjectExistsGuard(command, guard, runtimeFamily, errors);
                        break;
                    case "range":
                    case "valuerange":
                        ValidateRangeGuard(command, guard, runtimeFamily, errors);
                        break;
                    default:
                        errors.Add(Describe(command) + " MVP 不支持 guard.kind: " + (guard.Kind ?? string.Empty));
                        break;
                }
            }
        }

        /// <summary>
        /// The guard must name a family. A mismatch is reported only when the execution family is
        /// known, compared ignoring case.
        /// </summary>
        private static void ValidateRuntimeFamilyGuard(
            RuntimeCommandDefinition? command,
            RuntimeCommandGuardDefinition guard,
            string runtimeFamily,
            ICollection<string> errors)
        {
            if (string.IsNullOrWhiteSpace(guard.RuntimeFamily))
            {
                errors.Add(Describe(command) + " runtimeFamily guard 缺少 runtimeFamily。");
                return;
            }

            if (!string.IsNullOrWhiteSpace(runtimeFamily)
                && !string.Equals(guard.RuntimeFamily, runtimeFamily, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(Describe(command) + " runtimeFamily guard 不匹配: " + guard.RuntimeFamily + " != " + runtimeFamily);
            }
        }

        /// <summary>
        /// A capability guard passes as long as the capability field or the capabilities list holds
        /// at least one non-blank entry.
        /// </summary>
        private static void ValidateCapabilityGuard(
            RuntimeCommandDefinition? command,
            RuntimeCommandGuardDefinition guard,
            ICollection<string> errors)
        {
            if (ResolveGuardCapabilityValues(guard).Count == 0)
            {
                errors.Add(Describe(command) + " capability guard 缺少 capability。");
            }
        }

        /// <summary>
        /// Either a stateKey or a query is enough. Only a query goes through read validation,
        /// because a stateKey lookup involves no runtime query.
        /// </summary>
        private static void ValidateObjectExistsGuard(
            RuntimeCommandDefinition? command,
            RuntimeCommandGuardDefinition guard,
            string runtimeFamily,
            ICollection<string> errors)
        {
            var hasStateKey = !string.IsNullOrWhiteSpace(guard.StateKey);
            var hasQuery = !string.IsNullOrWhiteSpace(guard.Query);
            if (!hasStateKey && !hasQuery)
            {
                errors.Add(Describe(command) + " objectExists guard 缺少 stateKey 或 query。");
                return;
            }

            if (hasQuery)
            {
                ValidateReadQuery(guard.Query, runtimeFamily, Describe(command) + ".guard(objectExists)", errors);
            }
        }

        /// <summary>
        /// The actual side needs a numeric value type and exactly one of stateKey or query.
        /// hasStateKey == hasQuery catches both the case where both are set and the case where
        /// neither is. The op is checked only with a query, and a blank op is accepted there.
        /// </summary>
        private static void ValidateRangeGuard(
            RuntimeCommandDefinition? command,
            RuntimeCommandGuardDefinition guard,
            string runtimeFamily,
            ICollection<string> errors)
        {
            var label = Describe(command) + ".guard(range)";
            RejectUnsupportedAdditionalData(guard.AdditionalData, label, errors);
            if (guard.Actual == null)
            {
                errors.Add(label + " 缺少 actual。");
                return;
            }

            RejectUnsupportedAdditionalData(guard.Actual.AdditionalData, label + ".actual", errors);
            if (!IsValueTransformNumericType(guard.Actual.ValueType))
            {
                errors.Add(label + " actual.valueType 仅支持 int32/int64/float/double。");
            }

            var actualOp = Normalize(guard.Actual.Op);
            var hasStateKey = !string.IsNullOrWhiteSpace(guard.Actual.StateKey);
            var hasQuery = !string.IsNullOrWhiteSpace(guard.Actual.Query);
            if (hasStateKey == hasQuery)
            {
                errors.Add(label + " actual 必须且只能声明 stateKey 或 query。");
            }

            if (hasQuery)
            {
                if (!string.IsNullOrWhiteSpace(actualOp)
                    && !string.Equals(actualOp, "readvalue", StringComparison.OrdinalIgnoreCase))
                {
                    errors.Add(label + " actual 只能使用 readValue。");
                }
                ValidateReadQuery(guard.Actual.Query, runtimeFamily, label + ".actual", errors);
            }

            // At least one bound is required, and each bound present is validated on its own.
            var hasMin = guard.Min != null;
            var hasMax = guard.Max != null;
            if (!hasMin && !hasMax)
            {
                errors.Add(label + " 缺少 min 或 max。");
            }

            if (hasMin)
            {
                ValidateRangeBoundaryValue(guard.Min, label + ".min", errors);
            }

            if (hasMax)
            {
                ValidateRangeBoundaryValue(guard.Max, label + ".max", errors);
            }
        }

        /// <summary>
        /// A bound may come only from a constant or an input. A value carrying inputId already
        /// resolves to input, so the missing-inputId error fires only when source is explicitly
        /// "input" and no inputId is given.
        /// </summary>
        private static void ValidateRangeBoundaryValue(
            RuntimeCommandValueDefinition? value,
            string label,
            ICollection<string> errors)
        {
            RejectUnsupportedAdditionalData(value?.AdditionalData, label, errors);
            ValidateValue(value, label, errors);
            var source = Normalize(ResolveValueSource(value));
            if (!string.Equals(source, "constant", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(source, "input", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(label + " 只支持 source=constant 或 input。");
            }

            if (string.Equals(source, "input", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(value?.InputId))
            {
                errors.Add(label + " 缺少 inputId。");
            }
        }

        /// <summary>
        /// A persistence block is optional, but when present it must set enabled=true, and a
        /// non-blank storage must be hostLocal compared ignoring case.
        /// </summary>
        private static void ValidateLifecyclePersistence(RuntimeCommandDefinition? command, ICollection<string> errors)
        {
            var persistence = command?.Lifecycle?.Persistence;
            if (persistence == null)
            {
                return;
            }

            RejectUnsupportedAdditionalData(persistence.AdditionalData, Describe(command) + ".lifecycle.persistence", errors);
            if (!persistence.Enabled)
            {
                errors.Add(Describe(command) + " lifecycle.persistence 必须显式 enabled=true，默认不持久化。");
            }

            if (!string.IsNullOrWhiteSpace(persistence.Storage)
                && !string.Equals(persistence.Storage, "hostLocal", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(Describe(command) + " lifecycle.persistence.storage 仅支持 hostLocal。");
            }
        }

        /// <summary>
        /// Walks depth-first, adding each command before its children and skipping nulls. The
        /// synthetic snapshot and restore entries carry only an id and an op; they exist so that
        /// counting and id uniqueness account for generated steps.
        /// </summary>
        private static void Flatten(IEnumerable<RuntimeCommandDefinition> source, ICollection<RuntimeCommandDefinition> target)
        {
            foreach (var command in source ?? Array.Empty<RuntimeCommandDefinition>())
            {
                if (command == null)
                {
                    continue;
                }

                target.Add(command);
                if (HasRollbackSnapshot(command))
                {
                    target.Add(new RuntimeCommandDefinition
                    {
                        Id = BuildRollbackSnapshotCommandId(command),
                        Op = "snapshot",
                    });
                    target.Add(new RuntimeCommandDefinition
                    {
                        Id = BuildRollbackRestoreCommandId(command),
                        Op = "restore",
                    });
                }
                Flatten(command.Commands, target);
                Flatten(command.RollbackCommands, target);
                Flatten(command.Lifecycle?.OnEnable, target);
                Flatten(command.Lifecycle?.OnDisable, target);
            }
        }

        /// <summary>
        /// With a blank id the result is just ".rollback.snapshot", so two such commands would
        /// share it in the duplicate check.
        /// </summary>
        public static string BuildRollbackSnapshotCommandId(RuntimeCommandDefinition? command)
        {
            return (command?.Id ?? string.Empty) + ".rollback.snapshot";
        }

        /// <summary>
        /// Pairs with BuildRollbackSnapshotCommandId; both are built from the untrimmed id.
        /// </summary>
        public static string BuildRollbackRestoreCommandId(RuntimeCommandDefinition? command)
        {
            return (command?.Id ?? string.Empty) + ".rollback.restore";
        }

        /// <summary>
        /// Zero and negative values are treated as absent, so the fallback applies to them too.
        /// </summary>
        private static int ResolvePositive(int? value, int fallback)
        {
            return value.HasValue && value.Value > 0 ? value.Value : fallback;
        }

        /// <summary>
        /// Used as the prefix of every command-level message; blank ids show as
        /// "&lt;missing-id&gt;" and other ids are shown untrimmed.
        /// </summary>
        private static string Describe(RuntimeCommandDefinition? command)
        {
            return "runtime command " + (string.IsNullOrWhiteSpace(command?.Id) ? "<missing-id>" : command!.Id);
        }

        /// <summary>
        /// An explicit kind wins after normalizing, so "value_range" becomes "valuerange".
        /// Otherwise the kind is inferred in this order: runtimeFamily, then stateKey or query
        /// (objectexists), then actual, min or max (range), then capability values. For example, a
        /// guard with a query and a min but no kind is inferred as objectexists, not range. An
        /// empty result makes ValidateGuards report an unsupported kind.
        /// </summary>
        public static string ResolveGuardKind(RuntimeCommandGuardDefinition? guard)
        {
            var normalized = Normalize(guard?.Kind);
            if (!string.IsNullOrWhiteSpace(normalized))
            {
                return normalized;
            }

            if (!string.IsNullOrWhiteSpace(guard?.RuntimeFamily))
            {
                return "runtimefamily";
            }

            if (!string.IsNullOrWhiteSpace(guard?.StateKey) || !string.IsNullOrWhiteSpace(guard?.Query))
            {
                return "objectexists";
            }

            if (guard?.Actual != null || guard?.Min != null || guard?.Max != null)
            {
                return "range";
            }

            if (ResolveGuardCapabilityValues(guard).Count > 0)
            {
                return "capability";
            }

            return string.Empty;
        }

        /// <summary>
        /// Trims, removes every hyphen and underscore and lower-cases with the invariant culture,
        /// so "Read-Value" and "read_value" both become "readvalue"; null becomes an empty string.
        /// </summary>
        private static string Normalize(string? value)
        {
            return (value ?? string.Empty).Trim().Replace("-", string.Empty).Replace("_", string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Only a snapshot-before-write helper is supported; any other helper reports one error and
        /// stops. The valueType and restoreQuery checks use the resolvers' fallbacks to the
        /// command's own fields, so a helper often needs only a snapshotQuery.
        /// </summary>
        private static void ValidateRollbackHelper(RuntimeCommandDefinition? command, string runtimeFamily, ICollection<string> errors)
        {
            if (command?.Rollback == null)
            {
                return;
            }

            if (!command.Rollback.SnapshotBeforeWrite)
            {
                errors.Add(Describe(command) + ".rollback MVP 仅支持 snapshotBeforeWrite=true。");
                return;
            }

            if (string.IsNullOrWhiteSpace(ResolveRollbackValueType(command)))
            {
                errors.Add(Describe(command) + ".rollback 缺少 valueType。");
            }

            if (string.IsNullOrWhiteSpace(ResolveRollbackStateKey(command)))
            {
                errors.Add(Describe(command) + ".rollback 缺少 stateKey 或 command id。");
            }

            // The snapshot query is checked as a read and the restore query as a write, against
            // the same family scheme as the command.
            var snapshotQuery = ResolveRollbackSnapshotQuery(command);
            if (string.IsNullOrWhiteSpace(snapshotQuery))
            {
                errors.Add(Describe(command) + ".rollback 缺少 snapshotQuery。");
            }
            else
            {
                ValidateReadQuery(snapshotQuery, runtimeFamily, Describe(command) + ".rollback.snapshotQuery", errors);
            }

            var restoreQuery = ResolveRollbackRestoreQuery(command);
            if (string.IsNullOrWhiteSpace(restoreQuery))
            {
                errors.Add(Describe(command) + ".rollback 缺少 restoreQuery 或 command.query。");
            }
            else
            {
                ValidateWriteQuery(restoreQuery, runtimeFamily, Describe(command) + ".rollback.restoreQuery", errors);
            }
        }

        /// <summary>
        /// usage selects read, write or freeze validation; freeze is write validation plus the
        /// fixed-address rule. Any other usage string adds nothing.
        /// </summary>
        private static void ValidateRuntimeQuery(
            RuntimeCommandDefinition? command,
            string runtimeFamily,
            string usage,
            ICollection<string> errors)
        {
            var query = command?.Query ?? string.Empty;
            switch (usage)
            {
                case "read":
                    ValidateReadQuery(query, runtimeFamily, Describe(command), errors);
                    break;
                case "write":
                    ValidateWriteQuery(query, runtimeFamily, Describe(command), errors);
                    break;
                case "freeze":
                    ValidateWriteQuery(query, runtimeFamily, Describe(command), errors);
                    if (!HasRecoverableRuntimeQuery(query) && query.IndexOf("target=0x", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        errors.Add(Describe(command) + " setFreeze 不能使用不可重查的固定 target 地址。");
                    }
                    break;
            }
        }

        /// <summary>
        /// The scheme check does not stop the operation check, so a blank query reports both an
        /// empty query and a missing operation. Any operation that is neither a write nor an invoke
        /// call is accepted as a read.
        /// </summary>
        private static void ValidateReadQuery(
            string? query,
            string runtimeFamily,
            string label,
            ICollection<string> errors)
        {
            ValidateQueryScheme(query, runtimeFamily, label, errors);
            var operation = ExtractQueryOperation(query);
            if (string.IsNullOrWhiteSpace(operation))
            {
                errors.Add(label + " query 缺少 operation。");
                return;
            }

            if (IsWriteOperation(operation) || IsInvokeCall(operation))
            {
                errors.Add(label + " readValue/assert.actual 不能使用有副作用 query: " + operation);
            }
        }

        /// <summary>
        /// Requires a write operation as decided by IsWriteOperation. setFreeze and the rollback
        /// restore query also go through here.
        /// </summary>
        private static void ValidateWriteQuery(
            string? query,
            string runtimeFamily,
            string label,
            ICollection<string> errors)
        {
            ValidateQueryScheme(query, runtimeFamily, label, errors);
            var operation = ExtractQueryOperation(query);
            if (string.IsNullOrWhiteSpace(operation))
            {
                errors.Add(label + " query 缺少 operation。");
                return;
            }

            if (!IsWriteOperation(operation))
            {
                errors.Add(label + " writeValue/setFreeze query 不是写入 operation: " + operation);
            }
        }

        /// <summary>
        /// Requires one of the call operations listed in IsInvokeCall; write operations are
        /// rejected here.
        /// </summary>
        private static void ValidateInvokeQuery(
            string? query,
            string runtimeFamily,
            string label,
            ICollection<string> errors)
        {
            ValidateQueryScheme(query, runtimeFamily, label, errors);
            var operation = ExtractQueryOperation(query);
            if (string.IsNullOrWhiteSpace(operation))
            {
                errors.Add(label + " query 缺少 operation。");
                return;
            }

            if (!IsInvokeCall(operation))
            {
                errors.Add(label + " invoke query 不是调用 operation: " + operation);
            }
        }

        private static void ValidateArgument(
            RuntimeCommandDefinition? command,
            RuntimeCommandArgumentDefinition? argument,
            ICollection<string> errors)
        {
            // The label is built before the null check; the null-conditional access keeps it from
            // throwing, and the trimmed name is added only when present.
            var label = Describe(command) + ".argument";
            if (!string.IsNullOrWhiteSpace(argument?.Name))
            {
                label += "(" + argument.Name.Trim() + ")";
            }

            if (argument == null)
            {
                errors.Add(label + " 不能为空。");
                return;
            }

            if (string.IsNullOrWhiteSpace(argument.ValueType))
            {
                errors.Add(label + " 缺少 valueType。");
            }

            // Arguments may carry a numeric transform but not baselineMultiplier, which is
            // reported alongside any other transform errors.
            if (argument.ValueTransform != null)
            {
                if (RequiresReadForValueTransform(argument.ValueTransform))
                {
                    errors.Add(label + " baselineMultiplier valueTransform 暂只支持 command 主 value，不支持 invoke argument。");
                }

                if (!IsValueTransformNumericType(argument.ValueType))
                {
                    errors.Add(label + " valueTransform MVP 仅支持 int32/int64/float/double valueType。");
                }
                ValidateValueTransformDefinition(argument.ValueTransform, label + " valueTransform", errors);
            }

            ValidateValue(argument.Value, label, errors);
        }

        /// <summary>
        /// The scheme is the text before the first "://". An index of 0 or less covers both no
        /// separator and an empty scheme such as "://fieldSet". It is compared ignoring case
        /// without Normalize, so against family "gamemaker" the scheme "game_maker" is reported as
        /// a mismatch.
        /// </summary>
        private static void ValidateQueryScheme(
            string? query,
            string runtimeFamily,
            string label,
            ICollection<string> errors)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                errors.Add(label + " query 不能为空。");
                return;
            }

            var schemeIndex = query.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex <= 0)
            {
                errors.Add(label + " query 缺少 scheme: " + query);
                return;
            }

            var scheme = query.Substring(0, schemeIndex);
            var expected = ResolveExpectedScheme(runtimeFamily);
            if (!string.IsNullOrWhiteSpace(expected) && !string.Equals(scheme, expected, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(label + " query scheme 与 runtimeFamily 不匹配: " + scheme + " != " + expected);
            }
        }

        private static void RequireValueType(RuntimeCommandDefinition? command, ICollection<string> errors)
        {
            if (string.IsNullOrWhiteSpace(command?.ValueType))
            {
                errors.Add(Describe(command) + " 缺少 valueType。");
            }
        }

        /// <summary>
        /// Matches on normalized prefixes or exact names, so "Field_Set_Int32" becomes
        /// "fieldsetint32" and counts as a write, while plain "set" or "setVar" must match exactly.
        /// </summary>
        private static bool IsWriteOperation(string? operation)
        {
            var normalized = Normalize(operation);
            return normalized.StartsWith("fieldset", StringComparison.Ordinal)
                || normalized.StartsWith("staticset", StringComparison.Ordinal)
                || normalized.StartsWith("invokeset", StringComparison.Ordinal)
                || normalized.StartsWith("instanceset", StringComparison.Ordinal)
                || normalized == "set"
                || normalized == "setvar"
                || normalized == "setstore"
                || normalized == "setpersistent";
        }

        /// <summary>
        /// Only these exact normalized names count as calls; read validation rejects them as side
        /// effects and invoke validation requires them.
        /// </summary>
        private static bool IsInvokeCall(string? operation)
        {
            var normalized = Normalize(operation);
            return normalized == "invokecall"
                || normalized == "unitymainthreadinvoke"
                || normalized == "scriptcall"
                || normalized == "builtincall"
                || normalized == "command";
        }

        private static string ExtractQueryOperation(string? query)
        {
            var value = query ?? string.Empty;
            var schemeIndex = value.IndexOf("://", StringComparison.Ordinal);
            if (schemeIndex >= 0)
            {
                value = value.Substring(schemeIndex + 3);
            }

            var queryIndex = value.IndexOf("?", StringComparison.Ordinal);
            if (queryIndex >= 0)
            {
                value = value.Substring(0, queryIndex);
            }

            var slashIndex = value.IndexOf("/", StringComparison.Ordinal);
            if (slashIndex >= 0)
            {
                value = value.Substring(0, slashIndex);
            }

            var semicolonIndex = value.IndexOf(";", StringComparison.Ordinal);
            if (semicolonIndex >= 0)
            {
                value = value.Substring(0, semicolonIndex);
            }

            return value.Trim();
        }

        /// <summary>
        /// A null or empty map passes. Otherwise all keys go into one message, sorted ordinally so
        /// the text is the same on every run.
        /// </summary>
        private static void RejectUnsupportedAdditionalData(
            IDictionary<string, JsonElement>? additionalData,
            string label,
            ICollection<string> errors)
        {
            if (additionalData == null || additionalData.Count == 0)
            {
                return;
            }

            errors.Add(label + " 包含未知字段: " + string.Join(", ", additionalData.Keys.OrderBy(key => key, StringComparer.Ordinal)));
        }

        /// <summary>
        /// A null value resolves to constant and passes. enabled is accepted only when it is given
        /// as an explicit source, since no field implies it.
        /// </summary>
        private static void ValidateValue(RuntimeCommandValueDefinition? value, string label, ICollection<string> errors)
        {
            var source = Normalize(ResolveValueSource(value));
            var recognized = source == "constant"
                || source == "input"
                || source == "state"
                || source == "enabled"
                || source == "selectedrecord";
            if (!recognized)
            {
                errors.Add(label + " unknown value source: " + (value?.Source ?? string.Empty));
            }
        }

        /// <summary>
        /// Stricter than ValidateValue: the value must exist, resolve to state and name a non-blank
        /// stateKey; each failure adds its own error.
        /// </summary>
        private static void ValidateStateValue(RuntimeCommandValueDefinition? value, string label, ICollection<string> errors)
        {
            if (value == null)
            {
                errors.Add(label + " 缺少 value。");
                return;
            }

            ValidateValue(value, label, errors);
            if (!string.Equals(Normalize(ResolveValueSource(value)), "state", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add(label + " 只支持 value.source=state。");
            }

            if (string.IsNullOrWhiteSpace(value.StateKey))
            {
                errors.Add(label + " 缺少 value.stateKey。");
            }
        }

        /// <summary>
        /// The op gate returns early, so an unsupported op yields a single transform error.
        /// Otherwise the command's own valueType must be numeric before the definition is checked.
        /// </summary>
        private static void ValidateValueTransform(
            RuntimeCommandDefinition? command,
            string op,
            ICollection<string> errors)
        {
            var transform = command?.ValueTransform;
            if (transform == null)
            {
                return;
            }

            if (!SupportsValueTransform(op))
            {
                errors.Add(Describe(command) + " valueTransform 仅支持 op=writeValue/restore/setFreeze/invoke。");
                return;
            }

            if (!IsValueTransformNumericType(command?.ValueType))
            {
                errors.Add(Describe(command) + " valueTransform MVP 仅支持 int32/int64/float/double valueType。");
            }

            ValidateValueTransformDefinition(transform, Describe(command) + " valueTransform", errors);
        }

        /// <summary>
        /// An unsupported kind stops after one error. Otherwise the numeric operands must be
        /// finite, unknown fields are rejected, and the kind then picks either the baseline rules
        /// or the ordinary operand rules.
        /// </summary>
        private static void ValidateValueTransformDefinition(
            RuntimeCommandValueTransformDefinition? transform,
            string label,
            ICollection<string> errors)
        {
            if (transform == null)
            {
                return;
            }

            var kind = ResolveValueTransformKind(transform);
            if (!IsSupportedValueTransformKind(kind))
            {
                errors.Add(label + ".kind 暂不支持: " + (transform.Kind ?? string.Empty));
                return;
            }

            ValidateFiniteTransformOperand(label, "multiplier", transform.Multiplier, errors);
            ValidateFiniteTransformOperand(label, "delta", transform.Delta, errors);
            ValidateFiniteTransformOperand(label, "min", transform.Min, errors);
            ValidateFiniteTransformOperand(label, "max", transform.Max, errors);
            var isBaseline = kind == "baselinemultiplier";
            ValidateValueTransformKnownFields(transform, label, errors);
            if (isBaseline)
            {
                ValidateBaselineValueTransformDefinition(transform, label, errors);
                return;
            }

            // Baseline-only fields on an ordinary kind are rejected together in one error.
            if (HasAnyBaselineValueTransformField(transform))
            {
                errors.Add(label + " 只有 kind=baselineMultiplier 支持 baselineReadQuery/baselineIdentityQuery/baselinePolicy/missingTargetBehavior/inputId。");
            }

            var hasMultiplier = transform.Multiplier.HasValue;
            var hasDelta = transform.Delta.HasValue;
            var hasMin = transform.Min.HasValue;
            var hasMax = transform.Max.HasValue;
            // Every ordinary kind, including the default linear, needs at least one of the four
            // operands; the alias checks below add kind-specific requirements.
            if (!hasMultiplier && !hasDelta && !hasMin && !hasMax)
            {
                errors.Add(label + " 缺少 multiplier/delta/min/max。");
            }

            if ((kind == "multiplier" || kind == "multiply" || kind == "scale")
                && !hasMultiplier)
            {
                errors.Add(label + ".kind=multiplier 缺少 multiplier。");
            }

            if ((kind == "delta" || kind == "add")
                && !hasDelta)
            {
                errors.Add(label + ".kind=delta 缺少 delta。");
            }

            if (kind == "clamp"
                && !hasMin
                && !hasMax)
            {
                errors.Add(label + ".kind=clamp 缺少 min 或 max。");
            }

            // Equal bounds are allowed; only min greater than max fails, for example min 10 with
            // max 5.
            if (transform.Min.HasValue
                && transform.Max.HasValue
                && transform.Min.Value > transform.Max.Value)
            {
                errors.Add(label + " min 不能大于 max。");
            }
        }

        private static void ValidateValueTransformKnownFields(
            RuntimeCommandValueTransformDefinition transform,
            string label,
            ICollection<string> errors)
        {
            // Adds one error for each unknown key, in the dictionary's own order, unlike the
            // single sorted message from RejectUnsupportedAdditionalData.
            foreach (var key in (transform.AdditionalData ?? new Dictionary<string, JsonElement>()).Keys)
            {
                errors.Add(label + " 包含暂不支持字段: " + key);
            }
        }

        /// <summary>
        /// baselineMultiplier takes its factor from elsewhere, so any of the four fixed operands is
        /// an error. The policy and missing-target values are optional but must be recognized when
        /// given.
        /// </summary>
        private static void ValidateBaselineValueTransformDefinition(
            RuntimeCommandValueTransformDefinition transform,
            string label,
            ICollection<string> errors)
        {
            if (transform.Multiplier.HasValue
                || transform.Delta.HasValue
                || transform.Min.HasValue
                || transform.Max.HasValue)
            {
                errors.Add(label + ".kind=baselineMultiplier 不能同时声明 multiplier/delta/min/max。");
            }

            ValidateBaselinePolicy(transform.BaselinePolicy, label, errors);
            ValidateMissingTargetBehavior(transform.MissingTargetBehavior, label, errors);
        }

        /// <summary>
        /// Safe on a null transform through the null-conditional reads; it is true when any
        /// baseline-only field is non-blank.
        /// </summary>
        private static bool HasAnyBaselineValueTransformField(RuntimeCommandValueTransformDefinition transform)
        {
            return !string.IsNullOrWhiteSpace(transform?.InputId)
                || !string.IsNullOrWhiteSpace(transform?.BaselineReadQuery)
                || !string.IsNullOrWhiteSpace(transform?.BaselineIdentityQuery)
                || !string.IsNullOrWhiteSpace(transform?.BaselinePolicy)
                || !string.IsNullOrWhiteSpace(transform?.MissingTargetBehavior);
        }

        private static void ValidateBaselinePolicy(string? rawValue, string label, ICollection<string> errors)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return;
            }

            // Normalizing lets "read_each_apply" and "ReadEachApply" both match; a blank policy is
            // accepted without any check.
            var normalized = Normalize(rawValue);
            if (normalized == "firstresolvedwhileenabled"
                || normalized == "firstresolvedpertargetwhileenabled"
                || normalized == "readeachapply")
            {
                return;
            }

            errors.Add(label + ".baselinePolicy 暂不支持: " + rawValue);
        }

        private static void ValidateMissingTargetBehavior(string? rawValue, string label, ICollection<string> errors)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return;
            }

            // Only fail and deferRecoverable are accepted, in any casing, hyphenation or
            // underscores.
            var normalized = Normalize(rawValue);
            if (normalized == "fail"
                || normalized == "deferrecoverable")
            {
                return;
            }

            errors.Add(label + ".missingTargetBehavior 暂不支持: " + rawValue);
        }

        /// <summary>
        /// Receives an op that is already normalized, so the comparisons only need to ignore case.
        /// </summary>
        private static bool SupportsValueTransform(string op)
        {
            return string.Equals(op, "writevalue", StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, "restore", StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, "setfreeze", StringComparison.OrdinalIgnoreCase)
                || string.Equals(op, "invoke", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts aliases after Normalize, so "Int_32", "i32" and "single" all pass, even though
        /// the error messages list only int32, int64, float and double.
        /// </summary>
        private static bool IsValueTransformNumericType(string? valueType)
        {
            var normalized = Normalize(valueType);
            return normalized == "int32"
                || normalized == "int64"
                || normalized == "float"
                || normalized == "i32"
                || normalized == "f32"
                || normalized == "int"
                || normalized == "i64"
                || normalized == "f64"
                || normalized == "long"
                || normalized == "real"
                || normalized == "single"
                || normalized == "double";
        }

        /// <summary>
        /// A blank or missing kind becomes linear, which RequiresReadForValueTransform and the
        /// operand rules both depend on.
        /// </summary>
        private static string ResolveValueTransformKind(RuntimeCommandValueTransformDefinition? transform)
        {
            var normalized = Normalize(transform?.Kind);
            return string.IsNullOrWhiteSpace(normalized)
                ? "linear"
                : normalized;
        }

        private static bool IsSupportedValueTransformKind(string kind)
        {
            return kind switch
            {
                "linear" => true,
                "multiplier" => true,
                "multiply" => true,
                "scale" => true,
                "delta" => true,
                "clamp" => true,
                "add" => true,
                "baselinemultiplier" => true,
                _ => false,
            };
        }

        /// <summary>
        /// Missing operands are skipped; NaN and either infinity each add one error naming the
        /// operand.
        /// </summary>
        private static void ValidateFiniteTransformOperand(
            string label,
            string name,
            double? value,
            ICollection<string> errors)
        {
            if (!value.HasValue)
            {
                return;
            }

            if (double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            {
                errors.Add(label + "." + name + " 必须是有限数字。");
            }
        }
    }
}
