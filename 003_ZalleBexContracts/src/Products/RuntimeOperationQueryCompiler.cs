/*
 * Turns a runtime operation described by parts into the query string the runtime commands use,
 * in the same shape RuntimeCommandSharedTemplateCompiler builds by hand:
 * scheme://operation?assembly=..&namespace=..&class=..&method=..&target=..; blank parts are left
 * out and every key and value is URI-escaped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalleBex.Contracts.Products;

public static class RuntimeOperationQueryCompiler
{
    /// <summary>
    /// The scheme is the query's own, else the operation's runtime family, else defaultScheme. An
    /// invoke operation with no named operation uses invokeCall. Returns empty when no scheme or
    /// operation can be found.
    /// </summary>
    public static string BuildRuntimeQuery(RuntimeOperationDefinition? operation, string? defaultScheme)
    {
        var query = operation?.Query ?? new RuntimeQueryDefinition();
        var scheme = FirstNonEmpty(query.Scheme, operation?.RuntimeFamily, defaultScheme);
        var operationName = FirstNonEmpty(
            query.Operation,
            string.Equals(operation?.Kind?.Trim(), "invoke", StringComparison.OrdinalIgnoreCase) ? "invokeCall" : string.Empty);
        if (scheme.Length == 0 || operationName.Length == 0)
        {
            return string.Empty;
        }

        var pairs = new[]
        {
            new KeyValuePair<string, string>("assembly", query.Assembly),
            new KeyValuePair<string, string>("namespace", query.Namespace),
            new KeyValuePair<string, string>("class", query.Class),
            new KeyValuePair<string, string>("method", query.Method),
            new KeyValuePair<string, string>("target", query.Target),
            new KeyValuePair<string, string>("targetQuery", query.TargetQuery),
            new KeyValuePair<string, string>("autoTargetAssembly", query.AutoTargetAssembly),
            new KeyValuePair<string, string>("autoTargetClass", query.AutoTargetClass),
            new KeyValuePair<string, string>("autoTargetStaticField", query.AutoTargetStaticField),
            new KeyValuePair<string, string>("autoTargetStaticProperty", query.AutoTargetStaticProperty),
            new KeyValuePair<string, string>("autoTargetMethod", query.AutoTargetMethod)
        };
        var parameters = string.Join("&", pairs
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value.Trim())));
        return scheme + "://" + operationName + (parameters.Length == 0 ? string.Empty : "?" + parameters);
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
