/*
 * Tests of the Shell's client driving TrainerHost.exe under Mono: app info, attach and connection
 * state, catalogs and record editing, apply, toggle and guards, the runtime kit's load errors,
 * licence refusal, prewarm, host loss, the installed copy's integrity check and the host's end on
 * dispose.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;
using ZalleBex.HostClient;
using ZalleBex.Tests.Contracts;

namespace ZalleBex.Tests.TrainerHost;

/// <summary>
/// The Shell's client against TrainerHost.exe under Mono, with the stand-in runtime kit and a
/// stand-in game process.
/// </summary>
public sealed class TrainerHostPipelineTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task AppInfoReturnsTheAppNameAndHandlerRegistry()
    {
        using TrainerHostTestProduct product = new();
        using TrainerHostSessionClient client = product.CreateClient();

        HostResponseDto response = await client.GetAppInfoAsync(None);

        Assert.True(response.Success, response.Error?.Message);
        Assert.Equal("TrainerHost", response.Result["appName"]);
        Assert.Contains(client.RegistrySnapshot.HandlerRegistry, descriptor => descriptor.FeatureId == "inventory.count");
    }

    [Fact]
    public async Task ConnectionStateFollowsTheTargetProcess()
    {
        using TrainerHostTestProduct product = new();
        using TrainerHostSessionClient client = product.CreateClient();

        Assert.Equal("disconnected", (await client.GetConnectionStateAsync(None)).Status);
        product.StartGame();
        Assert.Equal("detected", (await client.GetConnectionStateAsync(None)).Status);
        HostResponseDto attach = await client.AttachAsync(product.TargetProcess + ".exe", None);
        Assert.True(attach.Success, attach.Error?.Message);
        Assert.True(Assert.IsType<HostConnectionStateDto>(attach.Result["connectionState"]).IsAttached);
        Assert.Equal("attached", (await client.GetConnectionStateAsync(None)).Status);
        product.StopGame();
        HostConnectionStateDto gone = await client.GetConnectionStateAsync(None);
        Assert.Equal("disconnected", gone.Status);
        Assert.False(gone.IsAttached);
    }

    [Fact]
    public async Task FeaturesListReturnsTheDynamicCatalogGroupAndItemsResolve()
    {
        using TrainerHostTestProduct product = new();
        using TrainerHostSessionClient client = product.CreateClient();
        product.StartGame();
        await client.AttachAsync(product.TargetProcess, None);

        HostResponseDto list = await client.SendAsync(Request("features.list", new() { ["dynamicCatalogGroupId"] = "inventory" }), None);
        HostResponseDto item = await client.ResolveCatalogItemAsync("inventory", "potion", None);

        Assert.True(list.Success, list.Error?.Message);
        HostDynamicCatalogGroupDto group = ((JsonElement)list.Result["catalogGroup"]).Deserialize<HostDynamicCatalogGroupDto>();
        Assert.Equal(new[] { "sword", "potion" }, group.Items.Select(entry => entry.Key));
        HostDynamicCatalogItemDto resolved = ((JsonElement)item.Result["item"]).Deserialize<HostDynamicCatalogItemDto>();
        Assert.True(resolved.DetailLoaded);
        Assert.Equal("inventory.count", Assert.Single(resolved.EditorRows).FeatureId);
        Assert.Equal("5", resolved.EditorRows[0].InputValues["count"].ToString());
    }

    [Fact]
    public async Task ApplyWritesTheInputValueAndToggleFreezesThenRestoresTheNeutralValue()
    {
        using TrainerHostTestProduct product = new();
        using TrainerHostSessionClient client = product.CreateClient();
        product.StartGame();
        await client.AttachAsync(product.TargetProcess, None);

        HostActionDispatchResultDto staged = Dispatch(await client.SetInputValuesAsync("player.gold", new HostArgumentMap { ["gold"] = 500 }, None));
        HostActionDispatchResultDto applied = Dispatch(await client.ApplyFeatureAsync("player.gold", new HostArgumentMap { ["gold"] = 500 }, None));
        HostActionDispatchResultDto enabled = Dispatch(await client.ToggleFeatureAsync("player.hp", true, new HostArgumentMap(), None));
        HostActionDispatchResultDto disabled = Dispatch(await client.ToggleFeatureAsync("player.hp", false, new HostArgumentMap(), None));

        Assert.Equal("staged", staged.Status);
        Assert.True(applied.Executed, applied.Message);
        Assert.Equal(new[] { "500", "500" }, Observed(applied));
        Assert.Equal("applied", enabled.RuntimeApplicationState);
        Assert.Equal(new[] { "999", "999" }, Observed(enabled));
        Assert.Equal("disabled", disabled.RuntimeApplicationState);
        Assert.Equal("50", Observed(disabled).Last());
    }

    [Fact]
    public async Task FailedGuardsAndMissingInputsAreNotExecuted()
    {
        using TrainerHostTestProduct product = new();
        using TrainerHostSessionClient client = product.CreateClient();
        product.StartGame();
        await client.AttachAsync(product.TargetProcess, None);

        HostActionDispatchResultDto guarded = Dispatch(await client.ApplyFeatureAsync("player.heal", new HostArgumentMap(), None));
        HostActionDispatchResultDto missing = Dispatch(await client.ApplyFeatureAsync("player.gold", new HostArgumentMap(), None));

        Assert.False(guarded.Executed);
        Assert.Equal(HostActionDispatchErrorCodes.BusinessRuleFailed, guarded.ErrorCode);
        Assert.Equal("transient", guarded.FailureSeverity);
        Assert.Equal("rejected", missing.Status);
        Assert.Equal(new[] { "gold" }, missing.MissingInputIds);
    }

    [Fact]
    public async Task CatalogEditorRowAppliesToTheSelectedRecord()
    {
        using TrainerHostTestProduct product = new();
        using TrainerHostSessionClient client = product.CreateClient();
        product.StartGame();
        await client.AttachAsync(product.TargetProcess, None);
        HostDynamicCatalogItemDto potion = ((JsonElement)(await client.ResolveCatalogItemAsync("inventory", "potion", None)).Result["item"]).Deserialize<HostDynamicCatalogItemDto>();

        HostActionDispatchResultDto applied = Dispatch(await client.ApplyFeatureAsync(potion.EditorRows[0].FeatureId, new HostArgumentMap { ["count"] = 9 }, None, potion));

        Assert.True(applied.Executed, applied.Message);
        Assert.Equal(new[] { "9", "9" }, Observed(applied));
        HostDynamicCatalogItemDto written = ((JsonElement)(await client.ResolveCatalogItemAsync("inventory", "potion", None)).Result["item"]).Deserialize<HostDynamicCatalogItemDto>();
        Assert.Equal("9", written.EditorRows[0].InputValues["count"].ToString());
    }

    [Fact]
    public async Task MissingRuntimeKitOrBrokenAdapterIsReportedWithLoadDiagnostics()
    {
        using TrainerHostTestProduct withoutKit = new(withRuntimeKit: false);
        using TrainerHostTestProduct brokenAdapter = new();
        File.WriteAllText(Path.Combine(brokenAdapter.Root, "runtime-kit", "ZalleBex.Stubs.GameRuntimeKit.dll"), "not an assembly");
        using TrainerHostSessionClient first = withoutKit.CreateClient();
        using TrainerHostSessionClient second = brokenAdapter.CreateClient();
        withoutKit.StartGame();
        brokenAdapter.StartGame();

        HostResponseDto noKit = await first.AttachAsync(withoutKit.TargetProcess, None);
        HostResponseDto badAdapter = await second.AttachAsync(brokenAdapter.TargetProcess, None);

        Assert.False(noKit.Success);
        Assert.Contains("未找到产品运行库", noKit.Error.Message);
        Assert.Contains("Win32错误码: 2 ", noKit.Error.Message);
        Assert.False(badAdapter.Success);
        Assert.Contains("Win32错误码: 193 ", badAdapter.Error.Message);
        Assert.Equal("detected", (await second.GetConnectionStateAsync(None)).Status);
    }

    [Fact]
    public async Task GatedFeatureWithoutLicenceIsRefused()
    {
        using TrainerHostTestProduct product = new();
        using TrainerHostSessionClient client = product.CreateClient(() => new HostLicenseContextDto
        {
            ProductId = "sample-game",
            VariantId = "standard",
            LicenseStatus = "active",
            GrantedLicenseGates = { "all" },
            TicketSignatureValid = true,
            SignedTicketJson = "{\"productId\":\"sample-game\",\"grantedLicenseGates\":[\"all\"],\"signature\":\"AAAA\"}"
        });
        product.StartGame();
        await client.AttachAsync(product.TargetProcess, None);

        HostActionDispatchResultDto result = Dispatch(await client.ApplyFeatureAsync("player.speed", new HostArgumentMap { ["speed"] = 2 }, None));

        Assert.False(result.Executed);
        Assert.Equal(HostActionDispatchErrorCodes.LicenseSignatureInvalid, result.ErrorCode);
        Assert.True(HostActionDispatchErrorCodes.IsLicenseError(result.ErrorCode));
    }

    [Fact]
    public async Task PrewarmReturnsASummaryAndLicenceInvalidationIsAnswered()
    {
        using TrainerHostTestProduct product = new();
        using TrainerHostSessionClient client = product.CreateClient();
        product.StartGame();
        await client.AttachAsync(product.TargetProcess, None);

        HostResponseDto prewarm = await client.SendAsync(Request("host.prewarm", new()), None);
        HostResponseDto invalidate = await client.SendAsync(Request("host.invalidateLicense", new()), None);

        Assert.True(prewarm.Success, prewarm.Error?.Message);
        HostInitializationWarmupSummaryDto summary = ((JsonElement)prewarm.Result["warmupSummary"]).Deserialize<HostInitializationWarmupSummaryDto>();
        Assert.Equal("completed", summary.State);
        Assert.Equal(new[] { "gold.read" }, summary.FeatureResults.Single(feature => feature.FeatureId == "player.gold").CheckLabels);
        Assert.All(summary.FeatureResults, feature => Assert.Equal("ready", feature.Status));
        Assert.True(invalidate.Success);
    }

    [Fact]
    public async Task DisposingTheClientEndsTheHost()
    {
        using TrainerHostTestProduct product = new();
        TrainerHostSessionClient client = product.CreateClient();
        await client.GetAppInfoAsync(None);
        Assert.Single(product.HostProcessIds());

        client.Dispose();

        Assert.Empty(product.HostProcessIds());
    }

    [Fact]
    public async Task AHostLostBetweenCallsAnswersHostUnavailableAndTheNextCallStartsANewHost()
    {
        using TrainerHostTestProduct product = new();
        using TrainerHostSessionClient client = product.CreateClient();
        await client.GetAppInfoAsync(None);
        using (Process host = Process.GetProcessById(Assert.Single(product.HostProcessIds())))
        {
            host.Kill();
            host.WaitForExit();
        }

        HostResponseDto lost = await client.ApplyFeatureAsync("player.gold", new HostArgumentMap { ["gold"] = 500 }, None);
        HostResponseDto next = await client.GetAppInfoAsync(None);

        Assert.False(lost.Success);
        Assert.Equal("host_unavailable", lost.Error.Code);
        Assert.Contains("exitCode=", lost.Error.Message);
        Assert.True(next.Success, next.Error?.Message);
        Assert.Single(product.HostProcessIds());
    }

    [Fact]
    public async Task AnInstalledCopyWhoseManifestIsSignedByAnUntrustedKeyIsRefusedAtStart()
    {
        using TrainerHostTestProduct product = new(withRuntimeKit: false);
        using RSA ownKey = RSA.Create(2048);
        string packPath = Path.Combine(product.Root, "exec.pack");
        // An installed copy holds its packs sealed, beside its signed manifest.
        SealedProductPackCodec codec = new();
        codec.Write(packPath, codec.Read<ExecPackDocument>(packPath, "exec-pack", "zallebex.exec-pack.v1"), "exec-pack", "zallebex.exec-pack.v1", "sample-game", "standard", "1.0.0");
        ProductInstallManifestIntegrityVerifierTests.WriteSignedManifest(product.Root, packPath, ownKey);
        using TrainerHostSessionClient client = product.CreateClient();

        HostResponseDto refused = await client.GetAppInfoAsync(None);

        Assert.Equal("host_unavailable", refused.Error.Code);
        Assert.Contains("exitCode=6", refused.Error.Message);
        Assert.Contains("integrity_manifest_signature_untrusted", refused.Error.Message);
    }

    private static HostRequestDto Request(string method, Dictionary<string, object> arguments)
    {
        return new HostRequestDto { RequestId = method, Method = method, Arguments = arguments };
    }

    private static string[] Observed(HostActionDispatchResultDto result)
    {
        return result.CommandResults.Select(command => command.Observed?.ToString()).ToArray();
    }

    private static HostActionDispatchResultDto Dispatch(HostResponseDto response)
    {
        Assert.True(response.Success, response.Error?.Message);
        return Assert.IsType<HostActionDispatchResultDto>(response.Result["dispatchResult"]);
    }
}
