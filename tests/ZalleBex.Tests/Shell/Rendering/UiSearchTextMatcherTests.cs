/*
 * Tests of the UI search text matcher: the index is lower-cased with whitespace collapsed, every
 * query word must occur in it in any order, and a blank query matches and counts as a clear.
 */
using Xunit;
using ZalleBex.Shell.Desktop.Search;

namespace ZalleBex.Tests.Shell.Rendering;

public sealed class UiSearchTextMatcherTests
{
    [Fact]
    public void EveryQueryWordMustOccurInTheIndexInAnyOrder()
    {
        var index = UiSearchTextMatcher.BuildSearchIndex("  Iron   Sword\t铁剑 ");

        Assert.Equal("iron sword 铁剑", index);
        Assert.True(UiSearchTextMatcher.Matches(index, "铁剑 IRON"));
        Assert.False(UiSearchTextMatcher.Matches(index, "iron bow"));
        Assert.True(UiSearchTextMatcher.Matches(index, "   "));
        Assert.Equal("a b", UiSearchTextMatcher.NormalizeQuery(" a \u3000 b "));
        Assert.True(UiSearchTextMatcher.IsExplicitClear(UiSearchTextMatcher.NormalizeQuery("  ")));
    }
}
