/*
 * Tests of the UI recipe validator: a valid recipe passes with no issues, and a blank page id, an
 * unknown template and an unknown execution tier are each reported as errors with their paths.
 */
using System.Linq;
using System.Text.Json;
using Xunit;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Tests.Contracts;

public sealed class UiRecipeValidatorTests
{
    private static readonly JsonSerializerOptions WebOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    private const string ValidPage = """
        { "pageId": "basic", "label": "基础", "template": "BasicFunction",
          "sections": [ { "sectionId": "main", "label": "常用",
            "items": [ { "featureId": "god", "actionId": "god.toggle", "label": "无敌", "control": "toggle", "hotkey": true,
                         "execution": { "tier": "runtimeCommands", "runtimeQuery": "mono://fieldSet?class=Player&field=god" } } ] } ] }
        """;

    [Fact]
    public void ValidRecipePasses()
    {
        UiRecipeValidationResult result = new UiRecipeValidator().Validate(Parse(ValidPage));

        Assert.True(result.Success);
        Assert.Empty(result.Issues);
    }

    [Fact]
    public void ReportsMissingPageIdUnknownTemplateAndBadTierWithTheirPaths()
    {
        var badPage = ValidPage.Replace("\"tier\": \"runtimeCommands\"", "\"tier\": \"magic\"");
        var recipe = Parse("""{ "pageId": "", "label": "空", "template": "Fancy" }, """ + badPage);

        UiRecipeValidationResult result = new UiRecipeValidator().Validate(recipe);

        Assert.False(result.Success);
        Assert.Equal(
            new[]
            {
                "ui-recipe-page-id-invalid@pages[0].pageId",
                "ui-recipe-template-invalid@pages[0].template",
                "ui-recipe-execution-tier-invalid@pages[1].sections[0].items[0].execution.tier"
            },
            result.Issues.Select(issue => issue.Code + "@" + issue.Path));
        Assert.All(result.Issues, issue => Assert.Equal("error", issue.Severity));
    }

    private static UiRecipeDocument Parse(string pages)
    {
        return JsonSerializer.Deserialize<UiRecipeDocument>(
            """{ "schemaVersion": "zallebex.ui-recipe.v1", "templateSetVersion": "zallebex.ui-templates.v1", "pages": [ """ + pages + " ] }",
            WebOptions)!;
    }
}
