/*
 * Tests of UI layout binding: the binding catalog offers bound features, visible inputs and select
 * options in source order, a page layout resolves case-insensitively as an independent copy, and a
 * component's effective feature comes from the innermost scope container.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Xunit;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Binding;

namespace ZalleBex.Tests.Shell.Rendering;

public sealed class UiLayoutBindingTests
{
    private static ProductDefinition CreateSampleProduct(UiComponentDefinition pageRoot = null)
    {
        var surface = new ProductSurface
        {
            Groups = { new SurfaceGroupDefinition { GroupId = "player", Label = "角色" } },
            Features =
            {
                new SurfaceFeatureDefinition { FeatureId = "speed", Label = "移速", GroupId = "player", Group = "角色" },
                new SurfaceFeatureDefinition { FeatureId = "gold", Label = "金币", GroupId = "bag", Group = "背包" },
                new SurfaceFeatureDefinition { FeatureId = "no-action", Label = "无动作", GroupId = "player" }
            }
        };
        var execSource = new ExecSourceDocument
        {
            FeatureActions =
            {
                new FeatureActionDefinition
                {
                    FeatureId = "speed",
                    InputBindings =
                    {
                        new FeatureInputBindingDefinition { ProductInputId = "mode", Label = "模式", Type = "select", Options = { new FeatureInputOptionDefinition { Value = 2, Label = "快" } } },
                        new FeatureInputBindingDefinition { ProductInputId = "secret", Hidden = true }
                    }
                },
                new FeatureActionDefinition
                {
                    FeatureId = "gold",
                    InputBindings = { new FeatureInputBindingDefinition { ProductInputId = "coin", Label = "币种", OptionListId = "coins" } }
                }
            },
            DynamicCatalogs =
            {
                new DynamicCatalogDefinition
                {
                    Id = "items",
                    Label = "物品",
                    EditorRows =
                    {
                        new DynamicCatalogEditorRowDefinition
                        {
                            FeatureId = "item.count",
                            Label = "数量",
                            Fields = { new DynamicCatalogEditorFieldDefinition { InputId = "itemId" }, new DynamicCatalogEditorFieldDefinition { InputId = "count", Label = "数量" } }
                        }
                    }
                }
            }
        };
        execSource.SourceRuntimeMetadata.AdditionalData["xOptionLists"] = JsonDocument.Parse("""{ "coins": [ { "value": "cny", "label": "人民币" }, "usd" ] }""").RootElement.Clone();
        var uiLayout = new UiLayoutDocument { Pages = { new UiPageLayoutDefinition { PageId = "Main", Root = pageRoot } } };
        return new ProductDefinition("root", new ProductManifest(), surface, new ProductLayout(), uiLayout, execSource, null, "folder", "root");
    }

    [Fact]
    public void CatalogOffersBoundFeaturesInputsAndSelectOptionsInSourceOrder()
    {
        var catalog = new UiComponentBindingCatalog(CreateSampleProduct());

        // Only features with an action or an editor row are offered, after the "none" entry.
        Assert.Equal(new[] { string.Empty, "gold", "speed", "item.count" }, catalog.FeatureOptions.Select(option => option.FeatureId));
        Assert.Equal("物品 / 数量", catalog.FeatureOptions.Last().DisplayName);
        Assert.Equal("角色", catalog.ResolveFeatureGroupDisplayName("player"));
        Assert.Equal(new[] { "speed" }, catalog.GetVisibleFeaturesForGroup("角色").Select(feature => feature.FeatureId));

        // Hidden inputs are left out; editor fields guess their type from the input id.
        Assert.Equal(new[] { string.Empty, "mode" }, catalog.GetInputOptions("speed").Select(option => option.InputId));
        Assert.Equal("itemId (string)", catalog.FindInputOption("item.count", "itemId").DisplayName);
        Assert.Equal("number", catalog.FindInputOption("item.count", "count").Type);

        // Input options win over the runtime option list, which wins over the component's own options.
        var speedSelect = catalog.ResolveSelectOptions(new UiComponentDefinition { FeatureId = "speed", InputId = "mode" });
        Assert.Equal(("2", "快", true), (speedSelect.Options.Single().Value, speedSelect.Options.Single().Text, speedSelect.IsBindingDriven));
        var coinSelect = catalog.ResolveSelectOptions(new UiComponentDefinition { FeatureId = "gold", InputId = "coin", Value = 1 });
        Assert.Equal(new[] { "cny:人民币", "usd:usd" }, coinSelect.Options.Select(option => option.Value + ":" + option.Text));
        Assert.Equal("1", coinSelect.SelectedValue);
        var staticSelect = catalog.ResolveSelectOptions(new UiComponentDefinition { Options = { new UiComponentOptionDefinition { Text = "只有文字" } } });
        Assert.False(staticSelect.IsBindingDriven);
        Assert.Equal("只有文字", staticSelect.Options.Single().Value);
    }

    [Fact]
    public void PageLayoutResolvesCaseInsensitivelyAsAnIndependentCopy()
    {
        var root = new UiComponentDefinition
        {
            Type = "stack",
            Children = { new UiComponentDefinition { Type = "text", Text = null, Options = { new UiComponentOptionDefinition { Id = "a", LevelOptions = { new UiComponentOptionLevelDefinition { Value = 3, Label = "LV3" } } } } } }
        };
        var product = CreateSampleProduct(root);
        var resolver = new UiRuntimePageLayoutResolver(product);

        var copy = resolver.Resolve(new ProductPageDefinition { PageId = "main" });
        copy.Root.Children[0].Options[0].LevelOptions[0].Label = "changed";
        copy.Root.Children.Clear();

        Assert.Single(root.Children);
        Assert.Equal("LV3", root.Children[0].Options[0].LevelOptions[0].Label);
        Assert.Equal(string.Empty, resolver.Resolve(new ProductPageDefinition { PageId = "MAIN" }).Root.Children[0].Text);
        Assert.Null(resolver.Resolve(new ProductPageDefinition { PageId = "other" }));
    }

    [Fact]
    public void EffectiveFeatureComesFromTheInnermostScopeContainer()
    {
        var button = new UiComponentDefinition { Type = "button" };
        var row = new UiComponentDefinition { Type = "row", FeatureId = "row-feature", Children = { button } };
        var card = new UiComponentDefinition { Type = " Feature-Card ", FeatureId = "card-feature", Children = { row } };
        var root = new UiComponentDefinition { Type = "stack", Children = { card } };

        Assert.Equal("card-feature", UiComponentFeatureScopeResolver.ResolveEffectiveFeatureId(root, button));
        button.FeatureId = "own";
        Assert.Equal("own", UiComponentFeatureScopeResolver.ResolveEffectiveFeatureId(root, button));
        Assert.Equal("loose", UiComponentFeatureScopeResolver.ResolveEffectiveFeatureId(root, new UiComponentDefinition { FeatureId = "loose" }));
    }
}
