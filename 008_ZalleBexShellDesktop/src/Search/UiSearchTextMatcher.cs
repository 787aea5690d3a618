/*
 * Shared search rules for the catalog pickers and lists: a row's search index is its text folded
 * to lower case with runs of white space collapsed, and a query matches when every word of it
 * occurs somewhere in the index, in any order.
 */
using System;
using System.Linq;

namespace ZalleBex.Shell.Desktop.Search;

/// <summary>列表搜索匹配：索引与查询统一小写、折叠空白，查询的每个词都出现在索引中即视为匹配。</summary>
internal static class UiSearchTextMatcher
{
    private static readonly char[] Separators = { ' ', '\t', '\r', '\n', '\u3000' };

    public static string BuildSearchIndex(string text)
    {
        return string.Join(" ", SplitWords(text)).ToLowerInvariant();
    }

    public static string NormalizeQuery(string query)
    {
        return string.Join(" ", SplitWords(query));
    }

    /// <summary>A query that is empty once normalized asks for the whole list back.</summary>
    public static bool IsExplicitClear(string query)
    {
        return string.IsNullOrWhiteSpace(query);
    }

    public static bool Matches(string searchIndex, string query)
    {
        var words = SplitWords(query);
        if (words.Length == 0)
        {
            return true;
        }

        var index = searchIndex ?? string.Empty;
        return words.All(word => index.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static string[] SplitWords(string text)
    {
        return (text ?? string.Empty).Split(Separators, StringSplitOptions.RemoveEmptyEntries);
    }
}
