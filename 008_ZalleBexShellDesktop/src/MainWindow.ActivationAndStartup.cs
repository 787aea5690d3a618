/*
 * Runs the main shell window through code activation, product configuration and startup loading.
 * Activation passes a chain of gates, claims the code through the platform data coordinator and
 * checks the claim's product and variant scope. It then issues an account product ticket into the
 * license manager and prewarms the host license context. Configuration disposes the previous
 * runtime services, then builds status, appearance, notification, license, host, feature and
 * hotkey services in dependency order; platform mode skips the update, announcement, support and
 * request services. Loading runs once on Loaded, and unread support replies are fetched off the UI
 * thread and applied through the dispatcher.
 */
#pragma warning disable CS0109

using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Contracts = ZalleBex.Contracts.Products;
using HandyControls = HandyControl.Controls;
using Colors = System.Windows.Media.Colors;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataTemplate = System.Windows.DataTemplate;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using Path = System.Windows.Shapes.Path;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using ZalleBex.Contracts.Host;
using ZalleBex.HostClient;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.Announcements;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Appearance;
using ZalleBex.Shell.Desktop.Binding;
using ZalleBex.Shell.Desktop.Contact;
using ZalleBex.Shell.Desktop.Donation;
using ZalleBex.Shell.Desktop.GameLibrary;
using ZalleBex.Shell.Desktop.Licensing;
using ZalleBex.Shell.Desktop.Platform;
using ZalleBex.Shell.Desktop.Requests;
using ZalleBex.Shell.Desktop.Runtime;
using ZalleBex.Shell.Desktop;
using ZalleBex.Shell.Desktop.Updates;

namespace ZalleBex.Shell.Desktop;

/// <summary>
/// It provides the main shell window.
/// </summary>
public                 partial class MainWindow : global::HandyControl.Controls.Window
{
    /// <summary>
    /// Each gate returns a failure carrying the license snapshot as it stands, so the caller always
    /// gets a message and a state. Gates run in order: manager present, account signed in, code
    /// normalizes, claim succeeds with a claim, scope matches, ticket issued. Only the last branch
    /// reports success.
    /// </summary>
    private async Task<DesktopLicenseOperationResult> ProcessPlatformActivationAsync(string activationCode)
    {
        // Copied to a local so the whole method keeps using one manager even if the field is
        // replaced during an await.
        DesktopLicenseManager? licenseManager = this.licenseManager;

        if (licenseManager == null)
        {
            // Before any product is configured there is no manager, so the result reports the
            // not-activated snapshot.
            return new DesktopLicenseOperationResult(false, "当前产品激活服务尚未准备完成。", DesktopLicenseSnapshot.NotActivated);
        }

        // The != true test treats a null coordinator, a null state and a signed-out account alike
        // as not signed in.
        if (platformDataCoordinator?.Current?.IsSignedIn != true)
        {
            return new DesktopLicenseOperationResult(false, "请先登录平台账号，再激活产品。", licenseManager.Current);
        }

        // Only the normalized code goes to the platform; on failure the validator's own message is
        // returned.
        if (!DesktopActivationCodeValidator.TryNormalize(activationCode, out string normalizedCode, out string validationMessage))
        {
            return new DesktopLicenseOperationResult(false, validationMessage, licenseManager.Current);
        }

        PlatformOperationResult<PlatformClaimOutcome> claimResult = await platformDataCoordinator.ClaimAsync(normalizedCode).ConfigureAwait(true);
        // A successful call whose value or claim is null still counts as a failure and returns the
        // coordinator's message.
        if (!claimResult.Success || claimResult.Value?.Claim == null)
        {
            return new DesktopLicenseOperationResult(false, claimResult.Message, licenseManager.Current);
        }

        PlatformAccountClaim claim = claimResult.Value.Claim;
        // Both fall back to empty strings when no product or manifest is set, so a claim naming
        // any product or variant then mismatches.
        string localProductId = currentProduct?.Manifest?.ProductId?.Trim() ?? string.Empty;
        string localVariantId = currentProduct?.Manifest?.VariantId?.Trim() ?? string.Empty;
        // Universal claims skip this check. Otherwise the claim fails only when it names a product
        // or variant that differs after trimming, ignoring case; a blank field on the claim
        // matches anything. Example: claim variant "Pro " against local "pro" passes.
        if (!claimResult.Value.IsUniversal
            && ((!string.IsNullOrWhiteSpace(claim.ProductId) && !string.Equals(claim.ProductId.Trim(), localProductId, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(claim.VariantId) && !string.Equals(claim.VariantId.Trim(), localVariantId, StringComparison.OrdinalIgnoreCase))))
        {
            return new DesktopLicenseOperationResult(
                false,
                "激活码绑定结果与当前产品不一致，请在账号页确认权益范围。",
                licenseManager.Current);
        }

        // Universal claims pass no licence id, so issuance is not tied to this claim; product
        // claims pass the licence the code was bound to.
        PlatformOperationResult applyResult =
            await platformDataCoordinator.IssueAccountProductTicketAsync(
                licenseManager,
                claimResult.Value.IsUniversal ? null : claim.SourceLicenseId).ConfigureAwait(true);
        // By now the code is already bound to the account, so the message points the user to
        // rechecking entitlements rather than re-entering the code.
        if (!applyResult.Success)
        {
            return new DesktopLicenseOperationResult(
                false,
                $"激活码已绑定到当前账号，但权益更新失败：{applyResult.Message} 请检查网络后点击“检查权益”。",
                licenseManager.Current);
        }

        // The host service exists only after ConfigureAsync; prewarming follows ticket issuance so
        // the host sees the updated license.
        if (hostInteractionService != null)
        {
            await hostInteractionService.PrewarmLicenseContextAsync().ConfigureAwait(true);
        }

        return new DesktopLicenseOperationResult(
            true,
            claimResult.Value.IsUniversal
                ? "会员激活成功，当前产品权益已同步，付费功能现在可以使用。"
                : "产品激活成功，账号权益已同步，付费功能现在可以使用。",
            licenseManager.Current);
    }

    /// <summary>
    /// It configures the selected product.
    /// </summary>
    public async Task ConfigureAsync(ZalleBex.Contracts.Products.ProductDefinition product)
    {
        // Previous services are disposed before any field is reassigned, so a reconfigure never
        // keeps the earlier product's services.
        this.DisposeRuntimeServices();
        // Set before the sign-in check, so a thrown authorization exception leaves this product
        // recorded but its services unbuilt.
        this.currentProduct = product;

        // In platform mode a signed-out account blocks entry; the caller receives
        // PlatformProductAuthorizationException.
        if (this.platformMode
            && this.platformDataCoordinator?.Current?.IsSignedIn != true)
        {
            throw new PlatformProductAuthorizationException("请先登录账号后再使用该游戏。");
        }

        this.bindingCatalog = new UiComponentBindingCatalog(product);
        DesktopRuntimeTraceLogConfigurator.Configure(product);
        this.productRuntimeContext = ProductRuntimeContext.Create(product);
        // The host interaction service built later shares this store, and ApplyShellStatus reads
        // it near the end.
        this.shellStatusStore = new DesktopShellStatusStore(DesktopShellStatusSnapshot.CreateInitial(this.productRuntimeContext));
        this.shellStatusStore.StatusChanged += this.HandleShellStatusChanged;
        DesktopRuntimeDiagnosticsMode diagnosticsMode = DesktopRuntimeDiagnosticsMode.Resolve(this.currentProduct);
        // Platform mode reuses the shared platform appearance service and requires it to exist;
        // single-product mode builds its own and listens for preset changes.
        if (this.platformMode)
        {
            this.appearanceService = this.platformAppearanceService
                ?? throw new InvalidOperationException("平台外观服务尚未初始化。");
        }
        else
        {
            this.appearanceService = new DesktopAppearanceService(this.currentProduct);
            this.appearanceService.SelectedPresetChanged += this.HandleAppearanceSelectedPresetChanged;
        }
        // Sound depends on appearance and notifications depend on sound, which fixes this
        // construction order.
        this.feedbackSoundService = new DesktopFeedbackSoundService(this.appearanceService);
        this.notificationService = new DesktopNotificationService(diagnosticsMode, this.feedbackSoundService);
        this.ApplyShellBackground();
        this.licenseManager = new DesktopLicenseManager(this.currentProduct);

        if (this.platformMode)
        {
            // Scopes the coordinator to this product and variant before any ticket request below.
            this.platformDataCoordinator?.SetActiveProductAuthorizationScope(
                this.currentProduct?.Manifest?.ProductId,
                this.currentProduct?.Manifest?.VariantId);
            // Supplies the manager with a sign-in probe, a forced account-state refresh request
            // and an async authorization refresh used by automatic checks.
            this.licenseManager.UsePlatformAccountAuthorization(
                () => this.platformDataCoordinator?.Current?.IsSignedIn == true,
                () => this.RequestPlatformAccountStateCheck(forceNetworkRefresh: true),
                this.RefreshPlatformProductAuthorizationForAutomaticCheckAsync);
        }

        // Taken before the network request so a failed optional authorization still leaves a
        // baseline snapshot.
        this.appliedLicenseSnapshot = this.licenseManager.Current;
        if (this.platformMode && this.platformDataCoordinator != null)
        {
            // The policy uses the product, its free status and sign-in state to decide whether a
            // ticket is requested now and whether failure blocks entry.
            var authorizationMode = PlatformProductAccountAuthorizationPolicy.Resolve(
                this.currentProduct,
                this.licenseManager.IsFreeProduct,
                this.platformDataCoordinator.Current?.IsSignedIn == true);
            if (authorizationMode != PlatformProductAccountAuthorizationMode.None)
            {
                PlatformOperationResult authorizationResult =
                    await platformDataCoordinator.IssueAccountProductTicketAsync(
                        this.licenseManager,
                        preferredLicenseId: null).ConfigureAwait(true);
                if (authorizationResult.Success)
                {
                    this.appliedLicenseSnapshot = this.licenseManager.Current;
                }
                else if (authorizationMode == PlatformProductAccountAuthorizationMode.RequiredBeforeEntry)
                {
                    throw new PlatformProductAuthorizationException(authorizationResult.Message);
                }
            }
        }

        // Subscribed after the initial ticket attempt, so state changes raised during that attempt
        // never reach HandleLicenseStateChanged.
        this.licenseManager.StateChanged += this.HandleLicenseStateChanged;
        this.licenseManager.StartAutomaticChecks();

        if (!this.platformMode)
        {
            // Only single-product mode owns these services; the settings cache wraps them together
            // with the game library's purchase link loader.
            this.updateService = new DesktopUpdateService(this.currentProduct);
            // The update dot shows only when automatic checks are enabled and the last update is
            // unseen.
            this.updateHasUnread = this.updateService.AutomaticCheckEnabled && this.updateService.HasUnseenLastUpdate();
            this.announcementService = new DesktopAnnouncementService(
                this.currentProduct,
                "announcements");
            this.activationGuideService = new DesktopAnnouncementService(
                this.currentProduct,
                "activation-guide");
            this.activatedSupportService = new DesktopActivatedSupportService(this.currentProduct);
            this.contactService = new DesktopContactService(this.currentProduct);
            this.donationService = new DesktopDonationService(this.currentProduct);
            DesktopGameLibraryService gameLibraryService = new(this.currentProduct, null);
            this.userRequestService = new DesktopUserRequestService(this.currentProduct);
            this.settingsContentCache = new DesktopSettingsContentCache(
                this.announcementService,
                this.activationGuideService,
                this.activatedSupportService,
                this.contactService,
                this.donationService,
                gameLibraryService.LoadPurchaseLinksAsync);
        }
        else
        {
            // Both unread flags are cleared so ApplySettingsUnreadDot shows no dot left from a
            // previous product.
            this.updateHasUnread = false;
            this.userRequestHasUnread = false;
        }
        this.ApplySettingsUnreadDot();
        // The runtime context resolves the license through the manager on demand, so later license
        // changes reach the host without rebuilding the context.
        this.productRuntimeContext.Options.LicenseContextResolver = this.licenseManager.CreateHostLicenseContext;
        HostLicenseContextDto appliedHostLicenseContext = this.licenseManager.CreateHostLicenseContext();
        // Signature and runtime-pass usability of the license context as applied now, kept as the
        // applied baseline.
        this.appliedLicensePrewarmSignature = BuildLicensePrewarmSignature(appliedHostLicenseContext);
        this.appliedLicenseRuntimePassUsable = IsRuntimePassUsable(appliedHostLicenseContext);
        // Host, feature and hotkey services are chained in this order, and the hotkey service is
        // attached to this window.
        this.hostInteractionService = new DesktopHostInteractionService(this.productRuntimeContext, this.shellStatusStore, diagnosticsMode);
        this.featureRuntimeService = new DesktopFeatureRuntimeService(this.productRuntimeContext, this.hostInteractionService, this.notificationService, this.licenseManager);
        this.hotkeyService = new DesktopHotkeyService(this.currentProduct, this.featureRuntimeService, this.notificationService);
        this.hotkeyService.AttachWindow(this);
        this.Title = ResolveProductWindowTitle(product);
        // One navigation item per layout tab, each with an icon resolved from the layout; the
        // default page is then selected.
        this.navigationItems = this.currentProduct.Layout.Tabs.Select(this.CreateShellNavigationItem).ToList();
        this.SidebarCard.ItemsSource = this.navigationItems;
        this.SelectPage(this.currentProduct.Layout.DefaultPageId);
        this.ApplyShellStatus(this.shellStatusStore.Current);
        this.appliedShellStatusSnapshot = this.shellStatusStore.Current;
        // The signature falls back to an empty string when the store has no current status.
        this.appliedInitializationSummarySignature = this.shellStatusStore.Current?.InitializationSummarySignature ?? string.Empty;

        // Background work starts only in single-product mode; the unread polling task is started
        // without being awaited.
        if (!this.platformMode)
        {
            this.StartSettingsContentPrefetch(this.settingsContentCache, this.licenseManager.Current);
            this.ScheduleIdleRuntimePagePrewarm();
            this.StartAutomaticUpdateChecks(this.updateService);
            this.StartUserRequestUnreadPolling();
        }

        // Host initialization begins last, once every service it may use exists.
        this.BeginHostInitialization(this.hostInteractionService);
    }

    private async void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first so the load runs only once even if Loaded fires again.
        this.Loaded -= this.MainWindow_OnLoaded;
        if (this.platformMode)
        {
            await this.LoadPlatformAsync().ConfigureAwait(true);
        }
        else
        {
            await this.LoadInitialProductAsync().ConfigureAwait(true);
        }
    }

    private async Task LoadPlatformAsync()
    {
        try
        {
            await this.LoadPlatformCoreAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Any exception from the core load is logged and shown as an error notification
            // instead of propagating.
            PlatformDiagnosticLog.WriteException("platform.load_failed", exception, "Platform services could not be loaded.");
            // With a coordinator, initialization is marked complete and the gate lifted so the
            // authentication requirement is reapplied from the current account state; without one,
            // only an active loading overlay is hidden.
            if (this.platformDataCoordinator != null)
            {
                this.platformAccountInitializationCompleted = true;
                this.platformAuthenticationGateActive = false;
                this.ApplyPlatformAuthenticationRequirement(this.platformDataCoordinator.Current);
            }
            else if (this.platformLoadingActive)
            {
                this.HidePlatformLoading();
            }
            this.platformNotificationService?.ShowError("平台数据暂时无法加载，请稍后重试。");
        }
    }

    private async Task StartUserRequestUnreadPolling()
    {
        // Runs only with a request service and a usable license ticket; otherwise it returns
        // without touching the unread state.
        if (this.userRequestService == null || this.licenseManager?.Current?.HasUsableTicket != true)
        {
            return;
        }

        // Atomic flag keeps a single check in flight; a call made while one runs returns at once,
        // and the finally block resets the flag even on failure.
        if (Interlocked.Exchange(ref this.userRequestUnreadCheckInProgress, 1) == 1)
        {
            return;
        }

        // Any previous token source is cancelled and disposed before a new one is created for this
        // check.
        this.userRequestUnreadCancellation?.Cancel();
        this.userRequestUnreadCancellation?.Dispose();
        this.userRequestUnreadCancellation = new CancellationTokenSource();

        try
        {
            DesktopLicenseSnapshot license = this.licenseManager.Current;
            // The license ticket JSON is the only input sent with the unread request.
            DesktopUserRequestUnreadResult result = await this.userRequestService.GetUnreadAsync(
                new DesktopUserRequestChatInput
                {
                    LicenseTicketJson = license.TicketJson
                },
                this.userRequestUnreadCancellation.Token).ConfigureAwait(false);
            // ConfigureAwait(false) lets this continue off the UI thread, so the result is
            // marshalled back through BeginInvoke; failed results and exceptions leave the unread
            // state unchanged.
            if (result.Success)
            {
                this.Dispatcher.BeginInvoke(new Action(() => this.ApplyUserRequestUnreadResult(result)));
            }
        }
        catch
        {
        }
        finally
        {
            Interlocked.Exchange(ref this.userRequestUnreadCheckInProgress, 0);
        }
    }
}
