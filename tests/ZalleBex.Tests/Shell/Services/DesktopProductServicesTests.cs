/*
 * Tests of the Shell's product services against the services stand-in: the update check, the
 * announcements and activation guide, the donation and contact pages, the user request unread
 * poll, and the remote text cache's revalidation, size cap and refusal of plain http elsewhere.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Announcements;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Contact;
using ZalleBex.Shell.Desktop.Donation;
using ZalleBex.Shell.Desktop.Requests;
using ZalleBex.Shell.Desktop.Updates;
using ZalleBex.Tests.Shell.Platform;

namespace ZalleBex.Tests.Shell.Services;

[Collection(PlatformServicesCollection.Name)]
public sealed class DesktopProductServicesTests
{
    private readonly PlatformServicesStandIn standIn;

    public DesktopProductServicesTests(PlatformServicesStandIn standIn)
    {
        this.standIn = standIn;
    }

    private static ProductDefinition SampleProduct(string version, string variantId = "sample_game.standard")
    {
        ProductDefinition product = PlatformTestEnvironment.CreateProduct("sample_game", variantId, new ProductLicenseConfiguration { Mode = "free" });
        product.Manifest.Version = version;
        return product;
    }

    /// <summary>
    /// Writes a document into the stand-in's public folder and returns its URL.
    /// </summary>
    private static string Publish(PlatformServicesStandIn service, string name, object document)
    {
        string relative = "tests/" + Guid.NewGuid().ToString("N") + "-" + name;
        string path = Path.Combine(service.Root, "data", "public", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, document as string ?? JsonSerializer.Serialize(document));
        return service.HttpBase + "/" + relative;
    }

    [Fact]
    public async Task UpdateCheckReadsTheManifestTracksSeenAndFallsBackToTheCachedText()
    {
        using PlatformServicesStandIn ownService = new PlatformServicesStandIn();
        using PlatformTestEnvironment environment = ownService.CreateEnvironment(Path.Combine(standIn.Root, "install-" + Guid.NewGuid().ToString("N")));
        environment.Set("ZALLEBEX_UPDATE_MANIFEST_URL", ownService.HttpBase + "/products/updates/sample_game.json");
        DesktopUpdateService service = new DesktopUpdateService(SampleProduct("0.9.0"));

        DesktopUpdateCheckResult result = await service.CheckAsync();
        Assert.True(result.UpdateAvailable);
        Assert.Equal("当前版本低于最低支持版本，请更新到 1.0.0。", result.Message);
        Assert.True(Assert.Single(result.DownloadLinks).IsDirectDownload);
        Assert.Equal("示例功能页面", Assert.Single(Assert.Single(result.History).Sections).Items[0]);
        service.MarkCheckCompleted(result, DateTimeOffset.UtcNow);
        Assert.True(service.HasUnseenLastUpdate());
        service.MarkLastUpdateSeen(DateTimeOffset.UtcNow);
        Assert.False(new DesktopUpdateService(SampleProduct("0.9.0")).HasUnseenLastUpdate());

        // Another variant's manifest is ignored, and without built-in update data the check fails.
        Assert.False((await new DesktopUpdateService(SampleProduct("0.9.0", "sample_game.other")).CheckAsync()).Success);

        // The same release written with one more zero part is no update.
        environment.Set("ZALLEBEX_UPDATE_MANIFEST_URL", Publish(ownService, "same.json", new { productId = "sample_game", latestVersion = "1.0.1.0" }));
        Assert.False((await new DesktopUpdateService(SampleProduct("1.0.1")).CheckAsync()).UpdateAvailable);

        environment.Set("ZALLEBEX_UPDATE_MANIFEST_URL", Publish(ownService, "forced.json", new { productId = "sample_game", latestVersion = "1.0.1", forceUpdate = true, recommendedUpdate = true }));
        DesktopUpdateCheckResult forced = await service.CheckAsync();
        Assert.True(forced.ForceUpdate && forced.RecommendedUpdate);
        Assert.Equal("发现必须更新版本 1.0.1。", forced.Message);

        ownService.Dispose();
        DesktopUpdateCheckResult offline = await service.CheckAsync();
        Assert.True(offline.Success);
        Assert.Equal("1.0.1", offline.LatestVersion);
    }

    [Fact]
    public async Task AnnouncementsMergeGlobalAndProductWithinTheirWindowAndTheActivationGuideLoads()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        environment.Set("ZALLEBEX_ANNOUNCEMENT_MANIFEST_URL", standIn.HttpBase + "/products/announcements/sample_game.json");
        environment.Set("ZALLEBEX_ACTIVATION_GUIDE_MANIFEST_URL", standIn.HttpBase + "/products/activation-guides/sample_game.json");
        DesktopAnnouncementResult announcements = await new DesktopAnnouncementService(SampleProduct("1.0.0"), "announcements").LoadAsync();
        Assert.True(announcements.Success);
        Assert.Equal("示例游戏置顶公告", announcements.Pinned!.Title);
        Assert.Equal(new[] { "欢迎使用", "示例游戏 1.0.0 已发布" }, announcements.Items.Select(item => item.Title).OrderBy(title => title.Length));

        string now = DateTime.UtcNow.ToString("o");
        environment.Set("ZALLEBEX_ANNOUNCEMENT_MANIFEST_URL", Publish(standIn, "windowed.json", new
        {
            productId = "sample_game",
            items = new object[]
            {
                new { id = "ended", title = "已结束", body = "b", endsAtUtc = DateTime.UtcNow.AddDays(-1).ToString("o") },
                new { id = "future", title = "未开始", body = "b", startsAtUtc = DateTime.UtcNow.AddDays(1).ToString("o") },
                new { id = "other-version", title = "旧版本", body = "b", version = "0.9.0" },
                new { id = "current", title = "进行中", body = "b", level = "warning", startsAtUtc = now, isPinned = true },
                new { id = "plain", title = "常规", body = "c" }
            }
        }));
        environment.Set("ZALLEBEX_GLOBAL_ANNOUNCEMENT_MANIFEST_URL", Publish(standIn, "no-global.json", "{}"));
        DesktopAnnouncementResult windowed = await new DesktopAnnouncementService(SampleProduct("1.0.0"), "announcements").LoadAsync();
        Assert.Equal("进行中", windowed.Pinned!.Title);
        Assert.Equal("常规", Assert.Single(windowed.Items).Title);

        DesktopAnnouncementResult guide = await new DesktopAnnouncementService(SampleProduct("1.0.0"), "activation-guide").LoadAsync();
        Assert.Equal("如何获取激活码", Assert.Single(guide.Items).Title);
        Assert.Equal("获取激活码内容已更新。", guide.Message);
    }

    [Fact]
    public async Task DonationShowsTheCheckedQrImageAndContactListsTheQqGroups()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        ProductDefinition product = SampleProduct("1.0.0");
        DesktopDonationResult donation = await new DesktopDonationService(product).LoadAsync();
        Assert.Equal("示例赞助页", donation.Headline);
        Assert.True(File.Exists(donation.LocalImagePath));
        Assert.Equal(string.Empty, await new DesktopRemoteImageCache(product).GetOrDownloadAsync(standIn.HttpBase + "/media/donation-qr.png", new string('0', 64)));

        DesktopContactResult contact = await new DesktopContactService(product).LoadAsync();
        DesktopContactItem group = Assert.Single(Assert.Single(contact.Sections).Items);
        Assert.Equal("qq-group", group.Kind);
        Assert.Equal("100000001", group.Value);

        environment.Set("ZALLEBEX_CONTACT_MANIFEST_URL", Publish(standIn, "contact-off.json", new { schemaVersion = "zallebex.contact.v1", scope = "global", enabled = false }));
        DesktopContactResult disabled = await new DesktopContactService(product).LoadAsync();
        Assert.True(disabled.Disabled);
        Assert.Equal("联系方式暂不可用。", disabled.Message);
    }

    [Fact]
    public async Task UnreadPollNeedsATicketAndTheServiceRefusesOne()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        DesktopUserRequestService service = new DesktopUserRequestService(SampleProduct("1.0.0"));
        Assert.Equal(DesktopUserRequestChatStatus.LicenseRequired, (await service.GetUnreadAsync(new DesktopUserRequestChatInput(), CancellationToken.None)).Status);
        DesktopUserRequestUnreadResult refused = await service.GetUnreadAsync(new DesktopUserRequestChatInput { LicenseTicketJson = "{\"productId\":\"sample_game\"}" }, CancellationToken.None);
        Assert.Equal(DesktopUserRequestChatStatus.LicenseRequired, refused.Status);
        Assert.Equal(0, refused.UnreadCount);
    }

    [Fact]
    public async Task RemoteTextCacheRevalidatesCapsTheSizeAndRefusesPlainHttpElsewhere()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        DesktopRemoteTextCache cache = new DesktopRemoteTextCache(SampleProduct("1.0.0"), "tests");
        string url = standIn.HttpBase + "/products/donation/global.json";
        DesktopRemoteTextResult first = await cache.GetStringAsync(url);
        Assert.True(first.Success && !first.FromCache);
        DesktopRemoteTextResult revalidated = await cache.GetStringAsync(url);
        Assert.True(revalidated.Success && revalidated.FromCache);
        Assert.Equal(first.Text, revalidated.Text);

        Assert.False((await cache.GetStringAsync(Publish(standIn, "large.json", new string('x', 2 * 1024 * 1024 + 1)))).Success);
        Assert.False((await cache.GetStringAsync("http://example.com/products/donation/global.json")).Success);
        Assert.Equal(string.Empty, cache.TryReadCachedText("http://example.com/products/donation/global.json"));
    }
}
