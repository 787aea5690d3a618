/*
 * Tests of the platform account against the services stand-in: register, log in, renew the access
 * token at the next start and sign out; pick up favourites changed on another device and show
 * cached data offline; and refuse a paid product ticket with the licence message.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Licensing;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Tests.Shell.Platform;

[Collection(PlatformServicesCollection.Name)]
public sealed class PlatformAccountTests
{
    private const string Password = "password-1";
    private readonly PlatformServicesStandIn standIn;

    public PlatformAccountTests(PlatformServicesStandIn standIn)
    {
        this.standIn = standIn;
    }

    internal static PlatformDataCoordinator CreateCoordinator(PlatformTestEnvironment environment)
    {
        return new PlatformDataCoordinator(environment.Product, PlatformRuntimeContext.Create(environment.Product));
    }

    internal static async Task<string> RegisterAsync(PlatformServicesStandIn standIn, PlatformDataCoordinator coordinator)
    {
        string email = PlatformTestEnvironment.NewEmail();
        Assert.True((await coordinator.SendRegistrationCodeAsync(email)).Success);
        PlatformOperationResult registered = await coordinator.RegisterAsync("u" + email.Substring(5, 12), email, Password, standIn.WaitForCode("register", email));
        Assert.True(registered.Success, registered.Message);
        return email;
    }

    [Fact]
    public async Task RegistersLogsInRefreshesAndSignsOut()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        PlatformDataCoordinator coordinator = CreateCoordinator(environment);
        await coordinator.InitializeAsync();
        Assert.False(coordinator.Current.IsSignedIn);

        PlatformOperationResult noEmail = await coordinator.SendRegistrationCodeAsync(string.Empty);
        Assert.False(noEmail.Success);
        Assert.Equal("邮箱格式不正确。", noEmail.Message);

        string email = await RegisterAsync(standIn, coordinator);
        Assert.True(coordinator.Current.IsSignedIn);
        Assert.Equal(PlatformAccountAvailability.Online, coordinator.Current.AccountAvailability);
        Assert.True((await coordinator.SignOutAsync()).Success);

        PlatformOperationResult wrong = await coordinator.LoginAsync(email, "wrong-password");
        Assert.False(wrong.Success);
        Assert.Equal("邮箱或密码错误。", wrong.Message);
        Assert.False(coordinator.Current.IsSignedIn);
        Assert.Equal(PlatformAccountSectionAvailability.SignedOut, coordinator.Current.AccountLibraryAvailability);
        Assert.True((await coordinator.LoginAsync(email, Password)).Success);
        string accessToken = coordinator.Current.Session.AccessToken;

        // The next start finds the access token about to expire and renews it with the refresh token.
        JsonNode stored = JsonNode.Parse(File.ReadAllText(PlatformStoragePaths.AccountSessionPath))!;
        stored["AccessTokenExpiresAtUtc"] = DateTime.UtcNow.AddSeconds(20);
        File.WriteAllText(PlatformStoragePaths.AccountSessionPath, stored.ToJsonString());
        PlatformDataCoordinator restarted = CreateCoordinator(environment);
        await restarted.InitializeAsync();
        Assert.True(restarted.Current.IsSignedIn);
        Assert.NotEqual(accessToken, restarted.Current.Session.AccessToken);
        Assert.Equal(PlatformAccountAvailability.Online, restarted.Current.AccountAvailability);

        Assert.True((await restarted.SignOutAsync()).Success);
        Assert.False(restarted.Current.IsSignedIn);
        Assert.False(File.Exists(PlatformStoragePaths.AccountSessionPath));
    }

    [Fact]
    public async Task StateCheckRefetchesChangedFavouritesAndShowsCachedDataOffline()
    {
        using PlatformServicesStandIn ownService = new PlatformServicesStandIn();
        using PlatformTestEnvironment environment = ownService.CreateEnvironment(Path.Combine(standIn.Root, "install-" + Guid.NewGuid().ToString("N")));
        PlatformDataCoordinator coordinator = CreateCoordinator(environment);
        await coordinator.InitializeAsync();
        await RegisterAsync(ownService, coordinator);
        Assert.Empty(coordinator.Current.FavoriteProductIds);

        // Another device adds a favourite: only the favourites revision moves, and the next check picks it up.
        using (HttpClient otherDevice = new HttpClient())
        {
            otherDevice.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", coordinator.Current.Session.AccessToken);
            (await otherDevice.PutAsync(ownService.HttpBase + "/account/v1/favorites/sample_game", null)).EnsureSuccessStatusCode();
        }

        await coordinator.CheckForAccountChangesAsync(force: true);
        Assert.Contains("sample_game", coordinator.Current.FavoriteProductIds);
        Assert.Equal(PlatformAccountSectionAvailability.Online, coordinator.Current.FavoritesAvailability);

        ownService.Dispose();
        PlatformDataCoordinator offline = CreateCoordinator(environment);
        await offline.InitializeAsync();
        Assert.True(offline.Current.IsSignedIn);
        Assert.Equal(PlatformAccountAvailability.Cached, offline.Current.AccountAvailability);
        Assert.Equal("网络暂时不可用，当前显示上次同步的账号数据。", offline.Current.AccountMessage);
        Assert.Contains("sample_game", offline.Current.FavoriteProductIds);
        Assert.Equal(PlatformCatalogAvailability.Cached, offline.Current.CatalogAvailability);
        Assert.Equal("示例游戏", Assert.Single(offline.Current.Products).DisplayName);
    }

    [Fact]
    public async Task PaidProductTicketIsRefusedWithTheLicenceMessage()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        PlatformDataCoordinator coordinator = CreateCoordinator(environment);
        await coordinator.InitializeAsync();
        await RegisterAsync(standIn, coordinator);
        ProductDefinition paidProduct = PlatformTestEnvironment.CreateProduct("sample_game", "sample_game.standard", new ProductLicenseConfiguration { Mode = "activation-code", DefaultGate = "paid" });
        DesktopLicenseManager licenseManager = new DesktopLicenseManager(paidProduct);
        Assert.False(licenseManager.IsFreeProduct);
        coordinator.SetActiveProductAuthorizationScope("sample_game", "sample_game.standard");
        bool authorizationChanged = false;
        coordinator.AccountAuthorizationChanged += (sender, e) => authorizationChanged = e.AffectsProduct("sample_game");

        PlatformOperationResult ticket = await coordinator.IssueAccountProductTicketAsync(licenseManager, "lic_sample");

        Assert.False(ticket.Success);
        Assert.Equal("当前账号没有该游戏的有效权益。", ticket.Message);
        Assert.True(authorizationChanged);
        Assert.True(coordinator.Current.IsSignedIn);
    }
}
