/*
 * Tests of the game library against the services stand-in: the public catalog loads, guest
 * favourites move to the account at sign-in, and announcements load for the platform and for
 * owned or favourite products.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Xunit;
using ZalleBex.Shell.Desktop.GameLibrary;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Tests.Shell.Platform;

[Collection(PlatformServicesCollection.Name)]
public sealed class PlatformLibraryTests
{
    private readonly PlatformServicesStandIn standIn;

    public PlatformLibraryTests(PlatformServicesStandIn standIn)
    {
        this.standIn = standIn;
    }

    [Fact]
    public async Task LoadsTheCatalogAndMergesGuestFavouritesAtSignIn()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        PlatformRuntimeContext context = PlatformRuntimeContext.Create(environment.Product);
        GameLibraryLoadResult catalog = await new DesktopGameLibraryService(environment.Product, context.PublicCatalogUrl).LoadAsync();
        Assert.True(catalog.Success, catalog.Message);
        Assert.False(catalog.FromCache);
        GameLibraryProduct sample = Assert.Single(catalog.Products);
        Assert.Equal("sample_game", sample.ProductId);
        Assert.Equal("免费", sample.AccessLabel);
        Assert.True(sample.IsNormal);
        Assert.True(sample.HasPlatformOffers);
        Assert.All(new[] { "示例游戏", "sample_game", "sample" }, term => Assert.Contains(term, sample.SearchText));
        Assert.NotEqual(System.DateTimeOffset.MinValue, sample.LastUpdatedSortValue);

        PlatformDataCoordinator coordinator = PlatformAccountTests.CreateCoordinator(environment);
        await coordinator.InitializeAsync();
        Assert.Equal(PlatformCatalogAvailability.Online, coordinator.Current.CatalogAvailability);
        Assert.True((await coordinator.SetFavoriteAsync("sample_game", true)).Success);
        Assert.Contains("sample_game", File.ReadAllText(PlatformStoragePaths.LibraryPreferencesPath));

        await PlatformAccountTests.RegisterAsync(standIn, coordinator);
        Assert.Contains("sample_game", coordinator.Current.FavoriteProductIds);
        Assert.DoesNotContain("sample_game", File.ReadAllText(PlatformStoragePaths.LibraryPreferencesPath));
        using HttpClient client = new HttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", coordinator.Current.Session.AccessToken);
        Assert.Contains("sample_game", await client.GetStringAsync(standIn.HttpBase + "/account/v1/favorites"));
    }

    [Fact]
    public async Task LoadsPlatformAndOwnedOrFavouriteProductAnnouncements()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        PlatformRuntimeContext context = PlatformRuntimeContext.Create(environment.Product);
        PlatformDataCoordinator coordinator = new PlatformDataCoordinator(environment.Product, context);
        await coordinator.InitializeAsync();
        await coordinator.SetFavoriteAsync("sample_game", true);

        PlatformAnnouncementLoadResult result = await new PlatformAnnouncementService(environment.Product, context).LoadAsync(coordinator.Current);

        Assert.True(result.Success, result.Message);
        Assert.Equal("已同步 3 条公告", result.Message);
        Assert.Equal("示例游戏置顶公告", result.Items[0].Title);
        Assert.True(result.Items[0].IsPinned);
        Assert.Equal(new[] { "欢迎使用", "示例游戏 1.0.0 已发布" }, result.Items.Skip(1).Select(item => item.Title).OrderBy(title => title.Length));
    }
}
