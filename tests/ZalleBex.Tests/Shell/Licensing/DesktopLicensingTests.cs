/*
 * Tests of the Shell's licensing against the platform services stand-in: paid gates stay closed
 * without a verified ticket, activation codes are normalized and then refused by the service, a
 * membership sign-in reports the refused start, the clock guard catches a clock set back, and
 * cached tickets lose their execution key envelope.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Licensing;
using ZalleBex.Shell.Desktop.Platform;
using ZalleBex.Tests.Shell.Platform;

namespace ZalleBex.Tests.Shell.Licensing;

[Collection(PlatformServicesCollection.Name)]
public sealed class DesktopLicensingTests
{
    private readonly PlatformServicesStandIn standIn;

    public DesktopLicensingTests(PlatformServicesStandIn standIn)
    {
        this.standIn = standIn;
    }

    private static ProductDefinition PaidProduct()
    {
        return PlatformTestEnvironment.CreateProduct("sample_game", "sample_game.standard", new ProductLicenseConfiguration { Mode = "activation-code", DefaultGate = "paid" });
    }

    [Fact]
    public void PaidGatesStayClosedWithoutAVerifiedTicket()
    {
        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        DesktopLicenseManager manager = new DesktopLicenseManager(PaidProduct());
        Assert.False(manager.IsFreeProduct);
        Assert.False(manager.IsGateGranted("paid"));
        Assert.True(manager.IsGateGranted(string.Empty));
        Assert.Equal("请前往左下角设置激活后使用该功能。", manager.LicenseRequiredMessage);
        HostLicenseContextDto context = manager.CreateHostLicenseContext();
        Assert.False(context.TicketSignatureValid);
        Assert.Equal(string.Empty, context.SignedTicketJson);

        // A ticket naming this product, device and every gate, but not signed by the pinned key, is refused.
        string deviceIdHash = DesktopMachineBinding.Create("sample_game", "sample_game.standard", environment.InstallRoot).DeviceIdHash;
        string forged = JsonSerializer.Serialize(new
        {
            ticket = new { productId = "sample_game", variantId = "sample_game.standard", deviceBindingScope = "product", deviceIdHash, licenseStatus = "active", grantedLicenseGates = new[] { "all" }, signature = Convert.ToBase64String(new byte[64]) }
        });
        DesktopLicenseOperationResult import = manager.ImportAccountProductTicketResponse(forged);
        Assert.False(import.Success);
        Assert.Equal("当前权益不可用，请重新激活。", import.Message);
        Assert.False(manager.IsGateGranted("paid"));
        Assert.False(manager.Current.HasUsableTicket);
        Assert.True(new DesktopLicenseManager(PlatformTestEnvironment.CreateProduct("sample_game", "sample_game.standard", new ProductLicenseConfiguration { Mode = "free" })).IsFreeProduct);
    }

    [Fact]
    public async Task ActivationCodeIsCheckedThenRefusedByTheService()
    {
        Assert.False(DesktopActivationCodeValidator.TryNormalize(" ", out _, out string blank));
        Assert.Equal("请输入激活码。", blank);
        Assert.False(DesktopActivationCodeValidator.TryNormalize("ab-12", out _, out string malformed));
        Assert.Equal("激活码格式不正确，请检查后重新输入。", malformed);
        Assert.False(DesktopActivationCodeValidator.TryNormalize("ABCD-EFGH-12#4", out _, out _));
        Assert.True(DesktopActivationCodeValidator.TryNormalize(" abcd-efgh 2345 ", out string code, out _));
        Assert.Equal("ABCDEFGH2345", code);

        using PlatformTestEnvironment environment = standIn.CreateEnvironment();
        PlatformDataCoordinator coordinator = PlatformAccountTests.CreateCoordinator(environment);
        await coordinator.InitializeAsync();
        await PlatformAccountTests.RegisterAsync(standIn, coordinator);
        PlatformOperationResult<PlatformClaimOutcome> claim = await coordinator.ClaimAsync(code);
        Assert.False(claim.Success);
        Assert.Equal("激活码无效或已失效。", claim.Message);

        // The universal token is refused for the device the manager names.
        DesktopLicenseManager manager = new DesktopLicenseManager(PaidProduct());
        PlatformAccountApiResult<string> token = await new PlatformAccountApiClient(standIn.HttpBase).IssueUniversalTokenJsonAsync(
            coordinator.Current.Session.AccessToken, "universal_sample", manager.AccountUniversalDeviceId, manager.AccountUniversalFingerprint);
        Assert.False(token.Success);
        Assert.Equal("account.license_unavailable", token.ErrorCode);
    }

    [Fact]
    public async Task MembershipSignInReportsTheRefusedStart()
    {
        DesktopExternalMembershipAuthResult result = await new DesktopExternalMembershipAuthClient().SignInAsync(new DesktopExternalMembershipAuthRequest
        {
            ServiceUrl = standIn.HttpBase,
            ProductId = "sample_game",
            VariantId = "sample_game.standard",
            Provider = "sample"
        });

        Assert.False(result.Success);
        Assert.False(result.IsPending);
        Assert.Equal("会员登录失败，请稍后重试。", result.Message);
        Assert.Equal("external_membership.unavailable", result.CodeOrStatus);
        Assert.False(result.ShouldClearAuthorization);
        Assert.Equal(string.Empty, result.TicketJson);
    }

    [Fact]
    public void ClockSetBackIsRefusedAndCachedTicketsLoseTheirEnvelope()
    {
        string root = Path.Combine(standIn.Root, "clock-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string statePath = Path.Combine(root, "license-clock.json");
        File.WriteAllText(statePath, JsonSerializer.Serialize(new { schemaVersion = "zallebex.license-clock.v1", lastServerTimeUtc = string.Empty, lastLocalObservedAtUtc = DateTime.UtcNow.AddHours(1).ToString("o"), rollbackDetected = false }));
        DesktopLicenseClockGuard guard = new DesktopLicenseClockGuard(statePath);
        Assert.True(guard.IsRollbackDetected);
        guard.ObserveServerTime(DateTime.UtcNow);
        Assert.True(new DesktopLicenseClockGuard(statePath).IsRollbackDetected);

        // A cached authorization without its clock state is refused until none is cached.
        DesktopLicenseClockGuard missing = new DesktopLicenseClockGuard(Path.Combine(root, "deleted.json"));
        missing.RequirePersistedStateIfAuthorizationCached(true);
        Assert.True(missing.IsRollbackDetected);
        missing.ResetStaleStateIfAuthorizationMissing(false);
        Assert.False(missing.IsRollbackDetected);

        using JsonDocument ticket = JsonDocument.Parse("{\"productId\":\"sample_game\",\"executionKeyEnvelope\":{\"envelopeId\":\"e1\"}}");
        JsonElement stored = DesktopLicenseCacheStore.RemoveExecutionKeyEnvelope(ticket.RootElement);
        Assert.False(stored.TryGetProperty("executionKeyEnvelope", out _));
        Assert.Equal("sample_game", stored.GetProperty("productId").GetString());
    }
}
