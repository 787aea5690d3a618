/*
 * Tests of the runtime command contracts: the validator accepts a valid write and reports each
 * fault of a bad execution, the shared template compiler builds commands that validate or lists
 * what is missing, and the rollback evidence summary counts covered and uncovered commands.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Tests.Contracts;

public sealed class RuntimeCommandTests
{
    private static readonly JsonSerializerOptions WebOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    [Fact]
    public void ValidateExecutionAcceptsAWriteAndReportsEveryFault()
    {
        var valid = ParseExecution("""
            { "mode": "runtimeCommands", "runtimeCommands": [
              { "id": "hp", "op": "writeValue", "query": "mono://fieldSet?class=Player&field=hp", "valueType": "int32",
                "value": { "inputId": "hp" }, "rollback": { "snapshotBeforeWrite": true, "snapshotQuery": "mono://fieldGet?class=Player&field=hp" } } ] }
            """);
        var invalid = ParseExecution("""
            { "runtimeCommands": [
              { "id": "hp", "op": "readValue", "query": "mono://fieldSet?class=Player&field=hp", "valueType": "int32" },
              { "id": "HP", "op": "writeValue", "query": "il2cpp://fieldSet?class=Player", "valueType": "int32",
                "repeat": { "count": { "inputId": "n" }, "max": 3, "step": 1 } } ] }
            """);

        RuntimeCommandValidationResult ok = RuntimeCommandValidator.ValidateExecution(valid, "mono");
        RuntimeCommandValidationResult failed = RuntimeCommandValidator.ValidateExecution(invalid, "mono");

        Assert.True(ok.Success, string.Join("; ", ok.Errors));
        Assert.False(failed.Success);
        Assert.Contains(failed.Errors, error => error.Contains("runtime command id 重复: HP"));
        Assert.Contains(failed.Errors, error => error.Contains("readValue/assert.actual 不能使用有副作用 query: fieldSet"));
        Assert.Contains(failed.Errors, error => error.Contains("query scheme 与 runtimeFamily 不匹配: il2cpp != mono"));
        Assert.Contains(failed.Errors, error => error.Contains("runtime command HP.repeat 包含未知字段: step"));
    }

    [Fact]
    public void CompileExecutionOrNullBuildsCommandsThatValidate()
    {
        var staticAdd = ParseExecution("""
            { "mode": "sharedTemplate", "templateId": "catalog.staticAdd",
              "templateArgs": { "runtimeQuery": "mono://catalogAdd?class=Bag&method=Add", "itemInputId": "item", "countInputId": "count" } }
            """);
        var fallback = ParseExecution("""
            { "mode": "sharedTemplate", "templateId": "managed.signatureFallback",
              "templateArgs": { "assembly": "Assembly-CSharp.dll", "class": "Bag", "method": "Add", "autoTargetClass": "Game",
                                "signatureCandidates": [ "mono://invokeCall?class=Bag&method=AddItem" ] } }
            """);

        FeatureActionExecutionDefinition? compiled = RuntimeCommandSharedTemplateCompiler.CompileExecutionOrNull(staticAdd, "mono", out IReadOnlyList<string> reasons);
        FeatureActionExecutionDefinition? compiledFallback = RuntimeCommandSharedTemplateCompiler.CompileExecutionOrNull(fallback, "mono", out IReadOnlyList<string> fallbackReasons);
        FeatureActionExecutionDefinition? missing = RuntimeCommandSharedTemplateCompiler.CompileExecutionOrNull(
            ParseExecution("""{ "templateId": "catalog.staticAdd", "templateArgs": { "itemInputId": "item" } }"""), "mono", out IReadOnlyList<string> missingReasons);

        Assert.Empty(reasons);
        RuntimeCommandDefinition command = Assert.Single(compiled!.RuntimeCommands);
        Assert.Equal("mono://invokeCall?class=Bag&method=Add", command.Query);
        Assert.Equal(new[] { "item", "count" }, command.Arguments.Select(argument => argument.Value!.InputId));
        Assert.True(RuntimeCommandValidator.ValidateExecution(compiled, "mono").Success);

        Assert.Empty(fallbackReasons);
        RuntimeCommandDefinition fallbackCommand = Assert.Single(compiledFallback!.RuntimeCommands);
        Assert.Equal("invokeFallback", fallbackCommand.Op);
        Assert.Equal(
            new[] { "mono://invokeCall?assembly=Assembly-CSharp.dll&class=Bag&method=Add&target=auto&autoTargetClass=Game", "mono://invokeCall?class=Bag&method=AddItem" },
            fallbackCommand.Commands.Select(candidate => candidate.Query));
        RuntimeCommandValidationResult fallbackValidation = RuntimeCommandValidator.ValidateExecution(compiledFallback, "mono");
        Assert.True(fallbackValidation.Success, string.Join("; ", fallbackValidation.Errors));

        Assert.Null(missing);
        Assert.Equal(new[] { "catalog.staticAdd 缺少 templateArgs.runtimeQuery。", "catalog.staticAdd 缺少 templateArgs.countInputId。" }, missingReasons);
    }

    [Fact]
    public void SummarizeCountsRollbackFramesAndMissingRollbacks()
    {
        var covered = ParseExecution("""
            { "runtimeCommands": [
              { "id": "hp", "op": "writeValue", "failurePolicy": "rollback", "rollback": { "snapshotBeforeWrite": true } },
              { "id": "gold", "op": "invoke", "failurePolicy": "rollback" } ] }
            """).RuntimeCommands;
        var uncovered = ParseExecution("""{ "runtimeCommands": [ { "id": "gold", "op": "invoke", "failurePolicy": "rollback" } ] }""").RuntimeCommands;

        RuntimeCommandRollbackEvidenceSummaryDefinition planned = RuntimeCommandRollbackEvidenceCalculator.Summarize(covered);
        RuntimeCommandRollbackEvidenceSummaryDefinition missing = RuntimeCommandRollbackEvidenceCalculator.Summarize(uncovered);

        Assert.Equal("planned", planned.Status);
        Assert.Equal("automatic-snapshot", planned.EvidenceLevel);
        Assert.Equal(2, planned.FailurePolicyCommandCount);
        Assert.Equal(1, planned.PlannedCommandCount);
        Assert.Equal(0, planned.MissingRollbackCommandCount);
        Assert.Empty(planned.IssueCodes);

        Assert.Equal("not-implemented", missing.Status);
        Assert.Equal("none", missing.EvidenceLevel);
        Assert.Equal(new[] { "rollback-evidence-missing", "rollback-not-implemented-risk" }, missing.IssueCodes);
    }

    private static FeatureActionExecutionDefinition ParseExecution(string json)
    {
        return JsonSerializer.Deserialize<FeatureActionExecutionDefinition>(json, WebOptions)!;
    }
}
