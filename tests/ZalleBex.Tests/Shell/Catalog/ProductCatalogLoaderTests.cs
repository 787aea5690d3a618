/*
 * Tests of the product catalog loader's item lists: a page's own catalog file is read instead of
 * the product-wide file, a missing page file gives no items rather than falling back, and items
 * without a feature are dropped.
 */
using System.IO;
using System.Linq;
using Xunit;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Catalog;

namespace ZalleBex.Tests.Shell.Catalog;

public sealed class ProductCatalogLoaderTests
{
    [Fact]
    public void PageFileComesBeforeTheProductFileAndNeverFallsBackToIt()
    {
        string root = Directory.CreateTempSubdirectory("zb-catalog-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(root, "page.json"), """[ { "key": "a", "name": "页面物品", "featureId": "give" } ]""");
            File.WriteAllText(Path.Combine(root, "product.json"), """[ { "key": "b", "name": "全局物品", "featureId": "give" }, { "key": "c", "name": "无功能" } ]""");
            var execSource = new ExecSourceDocument { ItemCatalogFile = "product.json" };
            var product = new ProductDefinition(root, new ProductManifest(), new ProductSurface(), new ProductLayout(), new UiLayoutDocument(), execSource, null, "folder", root);
            var loader = new ProductCatalogLoader();

            Assert.Equal(new[] { "a" }, loader.LoadItemAddEntries(product, new ProductPageDefinition { PageId = "p", CatalogFile = "page.json" }).Select(entry => entry.Key));
            Assert.Empty(loader.LoadItemAddEntries(product, new ProductPageDefinition { PageId = "p", CatalogFile = "missing.json" }));
            // Without a page file the product-wide file is read; an item without a feature is dropped.
            Assert.Equal(new[] { "b" }, loader.LoadItemAddEntries(product, new ProductPageDefinition { PageId = "p" }).Select(entry => entry.Key));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
