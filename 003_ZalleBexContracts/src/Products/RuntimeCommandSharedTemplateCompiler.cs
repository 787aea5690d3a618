/*
 * Compiles one shared-template execution into a runtime-command execution that holds a single
 * command, or returns null along with the reasons it could not. CompileExecutionOrNull is the
 * entry point. CompileCommand picks a per-template builder from the trimmed templateId. Each
 * builder reads templateArgs through FirstString's ordered, case-insensitive key aliases, records
 * a reason for every missing required argument, and builds a RuntimeCommandDefinition only while
 * the shared reasons list is still empty. The signature-fallback builder also merges a primary
 * query with a signatureCandidates array and emits one child invoke per distinct candidate. Limits
 * are derived last, from the caller's limits or the command's repeat maximum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZalleBex.Contracts.Products;

/// <summary>
/// Holds no fields, so the only state passed between methods is the reasons collection handed down
/// from the entry point.
/// </summary>
public static class RuntimeCommandSharedTemplateCompiler
{
    /// <summary>
    /// Always assigns unsupportedReasons, as an empty list on success. The result wraps exactly one
    /// command under the fixed runtimeCommands mode and v1 schema version.
    /// </summary>
    public static FeatureActionExecutionDefinition? CompileExecutionOrNull(
        FeatureActionExecutionDefinition? execution,
        string runtimeFamily,
        out IReadOnlyList<string> unsupportedReasons)
    {
        // A fresh list starts empty, which matters because every builder treats any existing
        // reason as a reason to stop.
        var reasons = new List<string>();
        var command = CompileCommand(execution, runtimeFamily, reasons);
        unsupportedReasons = reasons;
        // Either condition rejects the compile, so a command that was built while reasons were
        // still recorded is discarded rather than returned.
        if (command is null || reasons.Count > 0)
        {
            return null;
        }

        // Execution is non-null here, because CompileCommand returns null for a null execution.
        return new FeatureActionExecutionDefinition
        {
            Mode = "runtimeCommands",
            RuntimeCommandSchemaVersion = "zallebex.runtime-commands.v1",
            RuntimeCommandLimits = ResolveRuntimeCommandLimits(execution?.RuntimeCommandLimits, command),
            RuntimeCommands = new List<RuntimeCommandDefinition> { command }
        };
    }

    /// <summary>
    /// Chooses a builder by template id and passes the shared reasons collection to it. Every path
    /// that returns null has first added at least one reason.
    /// </summary>
    private static RuntimeCommandDefinition? CompileCommand(
        FeatureActionExecutionDefinition? execution,
        string runtimeFamily,
        ICollection<string> unsupportedReasons)
    {
        if (execution is null)
        {
            unsupportedReasons.Add("shared template execution 不能为空。");
            return null;
        }

        // Trimming before the comparisons means " catalog.staticAdd " matches. The comparisons
        // ignore case, so "Catalog.StaticAdd" also matches.
        var templateId = (execution.TemplateId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(templateId))
        {
            unsupportedReasons.Add("shared template 缺少 templateId。");
            return null;
        }

        if (string.Equals(templateId, "catalog.staticAdd", StringComparison.OrdinalIgnoreCase))
        {
            return CompileCatalogStaticAdd(execution, runtimeFamily, unsupportedReasons);
        }

        if (string.Equals(templateId, "managed.dictionarySet", StringComparison.OrdinalIgnoreCase))
        {
            return CompileManagedDictionarySet(execution, runtimeFamily, unsupportedReasons);
        }

        if (string.Equals(templateId, "managed.dictionaryDelta", StringComparison.OrdinalIgnoreCase))
        {
            return CompileManagedDictionaryDelta(execution, runtimeFamily, unsupportedReasons);
        }

        if (string.Equals(templateId, "managed.listIndexedWrite", StringComparison.OrdinalIgnoreCase))
        {
            return CompileManagedListIndexedWrite(execution, runtimeFamily, unsupportedReasons);
        }

        if (string.Equals(templateId, "managed.listAddGeneratedObject", StringComparison.OrdinalIgnoreCase))
        {
            return CompileManagedListAddGeneratedObject(execution, runtimeFamily, unsupportedReasons);
        }

        if (string.Equals(templateId, "managed.hashSetAdd", StringComparison.OrdinalIgnoreCase))
        {
            // Add and remove share one builder. The template id and default command id passed in
            // only change the reason prefix and the fallback Id.
            return CompileManagedHashSetItem(execution, runtimeFamily, "managed.hashSetAdd", "template.managed.hashSetAdd", unsupportedReasons);
        }

        if (string.Equals(templateId, "managed.hashSetRemove", StringComparison.OrdinalIgnoreCase))
        {
            return CompileManagedHashSetItem(execution, runtimeFamily, "managed.hashSetRemove", "template.managed.hashSetRemove", unsupportedReasons);
        }

        // Both the prefixed and the bare spelling route to the same builder.
        if (string.Equals(templateId, "unity.mainThreadInvoke", StringComparison.OrdinalIgnoreCase)
            || string.Equals(templateId, "mainThreadInvoke", StringComparison.OrdinalIgnoreCase))
        {
            return CompileUnityMainThreadInvoke(execution, runtimeFamily, unsupportedReasons);
        }

        // Both the prefixed and the bare spelling route to the same builder.
        if (string.Equals(templateId, "managed.signatureFallback", StringComparison.OrdinalIgnoreCase)
            || string.Equals(templateId, "signatureFallback", StringComparison.OrdinalIgnoreCase))
        {
            return CompileManagedSignatureFallback(execution, runtimeFamily, unsupportedReasons);
        }

        // The reason carries the trimmed id, so the caller can see which name failed to match.
        unsupportedReasons.Add("shared template 暂不支持: " + templateId);
        return null;
    }

    /// <summary>
    /// Builds an invoke with two input-bound arguments, item (string by default) and count (int32
    /// by default). All three required checks run before the early return, so the caller receives
    /// every missing argument in one pass.
    /// </summary>
    private static RuntimeCommandDefinition? CompileCatalogStaticAdd(
        FeatureActionExecutionDefinition execution,
        string runtimeFamily,
        ICollection<string> unsupportedReasons)
    {
        // A null TemplateArgs becomes an empty dictionary, so each FirstString lookup yields an
        // empty string and records a reason instead of throwing.
        var args = execution.TemplateArgs ?? new Dictionary<string, JsonElement>();
        // Aliases are tried in order and the first non-blank value wins. A key that is present but
        // blank falls through to the next alias. Only this template rewrites the query through the
        // normalizer.
        var runtimeQuery = NormalizeCatalogStaticAddRuntimeQuery(FirstString(args, "runtimeQuery", "targetQuery", "query"));
        if (string.IsNullOrWhiteSpace(runtimeQuery))
        {
            unsupportedReasons.Add("catalog.staticAdd 缺少 templateArgs.runtimeQuery。");
        }

        var itemInputId = FirstString(args, "itemInputId");
        if (string.IsNullOrWhiteSpace(itemInputId))
        {
            unsupportedReasons.Add("catalog.staticAdd 缺少 templateArgs.itemInputId。");
        }

        var countInputId = FirstString(args, "countInputId");
        if (string.IsNullOrWhiteSpace(countInputId))
        {
            unsupportedReasons.Add("catalog.staticAdd 缺少 templateArgs.countInputId。");
        }

        // Any reason already in the collection, including one from before this call, stops the
        // build.
        if (unsupportedReasons.Count > 0)
        {
            return null;
        }

        // Id, return type, argument names and argument types each have their own overridable keys
        // with fixed defaults. The command-level Value is always the constant 0.
        return new RuntimeCommandDefinition
        {
            Id = FirstString(args, new[] { "commandId", "runtimeCommandId", "id" }, "template.catalog.staticAdd"),
            Op = "invoke",
            RuntimeFamily = runtimeFamily ?? string.Empty,
            Query = runtimeQuery!,
            ValueType = FirstString(args, new[] { "returnValueType", "valueType" }, "void"),
            Value = new RuntimeCommandValueDefinition
            {
                Source = "constant",
                Constant = 0
            },
            Arguments = new List<RuntimeCommandArgumentDefinition>
            {
                new()
                {
                    // Name and type are separate lookups, so either can be overridden without the
                    // other.
                    Name = FirstString(args, new[] { "itemArgumentName" }, "itemId"),
                    ValueType = FirstString(args, new[] { "itemValueType" }, "string"),
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = itemInputId
                    }
                },
                new()
                {
                    Name = FirstString(args, new[] { "countArgumentName" }, "count"),
                    ValueType = FirstString(args, new[] { "countValueType" }, "int32"),
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = countInputId
                    }
                }
            }
        };
    }

    private static string NormalizeCatalogStaticAddRuntimeQuery(string? runtimeQuery)
    {
        // A null input becomes an empty string, which has no "://" and so returns empty, and the
        // caller records the missing runtimeQuery.
        var trimmed = (runtimeQuery ?? string.Empty).Trim();
        var schemeSeparatorIndex = trimmed.IndexOf("://", StringComparison.Ordinal);
        // Without a scheme separator there is no operation segment to inspect, so the trimmed text
        // is returned as it is.
        if (schemeSeparatorIndex < 0)
        {
            return trimmed;
        }

        // Adding 3 skips the "://" itself, so the operation starts at its first character.
        var operationStart = schemeSeparatorIndex + 3;
        var operationEnd = trimmed.IndexOf("?", operationStart, StringComparison.Ordinal);
        var semicolonIndex = trimmed.IndexOf(";", operationStart, StringComparison.Ordinal);
        // A ';' that comes before any '?' ends the operation instead. When there is no '?', the
        // semicolon index is used even if it is -1.
        if (operationEnd < 0 || (semicolonIndex >= 0 && semicolonIndex < operationEnd))
        {
            operationEnd = semicolonIndex;
        }

        if (operationEnd < 0)
        {
            operationEnd = trimmed.Length;
        }

        var operation = trimmed.Substring(operationStart, operationEnd - operationStart);
        // The operation match ignores case, so "CatalogAdd" is rewritten too.
        if (!string.Equals(operation, "catalogAdd", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        // Keeps the scheme and everything from the delimiter onward, including the '?' or ';'.
        return trimmed.Substring(0, operationStart) + "invokeCall" + trimmed.Substring(operationEnd);
    }

    /// <summary>
    /// Same shape as catalog.staticAdd, with key (string) and value (int32) input arguments. The
    /// query is used without catalogAdd normalization.
    /// </summary>
    private static RuntimeCommandDefinition? CompileManagedDictionarySet(
        FeatureActionExecutionDefinition execution,
        string runtimeFamily,
        ICollection<string> unsupportedReasons)
    {
        var args = execution.TemplateArgs ?? new Dictionary<string, JsonElement>();
        var runtimeQuery = FirstString(args, "runtimeQuery", "targetQuery", "query");
        if (string.IsNullOrWhiteSpace(runtimeQuery))
        {
            unsupportedReasons.Add("managed.dictionarySet 缺少 templateArgs.runtimeQuery。");
        }

        var keyInputId = FirstString(args, "keyInputId");
        if (string.IsNullOrWhiteSpace(keyInputId))
        {
            unsupportedReasons.Add("managed.dictionarySet 缺少 templateArgs.keyInputId。");
        }

        var valueInputId = FirstString(args, "valueInputId");
        if (string.IsNullOrWhiteSpace(valueInputId))
        {
            unsupportedReasons.Add("managed.dictionarySet 缺少 templateArgs.valueInputId。");
        }

        if (unsupportedReasons.Count > 0)
        {
            return null;
        }

        return new RuntimeCommandDefinition
        {
            Id = FirstString(args, new[] { "commandId", "runtimeCommandId", "id" }, "template.managed.dictionarySet"),
            Op = "invoke",
            RuntimeFamily = runtimeFamily ?? string.Empty,
            Query = runtimeQuery!,
            ValueType = FirstString(args, new[] { "returnValueType", "valueType" }, "void"),
            Value = new RuntimeCommandValueDefinition
            {
                Source = "constant",
                Constant = 0
            },
            Arguments = new List<RuntimeCommandArgumentDefinition>
            {
                new()
                {
                    Name = FirstString(args, new[] { "keyArgumentName" }, "key"),
                    ValueType = FirstString(args, new[] { "keyValueType" }, "string"),
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = keyInputId
                    }
                },
                new()
                {
                    Name = FirstString(args, new[] { "valueArgumentName" }, "value"),
                    ValueType = FirstString(args, new[] { "valueValueType" }, "int32"),
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = valueInputId
                    }
                }
            }
        };
    }

    /// <summary>
    /// Like dictionarySet, but the second argument defaults to the name "delta".
    /// </summary>
    private static RuntimeCommandDefinition? CompileManagedDictionaryDelta(
        FeatureActionExecutionDefinition execution,
        string runtimeFamily,
        ICollection<string> unsupportedReasons)
    {
        var args = execution.TemplateArgs ?? new Dictionary<string, JsonElement>();
        var runtimeQuery = FirstString(args, "runtimeQuery", "targetQuery", "query");
        if (string.IsNullOrWhiteSpace(runtimeQuery))
        {
            unsupportedReasons.Add("managed.dictionaryDelta 缺少 templateArgs.runtimeQuery。");
        }

        var keyInputId = FirstString(args, "keyInputId");
        if (string.IsNullOrWhiteSpace(keyInputId))
        {
            unsupportedReasons.Add("managed.dictionaryDelta 缺少 templateArgs.keyInputId。");
        }

        // The delta input accepts three aliases. valueInputId is tried last, so deltaInputId or
        // amountInputId wins when several are present.
        var deltaInputId = FirstString(args, "deltaInputId", "amountInputId", "valueInputId");
        if (string.IsNullOrWhiteSpace(deltaInputId))
        {
            unsupportedReasons.Add("managed.dictionaryDelta 缺少 templateArgs.deltaInputId。");
        }

        if (unsupportedReasons.Count > 0)
        {
            return null;
        }

        return new RuntimeCommandDefinition
        {
            Id = FirstString(args, new[] { "commandId", "runtimeCommandId", "id" }, "template.managed.dictionaryDelta"),
            Op = "invoke",
            RuntimeFamily = runtimeFamily ?? string.Empty,
            Query = runtimeQuery!,
            ValueType = FirstString(args, new[] { "returnValueType", "valueType" }, "void"),
            Value = new RuntimeCommandValueDefinition
            {
                Source = "constant",
                Constant = 0
            },
            Arguments = new List<RuntimeCommandArgumentDefinition>
            {
                new()
                {
                    // The name and type alias lists for the second argument are searched
                    // independently, so each can come from a different alias family.
                    Name = FirstString(args, new[] { "keyArgumentName" }, "key"),
                    ValueType = FirstString(args, new[] { "keyValueType" }, "string"),
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = keyInputId
                    }
                },
                new()
                {
                    Name = FirstString(args, new[] { "deltaArgumentName", "amountArgumentName", "valueArgumentName" }, "delta"),
                    ValueType = FirstString(args, new[] { "deltaValueType", "amountValueType", "valueValueType" }, "int32"),
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = deltaInputId
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds an invoke with an index argument and a value argument, both int32 by default. Each
    /// required input accepts three aliases.
    /// </summary>
    private static RuntimeCommandDefinition? CompileManagedListIndexedWrite(
        FeatureActionExecutionDefinition execution,
        string runtimeFamily,
        ICollection<string> unsupportedReasons)
    {
        var args = execution.TemplateArgs ?? new Dictionary<string, JsonElement>();
        var runtimeQuery = FirstString(args, "runtimeQuery", "targetQuery", "query");
        if (string.IsNullOrWhiteSpace(runtimeQuery))
        {
            unsupportedReasons.Add("managed.listIndexedWrite 缺少 templateArgs.runtimeQuery。");
        }

        var indexInputId = FirstString(args, "indexInputId", "itemIndexInputId", "slotInputId");
        if (string.IsNullOrWhiteSpace(indexInputId))
        {
            unsupportedReasons.Add("managed.listIndexedWrite 缺少 templateArgs.indexInputId。");
        }

        var valueInputId = FirstString(args, "valueInputId", "itemInputId", "elementInputId");
        if (string.IsNullOrWhiteSpace(valueInputId))
        {
            unsupportedReasons.Add("managed.listIndexedWrite 缺少 templateArgs.valueInputId。");
        }

        if (unsupportedReasons.Count > 0)
        {
            return null;
        }

        return new RuntimeCommandDefinition
        {
            Id = FirstString(args, new[] { "commandId", "runtimeCommandId", "id" }, "template.managed.listIndexedWrite"),
            Op = "invoke",
            RuntimeFamily = runtimeFamily ?? string.Empty,
            Query = runtimeQuery!,
            ValueType = FirstString(args, new[] { "returnValueType", "valueType" }, "void"),
            Value = new RuntimeCommandValueDefinition
            {
                Source = "constant",
                Constant = 0
            },
            Arguments = new List<RuntimeCommandArgumentDefinition>
            {
                new()
                {
                    // Value name aliases and value type aliases are searched separately and in
                    // different orders. For example, the name may come from valueArgumentName
                    // while the type comes from itemValueType.
                    Name = FirstString(args, new[] { "indexArgumentName" }, "index"),
                    ValueType = FirstString(args, new[] { "indexValueType" }, "int32"),
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = indexInputId
                    }
                },
                new()
                {
                    Name = FirstString(args, new[] { "valueArgumentName", "itemArgumentName", "elementArgumentName" }, "value"),
                    ValueType = FirstString(args, new[] { "itemValueType", "elementValueType", "valueValueType" }, "int32"),
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = valueInputId
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds its own invokeCall query for a generic list's Add, instead of reading runtimeQuery.
    /// The query targets the list query and declares one parameter of elementType. The command
    /// repeats a bounded number of times and passes the generated-object query as a constant object
    /// argument.
    /// </summary>
    private static RuntimeCommandDefinition? CompileManagedListAddGeneratedObject(
        FeatureActionExecutionDefinition execution,
        string runtimeFamily,
        ICollection<string> unsupportedReasons)
    {
        var args = execution.TemplateArgs ?? new Dictionary<string, JsonElement>();
        var targetListQuery = FirstString(args, "targetListQuery", "listQuery", "targetQuery");
        if (string.IsNullOrWhiteSpace(targetListQuery))
        {
            unsupportedReasons.Add("managed.listAddGeneratedObject 缺少 templateArgs.targetListQuery。");
        }

        var generatedObjectQuery = FirstString(args, "generatedObjectQuery", "objectQuery", "itemQuery", "valueQuery");
        if (string.IsNullOrWhiteSpace(generatedObjectQuery))
        {
            unsupportedReasons.Add("managed.listAddGeneratedObject 缺少 templateArgs.generatedObjectQuery。");
        }

        // param0 is accepted as an alias, because it is the key that carries the element type in
        // the built query.
        var elementType = FirstString(args, "elementType", "itemType", "valueTypeName", "param0");
        if (string.IsNullOrWhiteSpace(elementType))
        {
            unsupportedReasons.Add("managed.listAddGeneratedObject 缺少 templateArgs.elementType。");
        }

        // A count must come from either an input or a literal. When both are given, the input is
        // used; see the Repeat block below.
        var countInputId = FirstString(args, "countInputId", "repeatInputId", "amountInputId");
        var countValue = FirstString(args, "count", "repeatCount");
        if (string.IsNullOrWhiteSpace(countInputId) && string.IsNullOrWhiteSpace(countValue))
        {
            unsupportedReasons.Add("managed.listAddGeneratedObject 缺少 templateArgs.countInputId 或 count。");
        }

        if (unsupportedReasons.Count > 0)
        {
            return null;
        }

        // Scheme falls back to runtimeFamily. If that is blank too, BuildManagedInvokeQuery uses
        // "mono".
        var scheme = FirstString(args, new[] { "scheme", "runtimeFamily" }, runtimeFamily ?? string.Empty);
        var assembly = FirstString(args, new[] { "listAssembly", "collectionAssembly" }, "mscorlib.dll");
        var namespaceName = FirstString(args, new[] { "listNamespace", "collectionNamespace" }, "System.Collections.Generic");
        var className = FirstString(args, new[] { "listClass", "collectionClass" }, "List`1");
        var method = FirstString(args, new[] { "listMethod", "method" }, "Add");
        var runtimeQuery = BuildManagedInvokeQuery(
            scheme,
            assembly,
            namespaceName,
            className,
            method,
            targetListQuery!,
            new[]
            {
                Pair("params", "1"),
                Pair("param0", elementType!)
            });
        // A maximum of 0, a negative maximum or a non-integer falls back to 99. A minimum may be
        // 0, but a negative or unparsable minimum falls back to 1.
        var maxCount = ResolvePositiveInt(args, new[] { "maxCount", "repeatMax", "max" }, 99);
        var minCount = ResolveNonNegativeInt(args, new[] { "minCount", "repeatMin", "min" }, 1);

        // Only returnValueType sets the return type here. valueType is not an alias in this
        // builder.
        return new RuntimeCommandDefinition
        {
            Id = FirstString(args, new[] { "commandId", "runtimeCommandId", "id" }, "template.managed.listAddGeneratedObject"),
            Op = "invoke",
            RuntimeFamily = runtimeFamily ?? string.Empty,
            Query = runtimeQuery,
            ValueType = FirstString(args, new[] { "returnValueType" }, "void"),
            Value = new RuntimeCommandValueDefinition
            {
                Source = "constant",
                Constant = 0
            },
            Repeat = new RuntimeCommandRepeatDefinition
            {
                Count = string.IsNullOrWhiteSpace(countInputId)
                    ? new RuntimeCommandValueDefinition
                    {
                        Source = "constant",
                        Constant = countValue
                    }
                    : new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = countInputId
                    },
                Min = minCount,
                Max = maxCount
            },
            Arguments = new List<RuntimeCommandArgumentDefinition>
            {
                new()
                {
                    // The generated-object query string is passed as a constant with the fixed
                    // type "object". Only its argument name can be overridden.
                    Name = FirstString(args, new[] { "itemArgumentName", "objectArgumentName", "valueArgumentName" }, "item"),
                    ValueType = "object",
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "constant",
                        Constant = generatedObjectQuery!
                    }
                }
            }
        };
    }

    /// <summary>
    /// Shared builder for hash set add and remove. It needs a query and an item input, and produces
    /// one string-typed argument by default.
    /// </summary>
    private static RuntimeCommandDefinition? CompileManagedHashSetItem(
        FeatureActionExecutionDefinition execution,
        string runtimeFamily,
        string templateId,
        string defaultCommandId,
        ICollection<string> unsupportedReasons)
    {
        var args = execution.TemplateArgs ?? new Dictionary<string, JsonElement>();
        var runtimeQuery = FirstString(args, "runtimeQuery", "targetQuery", "query");
        if (string.IsNullOrWhiteSpace(runtimeQuery))
        {
            // The reason prefix comes from the templateId parameter, so the add and remove
            // messages stay distinct.
            unsupportedReasons.Add($"{templateId} 缺少 templateArgs.runtimeQuery。");
        }

        var itemInputId = FirstString(args, "itemInputId", "elementInputId", "valueInputId");
        if (string.IsNullOrWhiteSpace(itemInputId))
        {
            unsupportedReasons.Add($"{templateId} 缺少 templateArgs.itemInputId。");
        }

        if (unsupportedReasons.Count > 0)
        {
            return null;
        }

        return new RuntimeCommandDefinition
        {
            Id = FirstString(args, new[] { "commandId", "runtimeCommandId", "id" }, defaultCommandId),
            Op = "invoke",
            RuntimeFamily = runtimeFamily ?? string.Empty,
            Query = runtimeQuery!,
            ValueType = FirstString(args, new[] { "returnValueType", "valueType" }, "void"),
            Value = new RuntimeCommandValueDefinition
            {
                Source = "constant",
                Constant = 0
            },
            Arguments = new List<RuntimeCommandArgumentDefinition>
            {
                new()
                {
                    Name = FirstString(args, new[] { "itemArgumentName" }, "item"),
                    ValueType = FirstString(args, new[] { "itemValueType", "elementValueType", "valueValueType" }, "string"),
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "input",
                        InputId = itemInputId!
                    }
                }
            }
        };
    }

    /// <summary>
    /// Needs only a query. Every command carries a capability guard, "unity.mainThreadAction" by
    /// default, and takes at most one optional input argument.
    /// </summary>
    private static RuntimeCommandDefinition? CompileUnityMainThreadInvoke(
        FeatureActionExecutionDefinition execution,
        string runtimeFamily,
        ICollection<string> unsupportedReasons)
    {
        var args = execution.TemplateArgs ?? new Dictionary<string, JsonElement>();
        var runtimeQuery = FirstString(args, "runtimeQuery", "targetQuery", "query");
        if (string.IsNullOrWhiteSpace(runtimeQuery))
        {
            unsupportedReasons.Add("unity.mainThreadInvoke 缺少 templateArgs.runtimeQuery。");
        }

        // The only check above is the query, so this returns early when runtimeQuery is missing or
        // when the collection already held reasons.
        if (unsupportedReasons.Count > 0)
        {
            return null;
        }

        var definition = new RuntimeCommandDefinition
        {
            Id = FirstString(args, new[] { "commandId", "runtimeCommandId", "id" }, "template.unity.mainThreadInvoke"),
            Op = "invoke",
            RuntimeFamily = runtimeFamily ?? string.Empty,
            Query = runtimeQuery!,
            ValueType = FirstString(args, new[] { "returnValueType", "valueType" }, "void"),
            Value = new RuntimeCommandValueDefinition
            {
                Source = "constant",
                Constant = 0
            },
            Guards = new List<RuntimeCommandGuardDefinition>
            {
                new()
                {
                    Kind = "capability",
                    Capability = FirstString(args, new[] { "requiredCapability", "capability" }, "unity.mainThreadAction")
                }
            }
        };

        // The argument is added only when an input id resolves. Otherwise the command is emitted
        // with no argument from this step.
        var argumentInputId = FirstString(args, "argumentInputId", "valueInputId", "inputId");
        if (!string.IsNullOrWhiteSpace(argumentInputId))
        {
            definition.Arguments.Add(new RuntimeCommandArgumentDefinition
            {
                Name = FirstString(args, new[] { "argumentName", "valueArgumentName" }, "value"),
                ValueType = FirstString(args, new[] { "argumentValueType", "valueValueType" }, "string"),
                Value = new RuntimeCommandValueDefinition
                {
                    Source = "input",
                    InputId = argumentInputId!
                }
            });
        }

        return definition;
    }

    /// <summary>
    /// Merges a primary query (explicit, taken from targetQuery, or inferred) with the
    /// signatureCandidates array and removes duplicates. It then validates the count, from 1 (or 2
    /// when the array key is present) up to 8. It emits invokeFallback with one child invoke per
    /// candidate, or a plain invoke when only one candidate remains.
    /// </summary>
    private static RuntimeCommandDefinition? CompileManagedSignatureFallback(
        FeatureActionExecutionDefinition execution,
        string runtimeFamily,
        ICollection<string> unsupportedReasons)
    {
        var args = execution.TemplateArgs ?? new Dictionary<string, JsonElement>();
        // The presence of the key is kept apart from the parsed list, because
        // ReadSignatureCandidates returns empty for a non-array, and the array-type and
        // minimum-count checks below depend on whether the key was given.
        var hasSignatureCandidatesKey = TryGetJsonElement(args, "signatureCandidates", out var signatureCandidatesElement);
        var signatureFallbackInferenceReasons = new List<string>();
        // Inference reasons go into a local list, not unsupportedReasons. They are reported only
        // if no candidate survives, so a failed inference does not block a usable
        // signatureCandidates array.
        var runtimeQuery = ResolveManagedSignatureFallbackRuntimeQuery(args, runtimeFamily, signatureFallbackInferenceReasons);
        var candidates = ReadSignatureCandidates(args);
        // The primary query is inserted first, so it wins the deduplication below and becomes the
        // top-level Query.
        if (!string.IsNullOrWhiteSpace(runtimeQuery))
        {
            candidates.Insert(0, new SignatureFallbackCandidate(
                FirstString(args, "primaryCandidateId", "runtimeQueryCandidateId"),
                runtimeQuery));
        }
        // Deduplicates by trimmed query, ignoring case, and keeps the first occurrence in list
        // order. For example, "A" and "a" collapse to "A".
        candidates = candidates
            .Where(candidate => candidate is not null && !string.IsNullOrWhiteSpace(candidate.RuntimeQuery))
            .GroupBy(candidate => candidate.RuntimeQuery.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        if (candidates.Count == 0)
        {
            // Adds the missing-runtimeQuery reason only once. The same text is usually also in the
            // inference list, and the Contains check in the loop below skips that copy.
            if (!unsupportedReasons.Any(reason => (reason ?? string.Empty).IndexOf("managed.signatureFallback 缺少 templateArgs.runtimeQuery", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                unsupportedReasons.Add("managed.signatureFallback 缺少 templateArgs.runtimeQuery。");
            }
            foreach (var reason in signatureFallbackInferenceReasons)
            {
                if (!unsupportedReasons.Contains(reason))
                {
                    unsupportedReasons.Add(reason);
                }
            }
        }
        // A non-array value is rejected even when the primary query alone would have been enough.
        if (hasSignatureCandidatesKey && signatureCandidatesElement.ValueKind != JsonValueKind.Array)
        {
            unsupportedReasons.Add("managed.signatureFallback templateArgs.signatureCandidates 必须是数组。");
        }
        // Once the array key is present, at least two distinct candidates are required. For
        // example, runtimeQuery "A" with signatureCandidates ["a"] deduplicates to 1 and is
        // rejected. Without the key, a single candidate is allowed.
        if (hasSignatureCandidatesKey && candidates.Count < 2)
        {
            unsupportedReasons.Add("managed.signatureFallback 至少需要 2 个 runtimeQuery/signatureCandidates 候选。");
        }
        // The limit of 8 counts the primary query together with the array entries.
        if (candidates.Count > 8)
        {
            unsupportedReasons.Add("managed.signatureFallback signatureCandidates 最多支持 8 个候选。");
        }

        if (unsupportedReasons.Count > 0)
        {
            return null;
        }

        // The top-level Query is always the first surviving candidate, which is the primary query
        // whenever one resolved.
        var definition = new RuntimeCommandDefinition
        {
            Id = FirstString(args, new[] { "commandId", "runtimeCommandId", "id" }, "template.managed.signatureFallback"),
            Op = candidates.Count > 1 ? "invokeFallback" : "invoke",
            RuntimeFamily = runtimeFamily ?? string.Empty,
            Query = candidates[0].RuntimeQuery,
            ValueType = FirstString(args, new[] { "returnValueType", "valueType" }, "void"),
            Value = new RuntimeCommandValueDefinition
            {
                Source = "constant",
                Constant = 0
            },
            Guards = new List<RuntimeCommandGuardDefinition>
            {
                new()
                {
                    Kind = "capability",
                    Capability = FirstString(args, new[] { "requiredCapability", "capability" }, "managed.signatureFallback")
                }
            }
        };

        // Argument order is fixed: the single optional argument first, then the indexed arguments
        // 0 to 7 in ascending order.
        var argumentInputId = FirstString(args, "argumentInputId", "valueInputId", "inputId");
        if (!string.IsNullOrWhiteSpace(argumentInputId))
        {
            definition.Arguments.Add(new RuntimeCommandArgumentDefinition
            {
                Name = FirstString(args, new[] { "argumentName", "valueArgumentName" }, "value"),
                ValueType = FirstString(args, new[] { "argumentValueType", "valueValueType" }, "string"),
                Value = new RuntimeCommandValueDefinition
                {
                    Source = "input",
                    InputId = argumentInputId!
                }
            });
        }

        for (var index = 0; index < 8; index += 1)
        {
            // Gaps are allowed. For example, argument0InputId and argument2InputId give two
            // arguments, named "arg0" and "arg2" by default.
            var argumentInput = FirstString(args, $"argument{index}InputId", $"arg{index}InputId");
            if (string.IsNullOrWhiteSpace(argumentInput))
            {
                continue;
            }

            definition.Arguments.Add(new RuntimeCommandArgumentDefinition
            {
                Name = FirstString(args, new[] { $"argument{index}Name", $"arg{index}Name" }, $"arg{index}"),
                ValueType = FirstString(args, new[] { $"argument{index}ValueType", $"arg{index}ValueType" }, "string"),
                Value = new RuntimeCommandValueDefinition
                {
                    Source = "input",
                    InputId = argumentInput!
                }
            });
        }

        // Each child gets its own deep copy of the arguments, so changes made to one child's
        // arguments do not reach the parent or the other children.
        if (candidates.Count > 1)
        {
            var candidateArguments = CloneArguments(definition.Arguments);
            definition.Commands = new List<RuntimeCommandDefinition>();
            for (var index = 0; index < candidates.Count; index += 1)
            {
                var candidate = candidates[index];
                definition.Commands.Add(new RuntimeCommandDefinition
                {
                    Id = string.IsNullOrWhiteSpace(candidate.Id)
                        ? definition.Id + ".candidate" + (index + 1)
                        : candidate.Id,
                    Op = "invoke",
                    RuntimeFamily = runtimeFamily ?? string.Empty,
                    Query = candidate.RuntimeQuery,
                    ValueType = definition.ValueType,
                    Value = new RuntimeCommandValueDefinition
                    {
                        Source = "constant",
                        Constant = 0
                    },
                    Arguments = CloneArguments(candidateArguments)
                });
            }
        }

        return definition;
    }

    /// <summary>
    /// Resolution order: an explicit runtimeQuery or query, then targetQuery only if it already
    /// looks like an invoke route, then inference. On failure it returns an empty string and writes
    /// reasons to the collection passed in.
    /// </summary>
    private static string ResolveManagedSignatureFallbackRuntimeQuery(IReadOnlyDictionary<string, JsonElement> args, string runtimeFamily, ICollection<string> unsupportedReasons)
    {
        var explicitRuntimeQuery = FirstString(args, "runtimeQuery", "query");
        if (!string.IsNullOrWhiteSpace(explicitRuntimeQuery))
        {
            return explicitRuntimeQuery;
        }

        var targetQuery = FirstString(args, "targetQuery");
        // A targetQuery that is not an invoke route is not returned here. Inference then reads it
        // again and uses it as the route's TargetQuery.
        if (IsInvokeRuntimeQuery(targetQuery))
        {
            return targetQuery;
        }

        var inferenceReasons = new List<string>();
        var inferredRuntimeQuery = TryInferManagedSignatureFallbackRuntimeQuery(args, runtimeFamily, inferenceReasons);
        // The inferred query is used only if inference recorded no reasons.
        if (!string.IsNullOrWhiteSpace(inferredRuntimeQuery) && inferenceReasons.Count == 0)
        {
            return inferredRuntimeQuery;
        }

        unsupportedReasons.Add("managed.signatureFallback 缺少 templateArgs.runtimeQuery。");
        foreach (var reason in inferenceReasons)
        {
            unsupportedReasons.Add(reason);
        }

        return string.Empty;
    }

    /// <summary>
    /// Searches the whole value for any of these scheme-separator-plus-operation substrings,
    /// ignoring case. "://command" also matches any operation that begins with "command".
    /// </summary>
    private static bool IsInvokeRuntimeQuery(string? value)
    {
        var trimmed = value ?? string.Empty;
        return trimmed.IndexOf("://invokeCall", StringComparison.OrdinalIgnoreCase) >= 0
               || trimmed.IndexOf("://unityMainThreadInvoke", StringComparison.OrdinalIgnoreCase) >= 0
               || trimmed.IndexOf("://scriptCall", StringComparison.OrdinalIgnoreCase) >= 0
               || trimmed.IndexOf("://builtInCall", StringComparison.OrdinalIgnoreCase) >= 0
               || trimmed.IndexOf("://command", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Infers an invokeCall route from its parts. The scheme must be mono or il2cpp, and assembly,
    /// class and method are required, plus some target source. Every check runs before the early
    /// return, so all problems are reported together.
    /// </summary>
    private static string TryInferManagedSignatureFallbackRuntimeQuery(
        IReadOnlyDictionary<string, JsonElement> args,
        string runtimeFamily,
        ICollection<string> unsupportedReasons)
    {
        // An explicit scheme or runtimeFamily argument overrides the runtimeFamily parameter.
        var scheme = FirstString(args, new[] { "scheme", "runtimeFamily" }, runtimeFamily ?? string.Empty);
        if (string.IsNullOrWhiteSpace(scheme))
        {
            unsupportedReasons.Add("managed.signatureFallback route inference 缺少 runtimeFamily。");
        }
        else if (!string.Equals(scheme, "mono", StringComparison.OrdinalIgnoreCase)
                 && !string.Equals(scheme, "il2cpp", StringComparison.OrdinalIgnoreCase))
        {
            unsupportedReasons.Add("managed.signatureFallback route inference 仅支持 runtimeFamily=mono/il2cpp: " + scheme);
        }

        // Operation defaults to invokeCall, so leaving it out passes this check.
        var operation = FirstString(args, new[] { "operation", "invokeOperation" }, "invokeCall");
        if (!string.Equals(operation, "invokeCall", StringComparison.OrdinalIgnoreCase))
        {
            unsupportedReasons.Add("managed.signatureFallback route inference 仅支持 operation=invokeCall: " + operation);
        }

        var assembly = FirstString(args, "assembly", "assemblyName");
        if (string.IsNullOrWhiteSpace(assembly))
        {
            unsupportedReasons.Add("managed.signatureFallback route inference 缺少 templateArgs.assembly。");
        }

        var className = FirstString(args, "class", "className", "targetClass", "declaringType", "typeName");
        if (string.IsNullOrWhiteSpace(className))
        {
            unsupportedReasons.Add("managed.signatureFallback route inference 缺少 templateArgs.class。");
        }

        var method = FirstString(args, "method", "methodName", "memberName");
        if (string.IsNullOrWhiteSpace(method))
        {
            unsupportedReasons.Add("managed.signatureFallback route inference 缺少 templateArgs.method。");
        }

        var target = FirstString(args, "target");
        var targetQuery = FirstString(args, "targetQuery", "readTargetQuery", "writeTargetQuery");
        var autoTargetAssembly = FirstString(args, "autoTargetAssembly");
        var autoTargetClass = FirstString(args, "autoTargetClass");
        var autoTargetStaticField = FirstString(args, "autoTargetStaticField");
        var autoTargetStaticProperty = FirstString(args, "autoTargetStaticProperty");
        var autoTargetMethod = FirstString(args, "autoTargetMethod");
        var hasAutoTarget = !string.IsNullOrWhiteSpace(autoTargetAssembly)
                            || !string.IsNullOrWhiteSpace(autoTargetClass)
                            || !string.IsNullOrWhiteSpace(autoTargetStaticField)
                            || !string.IsNullOrWhiteSpace(autoTargetStaticProperty)
                            || !string.IsNullOrWhiteSpace(autoTargetMethod);
        // Any one of target, targetQuery or an autoTarget* value is enough.
        if (string.IsNullOrWhiteSpace(target) && string.IsNullOrWhiteSpace(targetQuery) && !hasAutoTarget)
        {
            unsupportedReasons.Add("managed.signatureFallback route inference 缺少 templateArgs.target/targetQuery/autoTarget*。");
        }

        if (unsupportedReasons.Count > 0)
        {
            return string.Empty;
        }

        // When only autoTarget values are given, the target becomes "auto".
        if (string.IsNullOrWhiteSpace(target) && hasAutoTarget)
        {
            target = "auto";
        }

        // Namespace is optional and is not validated above.
        return RuntimeOperationQueryCompiler.BuildRuntimeQuery(new RuntimeOperationDefinition
        {
            Kind = "invoke",
            RuntimeFamily = scheme,
            Query = new RuntimeQueryDefinition
            {
                Scheme = scheme,
                Operation = operation,
                Assembly = assembly,
                Namespace = FirstString(args, "namespace", "namespaceName"),
                Class = className,
                Method = method,
                Target = target,
                TargetQuery = targetQuery,
                AutoTargetAssembly = autoTargetAssembly,
                AutoTargetClass = autoTargetClass,
                AutoTargetStaticField = autoTargetStaticField,
                AutoTargetStaticProperty = autoTargetStaticProperty,
                AutoTargetMethod = autoTargetMethod
            }
        }, scheme);
    }

    /// <summary>
    /// Tolerates a null sequence and skips null entries. Null strings become empty, and each
    /// AdditionalData becomes a new dictionary, so adding to one clone's dictionary does not change
    /// another's.
    /// </summary>
    private static List<RuntimeCommandArgumentDefinition> CloneArguments(IEnumerable<RuntimeCommandArgumentDefinition> arguments)
    {
        return (arguments ?? System.Array.Empty<RuntimeCommandArgumentDefinition>())
            .Where(argument => argument is not null)
            .Select(argument => new RuntimeCommandArgumentDefinition
            {
                Name = argument.Name ?? string.Empty,
                ValueType = argument.ValueType ?? string.Empty,
                Value = CloneValue(argument.Value),
                ValueTransform = argument.ValueTransform,
                AdditionalData = argument.AdditionalData is null
                    ? new Dictionary<string, JsonElement>()
                    : new Dictionary<string, JsonElement>(argument.AdditionalData)
            })
            .ToList();
    }

    /// <summary>
    /// A null value stays null. A non-null value gets empty strings for its null fields and a fresh
    /// AdditionalData dictionary. Constant is assigned as it is.
    /// </summary>
    private static RuntimeCommandValueDefinition? CloneValue(RuntimeCommandValueDefinition? value)
    {
        if (value is null)
        {
            return null;
        }

        return new RuntimeCommandValueDefinition
        {
            Source = value.Source ?? string.Empty,
            InputId = value.InputId ?? string.Empty,
            Constant = value.Constant,
            StateKey = value.StateKey ?? string.Empty,
            SelectedRecordField = value.SelectedRecordField ?? string.Empty,
            AdditionalData = value.AdditionalData is null
                ? new Dictionary<string, JsonElement>()
                : new Dictionary<string, JsonElement>(value.AdditionalData)
        };
    }

    /// <summary>
    /// A missing key or a non-array value yields an empty list. Array entries that are neither
    /// strings nor objects are ignored.
    /// </summary>
    private static List<SignatureFallbackCandidate> ReadSignatureCandidates(IReadOnlyDictionary<string, JsonElement> args)
    {
        var result = new List<SignatureFallbackCandidate>();
        if (!TryGetJsonElement(args, "signatureCandidates", out var candidates))
        {
            return result;
        }

        if (candidates.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var candidate in candidates.EnumerateArray())
        {
            // A string entry becomes a candidate with no id, so its child command id is generated
            // from the parent id.
            if (candidate.ValueKind == JsonValueKind.String)
            {
                var runtimeQuery = candidate.GetString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(runtimeQuery))
                {
                    result.Add(new SignatureFallbackCandidate(string.Empty, runtimeQuery));
                }
                continue;
            }

            if (candidate.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Object keys are matched case-insensitively. Clone detaches each value from the
            // document it was read from.
            var objectArgs = candidate.EnumerateObject()
                .ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.OrdinalIgnoreCase);
            // An object without a non-blank runtimeQuery, targetQuery or query is silently
            // dropped.
            var runtimeQueryValue = FirstString(objectArgs, "runtimeQuery", "targetQuery", "query");
            if (!string.IsNullOrWhiteSpace(runtimeQueryValue))
            {
                result.Add(new SignatureFallbackCandidate(FirstString(objectArgs, "id", "commandId", "candidateId"), runtimeQueryValue));
            }
        }

        return result;
    }

    /// <summary>
    /// Convenience overload whose default is the empty string, so callers test the result with
    /// IsNullOrWhiteSpace.
    /// </summary>
    private static string FirstString(IReadOnlyDictionary<string, JsonElement> values, params string[] keys)
    {
        return FirstString(values, keys, string.Empty);
    }

    /// <summary>
    /// Returns the first alias that has a non-blank value. A null keys array or a null default
    /// yields an empty string.
    /// </summary>
    private static string FirstString(IReadOnlyDictionary<string, JsonElement> values, string[] keys, string defaultValue)
    {
        foreach (var key in keys ?? System.Array.Empty<string>())
        {
            if (TryGetString(values, key, out var value))
            {
                return value;
            }
        }

        return defaultValue ?? string.Empty;
    }

    /// <summary>
    /// The first key that matches case-insensitively decides the result. A blank or non-scalar
    /// value returns false, so FirstString moves on to the next alias.
    /// </summary>
    private static bool TryGetString(IReadOnlyDictionary<string, JsonElement> values, string key, out string value)
    {
        value = string.Empty;
        if (values is null || string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        foreach (var pair in values)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                // Numbers and booleans become their raw JSON text. For example, 5 becomes "5" and
                // true becomes "true".
                value = JsonElementToString(pair.Value);
                return !string.IsNullOrWhiteSpace(value);
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike TryGetString, this returns true for any value kind, including JSON null, so a key
    /// that is present but null still counts as present.
    /// </summary>
    private static bool TryGetJsonElement(IReadOnlyDictionary<string, JsonElement> values, string key, out JsonElement value)
    {
        value = default;
        if (values is null || string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        foreach (var pair in values)
        {
            if (string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase))
            {
                value = pair.Value;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Strings are trimmed. Numbers keep their raw text, so 1.50 stays "1.50". Objects, arrays and
    /// null become empty and are treated as absent.
    /// </summary>
    private static string JsonElementToString(JsonElement element)
    {
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString()?.Trim() ?? string.Empty,
            JsonValueKind.Number => element.GetRawText().Trim(),
            JsonValueKind.True => element.GetRawText().Trim(),
            JsonValueKind.False => element.GetRawText().Trim(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// MaxCommands comes from the caller's limits, then from the command's repeat maximum, then 32.
    /// For example, a list add with no caller limits and maxCount 99 gets 99. The other limits are
    /// copied from the source, or left null when there is no source.
    /// </summary>
    private static RuntimeCommandLimitsDefinition ResolveRuntimeCommandLimits(
        RuntimeCommandLimitsDefinition? source,
        RuntimeCommandDefinition? command)
    {
        var minimumMaxCommands = command?.Repeat?.Max;
        return new RuntimeCommandLimitsDefinition
        {
            MaxCommands = source?.MaxCommands ?? minimumMaxCommands ?? 32,
            MaxBatchDepth = source?.MaxBatchDepth,
            ActionTimeoutMs = source?.ActionTimeoutMs,
            CommandTimeoutMs = source?.CommandTimeoutMs,
            MaxSleepMs = source?.MaxSleepMs
        };
    }

    /// <summary>
    /// Anything that does not parse as an int, such as "3.5", falls back, and so does 0 or a
    /// negative number.
    /// </summary>
    private static int ResolvePositiveInt(IReadOnlyDictionary<string, JsonElement> values, string[] keys, int fallback)
    {
        if (!int.TryParse(FirstString(values, keys, string.Empty), out var parsed) || parsed <= 0)
        {
            return fallback;
        }

        return parsed;
    }

    /// <summary>
    /// Same as ResolvePositiveInt, except that 0 is accepted.
    /// </summary>
    private static int ResolveNonNegativeInt(IReadOnlyDictionary<string, JsonElement> values, string[] keys, int fallback)
    {
        if (!int.TryParse(FirstString(values, keys, string.Empty), out var parsed) || parsed < 0)
        {
            return fallback;
        }

        return parsed;
    }

    /// <summary>
    /// Joins the fixed pairs, then the extra pairs, in order, as escaped key=value text. A pair
    /// with a blank key or a blank value is dropped, so an empty namespace simply disappears from
    /// the query.
    /// </summary>
    private static string BuildManagedInvokeQuery(
        string scheme,
        string assembly,
        string namespaceName,
        string className,
        string method,
        string target,
        IEnumerable<KeyValuePair<string, string>> extraPairs)
    {
        var pairs = new List<KeyValuePair<string, string>>
        {
            Pair("assembly", assembly),
            Pair("namespace", namespaceName),
            Pair("class", className),
            Pair("method", method),
            Pair("target", target)
        };
        pairs.AddRange(extraPairs ?? System.Array.Empty<KeyValuePair<string, string>>());

        var query = string.Join("&", pairs
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));

        // A blank scheme becomes "mono", and the operation is always invokeCall.
        return (string.IsNullOrWhiteSpace(scheme) ? "mono" : scheme.Trim()) + "://invokeCall?" + query;
    }

    /// <summary>
    /// A null key or value becomes an empty string, which BuildManagedInvokeQuery then filters out.
    /// </summary>
    private static KeyValuePair<string, string> Pair(string key, string value)
    {
        return new KeyValuePair<string, string>(key ?? string.Empty, value ?? string.Empty);
    }

    /// <summary>
    /// Pairs an optional candidate id with its query. A null id becomes empty, which later selects
    /// a generated child command id.
    /// </summary>
    private sealed class SignatureFallbackCandidate
    {
        public SignatureFallbackCandidate(string? id, string runtimeQuery)
        {
            Id = id ?? string.Empty;
            RuntimeQuery = runtimeQuery ?? string.Empty;
        }

        public string Id { get; }
        public string RuntimeQuery { get; }
    }
}
