/*
 * The runtime-command execution model that RuntimeCommandValidator checks,
 * RuntimeCommandSharedTemplateCompiler produces and RuntimeCommandRollbackEvidenceCalculator
 * summarizes: an execution with its mode, limits and command tree, each command with its query,
 * value, arguments, guards, repeat, rollback and lifecycle hooks, and the evidence records built
 * from them. Unknown JSON keys are kept in AdditionalData, where the validator reports them as
 * unsupported fields.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalleBex.Contracts.Products;

public sealed class FeatureActionExecutionDefinition
{
    /// <summary>
    /// runtimeCommands, sharedTemplate, or a placeholder mode for protected routes.
    /// </summary>
    public string Mode { get; set; } = string.Empty;

    public string Reason { get; set; } = string.Empty;

    public string TemplateId { get; set; } = string.Empty;

    public Dictionary<string, JsonElement> TemplateArgs { get; set; } = new Dictionary<string, JsonElement>();

    public string RuntimeCommandSchemaVersion { get; set; } = string.Empty;

    public RuntimeCommandLimitsDefinition? RuntimeCommandLimits { get; set; }

    public List<RuntimeCommandDefinition> RuntimeCommands { get; set; } = new List<RuntimeCommandDefinition>();

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

/// <summary>
/// Each limit is optional; RuntimeCommandValidator.ResolveLimits fills in the defaults.
/// </summary>
public sealed class RuntimeCommandLimitsDefinition
{
    public int? MaxCommands { get; set; }

    public int? MaxBatchDepth { get; set; }

    public int? ActionTimeoutMs { get; set; }

    public int? CommandTimeoutMs { get; set; }

    public int? MaxSleepMs { get; set; }
}

public sealed class RuntimeCommandDefinition
{
    public string Id { get; set; } = string.Empty;

    public string Op { get; set; } = string.Empty;

    public string RuntimeFamily { get; set; } = string.Empty;

    public string Query { get; set; } = string.Empty;

    public string ValueType { get; set; } = string.Empty;

    public RuntimeCommandValueDefinition? Value { get; set; }

    public RuntimeCommandValueTransformDefinition? ValueTransform { get; set; }

    /// <summary>
    /// Where a read is kept: resolveTarget and snapshot store their result under this key.
    /// </summary>
    public string SaveAs { get; set; } = string.Empty;

    /// <summary>
    /// Read side of a range guard that takes its value from state instead of a query.
    /// </summary>
    public string StateKey { get; set; } = string.Empty;

    public string FreezeKey { get; set; } = string.Empty;

    /// <summary>
    /// removeFreeze or writeNeutral, for setFreeze.
    /// </summary>
    public string OnDisable { get; set; } = string.Empty;

    /// <summary>
    /// stop (default), continue or rollback.
    /// </summary>
    public string FailurePolicy { get; set; } = string.Empty;

    public List<RuntimeCommandArgumentDefinition> Arguments { get; set; } = new List<RuntimeCommandArgumentDefinition>();

    public List<RuntimeCommandGuardDefinition> Guards { get; set; } = new List<RuntimeCommandGuardDefinition>();

    public RuntimeCommandRepeatDefinition? Repeat { get; set; }

    /// <summary>
    /// Children of batch, or the candidates of invokeFallback.
    /// </summary>
    public List<RuntimeCommandDefinition> Commands { get; set; } = new List<RuntimeCommandDefinition>();

    public List<RuntimeCommandDefinition> RollbackCommands { get; set; } = new List<RuntimeCommandDefinition>();

    public RuntimeCommandRollbackDefinition? Rollback { get; set; }

    public RuntimeCommandLifecycleDefinition? Lifecycle { get; set; }

    /// <summary>
    /// The read an assert checks.
    /// </summary>
    public RuntimeCommandDefinition? Actual { get; set; }

    public RuntimeCommandExpectationDefinition? Expect { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

/// <summary>
/// Source is constant, input, state, enabled or selectedRecord; when blank it follows from which of
/// InputId, StateKey and SelectedRecordField is set.
/// </summary>
public sealed class RuntimeCommandValueDefinition
{
    public string Source { get; set; } = string.Empty;

    public object? Constant { get; set; }

    public string InputId { get; set; } = string.Empty;

    public string StateKey { get; set; } = string.Empty;

    public string SelectedRecordField { get; set; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

public sealed class RuntimeCommandArgumentDefinition
{
    public string Name { get; set; } = string.Empty;

    public string ValueType { get; set; } = string.Empty;

    public RuntimeCommandValueDefinition? Value { get; set; }

    public RuntimeCommandValueTransformDefinition? ValueTransform { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

/// <summary>
/// A numeric transform of the written value: linear, multiplier, delta, clamp or
/// baselineMultiplier (which reads a baseline first).
/// </summary>
public sealed class RuntimeCommandValueTransformDefinition
{
    public string Kind { get; set; } = string.Empty;

    public double? Multiplier { get; set; }

    public double? Delta { get; set; }

    public double? Min { get; set; }

    public double? Max { get; set; }

    public string InputId { get; set; } = string.Empty;

    public string BaselineReadQuery { get; set; } = string.Empty;

    public string BaselineIdentityQuery { get; set; } = string.Empty;

    public string BaselinePolicy { get; set; } = string.Empty;

    public string MissingTargetBehavior { get; set; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

/// <summary>
/// Kind is runtimeFamily, capability, objectExists or range; when blank it is inferred from the
/// fields that are set.
/// </summary>
public sealed class RuntimeCommandGuardDefinition
{
    public string Kind { get; set; } = string.Empty;

    public string RuntimeFamily { get; set; } = string.Empty;

    public string Capability { get; set; } = string.Empty;

    public List<string> Capabilities { get; set; } = new List<string>();

    public string StateKey { get; set; } = string.Empty;

    public string Query { get; set; } = string.Empty;

    public RuntimeCommandDefinition? Actual { get; set; }

    public RuntimeCommandValueDefinition? Min { get; set; }

    public RuntimeCommandValueDefinition? Max { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

public sealed class RuntimeCommandRepeatDefinition
{
    public RuntimeCommandValueDefinition? Count { get; set; }

    public int? Min { get; set; }

    public int? Max { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

/// <summary>
/// The snapshot-before-write helper of a writeValue: RestoreQuery, ValueType and StateKey fall back
/// to the command's own values.
/// </summary>
public sealed class RuntimeCommandRollbackDefinition
{
    public bool SnapshotBeforeWrite { get; set; }

    public string SnapshotQuery { get; set; } = string.Empty;

    public string RestoreQuery { get; set; } = string.Empty;

    public string ValueType { get; set; } = string.Empty;

    public string StateKey { get; set; } = string.Empty;
}

public sealed class RuntimeCommandLifecycleDefinition
{
    public List<RuntimeCommandDefinition> OnEnable { get; set; } = new List<RuntimeCommandDefinition>();

    public List<RuntimeCommandDefinition> OnDisable { get; set; } = new List<RuntimeCommandDefinition>();

    public RuntimeCommandLifecyclePersistenceDefinition? Persistence { get; set; }
}

public sealed class RuntimeCommandLifecyclePersistenceDefinition
{
    public bool Enabled { get; set; }

    public string Storage { get; set; } = string.Empty;

    [JsonExtensionData]
    public Dictionary<string, JsonElement> AdditionalData { get; set; } = new Dictionary<string, JsonElement>();
}

/// <summary>
/// What an assert compares the actual read with; only kind equals is supported.
/// </summary>
public sealed class RuntimeCommandExpectationDefinition
{
    public string Kind { get; set; } = string.Empty;

    public string Source { get; set; } = string.Empty;

    public object? Constant { get; set; }

    public string InputId { get; set; } = string.Empty;

    public string StateKey { get; set; } = string.Empty;
}

public sealed class RuntimeCommandResultDefinition
{
    /// <summary>
    /// The value a read command observed; null when the command read nothing.
    /// </summary>
    public object? Observed { get; set; }
}

public sealed class RuntimeCommandRollbackEvidenceDefinition
{
    public string Status { get; set; } = string.Empty;

    public string ErrorCode { get; set; } = string.Empty;

    public string EvidenceLevel { get; set; } = string.Empty;

    public string Severity { get; set; } = string.Empty;

    public int PlannedCommandCount { get; set; }

    public int ExecutedCommandCount { get; set; }

    public int FailedCommandCount { get; set; }

    public string Reason { get; set; } = string.Empty;

    public List<string> IssueCodes { get; set; } = new List<string>();
}

/// <summary>
/// Starts as the summary of no commands: not-required, evidence level none.
/// </summary>
public sealed class RuntimeCommandRollbackEvidenceSummaryDefinition
{
    public string Status { get; set; } = "not-required";

    public string EvidenceLevel { get; set; } = "none";

    public int FailurePolicyCommandCount { get; set; }

    public int RollbackFrameCommandCount { get; set; }

    public int PlannedCommandCount { get; set; }

    public int ExplicitRollbackCommandCount { get; set; }

    public int AutomaticSnapshotCommandCount { get; set; }

    public int AutomaticRestoreCommandCount { get; set; }

    public int MissingRollbackCommandCount { get; set; }

    public List<string> IssueCodes { get; set; } = new List<string>();

    public List<string> WarningCodes { get; set; } = new List<string>();
}

/// <summary>
/// A runtime operation described by parts; RuntimeOperationQueryCompiler turns it into a query
/// string.
/// </summary>
public sealed class RuntimeOperationDefinition
{
    public string Kind { get; set; } = string.Empty;

    public string RuntimeFamily { get; set; } = string.Empty;

    public RuntimeQueryDefinition Query { get; set; } = new RuntimeQueryDefinition();
}

public sealed class RuntimeQueryDefinition
{
    public string Scheme { get; set; } = string.Empty;

    public string Operation { get; set; } = string.Empty;

    public string Assembly { get; set; } = string.Empty;

    public string Namespace { get; set; } = string.Empty;

    public string Class { get; set; } = string.Empty;

    public string Method { get; set; } = string.Empty;

    public string Target { get; set; } = string.Empty;

    public string TargetQuery { get; set; } = string.Empty;

    public string AutoTargetAssembly { get; set; } = string.Empty;

    public string AutoTargetClass { get; set; } = string.Empty;

    public string AutoTargetStaticField { get; set; } = string.Empty;

    public string AutoTargetStaticProperty { get; set; } = string.Empty;

    public string AutoTargetMethod { get; set; } = string.Empty;
}
