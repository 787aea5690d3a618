/*
 * Runs the launcher shell in platform mode. It loads the platform services, holds sign-in back
 * until the automatic update check has finished, and sends sidebar clicks to pages that are
 * created on first use and then reused. When a game is chosen it prepares or loads that game's
 * content, starts a product session and applies the product to the feature workspace. A set of
 * shared boolean flags blocks re-entry and decides who owns the loading overlay: open, exit and
 * update-apply work each check the others' flags before they act. Every failed open goes through
 * RecoverPlatformProductOpenFailure, which closes the half-started session and forces the view
 * back to the library.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Runtime.ExceptionServices;
using System.Runtime;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Products;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.Announcements;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Contact;
using ZalleBex.Shell.Desktop.Appearance;
using ZalleBex.Shell.Desktop.Binding;
using ZalleBex.Shell.Desktop.Controls;
using ZalleBex.Shell.Desktop.Donation;
using ZalleBex.Shell.Desktop.GameLibrary;
using ZalleBex.Shell.Desktop.Licensing;
using ZalleBex.Shell.Desktop.Platform;
using ZalleBex.Shell.Desktop.Rendering;
using ZalleBex.Shell.Desktop.Requests;
using ZalleBex.Shell.Desktop.Runtime;
using ZalleBex.Shell.Desktop.Updates;

namespace ZalleBex.Shell.Desktop
{
    public partial class MainWindow : HandyControl.Controls.Window
    {
        /// <summary>
        /// Backdrop opacity used only while leaving a product. The other loading calls here pass
        /// 1.0, so the workspace behind the overlay stays partly visible during exit.
        /// </summary>
        private const double PlatformExitLoadingBackdropOpacity = 0.68;
        private readonly string initialProductSource;
        /// <summary>
        /// Read-only mode switch. When it is false, every platform navigation handler below returns
        /// without doing anything.
        /// </summary>
        private readonly bool platformMode;
        private readonly ProductSourceLoader productSourceLoader;
        private readonly UiLayoutVisualBuilder uiLayoutVisualBuilder;
        /// <summary>
        /// Synthetic product built by CreatePlatformContextProduct. All platform services are
        /// created from it, and it serves as currentProduct until a real game is opened.
        /// </summary>
        private ProductDefinition platformContextProduct;
        private GameLibraryView gameLibraryView;
        private PlatformRuntimeContext platformRuntimeContext;
        private PlatformDataCoordinator platformDataCoordinator;
        private PlatformUpdateCoordinator platformUpdateCoordinator;
        private PlatformProductInstallCoordinator platformProductInstallCoordinator;
        private PlatformProductSessionCoordinator platformProductSessionCoordinator;
        private DesktopAppearanceService platformAppearanceService;
        private DesktopNotificationService platformNotificationService;
        private PlatformLibraryView platformLibraryView;
        private PlatformAnnouncementsView platformAnnouncementsView;
        private PlatformAccountView platformAccountView;
        private PlatformSettingsView platformSettingsView;
        private DesktopAutomaticInitializationCoordinator automaticInitializationCoordinator;
        private Button platformSelectedNavigationButton;
        /// <summary>
        /// Set for the whole open sequence. While it is set, further open requests and the
        /// return-to-library button are ignored.
        /// </summary>
        private bool platformProductOpenInProgress;
        /// <summary>
        /// Set while a product session is being closed from the return button, so a second click or
        /// an open request cannot run at the same time.
        /// </summary>
        private bool platformProductExitInProgress;
        private bool platformUnexpectedDisconnectHandling;
        /// <summary>
        /// The update flags are checked after startup and after exit. Once an update is being
        /// applied or a restart has begun, the normal flow stops and leaves the overlay in place.
        /// </summary>
        private bool platformUpdateApplyInProgress;
        private bool platformUpdateRestartStarted;
        private bool platformUpdateFailureNotified;
        /// <summary>
        /// When this is true, ShowPlatformLibrary hides the overlay before it shows the page.
        /// </summary>
        private bool platformLoadingActive;
        /// <summary>
        /// Becomes true only after the data coordinator has finished InitializeAsync, and never
        /// before the update check has passed.
        /// </summary>
        private bool platformAccountInitializationCompleted;
        /// <summary>
        /// Set from the signed-in state after initialization and cleared each time the library is
        /// shown.
        /// </summary>
        private bool platformAuthenticationGateActive;
        /// <summary>
        /// Collection the library view was last filtered to. It starts at All, which matches the
        /// default ShowPlatformLibrary overload.
        /// </summary>
        private PlatformLibraryCollectionMode platformLibraryMode = PlatformLibraryCollectionMode.All;
        private Button platformLibrarySelectedButton;
        private System.Windows.Threading.DispatcherTimer platformAccountStateTimer;
        /// <summary>
        /// Together with the check-in-progress flag, the pending flags hold back a new
        /// account-state or authorization request that arrives while one is still running.
        /// </summary>
        private bool platformAccountStateCheckInProgress;
        private bool platformAccountStateForceCheckPending;
        private bool platformAccountAuthorizationRefreshInProgress;
        private bool platformAccountAuthorizationRefreshPending;
        private int platformAccountAuthorizationGeneration;
        private UiComponentBindingCatalog bindingCatalog;
        private DesktopHostInteractionService hostInteractionService;
        private DesktopFeedbackSoundService feedbackSoundService;
        private DesktopNotificationService notificationService;
        private DesktopLicenseManager licenseManager;
        private DesktopUpdateService updateService;
        private DesktopAnnouncementService announcementService;
        private DesktopAnnouncementService activationGuideService;
        private DesktopActivatedSupportService activatedSupportService;
        private DesktopContactService contactService;
        private DesktopDonationService donationService;
        private DesktopUserRequestService userRequestService;
        private DesktopSettingsContentCache settingsContentCache;
        private DesktopAppearanceService appearanceService;
        private DesktopFeatureRuntimeService featureRuntimeService;
        private DesktopHotkeyService hotkeyService;
        private ProductRuntimeContext productRuntimeContext;
        private DesktopShellStatusStore shellStatusStore;
        private UiLayoutRuntimePageController currentPageController;
        private UiPageLayoutDefinition currentPageLayout;
        private Grid currentPageContentContainer;
        private WorkspaceSplitRenderState currentWorkspaceSplitRenderState;
        private CachedRuntimePage currentCachedRuntimePage;
        /// <summary>
        /// Product whose services and pages the shell currently shows. It is either the platform
        /// context product or the game opened from the library.
        /// </summary>
        private ProductDefinition currentProduct;
        /// <summary>
        /// Raised only while the sidebar selection is cleared from code, so that code checking it
        /// can tell that change apart from a user's pick.
        /// </summary>
        private bool suppressNavigationSelection;
        private DesktopShellStatusSnapshot appliedShellStatusSnapshot;
        private DesktopLicenseSnapshot appliedLicenseSnapshot;
        private bool appliedLicenseRuntimePassUsable;
        private LicenseSettingsWindow settingsWindow;
        private bool administratorPermissionDialogShown;
        private bool runtimeRestartRequiredNotificationShown;
        private const int RuntimeRestartRequiredNotificationWaitSeconds = 60;
        private const string RuntimeRestartRequiredNotificationMessage = "检测到游戏已加载旧版 UE 兼容组件，组件已完成更新。请关闭游戏后重新打开，重启后即可使用。";
        private bool userRequestHasUnread;
        private bool updateHasUnread;
        private DesktopUpdateCheckResult cachedUpdateResult;
        private int userRequestUnreadCheckInProgress;
        private Timer userRequestUnreadTimer;
        private CancellationTokenSource updateCheckCancellation;
        private CancellationTokenSource userRequestUnreadCancellation;
        private CancellationTokenSource runtimePrewarmCancellation;

        /// <summary>
        /// Shows the legacy game library page. It does nothing until a product has been applied.
        /// </summary>
        private void ShowGameLibrary()
        {
            if (currentProduct == null)
            {
                return;
            }

            // The view is built from whatever currentProduct is on the first call and reused
            // afterwards. A later change of product does not rebuild it.
            if (gameLibraryView == null)
            {
                gameLibraryView = new GameLibraryView(currentProduct);
            }

            // Clears the sidebar selection while the suppression flag is set, because the library
            // is not one of the sidebar entries.
            suppressNavigationSelection = true;
            SidebarCard.SelectedItem = null;
            suppressNavigationSelection = false;
            PageTitleTextBlock.Text = "游戏库";
            PageHeaderNoticeTextBlock.Visibility = Visibility.Collapsed;
            // The library page offers no header refresh, so the refresh control is turned off.
            ApplyPageHeaderRefreshAvailability(false);

            PageContentHost.Content = gameLibraryView;
        }

        /// <summary>
        /// Starts platform mode in a fixed order: services first, then stale-session recovery and
        /// the update check, and only then sign-in and account polling. If an update is ready or
        /// being applied, the method returns before any sign-in happens.
        /// </summary>
        private async Task LoadPlatformCoreAsync()
        {
            PlatformCore.PlatformDiagnosticLog.WriteInfo("platform.load_started", "Platform services are loading.");
            platformContextProduct = CreatePlatformContextProduct();
            platformRuntimeContext = PlatformRuntimeContext.Create(platformContextProduct);
            // The appearance service must exist before ApplyShellBackground runs. It is also
            // assigned to appearanceService so that shared shell code uses the platform instance.
            platformAppearanceService = new DesktopAppearanceService(platformContextProduct);
            platformAppearanceService.SelectedPresetChanged += HandleAppearanceSelectedPresetChanged;
            platformNotificationService = new DesktopNotificationService(
                DesktopRuntimeDiagnosticsMode.Resolve(platformContextProduct));
            appearanceService = platformAppearanceService;
            ApplyShellBackground();
            platformDataCoordinator = new PlatformDataCoordinator(platformContextProduct, platformRuntimeContext);
            platformUpdateCoordinator = new PlatformUpdateCoordinator(platformRuntimeContext);
            platformProductInstallCoordinator = new PlatformProductInstallCoordinator(platformRuntimeContext);
            platformProductSessionCoordinator = new PlatformProductSessionCoordinator(platformRuntimeContext.UserDataRoot);
            // Event handlers are attached before InitializeAsync and the update check, so the
            // first snapshot and state changes are not missed.
            platformDataCoordinator.SnapshotChanged += PlatformDataCoordinator_OnSnapshotChanged;
            platformDataCoordinator.AccountAuthorizationChanged += PlatformDataCoordinator_OnAccountAuthorizationChanged;
            platformUpdateCoordinator.StateChanged += PlatformUpdateCoordinator_OnStateChanged;
            currentProduct = platformContextProduct;
            platformAccountInitializationCompleted = false;
            platformAuthenticationGateActive = false;
            // Navigation stays disabled while the overlay covers startup. Pages are reached only
            // after sign-in.
            SetPlatformNavigationEnabled(false);
            ShowPlatformLoading("星岚账号", "正在检查更新", 1.0);
            // A session left behind by an abnormal exit is recovered before the update check, and
            // the user is warned to restart the game.
            if (platformProductSessionCoordinator.RecoverStaleSession().Recovered)
            {
                platformNotificationService.ShowWarning("上次修改器未正常退出，请重启游戏后再使用。");
            }

            // Lets the overlay render before the network-bound update check begins.
            await WaitForPlatformLoadingFrameAsync();

            await platformUpdateCoordinator.StartAutomaticCheckAsync();

            PlatformUpdateSnapshot updateSnapshot = platformUpdateCoordinator.Current;
            // A prepared update waits for the running product to exit when a session is still
            // active; otherwise it is applied now. Either way sign-in is skipped because the app
            // is about to restart.
            if (updateSnapshot?.Stage == PlatformUpdateStage.ReadyToRestart)
            {
                if (platformProductSessionCoordinator?.HasActiveSession == true)
                {
                    platformUpdateCoordinator.WaitForActiveProductToExit();
                }
                else
                {
                    TryApplyPreparedPlatformUpdate();
                }

                return;
            }

            // An update already applying, or a restart already under way, also ends startup here
            // with the overlay still shown.
            if (updateSnapshot?.Stage == PlatformUpdateStage.Applying
                || platformUpdateApplyInProgress
                || platformUpdateRestartStarted)
            {
                return;
            }

            ShowPlatformLoading("星岚账号", "正在登录", 1.0);
            await platformDataCoordinator.InitializeAsync();
            platformAccountInitializationCompleted = true;
            // The gate flag follows the signed-in state reported by the first snapshot, and the
            // authentication requirement is applied from that same snapshot.
            platformAuthenticationGateActive = platformDataCoordinator.Current?.IsSignedIn == true;
            ApplyPlatformAuthenticationRequirement(platformDataCoordinator.Current);
            // Polling is started first, and then an immediate forced check runs so the account
            // state is fresh without waiting for the first tick.
            StartPlatformAccountStatePolling();
            RequestPlatformAccountStateCheck(true);
            // The product count is logged as 0 when the snapshot has no product list.
            PlatformDiagnosticLog.WriteInfo("platform.load_succeeded", "Platform services loaded successfully.", new Dictionary<string, object>
            {
                ["platformVersion"] = platformRuntimeContext.PlatformVersion,
                ["productCount"] = platformDataCoordinator.Current.Products?.Count ?? 0
            });
        }

        /// <summary>
        /// Builds a new in-memory product with fixed identity fields and empty surface, layout and
        /// source documents. The locale map compares keys ignoring case, and the application base
        /// directory is used as both root paths.
        /// </summary>
        private static ProductDefinition CreatePlatformContextProduct()
        {
            var manifest = new ProductManifest
            {
                ProductId = "zallebex-platform",
                DisplayName = "星岚游戏助手",
                VariantId = "zallebex-platform.preview",
                MarketId = "cn-mainland",
                DefaultLocale = "zh-CN",
                LicenseServiceUrl = "https://license.example"
            };

            return new ProductDefinition(
                AppContext.BaseDirectory,
                manifest,
                new ProductSurface(),
                new ProductLayout(),
                new UiLayoutDocument(),
                new ExecSourceDocument(),
                new Dictionary<string, ProductLocaleDocument>(StringComparer.OrdinalIgnoreCase),
                "platform-shell",
                AppContext.BaseDirectory);
        }

        /// <summary>
        /// Unlike My Games and Favorites, the full library is reached through the variant that also
        /// checks account state. The other two still pass through the account check inside
        /// ShowPlatformLibrary.
        /// </summary>
        private void PlatformLibraryButton_OnClick(object sender, RoutedEventArgs e)
        {
            ShowPlatformLibraryWithAccountStateCheck();
        }

        private void PlatformMyGamesButton_OnClick(object sender, RoutedEventArgs e)
        {
            ShowPlatformLibrary(PlatformLibraryCollectionMode.MyGames, "我的游戏", PlatformMyGamesButton);
        }

        private void PlatformFavoritesButton_OnClick(object sender, RoutedEventArgs e)
        {
            ShowPlatformLibrary(PlatformLibraryCollectionMode.Favorites, "我的收藏", PlatformFavoritesButton);
        }

        /// <summary>
        /// Requires platform mode and a usable account. The announcements view is created once and
        /// reused on later clicks.
        /// </summary>
        private void PlatformAnnouncementsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!platformMode || !EnsurePlatformAccountForNavigation())
            {
                return;
            }

            if (platformAnnouncementsView == null)
            {
                platformAnnouncementsView = new PlatformAnnouncementsView(
                    platformContextProduct,
                    platformRuntimeContext,
                    platformDataCoordinator,
                    platformNotificationService);
            }

            ShowPlatformPage("公告", platformAnnouncementsView, PlatformAnnouncementsButton);
        }

        /// <summary>
        /// The account page does not use the navigation account check. A user who is not signed in
        /// is sent to the authentication gate instead.
        /// </summary>
        private void PlatformAccountButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!platformMode)
            {
                return;
            }

            if (platformDataCoordinator?.Current?.IsSignedIn != true)
            {
                ShowPlatformAuthenticationGate();
                return;
            }

            if (platformAccountView == null)
            {
                platformAccountView = new PlatformAccountView(
                    platformContextProduct,
                    platformDataCoordinator,
                    platformNotificationService);
            }

            ShowPlatformPage("账号", platformAccountView, PlatformAccountButton);
            // Opening the account page forces an account-state check so the page shows current
            // data.
            RequestPlatformAccountStateCheck(true);
        }

        /// <summary>
        /// The settings view is created once, with the update coordinator, so update state can be
        /// shown and acted on from settings.
        /// </summary>
        private void PlatformSettingsButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!platformMode || !EnsurePlatformAccountForNavigation())
            {
                return;
            }

            if (platformSettingsView == null)
            {
                platformSettingsView = new PlatformSettingsView(
                    platformRuntimeContext,
                    platformUpdateCoordinator,
                    platformAppearanceService,
                    platformNotificationService);
            }

            ShowPlatformPage("设置", platformSettingsView, PlatformSettingsButton);
        }

        /// <summary>
        /// Leaves the current product and returns to the platform. Clicks are ignored while an open
        /// or another exit is in progress.
        /// </summary>
        private async void ReturnToLibraryButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!platformMode || platformProductOpenInProgress || platformProductExitInProgress)
            {
                return;
            }

            platformProductExitInProgress = true;
            ShowPlatformLoading(currentProduct?.Manifest?.DisplayName, "正在退出修改器", PlatformExitLoadingBackdropOpacity, false);
            // The delay starts before the close, so it overlaps the disposal work. The overlay
            // then stays up for at least PlatformExitMinimumVisibleDuration, even when the close
            // is instant.
            Task minimumVisibleTask = Task.Delay(PlatformExitMinimumVisibleDuration);
            try
            {
                await WaitForPlatformLoadingVisibleAsync();
                await ClosePlatformProductSessionAsync();
            }
            finally
            {
                try
                {
                    await minimumVisibleTask;
                    // If closing the session let a pending update begin applying or restarting,
                    // the overlay is left shown for the update flow.
                    if (!platformUpdateApplyInProgress && !platformUpdateRestartStarted)
                    {
                        await HidePlatformLoadingAsync();
                    }
                }
                finally
                {
                    // The exit flag is cleared in an inner finally, so it is reset even if waiting
                    // or hiding the overlay throws.
                    platformProductExitInProgress = false;
                }
            }
        }

        /// <summary>
        /// Default library entry: all games, titled with the library heading, with the library
        /// button selected.
        /// </summary>
        private void ShowPlatformLibrary()
        {
            ShowPlatformLibrary(PlatformLibraryCollectionMode.All, "游戏库", PlatformLibraryButton);
        }

        /// <summary>
        /// Shows the platform library filtered to one collection. It returns early outside platform
        /// mode, before the context product exists, or when the account check fails.
        /// </summary>
        private void ShowPlatformLibrary(
            PlatformLibraryCollectionMode mode,
            string title,
            Button selectedButton)
        {
            if (!platformMode || platformContextProduct == null)
            {
                return;
            }

            if (!EnsurePlatformAccountForNavigation())
            {
                return;
            }

            if (platformLoadingActive)
            {
                HidePlatformLoading();
            }
            // Reaching the library means the user has passed authentication, so the gate flag is
            // cleared.
            platformAuthenticationGateActive = false;

            // The open-request handler is attached only when the view is created. Reusing the view
            // therefore never subscribes the handler twice.
            if (platformLibraryView == null)
            {
                platformLibraryView = new PlatformLibraryView(
                    platformDataCoordinator,
                    platformNotificationService);
                platformLibraryView.ProductOpenRequested += PlatformLibraryView_OnProductOpenRequested;
            }

            // Mode, title and button are stored so the current library page can be shown again
            // later with the same filter.
            platformLibraryMode = mode;
            platformLibraryTitle = title;
            platformLibrarySelectedButton = selectedButton;
            platformLibraryView.SetCollectionMode(mode);

            ShowPlatformPage(title, platformLibraryView, selectedButton);
            // An ordinary (non-forced) account-state check is made on every library visit.
            RequestPlatformAccountStateCheck(false);
        }

        /// <summary>
        /// Opens a game chosen in the library. It ignores repeat requests and blank ids, and shows
        /// any failure message on the game's tile only after the overlay has been hidden. For
        /// example, if PrepareAsync fails with message M, pendingProductMessage becomes M, the
        /// finally block clears the loading state and hides the overlay, and then M is shown on
        /// that tile.
        /// </summary>
        private async void PlatformLibraryView_OnProductOpenRequested(
            object sender,
            PlatformProductOpenRequestedEventArgs e)
        {
            if (platformProductOpenInProgress || string.IsNullOrWhiteSpace(e?.ProductId))
            {
                return;
            }

            if (!EnsurePlatformAccountForNavigation())
            {
                return;
            }

            PlatformDiagnosticLog.WriteInfo("product.open_requested", "A platform product open was requested.", new Dictionary<string, object>
            {
                ["productId"] = e.ProductId
            });

            // The account is checked again after a forced account-change check, because that check
            // can sign the user out between the click and the open.
            await platformDataCoordinator.CheckForAccountChangesAsync(true);
            if (platformProductOpenInProgress || !EnsurePlatformAccountForNavigation())
            {
                return;
            }

            // Opening is refused while the update coordinator does not allow products to open, and
            // the tile shows the reason for the current update state.
            if (platformUpdateCoordinator?.CanOpenProducts != true)
            {
                platformLibraryView.ShowProductMessage(e.ProductId, ResolvePlatformUpdateProductBlockMessage(platformUpdateCoordinator?.Current));
                return;
            }

            platformProductOpenInProgress = true;
            platformLibraryView.SetProductLoading(e.ProductId, true, string.Empty);
            ShowPlatformLoading(e.DisplayName, "正在检查游戏内容", 1.0);
            string pendingProductMessage = string.Empty;
            try
            {
                await WaitForPlatformLoadingFrameAsync();
                // The library summary is matched to the requested id ignoring case. When no
                // summary matches, the direct-load path below is taken.
                GameLibraryProduct summary = platformDataCoordinator.Current.Products.FirstOrDefault(product =>
                    string.Equals(product.ProductId, e.ProductId, StringComparison.OrdinalIgnoreCase));
                // Games with platform offers are downloaded or verified first, then loaded from
                // the prepared content root with the offer's variant. Their session then requires
                // an installed-content lease.
                if (summary?.HasPlatformOffers == true)
                {
                    // The Progress object is created on the UI thread, so status reports from
                    // preparation are posted back there before the loading text is updated.
                    IProgress<string> installProgress = new Progress<string>(status =>
                    {
                        PlatformLoadingStatusTextBlock.Text = status ?? string.Empty;
                    });
                    PlatformProductPreparationResult preparation =
                        await platformProductInstallCoordinator.PrepareAsync(
                            summary,
                            platformDataCoordinator.Current,
                            installProgress.Report);
                    // A result marked successful but with no content root is treated as a failure
                    // too.
                    if (!preparation.Success || string.IsNullOrWhiteSpace(preparation.ContentRoot))
                    {
                        PlatformDiagnosticLog.WriteError("product.open_prepare_failed", "Platform product preparation did not produce usable content.", new Dictionary<string, object>
                        {
                            ["productId"] = e.ProductId,
                            ["userMessage"] = preparation.Message
                        });
                        pendingProductMessage = RecoverPlatformProductOpenFailure(preparation.Message);
                        return;
                    }

                    // Loading installed content runs on a worker thread so the overlay keeps
                    // rendering.
                    PlatformProductContentResult installedResult = await Task.Run(() =>
                        platformContentProvider.LoadInstalled(
                            preparation.ContentRoot,
                            e.ProductId,
                            preparation.Offer?.VariantId ?? string.Empty));
                    if (!installedResult.Success || installedResult.Product == null)
                    {
                        PlatformDiagnosticLog.WriteError("product.open_content_load_failed", "Installed platform product content could not be loaded.", new Dictionary<string, object>
                        {
                            ["productId"] = e.ProductId,
                            ["userMessage"] = installedResult.Message
                        });
                        pendingProductMessage = RecoverPlatformProductOpenFailure(installedResult.Message);
                        return;
                    }

                    pendingProductMessage = await OpenPlatformProductWorkspaceAsync(
                        installedResult.Product,
                        installedResult.SourcePath,
                        requireInstalledContentLease: true);
                    return;
                }

                // Games without offers are loaded by id alone and need no installed-content lease.
                PlatformProductContentResult result = await Task.Run(() => platformContentProvider.Load(e.ProductId));
                if (!result.Success || result.Product == null)
                {
                    PlatformDiagnosticLog.WriteError("product.open_content_load_failed", "Platform product content could not be loaded.", new Dictionary<string, object>
                    {
                        ["productId"] = e.ProductId,
                        ["userMessage"] = result.Message
                    });
                    pendingProductMessage = RecoverPlatformProductOpenFailure(result.Message);
                    return;
                }

                pendingProductMessage = await OpenPlatformProductWorkspaceAsync(
                    result.Product,
                    result.SourcePath,
                    requireInstalledContentLease: false);
            }
            catch (Exception ex)
            {
                PlatformDiagnosticLog.WriteException("product.open_failed", ex, "Opening a platform product failed.", new Dictionary<string, object>
                {
                    ["productId"] = e.ProductId
                });
                // Any unexpected exception closes the session and leaves a fixed retry message for
                // the tile.
                pendingProductMessage = RecoverPlatformProductOpenFailure("产品内容加载失败，请稍后重试。");
            }
            finally
            {
                platformProductOpenInProgress = false;
                platformLibraryView.SetProductLoading(e.ProductId, false, string.Empty);
                await HidePlatformLoadingAsync();
                if (!string.IsNullOrWhiteSpace(pendingProductMessage))
                {
                    platformLibraryView.ShowProductMessage(e.ProductId, pendingProductMessage);
                }
            }
        }

        /// <summary>
        /// Starts the product session, applies the product and enters the workspace. It returns an
        /// empty string on success and a user message on any failure, which it handles itself
        /// instead of throwing. The session must succeed before ApplyProductAsync runs.
        /// </summary>
        private async Task<string> OpenPlatformProductWorkspaceAsync(
            ZalleBex.Contracts.Products.ProductDefinition product,
            string contentRoot,
            bool requireInstalledContentLease)
        {
            try
            {
                PlatformProductSessionStartResult sessionResult = platformProductSessionCoordinator.Start(
                    product,
                    contentRoot,
                    requireInstalledContentLease);
                if (!sessionResult.Success)
                {
                    PlatformDiagnosticLog.WriteError("product.workspace_session_failed", "The platform product workspace session could not be established.", new Dictionary<string, object>
                    {
                        ["productId"] = product?.Manifest?.ProductId ?? string.Empty,
                        ["variantId"] = product?.Manifest?.VariantId ?? string.Empty,
                        ["userMessage"] = sessionResult.Message
                    });
                    return RecoverPlatformProductOpenFailure(sessionResult.Message);
                }

                PlatformLoadingStatusTextBlock.Text = "正在载入功能界面";
                await ApplyProductAsync(product);
                EnterProductWorkspace();
                PlatformDiagnosticLog.WriteInfo("product.workspace_opened", "The platform product workspace opened.", new Dictionary<string, object>
                {
                    ["productId"] = product?.Manifest?.ProductId ?? string.Empty,
                    ["variantId"] = product?.Manifest?.VariantId ?? string.Empty
                });
                return string.Empty;
            }
            catch (ProductInstallIntegrityException ex)
            {
                PlatformDiagnosticLog.WriteException("product.workspace_integrity_failed", ex, "Platform product workspace integrity verification failed.", new Dictionary<string, object>
                {
                    ["productId"] = product?.Manifest?.ProductId ?? string.Empty
                });
                return RecoverPlatformProductOpenFailure("产品内容校验失败，请重新下载后再试。");
            }
            catch (PlatformProductAuthorizationException ex)
            {
                PlatformDiagnosticLog.WriteWarning("product.workspace_authorization_failed", "Platform product workspace authorization was rejected.", new Dictionary<string, object>
                {
                    ["productId"] = product?.Manifest?.ProductId ?? string.Empty,
                    ["exceptionType"] = ex.GetType().FullName,
                    ["userMessage"] = ex.Message
                });
                return RecoverPlatformProductOpenFailure(ex.Message);
            }
            catch (Exception ex)
            {
                PlatformDiagnosticLog.WriteException("product.workspace_load_failed", ex, "The platform product workspace failed to load.", new Dictionary<string, object>
                {
                    ["productId"] = product?.Manifest?.ProductId ?? string.Empty
                });
                return RecoverPlatformProductOpenFailure("产品运行环境加载失败，请稍后重试。");
            }
        }

        /// <summary>
        /// Shared failure path: it tears down any partial session, forces the library view and
        /// returns the message. A null message becomes empty, so the caller shows nothing on the
        /// tile.
        /// </summary>
        private string RecoverPlatformProductOpenFailure(string message)
        {
            ClosePlatformProductSession(forceLibrary: true);
            return message ?? string.Empty;
        }

        /// <summary>
        /// Disposal sits in try so that the session-close completion always runs. An exception from
        /// disposal still propagates after completion has finished.
        /// </summary>
        private void ClosePlatformProductSession(bool forceLibrary = false)
        {
            try
            {
                DisposeRuntimeServices();
            }
            finally
            {
                CompletePlatformProductSessionClose(forceLibrary);
            }
        }

        /// <summary>
        /// Async variant used by the return button. Memory is reclaimed only after disposal and
        /// completion succeed; if disposal throws, completion still runs but the reclaim step is
        /// skipped.
        /// </summary>
        private async Task ClosePlatformProductSessionAsync(bool forceLibrary = false)
        {
            try
            {
                await DisposeRuntimeServicesAsync();
            }
            finally
            {
                CompletePlatformProductSessionClose(forceLibrary);
            }

            await PlatformProductMemoryReclaimer.ReclaimAfterSessionCloseAsync();
        }
    }
}
