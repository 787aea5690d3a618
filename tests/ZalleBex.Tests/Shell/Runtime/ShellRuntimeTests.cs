/*
 * Tests of the Shell's host interaction and feature runtime services as MainWindow creates them,
 * with the 004 client against TrainerHost.exe under Mono, the stand-in runtime kit and a stand-in
 * game: attach and warm-up, latched attach failures, free and gated features, on-demand attach,
 * error messages and the dynamic catalog cache.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Runtime;
using ZalleBex.Tests.TrainerHost;

namespace ZalleBex.Tests.Shell.Runtime;

/// <summary>
/// The Shell's host interaction and feature runtime services as MainWindow creates them, with the
/// client of 004 against TrainerHost.exe under Mono, the stand-in runtime kit and a stand-in game.
/// </summary>
public sealed class ShellRuntimeTests
{
    [Fact]
    public async Task AutomaticInitializationAttachesAndPublishesTheWarmupSummary()
    {
        using ShellRuntime runtime = new();
        runtime.Product.StartGame();

        await runtime.InitializeUntilReadyAsync();

        DesktopShellStatusSnapshot status = runtime.Store.Current;
        Assert.True(status.IsAttached);
        Assert.Equal("attached", status.ConnectionStatus);
        Assert.Contains(status.InitializationSummary.State, new[] { "completed", "partial" });
        Assert.NotEqual(string.Empty, status.InitializationSummarySignature);
    }

    [Fact]
    public async Task RepeatedAutomaticAttachFailuresLatch()
    {
        using ShellRuntime runtime = new(withRuntimeKit: false);
        runtime.Product.StartGame();
        await runtime.Host.InitializeAsync();

        Stopwatch elapsed = Stopwatch.StartNew();
        while (!runtime.Store.Current.InitializationFailed && elapsed.Elapsed < TimeSpan.FromSeconds(40))
        {
            await runtime.Host.RunAutomaticInitializationCycleAsync();
            await Task.Delay(500);
        }

        Assert.True(runtime.Store.Current.InitializationFailed);
        Assert.Equal("连接游戏失败，请重启游戏或软件后再试。", runtime.Store.Current.StatusMessage);
        await runtime.Host.RunAutomaticInitializationCycleAsync();
        Assert.Equal("连接游戏失败，请重启游戏或软件后再试。", runtime.Store.Current.StatusMessage);
        Assert.False(runtime.Store.Current.InitializationInProgress);
    }

    [Fact]
    public async Task FreeFeaturesApplyAndToggleThroughTheHost()
    {
        using ShellRuntime runtime = new();
        runtime.Product.StartGame();
        await runtime.InitializeUntilReadyAsync();

        HostResponseDto applied = await runtime.Features.ExecuteApplyAsync("player.gold", new HostArgumentMap { ["gold"] = 500 });
        HostResponseDto enabled = await runtime.Features.ExecuteToggleAsync("player.hp", true, new HostArgumentMap());
        HostResponseDto disabled = await runtime.Features.ExecuteToggleAsync("player.hp", false, new HostArgumentMap());

        Assert.True(DesktopFeatureRuntimeService.IsExecutionSuccessful(applied), applied.Error?.Message);
        Assert.Equal("player.gold.apply", Assert.IsType<HostActionDispatchResultDto>(applied.Result["dispatchResult"]).HandlerId);
        Assert.True(DesktopFeatureRuntimeService.IsExecutionSuccessful(enabled), enabled.Error?.Message);
        Assert.True(DesktopFeatureRuntimeService.IsExecutionSuccessful(disabled), disabled.Error?.Message);
        Assert.False(Assert.IsType<HostActionDispatchResultDto>(disabled.Result["dispatchResult"]).DesiredEnabled);
    }

    [Fact]
    public async Task GatedFeatureWithoutLicenceGetsTheActivationPrompt()
    {
        using ShellRuntime runtime = new();
        runtime.Product.StartGame();
        await runtime.InitializeUntilReadyAsync();

        HostResponseDto response = await runtime.Features.ExecuteApplyAsync("player.speed", new HostArgumentMap { ["speed"] = 2 });

        Assert.False(DesktopFeatureRuntimeService.IsExecutionSuccessful(response));
        Assert.Equal(HostActionDispatchErrorCodes.LicenseRequired, DesktopFeatureRuntimeService.ResolveHostErrorCode(response));
        Assert.Equal(
            DesktopFeatureRuntimeService.LicenseActivationRequiredMessage,
            runtime.Features.ResolveExecutionFailureMessage("player.speed", response));
    }

    [Fact]
    public async Task FeatureOfAProductWithoutAutomaticInitializationAttachesOnDemand()
    {
        using ShellRuntime runtime = new();
        runtime.Context.Options.TransportKind = "stub";
        await runtime.Host.InitializeAsync();

        HostResponseDto withoutGame = await runtime.Features.ExecuteApplyAsync("player.gold", new HostArgumentMap { ["gold"] = 1 });
        runtime.Product.StartGame();
        HostResponseDto withGame = await runtime.Features.ExecuteApplyAsync("player.gold", new HostArgumentMap { ["gold"] = 1 });

        Assert.Equal("attach_required", withoutGame.Error.Code);
        Assert.Equal("未检测到正在运行的游戏。", DesktopFeatureRuntimeService.ResolveExecutionFailureMessageForPresentation("金币", withoutGame, showInternalErrors: false));
        Assert.True(DesktopFeatureRuntimeService.IsExecutionSuccessful(withGame), withGame.Error?.Message);
        Assert.True(runtime.Store.Current.IsAttached);
    }

    [Fact]
    public async Task HostErrorCodesMapToConsumerOrDeveloperMessages()
    {
        using ShellRuntime runtime = new();

        HostResponseDto response = await runtime.Context.Client.ApplyFeatureAsync("player.unknown", new HostArgumentMap(), default);

        Assert.Equal(HostActionDispatchErrorCodes.HandlerMissing, DesktopFeatureRuntimeService.ResolveHostErrorCode(response));
        Assert.Equal("金币 暂未接入。", DesktopFeatureRuntimeService.ResolveExecutionFailureMessageForPresentation("金币", response, showInternalErrors: false));
        Assert.StartsWith(
            "金币 操作失败：transportSuccess=False | responseErrorCode=handler_missing",
            DesktopFeatureRuntimeService.ResolveExecutionFailureMessageForPresentation("金币", response, showInternalErrors: true));
    }

    [Fact]
    public async Task DynamicCatalogGroupsAndItemsAreCachedUntilInvalidated()
    {
        using ShellRuntime runtime = new();
        runtime.Product.StartGame();
        await runtime.InitializeUntilReadyAsync();

        HostDynamicCatalogGroupDto group = await runtime.Features.LoadDynamicCatalogGroupAsync("inventory");
        HostDynamicCatalogItemDto item = await runtime.Features.ResolveDynamicCatalogItemAsync("inventory", "potion", string.Empty, string.Empty);
        // From here on every host request fails, so only cached answers come back.
        runtime.Context.Client.Dispose();
        HostDynamicCatalogGroupDto cachedGroup = await runtime.Features.LoadDynamicCatalogGroupAsync("inventory");
        HostDynamicCatalogItemDto cachedItem = await runtime.Features.ResolveDynamicCatalogItemAsync("inventory", "potion", string.Empty, string.Empty);
        runtime.Features.InvalidateDynamicCatalogCache("inventory");

        Assert.Equal(new[] { "sword", "potion" }, group.Items.Select(entry => entry.Key));
        Assert.True(item.DetailLoaded);
        Assert.Equal(new[] { "sword", "potion" }, cachedGroup.Items.Select(entry => entry.Key));
        Assert.Equal("inventory.count", Assert.Single(cachedItem.EditorRows).FeatureId);
        Assert.Null(runtime.Features.GetCachedDynamicCatalogGroup("inventory"));
        await Assert.ThrowsAsync<ObjectDisposedException>(() => runtime.Features.LoadDynamicCatalogGroupAsync("inventory"));
    }

    /// <summary>
    /// The sample product and the services MainWindow.ConfigureAsync chains for it, without a
    /// licence manager.
    /// </summary>
    private sealed class ShellRuntime : IDisposable
    {
        public ShellRuntime(bool withRuntimeKit = true)
        {
            Environment.SetEnvironmentVariable("ZALLEBEX_HOST_EXE", TrainerHostTestProduct.TrainerHostExecutablePath);
            Product = new TrainerHostTestProduct(withRuntimeKit);
            ProductDefinition product = new(
                Product.Root,
                new ProductManifest { ProductId = "sample-game", VariantId = "standard", DisplayName = "Sample" },
                null,
                null,
                null,
                null,
                null,
                "test",
                Product.Root,
                new ExecPackLoader().Load(Product.Root).Document,
                Product.Root);
            Context = ProductRuntimeContext.Create(product);
            Store = new DesktopShellStatusStore(DesktopShellStatusSnapshot.CreateInitial(Context));
            DesktopRuntimeDiagnosticsMode diagnosticsMode = DesktopRuntimeDiagnosticsMode.Resolve(product);
            Host = new DesktopHostInteractionService(Context, Store, diagnosticsMode);
            Features = new DesktopFeatureRuntimeService(Context, Host, new DesktopNotificationService(diagnosticsMode), null);
        }

        public TrainerHostTestProduct Product { get; }
        public ProductRuntimeContext Context { get; }
        public DesktopShellStatusStore Store { get; }
        public DesktopHostInteractionService Host { get; }
        public DesktopFeatureRuntimeService Features { get; }

        /// <summary>
        /// Runs the cycle the automatic initialization coordinator repeats until the warm-up has
        /// made the runtime ready.
        /// </summary>
        public async Task InitializeUntilReadyAsync()
        {
            await Host.InitializeAsync();
            Stopwatch elapsed = Stopwatch.StartNew();
            while (!Store.Current.InitializationReady && elapsed.Elapsed < TimeSpan.FromSeconds(30))
            {
                await Host.RunAutomaticInitializationCycleAsync();
                await Task.Delay(200);
            }

            Assert.True(Store.Current.InitializationReady, Store.Current.StatusMessage);
        }

        public void Dispose()
        {
            Features.Dispose();
            Host.Dispose();
            Context.Dispose();
            Product.Dispose();
        }
    }
}
