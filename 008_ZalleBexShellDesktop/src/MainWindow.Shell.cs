/*
 * Joins the window's parts: the constructor, the single-product start, the product workspace
 * (applying a product, the sidebar, rendering and caching its pages, their rebuild requests and
 * the page header), the platform shell's pages, sign-in gate, loading overlay, account polling and
 * update hand-off, the settings window, and the status, licence and appearance handlers. A page
 * is built once per product into a CachedRuntimePage: a UiLayoutRuntimePageController over the
 * page's resolved layout, rendered by the UiLayoutVisualBuilder into the page's own container, and
 * swapped into PageContentHost when selected. Split workspace pages render their list and editor
 * panes apart, so a controller's rebuild request replaces only the pane it names. Events from
 * services may arrive on any thread and are marshalled onto the dispatcher before they touch UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Packs;
using ZalleBex.Contracts.Products;
using ZalleBex.PlatformCore;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Appearance;
using ZalleBex.Shell.Desktop.Binding;
using ZalleBex.Shell.Desktop.Licensing;
using ZalleBex.Shell.Desktop.Platform;
using ZalleBex.Shell.Desktop.Rendering;
using ZalleBex.Shell.Desktop.Requests;
using ZalleBex.Shell.Desktop.Runtime;
using ZalleBex.Shell.Desktop.Updates;

namespace ZalleBex.Shell.Desktop;

public partial class MainWindow : HandyControl.Controls.Window
{
    private static readonly TimeSpan PlatformAccountStatePollInterval = TimeSpan.FromMinutes(1);
    private readonly Dictionary<string, CachedRuntimePage> runtimePageCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly PlatformProductContentProvider platformContentProvider = new();
    private List<ShellNavigationItem> navigationItems;
    private string appliedLicensePrewarmSignature = string.Empty;
    private string appliedInitializationSummarySignature = string.Empty;
    private string platformLibraryTitle = "游戏库";
    private TaskCompletionSource<bool> platformLoadingVisibleSource;
    private DateTime lastUserRequestUnreadForegroundCheckUtc = DateTime.MinValue;

    /// <summary>
    /// 创建主窗口；platformMode 为 true 时以平台模式启动，否则载入 productDirectory 中的产品。
    /// </summary>
    public MainWindow(string productDirectory, bool platformMode)
    {
        initialProductSource = productDirectory ?? string.Empty;
        this.platformMode = platformMode;
        productSourceLoader = new ProductSourceLoader();
        uiLayoutVisualBuilder = new UiLayoutVisualBuilder();
        ApplyShellBackground();
        InitializeComponent();
        PlatformNavigationRail.Visibility = platformMode ? Visibility.Visible : Visibility.Collapsed;
        ProductSidebarPanel.Visibility = platformMode ? Visibility.Collapsed : Visibility.Visible;
        SidebarCard.SetFooterButtonsVisible(!platformMode, true);
        SidebarCard.SelectionChanged += SidebarCard_OnSelectionChanged;
        SidebarCard.LibraryClicked += (sender, e) => ShowGameLibrary();
        SidebarCard.SettingsClicked += (sender, e) => OpenSettingsWindow(updateHasUnread ? LicenseSettingsPage.Updates : LicenseSettingsPage.Activation);
        Activated += MainWindow_OnActivated;
        Closed += (sender, e) =>
        {
            platformAccountStateTimer?.Stop();
            DisposeRuntimeServices();
            platformUpdateCoordinator?.Dispose();
            platformProductSessionCoordinator?.Dispose();
        };
    }

    private async Task LoadInitialProductAsync()
    {
        ShowPlatformLoading("正在启动", "正在载入产品内容", 1.0);
        try
        {
            ProductLoadResult result = await Task.Run(() => productSourceLoader.Load(initialProductSource)).ConfigureAwait(true);
            if (!result.Success)
            {
                PageTitleTextBlock.Text = "无法载入产品";
                PageContentHost.Content = new TextBlock { Text = string.Join(Environment.NewLine, result.Errors), TextWrapping = TextWrapping.Wrap };
                return;
            }

            await ApplyProductAsync(result.Product).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            DesktopTraceWriter.Write(nameof(MainWindow), "Product load failed: " + exception);
            PageTitleTextBlock.Text = "无法载入产品";
            PageContentHost.Content = new TextBlock { Text = "产品运行环境加载失败，请重新启动后再试。", TextWrapping = TextWrapping.Wrap };
        }
        finally
        {
            HidePlatformLoading();
        }
    }

    private async Task ApplyProductAsync(ProductDefinition product)
    {
        // An installed single-product copy (a v1 product-install.manifest beside its packs) must
        // match its signed manifest before it is applied; a failure stops the load.
        string execPackPath = product?.ExecPackPath ?? string.Empty;
        if (ProductInstallManifestIntegrityVerifier.HasV1Manifest(execPackPath))
        {
            string hostExecutablePath = DesktopTrainerHostExecutableResolver.ResolveCandidatePaths(execPackPath).FirstOrDefault() ?? string.Empty;
            (await Task.Run(() => ProductInstallManifestIntegrityVerifier.VerifyShellStartup(execPackPath, hostExecutablePath, string.Empty)).ConfigureAwait(true)).ThrowIfFailed();
        }

        await ConfigureAsync(product).ConfigureAwait(true);
        if (!platformMode && userRequestService != null)
        {
            userRequestUnreadTimer = new Timer(
                _ => Dispatcher.BeginInvoke(new Action(() => _ = StartUserRequestUnreadPolling())),
                null,
                UserRequestUnreadPollInterval,
                UserRequestUnreadPollInterval);
        }
    }

    /// <summary>
    /// Platform mode swaps the platform rail for the product's sidebar and the return button.
    /// </summary>
    private void EnterProductWorkspace()
    {
        PlatformNavigationRail.Visibility = Visibility.Collapsed;
        ProductSidebarPanel.Visibility = Visibility.Visible;
        ReturnToLibraryButton.Visibility = Visibility.Visible;
        SetPlatformNavigationButtonSelected(null);
    }

    /// <summary>
    /// Ends the product session and restores the platform shell. A prepared update waiting for the
    /// product to exit is applied now; otherwise the library is shown, the full library when
    /// forceLibrary is set, else the collection the user last browsed.
    /// </summary>
    private void CompletePlatformProductSessionClose(bool forceLibrary)
    {
        platformProductSessionCoordinator?.EndActiveSession();
        currentProduct = platformContextProduct;
        appearanceService = platformAppearanceService;
        navigationItems = null;
        SidebarCard.ItemsSource = null;
        ReturnToLibraryButton.Visibility = Visibility.Collapsed;
        ProductSidebarPanel.Visibility = Visibility.Collapsed;
        PlatformNavigationRail.Visibility = Visibility.Visible;
        ConnectionStatusIndicator.Visibility = Visibility.Collapsed;
        Title = ResolveProductWindowTitle(platformContextProduct);
        ApplyShellBackground();
        if (platformUpdateCoordinator?.Current?.Stage == PlatformUpdateStage.WaitingForProductExit)
        {
            TryApplyPreparedPlatformUpdate();
            return;
        }

        if (forceLibrary)
        {
            ShowPlatformLibrary();
            return;
        }

        ShowPlatformLibrary(platformLibraryMode, platformLibraryTitle, platformLibrarySelectedButton ?? PlatformLibraryButton);
    }

    private void DisposeRuntimeServices()
    {
        foreach (IDisposable disposable in DetachRuntimeServices())
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// The host's warm-up is awaited off the UI thread, so the exit overlay keeps rendering.
    /// </summary>
    private async Task DisposeRuntimeServicesAsync()
    {
        DesktopHostInteractionService hostService = hostInteractionService;
        IReadOnlyList<IDisposable> disposables = DetachRuntimeServices();
        await Task.Run(async () =>
        {
            if (hostService != null)
            {
                await hostService.DisposeAsync().ConfigureAwait(false);
            }

            foreach (IDisposable disposable in disposables)
            {
                disposable.Dispose();
            }
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Clears the product's pages, timers and service fields on the UI thread and hands back what
    /// still has to be disposed, the services that talk to the host last.
    /// </summary>
    private IReadOnlyList<IDisposable> DetachRuntimeServices()
    {
        runtimePrewarmCancellation?.Cancel();
        updateCheckCancellation?.Cancel();
        userRequestUnreadCancellation?.Cancel();
        userRequestUnreadTimer?.Dispose();
        userRequestUnreadTimer = null;
        settingsWindow?.Close();
        foreach (CachedRuntimePage cachedPage in runtimePageCache.Values)
        {
            cachedPage.Dispose();
        }

        runtimePageCache.Clear();
        currentCachedRuntimePage = null;
        currentPageController = null;
        currentPageLayout = null;
        currentPageContentContainer = null;
        currentWorkspaceSplitRenderState = null;
        PageContentHost.Content = null;
        if (shellStatusStore != null)
        {
            shellStatusStore.StatusChanged -= HandleShellStatusChanged;
        }

        if (licenseManager != null)
        {
            licenseManager.StateChanged -= HandleLicenseStateChanged;
        }

        if (appearanceService != null && !ReferenceEquals(appearanceService, platformAppearanceService))
        {
            appearanceService.SelectedPresetChanged -= HandleAppearanceSelectedPresetChanged;
        }

        List<IDisposable> disposables = new List<IDisposable>();
        disposables.AddRange(new IDisposable[] { automaticInitializationCoordinator, hotkeyService, feedbackSoundService, licenseManager, featureRuntimeService, hostInteractionService, productRuntimeContext }.Where(item => item != null));
        automaticInitializationCoordinator = null;
        hotkeyService = null;
        feedbackSoundService = null;
        licenseManager = null;
        featureRuntimeService = null;
        hostInteractionService = null;
        productRuntimeContext = null;
        shellStatusStore = null;
        bindingCatalog = null;
        updateService = null;
        settingsContentCache = null;
        userRequestService = null;
        cachedUpdateResult = null;
        return disposables;
    }

    private static string ResolveProductWindowTitle(ProductDefinition product)
    {
        string name = product?.Manifest?.DisplayName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            name = product?.Manifest?.ProductId?.Trim() ?? string.Empty;
        }

        string version = ProductVersionResolver.ResolveDisplayVersion(product?.Manifest);
        return string.IsNullOrWhiteSpace(version) ? name : name + " v" + version;
    }

    private void SidebarCard_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!suppressNavigationSelection && SidebarCard.SelectedItem is ShellNavigationItem item)
        {
            SelectPage(item.Tab?.PageId);
        }
    }

    /// <summary>
    /// Shows the product page with this id, or the first page when none matches.
    /// </summary>
    private void SelectPage(string pageId)
    {
        List<ProductPageDefinition> pages = currentProduct?.Layout?.Pages ?? new List<ProductPageDefinition>();
        ProductPageDefinition page = pages.FirstOrDefault(candidate => string.Equals(candidate?.PageId, pageId, StringComparison.OrdinalIgnoreCase))
            ?? pages.FirstOrDefault(candidate => candidate != null);
        ShellNavigationItem item = navigationItems?.FirstOrDefault(candidate =>
            string.Equals(candidate.Tab?.PageId, page?.PageId, StringComparison.OrdinalIgnoreCase));
        suppressNavigationSelection = true;
        SidebarCard.SelectedItem = item;
        suppressNavigationSelection = false;
        PageTitleTextBlock.Text = item?.Title ?? page?.PageId ?? string.Empty;
        CachedRuntimePage cachedPage = TryGetCachedRuntimePage(page);
        currentCachedRuntimePage = cachedPage;
        currentPageController = cachedPage?.Controller;
        currentPageLayout = cachedPage?.Layout;
        currentPageContentContainer = cachedPage?.ContentContainer;
        currentWorkspaceSplitRenderState = cachedPage?.WorkspaceSplitRenderState;
        if (cachedPage == null)
        {
            PageContentHost.Content = null;
            ApplyPageHeaderRefreshAvailability(false);
            return;
        }

        if (cachedPage.TryConsumePendingRefresh(out UiLayoutRuntimeRefreshScope refreshScope))
        {
            RenderRuntimePage(cachedPage, refreshScope);
        }

        PageContentHost.Content = cachedPage.ContentContainer;
        ApplyPageHeaderRefreshAvailability(!string.IsNullOrWhiteSpace(page.DynamicCatalogId) || !string.IsNullOrWhiteSpace(page.CatalogId));
        _ = InitializeRuntimePageAsync(cachedPage);
    }

    /// <summary>
    /// Gets the page's cached build, creating and rendering it on first use; null when no product
    /// is configured or the page has no layout.
    /// </summary>
    private CachedRuntimePage TryGetCachedRuntimePage(ProductPageDefinition page)
    {
        if (page == null || currentProduct == null || bindingCatalog == null || featureRuntimeService == null)
        {
            return null;
        }

        string pageId = page.PageId ?? string.Empty;
        if (runtimePageCache.TryGetValue(pageId, out CachedRuntimePage cachedPage) && !cachedPage.IsDisposed)
        {
            return cachedPage;
        }

        UiPageLayoutDefinition layout = new UiRuntimePageLayoutResolver(currentProduct).Resolve(page);
        if (layout?.Root == null)
        {
            return null;
        }

        UiLayoutRuntimePageController controller = new UiLayoutRuntimePageController(
            bindingCatalog,
            page,
            layout.Root,
            featureRuntimeService,
            notificationService,
            hotkeyService);
        WorkspaceSplitRenderState splitRenderState = controller.TryResolveWorkspaceSplitComponents(out UiComponentDefinition left, out UiComponentDefinition right)
            ? new WorkspaceSplitRenderState(new Grid(), new Grid(), new Grid(), left, right)
            : null;
        cachedPage = new CachedRuntimePage(pageId, page, layout, controller, new Grid(), splitRenderState);
        CachedRuntimePage createdPage = cachedPage;
        createdPage.RebuildHandler = scope => HandleRuntimePageRebuildRequested(createdPage, scope);
        controller.RequestedRebuild += scope => createdPage.RebuildHandler?.Invoke(scope);
        createdPage.DrawerHandler = ShowWindowRightDrawer;
        controller.WindowRightDrawerRequested += request => createdPage.DrawerHandler?.Invoke(request);
        runtimePageCache[pageId] = createdPage;
        RenderRuntimePage(createdPage, UiLayoutRuntimeRefreshScope.FullPage);
        createdPage.MarkInitialRenderCompleted();
        return createdPage;
    }

    /// <summary>
    /// Mounts a page's right drawer over the content column; the drawer's own close request or a
    /// click on the backdrop closes it.
    /// </summary>
    private void ShowWindowRightDrawer(UiWindowRightDrawerRequest request)
    {
        if (request?.CreateContent == null)
        {
            return;
        }

        request.CloseRequested = CloseWindowRightDrawer;
        WindowRightDrawerPanel.Width = Math.Min(request.Width, request.MaxWidth);
        WindowRightDrawerPanel.Child = request.CreateContent();
        WindowRightDrawerHost.Visibility = Visibility.Visible;
    }

    private void CloseWindowRightDrawer()
    {
        WindowRightDrawerPanel.Child = null;
        WindowRightDrawerHost.Visibility = Visibility.Collapsed;
    }

    private void WindowRightDrawerBackdrop_OnMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        CloseWindowRightDrawer();
    }

    private bool IsCurrentRuntimePage(CachedRuntimePage cachedPage)
    {
        return cachedPage != null && ReferenceEquals(cachedPage, currentCachedRuntimePage);
    }

    /// <summary>
    /// Builds the whole page, or for a split workspace the panes the scope names. A first build of
    /// the editor pane is a skeleton; the full editor follows at background priority.
    /// </summary>
    private void RenderRuntimePage(CachedRuntimePage cachedPage, UiLayoutRuntimeRefreshScope refreshScope)
    {
        UiLayoutRuntimePageController controller = cachedPage?.Controller;
        Grid container = cachedPage?.ContentContainer;
        if (controller == null || container == null)
        {
            return;
        }

        WorkspaceSplitRenderState splitRenderState = cachedPage.WorkspaceSplitRenderState;
        if (splitRenderState == null)
        {
            controller.PrepareBuild(UiLayoutRuntimeBuildScope.AllComponents);
            container.Children.Clear();
            container.Children.Add(uiLayoutVisualBuilder.Build(cachedPage.Layout?.Root, CreateRuntimeBuilderOptions(controller)));
            return;
        }

        if (refreshScope == UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly && cachedPage.WorkspaceEditorMaterialized && controller.TryRefreshWorkspaceDetail())
        {
            return;
        }

        if (splitRenderState.RootHost.Parent == null)
        {
            splitRenderState.RootHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(splitRenderState.LeftComponent?.Width ?? 320) });
            splitRenderState.RootHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            splitRenderState.RightHost.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(splitRenderState.RightHost, 1);
            splitRenderState.RootHost.Children.Add(splitRenderState.LeftHost);
            splitRenderState.RootHost.Children.Add(splitRenderState.RightHost);
            container.Children.Add(splitRenderState.RootHost);
        }

        bool buildList = refreshScope != UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly;
        bool buildDetail = refreshScope != UiLayoutRuntimeRefreshScope.WorkspaceListOnly;
        UiLayoutWorkspaceEditorRenderMode renderMode = cachedPage.WorkspaceEditorMaterialized
            ? UiLayoutWorkspaceEditorRenderMode.Full
            : UiLayoutWorkspaceEditorRenderMode.Skeleton;
        controller.PrepareBuild(
            refreshScope switch
            {
                UiLayoutRuntimeRefreshScope.WorkspaceListOnly => UiLayoutRuntimeBuildScope.WorkspaceListOnly,
                UiLayoutRuntimeRefreshScope.WorkspaceDetailOnly => UiLayoutRuntimeBuildScope.WorkspaceDetailOnly,
                _ => UiLayoutRuntimeBuildScope.Full
            },
            renderMode);
        controller.TryResolveWorkspaceSplitComponents(out UiComponentDefinition left, out UiComponentDefinition right);
        UiLayoutVisualBuilderOptions options = CreateRuntimeBuilderOptions(controller);
        if (buildList)
        {
            splitRenderState.LeftHost.Children.Clear();
            splitRenderState.LeftHost.Children.Add(uiLayoutVisualBuilder.BuildFragment(left, options));
        }

        if (buildDetail)
        {
            splitRenderState.RightHost.Children.Clear();
            FrameworkElement detail = uiLayoutVisualBuilder.BuildFragment(right, options);
            splitRenderState.RightHost.Children.Add(detail);
            if (renderMode == UiLayoutWorkspaceEditorRenderMode.Full)
            {
                cachedPage.StorePreparedWorkspaceRightContent(detail);
            }
            else if (cachedPage.TryScheduleWorkspaceEditorMaterialization())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => PrepareWorkspaceRightEditorContent(cachedPage)));
            }
        }
    }

    /// <summary>
    /// Replaces the skeleton editor pane with the full editor, once per page.
    /// </summary>
    private void PrepareWorkspaceRightEditorContent(CachedRuntimePage cachedPage)
    {
        if (cachedPage?.Controller == null || cachedPage.WorkspaceSplitRenderState == null || cachedPage.WorkspaceEditorMaterialized)
        {
            cachedPage?.ClearWorkspaceEditorMaterializationSchedule();
            return;
        }

        cachedPage.Controller.PrepareBuild(UiLayoutRuntimeBuildScope.WorkspaceDetailOnly, UiLayoutWorkspaceEditorRenderMode.Full);
        cachedPage.Controller.TryResolveWorkspaceSplitComponents(out _, out UiComponentDefinition right);
        FrameworkElement detail = uiLayoutVisualBuilder.BuildFragment(right, CreateRuntimeBuilderOptions(cachedPage.Controller));
        cachedPage.WorkspaceSplitRenderState.RightHost.Children.Clear();
        cachedPage.WorkspaceSplitRenderState.RightHost.Children.Add(detail);
        cachedPage.StorePreparedWorkspaceRightContent(detail);
    }

    private UiLayoutVisualBuilderOptions CreateRuntimeBuilderOptions(UiLayoutRuntimePageController controller)
    {
        UiLayoutVisualBuilderOptions options = controller.CreateBuilderOptions();
        options.OnCopyTextRequested = text =>
        {
            Clipboard.SetText(text ?? string.Empty);
            notificationService?.ShowSuccess("已复制。");
        };
        return options;
    }

    /// <summary>
    /// A page that is not shown, or still in its first build, keeps the request for when it is.
    /// </summary>
    private void HandleRuntimePageRebuildRequested(CachedRuntimePage cachedPage, UiLayoutRuntimeRefreshScope refreshScope)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => HandleRuntimePageRebuildRequested(cachedPage, refreshScope)));
            return;
        }

        if (cachedPage.IsDisposed)
        {
            return;
        }

        if (!cachedPage.InitialRenderCompleted || !IsCurrentRuntimePage(cachedPage))
        {
            cachedPage.MarkPendingRefresh(refreshScope);
            return;
        }

        RenderRuntimePage(cachedPage, refreshScope);
    }

    /// <summary>
    /// Loads the page's runtime data the first time it is shown.
    /// </summary>
    private async Task InitializeRuntimePageAsync(CachedRuntimePage cachedPage)
    {
        if (cachedPage.RuntimeInitializationCompleted || !cachedPage.TryBeginRuntimeInitialization())
        {
            return;
        }

        try
        {
            await cachedPage.Controller.PreloadRuntimeDataAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            DesktopTraceWriter.Write(nameof(MainWindow), "Page data load failed: " + exception.Message);
        }
        finally
        {
            cachedPage.EndRuntimeInitialization();
        }
    }

    private void ScheduleIdleRuntimePagePrewarm()
    {
        runtimePrewarmCancellation?.Cancel();
        runtimePrewarmCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = runtimePrewarmCancellation.Token;
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => _ = RunIdleRuntimePagePrewarmAsync(cancellationToken)));
    }

    /// <summary>
    /// Publishes the host's first status, then starts the automatic attach and warm-up cycle,
    /// unless the product was replaced in the meantime.
    /// </summary>
    private async void BeginHostInitialization(DesktopHostInteractionService interactionService)
    {
        try
        {
            await interactionService.InitializeAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            DesktopTraceWriter.Write(nameof(MainWindow), "Host initialization failed: " + exception.Message);
        }

        if (ReferenceEquals(interactionService, hostInteractionService))
        {
            automaticInitializationCoordinator?.Dispose();
            automaticInitializationCoordinator = new DesktopAutomaticInitializationCoordinator(interactionService);
        }
    }

    private void ApplyPageHeaderRefreshAvailability(bool available)
    {
        PageHeaderRefreshButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Drops the shown page's build and builds it again with freshly loaded data.
    /// </summary>
    private void PageHeaderRefreshButton_OnClick(object sender, RoutedEventArgs e)
    {
        CachedRuntimePage cachedPage = currentCachedRuntimePage;
        if (cachedPage == null)
        {
            return;
        }

        runtimePageCache.Remove(cachedPage.PageId);
        cachedPage.Dispose();
        featureRuntimeService?.InvalidateDynamicCatalogCache(null);
        SelectPage(cachedPage.PageId);
    }

    private void ShowPlatformPage(string title, UIElement page, Button selectedButton)
    {
        PageTitleTextBlock.Text = title ?? string.Empty;
        PageHeaderNoticeTextBlock.Visibility = Visibility.Collapsed;
        ApplyPageHeaderRefreshAvailability(false);
        PageContentHost.Content = page;
        SetPlatformNavigationButtonSelected(selectedButton);
    }

    private void SetPlatformNavigationButtonSelected(Button selectedButton)
    {
        platformSelectedNavigationButton = selectedButton;
        foreach (Button button in new[] { PlatformLibraryButton, PlatformMyGamesButton, PlatformFavoritesButton, PlatformAnnouncementsButton, PlatformAccountButton, PlatformSettingsButton })
        {
            bool selected = ReferenceEquals(button, selectedButton);
            button.SetResourceReference(BackgroundProperty, selected ? "PlatformRailSelectedBrush" : "PlatformRailBackgroundBrush");
            button.SetResourceReference(ForegroundProperty, selected ? "PlatformRailSelectedTextBrush" : "PlatformRailTextBrush");
        }
    }

    private void SetPlatformNavigationEnabled(bool enabled)
    {
        PlatformNavigationPanel.IsEnabled = enabled;
    }

    private void ShowPlatformLibraryWithAccountStateCheck()
    {
        ShowPlatformLibrary();
        RefreshPlatformAccountState();
    }

    /// <summary>
    /// True when the account may browse; otherwise the sign-in gate is shown (once startup has
    /// finished signing in) and false is returned.
    /// </summary>
    private bool EnsurePlatformAccountForNavigation()
    {
        if (!platformAccountInitializationCompleted)
        {
            return false;
        }

        if (IsPlatformSignedIn())
        {
            return true;
        }

        ShowPlatformAuthenticationGate();
        return false;
    }

    private void ShowPlatformAuthenticationGate()
    {
        platformAuthenticationGateActive = true;
        if (platformLoadingActive)
        {
            HidePlatformLoading();
        }

        platformAccountView ??= new PlatformAccountView(platformContextProduct, platformDataCoordinator, platformNotificationService);
        SetPlatformNavigationEnabled(false);
        ShowPlatformPage("登录", platformAccountView, PlatformAccountButton);
    }

    /// <summary>
    /// Signed out, the gate is shown; signed in, navigation opens and the gate (or the first
    /// load) gives way to the library. An open product keeps its workspace either way.
    /// </summary>
    private void ApplyPlatformAuthenticationRequirement(PlatformDataSnapshot snapshot)
    {
        if (!platformMode || !platformAccountInitializationCompleted || snapshot == null
            || platformProductOpenInProgress || platformProductSessionCoordinator?.HasActiveSession == true)
        {
            return;
        }

        if (!snapshot.IsSignedIn)
        {
            ShowPlatformAuthenticationGate();
            return;
        }

        SetPlatformNavigationEnabled(true);
        if (platformAuthenticationGateActive || PageContentHost.Content == null)
        {
            ShowPlatformLibrary();
        }
        else if (platformLoadingActive)
        {
            HidePlatformLoading();
        }
    }

    private void PlatformDataCoordinator_OnSnapshotChanged(object sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() => ApplyPlatformAuthenticationRequirement(platformDataCoordinator?.Current)));
    }

    /// <summary>
    /// An entitlement change for the open product re-issues its ticket; a change during a refresh
    /// makes that refresh run once more.
    /// </summary>
    private void PlatformDataCoordinator_OnAccountAuthorizationChanged(object sender, PlatformAccountAuthorizationChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (licenseManager == null || platformProductSessionCoordinator?.HasActiveSession != true
                || !e.AffectsProduct(currentProduct?.Manifest?.ProductId))
            {
                return;
            }

            platformAccountAuthorizationGeneration++;
            if (platformAccountAuthorizationRefreshInProgress)
            {
                platformAccountAuthorizationRefreshPending = true;
                return;
            }

            _ = RefreshActivePlatformAuthorizationAfterAccountChangeAsync();
        }));
    }

    private void StartPlatformAccountStatePolling()
    {
        platformAccountStateTimer?.Stop();
        platformAccountStateTimer = new DispatcherTimer { Interval = PlatformAccountStatePollInterval };
        platformAccountStateTimer.Tick += (sender, e) => RequestPlatformAccountStateCheck(false);
        platformAccountStateTimer.Start();
    }

    /// <summary>
    /// One check runs at a time; a forced request made meanwhile runs once the check ends.
    /// </summary>
    private void RequestPlatformAccountStateCheck(bool forceNetworkRefresh)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => RequestPlatformAccountStateCheck(forceNetworkRefresh)));
            return;
        }

        if (platformDataCoordinator == null || !platformAccountInitializationCompleted)
        {
            return;
        }

        if (platformAccountStateCheckInProgress)
        {
            platformAccountStateForceCheckPending |= forceNetworkRefresh;
            return;
        }

        _ = RunPlatformAccountStateCheckAsync(forceNetworkRefresh);
    }

    private async Task RunPlatformAccountStateCheckAsync(bool forceNetworkRefresh)
    {
        platformAccountStateCheckInProgress = true;
        try
        {
            await platformDataCoordinator.CheckForAccountChangesAsync(forceNetworkRefresh).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            PlatformDiagnosticLog.WriteException("account.state_check_failed", exception, "The platform account state check failed.");
        }
        finally
        {
            platformAccountStateCheckInProgress = false;
            if (platformAccountStateForceCheckPending)
            {
                platformAccountStateForceCheckPending = false;
                RequestPlatformAccountStateCheck(true);
            }
        }
    }

    /// <summary>
    /// Hands the automatic licence check's re-issue to the UI thread, where the window's fields live.
    /// </summary>
    private Task<DesktopLicenseOperationResult> RefreshPlatformProductAuthorizationForAutomaticCheckAsync()
    {
        return Dispatcher.InvokeAsync(RefreshActivePlatformAuthorizationForLocalChangeAsync).Task.Unwrap();
    }

    private void PlatformUpdateCoordinator_OnStateChanged(object sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => PlatformUpdateCoordinator_OnStateChanged(sender, e)));
            return;
        }

        PlatformUpdateSnapshot snapshot = platformUpdateCoordinator?.Current;
        if (snapshot?.Stage == PlatformUpdateStage.Failed)
        {
            if (snapshot.ProductLaunchBlocked && !platformUpdateFailureNotified)
            {
                platformUpdateFailureNotified = true;
                platformNotificationService?.ShowWarning(snapshot.Message);
            }

            return;
        }

        platformUpdateFailureNotified = false;
        // During startup LoadPlatformCoreAsync acts on the check's outcome itself.
        if (snapshot?.Stage != PlatformUpdateStage.ReadyToRestart || !platformAccountInitializationCompleted)
        {
            return;
        }

        if (platformProductOpenInProgress || platformProductSessionCoordinator?.HasActiveSession == true)
        {
            platformUpdateCoordinator.WaitForActiveProductToExit();
            return;
        }

        TryApplyPreparedPlatformUpdate();
    }

    private void TryApplyPreparedPlatformUpdate()
    {
        if (platformUpdateApplyInProgress || platformUpdateRestartStarted)
        {
            return;
        }

        platformUpdateApplyInProgress = true;
        _ = ApplyPreparedPlatformUpdateAsync();
    }

    private static string ResolvePlatformUpdateProductBlockMessage(PlatformUpdateSnapshot snapshot)
    {
        return snapshot?.Stage switch
        {
            PlatformUpdateStage.WaitingForProductExit => "更新已准备完成，请先退出当前修改器",
            PlatformUpdateStage.ReadyToRestart or PlatformUpdateStage.Applying => "平台更新已准备完成，正在重启并安装更新。",
            PlatformUpdateStage.Failed => "平台需要更新后才能打开游戏，请在设置中重新尝试更新。",
            _ => "平台正在更新，请稍后再试。"
        };
    }

    private static string QuotePlatformArgument(string value)
    {
        // A trailing backslash is doubled so that it does not escape the closing quote.
        string text = value ?? string.Empty;
        return "\"" + (text.EndsWith("\\", StringComparison.Ordinal) ? text + "\\" : text) + "\"";
    }

    private void ShowPlatformLoading(string title, string status, double backdropOpacity, bool animate = true)
    {
        platformLoadingActive = true;
        PlatformLoadingTitleTextBlock.Text = title ?? string.Empty;
        PlatformLoadingStatusTextBlock.Text = status ?? string.Empty;
        PlatformLoadingBackdrop.Opacity = backdropOpacity;
        PlatformLoadingCircle.IsRunning = true;
        PlatformLoadingOverlay.Visibility = Visibility.Visible;
        TaskCompletionSource<bool> visibleSource = new TaskCompletionSource<bool>();
        platformLoadingVisibleSource = visibleSource;
        if (!animate || PlatformLoadingOverlay.Opacity >= 1)
        {
            PlatformLoadingOverlay.BeginAnimation(OpacityProperty, null);
            PlatformLoadingOverlay.Opacity = 1;
            visibleSource.TrySetResult(true);
            return;
        }

        DoubleAnimation fadeIn = new DoubleAnimation(1, PlatformLoadingFadeInDuration);
        fadeIn.Completed += (sender, e) => visibleSource.TrySetResult(true);
        PlatformLoadingOverlay.BeginAnimation(OpacityProperty, fadeIn);
    }

    private void HidePlatformLoading()
    {
        platformLoadingActive = false;
        platformLoadingVisibleSource?.TrySetResult(true);
        PlatformLoadingOverlay.BeginAnimation(OpacityProperty, null);
        PlatformLoadingOverlay.Opacity = 0;
        PlatformLoadingOverlay.Visibility = Visibility.Collapsed;
        PlatformLoadingCircle.IsRunning = false;
    }

    /// <summary>
    /// Fades the overlay out; if it is shown again meanwhile, it stays.
    /// </summary>
    private async Task HidePlatformLoadingAsync()
    {
        if (!platformLoadingActive)
        {
            return;
        }

        platformLoadingActive = false;
        TaskCompletionSource<bool> fadedSource = new TaskCompletionSource<bool>();
        DoubleAnimation fadeOut = new DoubleAnimation(0, PlatformLoadingFadeOutDuration);
        fadeOut.Completed += (sender, e) => fadedSource.TrySetResult(true);
        PlatformLoadingOverlay.BeginAnimation(OpacityProperty, fadeOut);
        await fadedSource.Task.ConfigureAwait(true);
        if (!platformLoadingActive)
        {
            HidePlatformLoading();
        }
    }

    private async Task WaitForPlatformLoadingVisibleAsync()
    {
        await (platformLoadingVisibleSource?.Task ?? Task.CompletedTask).ConfigureAwait(true);
        await WaitForPlatformLoadingFrameAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Returns after the dispatcher has run its pending render work.
    /// </summary>
    private async Task WaitForPlatformLoadingFrameAsync()
    {
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background).Task.ConfigureAwait(true);
    }

    private void ApplyShellBackground()
    {
        ShellBackgroundPreset preset = appearanceService?.SelectedPreset ?? ShellBackgroundPresetCatalog.DefaultPreset;
        preset.Palette.Apply(Application.Current?.Resources ?? Resources, preset.CreateBrush());
    }

    private void HandleAppearanceSelectedPresetChanged(object sender, EventArgs e)
    {
        if (ReferenceEquals(sender, appearanceService))
        {
            ApplyShellBackground();
        }
    }

    private void HandleShellStatusChanged(object sender, DesktopShellStatusSnapshot snapshot)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => HandleShellStatusChanged(sender, snapshot)));
            return;
        }

        if (!ReferenceEquals(sender, shellStatusStore) || snapshot == null)
        {
            return;
        }

        DesktopShellStatusSnapshot previous = appliedShellStatusSnapshot;
        appliedShellStatusSnapshot = snapshot;
        ApplyShellStatus(snapshot);
        platformProductSessionCoordinator?.UpdateAttachedProcessId(snapshot.AttachedProcessId);
        if (!string.Equals(appliedInitializationSummarySignature, snapshot.InitializationSummarySignature ?? string.Empty, StringComparison.Ordinal))
        {
            appliedInitializationSummarySignature = snapshot.InitializationSummarySignature ?? string.Empty;
            RefreshRuntimePages();
        }

        // The game closing under an open platform product ends the product session.
        if (platformMode && previous?.IsAttached == true && !snapshot.IsAttached && !snapshot.TargetProcessDetected
            && platformProductSessionCoordinator?.HasActiveSession == true
            && !platformUnexpectedDisconnectHandling && !platformProductExitInProgress && !platformProductOpenInProgress)
        {
            platformUnexpectedDisconnectHandling = true;
            HandlePlatformUnexpectedDisconnect();
        }
    }

    private void ApplyShellStatus(DesktopShellStatusSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return;
        }

        string message = snapshot.StatusMessage ?? string.Empty;
        string status = !snapshot.HostAvailable ? "连接失败"
            : message.Contains("权限不足", StringComparison.Ordinal) ? "需要权限"
            : snapshot.IsAttached && snapshot.InitializationReady ? "已连接"
            : snapshot.IsAttached && snapshot.InitializationFailed ? "部分可用"
            : snapshot.IsAttached || snapshot.TargetProcessDetected ? "正在连接"
            : "等待游戏";
        ConnectionStatusIndicator.Visibility = Visibility.Visible;
        ConnectionStatusIndicator.SetStatus(status);
        ConnectionStatusIndicator.ToolTip = message;
        if (status == "需要权限" && !administratorPermissionDialogShown)
        {
            administratorPermissionDialogShown = true;
            MessageBox.Show(this, message, "需要管理员权限", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Feature badges and locks come from the licence and the warm-up summary at build time, so a
    /// change rebuilds the shown page and marks the others for a rebuild when next shown.
    /// </summary>
    private void RefreshRuntimePages()
    {
        foreach (CachedRuntimePage cachedPage in runtimePageCache.Values.Where(page => !page.IsDisposed))
        {
            if (IsCurrentRuntimePage(cachedPage))
            {
                RenderRuntimePage(cachedPage, UiLayoutRuntimeRefreshScope.FullPage);
            }
            else
            {
                cachedPage.MarkPendingRefresh(UiLayoutRuntimeRefreshScope.FullPage);
            }
        }
    }

    /// <summary>
    /// A licence change the host has not seen yet is prewarmed into it, or withdrawn from it when
    /// no usable ticket is left.
    /// </summary>
    private void HandleLicenseStateChanged(object sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => HandleLicenseStateChanged(sender, e)));
            return;
        }

        DesktopLicenseManager manager = licenseManager;
        if (manager == null || !ReferenceEquals(sender, manager))
        {
            return;
        }

        appliedLicenseSnapshot = manager.Current;
        HostLicenseContextDto context = manager.CreateHostLicenseContext();
        string signature = BuildLicensePrewarmSignature(context);
        bool runtimePassUsable = IsRuntimePassUsable(context);
        if (string.Equals(signature, appliedLicensePrewarmSignature, StringComparison.Ordinal) && runtimePassUsable == appliedLicenseRuntimePassUsable)
        {
            return;
        }

        appliedLicensePrewarmSignature = signature;
        appliedLicenseRuntimePassUsable = runtimePassUsable;
        if (hostInteractionService != null)
        {
            _ = manager.Current.HasUsableTicket
                ? hostInteractionService.PrewarmLicenseContextAsync()
                : hostInteractionService.InvalidateLicenseContextAsync();
        }

        RefreshRuntimePages();
        _ = StartUserRequestUnreadPolling();
    }

    private static string BuildLicensePrewarmSignature(HostLicenseContextDto context)
    {
        if (context == null)
        {
            return string.Empty;
        }

        string ticketHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(context.SignedTicketJson ?? string.Empty)));
        return string.Join(
            "|",
            context.LicenseStatus,
            context.DeviceBindingScope,
            context.ExpiresAtUtc?.ToString("O") ?? string.Empty,
            string.Join(",", (context.GrantedLicenseGates ?? new List<string>()).OrderBy(gate => gate, StringComparer.OrdinalIgnoreCase)),
            context.TicketSignatureValid,
            context.RuntimePassId,
            ticketHash);
    }

    private static bool IsRuntimePassUsable(HostLicenseContextDto context)
    {
        return context != null && (!context.RuntimePassRequired || !string.IsNullOrWhiteSpace(context.RuntimePassJson));
    }

    private void StartSettingsContentPrefetch(DesktopSettingsContentCache cache, DesktopLicenseSnapshot licenseSnapshot)
    {
        if (cache != null)
        {
            _ = cache.PrefetchAsync(licenseSnapshot);
        }
    }

    /// <summary>
    /// Checks two seconds after start and then hourly while automatic checks are on; a newer
    /// release the user has not seen lights the settings dot and is announced once.
    /// </summary>
    private void StartAutomaticUpdateChecks(DesktopUpdateService service)
    {
        updateCheckCancellation?.Cancel();
        if (service == null || !service.AutomaticCheckEnabled)
        {
            return;
        }

        updateCheckCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = updateCheckCancellation.Token;
        _ = RunAutomaticUpdateChecksAsync(service, cancellationToken);
    }

    private async Task RunAutomaticUpdateChecksAsync(DesktopUpdateService service, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(AutomaticUpdateInitialDelay, cancellationToken).ConfigureAwait(true);
            while (!cancellationToken.IsCancellationRequested)
            {
                DesktopUpdateCheckResult result = await service.CheckAsync().ConfigureAwait(true);
                if (cancellationToken.IsCancellationRequested || !ReferenceEquals(service, updateService))
                {
                    return;
                }

                if (result.Success)
                {
                    cachedUpdateResult = result;
                    service.MarkCheckCompleted(result, DateTimeOffset.UtcNow);
                    updateHasUnread = result.UpdateAvailable && service.HasUnseenUpdate(result);
                    ApplySettingsUnreadDot();
                    if (result.UpdateAvailable && service.ShouldPromptForUpdate(result))
                    {
                        service.MarkPromptedUpdate(result, DateTimeOffset.UtcNow);
                        notificationService?.ShowSuccess($"发现新版本 v{result.LatestVersion}，可在设置中查看。");
                    }
                }
                else
                {
                    service.MarkAutomaticCheckCompleted(DateTimeOffset.UtcNow);
                }

                await Task.Delay(AutomaticUpdateCheckInterval, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void ApplySettingsUnreadDot()
    {
        SidebarCard.HasSettingsUnread = updateHasUnread || userRequestHasUnread;
    }

    private void ApplyUserRequestUnreadResult(DesktopUserRequestUnreadResult result)
    {
        if (result?.Success != true)
        {
            return;
        }

        userRequestHasUnread = result.UnreadCount > 0;
        ApplySettingsUnreadDot();
    }

    private void MainWindow_OnActivated(object sender, EventArgs e)
    {
        if (platformMode)
        {
            RequestPlatformAccountStateCheck(false);
            return;
        }

        if (DateTime.UtcNow - lastUserRequestUnreadForegroundCheckUtc >= UserRequestUnreadForegroundThrottle)
        {
            lastUserRequestUnreadForegroundCheckUtc = DateTime.UtcNow;
            _ = StartUserRequestUnreadPolling();
        }
    }

    /// <summary>
    /// Opens, or brings forward, the product's settings window on the given page. Activation and
    /// the entitlement check go through the platform account.
    /// </summary>
    private void OpenSettingsWindow(LicenseSettingsPage page)
    {
        if (licenseManager == null)
        {
            return;
        }

        if (settingsWindow == null)
        {
            settingsWindow = new LicenseSettingsWindow(
                ResolveProductWindowTitle(currentProduct),
                licenseManager,
                updateService,
                settingsContentCache,
                PlatformProductSettingsPages,
                ProcessPlatformActivationAsync,
                RefreshPlatformEntitlementsAndAuthorizeAsync)
            {
                Owner = this
            };
            settingsWindow.UpdatesSeen += (sender, e) =>
            {
                updateHasUnread = false;
                ApplySettingsUnreadDot();
            };
            settingsWindow.Closed += (sender, e) => settingsWindow = null;
            settingsWindow.Show();
        }

        settingsWindow.Activate();
        settingsWindow.ShowPage(page);
    }
}
