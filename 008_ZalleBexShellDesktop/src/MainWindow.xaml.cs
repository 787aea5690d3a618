/*
 * Warms up the current product's cached runtime pages in the background, reacts to a lost game
 * connection, checks sign-in state and builds sidebar navigation entries.
 * RunIdleRuntimePagePrewarmAsync sorts the product's pages so editor pages come first, then
 * catalog-backed pages, then the rest. It hands each page to PrewarmRuntimePageAsync through the
 * dispatcher, one page at a time. That method claims the page's CachedRuntimePage with
 * TryBeginIdlePrewarm, prepares any split-layout right editor, and preloads data only for pages
 * without a catalog id. EndIdlePrewarm always runs afterwards, so each page is warmed at most once
 * and the work stops as soon as the token is cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using ZalleBex.Contracts.Products;
using ZalleBex.HostClient;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Controls;
using ZalleBex.Shell.Desktop.GameLibrary;
using ZalleBex.Shell.Desktop.Licensing;
using ZalleBex.Shell.Desktop.Platform;
using ZalleBex.Shell.Desktop.Requests;
using ZalleBex.Shell.Desktop.Rendering;
using ZalleBex.Shell.Desktop.Runtime;
using ZalleBex.Shell.Desktop.Updates;
using HandyControl.Controls;
using HandyControl.Data;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfContextMenu = System.Windows.Controls.ContextMenu;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfPoint = System.Windows.Point;

namespace ZalleBex.Shell.Desktop;

public partial class MainWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// Fixed durations for the platform loading fades and holds; the minimum visible time on exit
    /// is exactly twice the 160 ms fade length.
    /// </summary>
    private static readonly TimeSpan PlatformLoadingFadeInDuration = TimeSpan.FromMilliseconds(160);
    private static readonly TimeSpan PlatformLoadingFadeOutDuration = TimeSpan.FromMilliseconds(160);
    private static readonly TimeSpan PlatformExitMinimumVisibleDuration = TimeSpan.FromMilliseconds(320);
    private static readonly TimeSpan PlatformUpdateRestartHoldDuration = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Settings pages shown for platform products, in this display order.
    /// </summary>
    private static readonly LicenseSettingsPage[] PlatformProductSettingsPages =
    {
        LicenseSettingsPage.Activation,
        LicenseSettingsPage.Updates,
        LicenseSettingsPage.VideoTutorial,
        LicenseSettingsPage.Donation
    };
    /// <summary>
    /// Update and request-poll timings: the first automatic check comes after 2 seconds and then
    /// repeats hourly, unread requests are polled every 5 minutes, and foreground polls are
    /// throttled to one per 30 seconds.
    /// </summary>
    private static readonly TimeSpan AutomaticUpdateInitialDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AutomaticUpdateCheckInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan UserRequestUnreadPollInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan UserRequestUnreadForegroundThrottle = TimeSpan.FromSeconds(30);


    /// <summary>
    /// Does nothing when the product has no page list; otherwise it awaits each page in turn, so at
    /// most one page is being warmed at any moment.
    /// </summary>
    private async Task RunIdleRuntimePagePrewarmAsync(CancellationToken cancellationToken)
    {
        if (currentProduct?.Layout?.Pages == null)
        {
            return;
        }

        // When no page is current, the empty id is used, so no page with a real id is filtered
        // out.
        var activePageId = currentCachedRuntimePage?.PageId ?? string.Empty;
        // Sorting is by priority 0, 1, 2 and then by original position; for example pages [A
        // plain, B with a catalog id, C containing "protagonist-editor"] become C, B, A.
        var pages = currentProduct.Layout.Pages
            .Select((page, index) => new { Page = page, Index = index })
            .Where(item => item.Page != null &&
                           !string.Equals(item.Page.PageId, activePageId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => ResolveRuntimePrewarmPriority(item.Page))
            .ThenBy(item => item.Index)
            .Select(item => item.Page)
            .ToList();
        // Because the list is already sorted, the first priorityPageCount entries are exactly the
        // editor pages.
        var priorityPageCount = pages.Count(IsPriorityRuntimeEditorPrewarmPage);
        var pageIndex = 0;

        foreach (var page in pages)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Editor pages are queued at Background priority, which runs ahead of ContextIdle, so
            // they warm sooner; the rest wait until the dispatcher is idle.
            var priority = pageIndex < priorityPageCount
                ? System.Windows.Threading.DispatcherPriority.Background
                : System.Windows.Threading.DispatcherPriority.ContextIdle;
            try
            {
                // InvokeAsync yields a DispatcherOperation whose result is the prewarm Task. The
                // outer await gets that Task and the inner await waits for it to finish.
                // ConfigureAwait(true) keeps the continuation on the UI thread.
                await (await Dispatcher.InvokeAsync(
                        () => PrewarmRuntimePageAsync(page, cancellationToken),
                        priority,
                        cancellationToken)
                    .Task
                    .ConfigureAwait(true)).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation caused by this token ends the loop quietly; any other
                // OperationCanceledException still propagates.
                return;
            }

            pageIndex++;
            // Yielding between pages lets other queued dispatcher work run before the next page is
            // queued.
            await Task.Yield();
        }
    }

    /// <summary>
    /// Ranks pages for prewarm order: 0 for editor pages, 1 for pages with a catalog id, 2 for all
    /// others, including null.
    /// </summary>
    private static int ResolveRuntimePrewarmPriority(ProductPageDefinition? page)
    {
        if (IsPriorityRuntimeEditorPrewarmPage(page))
        {
            return 0;
        }

        if (!string.IsNullOrWhiteSpace(page?.DynamicCatalogId))
        {
            return 1;
        }

        return 2;
    }

    /// <summary>
    /// Matches by case-insensitive substring, so a page id such as "main-protagonist-editor-v2"
    /// also counts; any one of the three fields is enough.
    /// </summary>
    private static bool IsPriorityRuntimeEditorPrewarmPage(ProductPageDefinition? page)
    {
        var pageId = page?.PageId ?? string.Empty;
        var featureGroupId = page?.FeatureGroupId ?? string.Empty;
        var dynamicCatalogId = page?.DynamicCatalogId ?? string.Empty;
        return ContainsPrewarmToken(pageId, "protagonist-editor") ||
               ContainsPrewarmToken(featureGroupId, "protagonist-editor") ||
               ContainsPrewarmToken(dynamicCatalogId, "roles.editable") ||
               ContainsPrewarmToken(dynamicCatalogId, "role.editor");
    }

    /// <summary>
    /// Returns false when either string is null or blank, so missing page fields never match.
    /// </summary>
    private static bool ContainsPrewarmToken(string source, string token)
    {
        return !string.IsNullOrWhiteSpace(source) &&
               !string.IsNullOrWhiteSpace(token) &&
               source.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Must run on the UI thread, because it touches cached page visuals; it returns early on a
    /// null page, a missing product or a cancelled token.
    /// </summary>
    private async Task PrewarmRuntimePageAsync(ProductPageDefinition? page, CancellationToken cancellationToken)
    {
        if (page is null || currentProduct is null || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        var cachedPage = TryGetCachedRuntimePage(page);
        // Skips pages that are not cached or have no controller, the page currently shown, and
        // pages already warmed or being warmed. The claim made by TryBeginIdlePrewarm must be
        // paired with the EndIdlePrewarm call below.
        if (cachedPage?.Controller is null ||
            IsCurrentRuntimePage(cachedPage) ||
            !cachedPage.TryBeginIdlePrewarm())
        {
            return;
        }

        try
        {
            // Only split-layout pages have a right editor to build in advance.
            if (cachedPage.WorkspaceSplitRenderState is not null)
            {
                PrepareWorkspaceRightEditorContent(cachedPage);
            }

            // Pages with a catalog id get only their visual preparation, not a data preload.
            if (ShouldPreloadRuntimeDataDuringPagePrewarm(page))
            {
                await PreloadCachedRuntimePageDataAsync(cachedPage, cancellationToken)
                    .ConfigureAwait(true);
            }
        }
        finally
        {
            // Runs even if preparation throws, so the in-progress flag is cleared and the page is
            // marked done instead of staying claimed.
            cachedPage.EndIdlePrewarm();
        }
    }

    /// <summary>
    /// True only for a non-null page whose DynamicCatalogId is null or blank.
    /// </summary>
    private static bool ShouldPreloadRuntimeDataDuringPagePrewarm(ProductPageDefinition? page)
    {
        return page is not null && string.IsNullOrWhiteSpace(page.DynamicCatalogId);
    }

    /// <summary>
    /// Re-checks disposal and cancellation because the page may have been disposed while earlier
    /// work was awaited. Every exception is swallowed so that one page's preload cannot end the
    /// prewarm loop.
    /// </summary>
    private async Task PreloadCachedRuntimePageDataAsync(
        CachedRuntimePage cachedPage,
        CancellationToken cancellationToken)
    {
        if (cachedPage?.Controller is null || cachedPage.IsDisposed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            await cachedPage.Controller.PreloadRuntimeDataAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Closes the product session, clears its token and shows a warning to the user. The handling
    /// flag is reset in finally, so a later disconnect can be handled even if closing throws.
    /// </summary>
    private void HandlePlatformUnexpectedDisconnect()
    {
        try
        {
            ClosePlatformProductSession(forceLibrary: true);
            platformNotificationService?.ShowWarning("游戏连接已中断，请重启游戏后再使用。");
        }
        finally
        {
            platformUnexpectedDisconnectHandling = false;
        }
    }

    private bool IsPlatformSignedIn()
    {
        // False when the coordinator or its current state is missing; only an explicit true counts
        // as signed in.
        return platformDataCoordinator?.Current?.IsSignedIn == true;
    }

    private void RefreshPlatformAccountState()
    {
        // Always forces a fresh check rather than reusing cached account state.
        RequestPlatformAccountStateCheck(forceNetworkRefresh: true);
    }


    private ShellNavigationItem CreateShellNavigationItem(ProductTabDefinition tab)
    {
        // Requires currentProduct to be set, since its Layout is dereferenced without a null
        // check.
        return new ShellNavigationItem(tab, ShellNavigationIconRegistry.Resolve(currentProduct.Layout, tab));
    }

    /// <summary>
    /// Holds the grid hosts and component definitions of a page split into left and right panes;
    /// CachedRuntimePage clears these hosts when it is disposed or its right content is
    /// invalidated.
    /// </summary>
    private sealed class WorkspaceSplitRenderState
    {
        public WorkspaceSplitRenderState(
            Grid rootHost,
            Grid leftHost,
            Grid rightHost,
            UiComponentDefinition? leftComponent,
            UiComponentDefinition? rightComponent)
        {
            RootHost = rootHost;
            LeftHost = leftHost;
            RightHost = rightHost;
            LeftComponent = leftComponent;
            RightComponent = rightComponent;
        }

        public Grid RootHost { get; }
        public Grid LeftHost { get; }
        public Grid RightHost { get; }
        public UiComponentDefinition? LeftComponent { get; }
        public UiComponentDefinition? RightComponent { get; }
    }

    private sealed class ShellNavigationItem
    {
        public ShellNavigationItem(ProductTabDefinition tab, Geometry iconGeometry)
        {
            Tab = tab;
            IconGeometry = iconGeometry ?? Geometry.Empty;
            // The title falls back to the PageId, then to an empty string.
            Title = !string.IsNullOrWhiteSpace(tab?.Title) ? tab!.Title : tab?.PageId ?? string.Empty;
            // For example, a PageId of "Role Editor!" gives "Nav_Role_Editor"; with no PageId, the
            // title is normalized instead.
            AutomationId = $"Nav_{Normalize(tab?.PageId ?? Title)}";
        }

        public ProductTabDefinition Tab { get; }
        public Geometry IconGeometry { get; }
        public string Title { get; }
        public string AutomationId { get; }

        /// <summary>
        /// Keeps ASCII letters and digits and turns each run of other characters into one
        /// underscore; returns "item" when nothing usable remains.
        /// </summary>
        private static string Normalize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "item";
            }

            var rawValue = value.Trim();
            var chars = new char[rawValue.Length];
            var count = 0;
            var previousUnderscore = false;
            foreach (var ch in rawValue)
            {
                if (ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9')
                {
                    chars[count++] = ch;
                    previousUnderscore = false;
                    continue;
                }

                // Leading separators are dropped, and repeated separators collapse into the
                // underscore already written.
                if (count == 0 || previousUnderscore)
                {
                    continue;
                }

                chars[count++] = '_';
                previousUnderscore = true;
            }

            // Trims the trailing underscore left by a final separator, as with the "!" in "Role
            // Editor!".
            var normalized = new string(chars, 0, count).Trim('_');
            return string.IsNullOrWhiteSpace(normalized) ? "item" : normalized;
        }
    }

    /// <summary>
    /// Holds a rendered page with its controller, its hosts and its lifecycle flags; each Try
    /// method claims a step once, and after Dispose every mutator returns without doing anything.
    /// </summary>
    private sealed class CachedRuntimePage
    {
        /// <summary>
        /// Together with pendingRefreshScope, this records one merged refresh request that is
        /// waiting to be applied.
        /// </summary>
        private bool hasPendingRefresh;
        private UiLayoutRuntimeRefreshScope pendingRefreshScope;

        public CachedRuntimePage(
            string pageId,
            ProductPageDefinition page,
            UiPageLayoutDefinition layout,
            UiLayoutRuntimePageController controller,
            Grid contentContainer,
            WorkspaceSplitRenderState? workspaceSplitRenderState)
        {
            PageId = pageId ?? string.Empty;
            Page = page;
            Layout = layout;
            Controller = controller;
            ContentContainer = contentContainer;
            WorkspaceSplitRenderState = workspaceSplitRenderState;
        }

        public string PageId { get; }
        public ProductPageDefinition? Page { get; private set; }
        public UiPageLayoutDefinition? Layout { get; private set; }
        public UiLayoutRuntimePageController? Controller { get; private set; }
        public Grid? ContentContainer { get; private set; }
        public WorkspaceSplitRenderState? WorkspaceSplitRenderState { get; private set; }
        public Action<UiLayoutRuntimeRefreshScope>? RebuildHandler { get; set; }
        public Action<UiWindowRightDrawerRequest>? DrawerHandler { get; set; }
        public bool InitialRenderCompleted { get; private set; }
        public bool RuntimeInitializationInProgress { get; private set; }
        public bool RuntimeInitializationCompleted { get; private set; }
        public bool WorkspaceEditorMaterialized { get; private set; }
        public bool WorkspaceEditorMaterializationScheduled { get; private set; }
        public FrameworkElement? PreparedWorkspaceRightContent { get; private set; }
        public bool IdlePrewarmCompleted { get; private set; }
        public bool IdlePrewarmInProgress { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Calling it again does nothing. It disposes the controller, detaches all hosted children
        /// and drops references so the page's visuals can be released.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            Controller?.Dispose();
            PreparedWorkspaceRightContent = null;
            WorkspaceSplitRenderState?.LeftHost?.Children.Clear();
            WorkspaceSplitRenderState?.RightHost?.Children.Clear();
            WorkspaceSplitRenderState?.RootHost?.Children.Clear();
            ContentContainer?.Children.Clear();
            RebuildHandler = null;
            DrawerHandler = null;
            Page = null;
            Layout = null;
            Controller = null;
            ContentContainer = null;
            WorkspaceSplitRenderState = null;
        }

        /// <summary>
        /// Passing false keeps a refresh that was queued while the render was in progress.
        /// </summary>
        public void MarkInitialRenderCompleted(bool clearPendingRefresh = true)
        {
            if (IsDisposed)
            {
                return;
            }

            InitialRenderCompleted = true;
            if (clearPendingRefresh)
            {
                hasPendingRefresh = false;
            }
        }

        public bool TryBeginRuntimeInitialization()
        {
            if (IsDisposed || RuntimeInitializationInProgress)
            {
                return false;
            }

            RuntimeInitializationInProgress = true;
            return true;
        }

        /// <summary>
        /// Always clears the in-progress flag, but marks the initialization completed only while
        /// the page is still alive.
        /// </summary>
        public void EndRuntimeInitialization()
        {
            RuntimeInitializationInProgress = false;
            if (IsDisposed)
            {
                return;
            }

            RuntimeInitializationCompleted = true;
        }

        /// <summary>
        /// Succeeds at most once until StorePreparedWorkspaceRightContent or
        /// ClearWorkspaceEditorMaterializationSchedule resets the schedule.
        /// </summary>
        public bool TryScheduleWorkspaceEditorMaterialization()
        {
            if (IsDisposed || WorkspaceEditorMaterialized || WorkspaceEditorMaterializationScheduled)
            {
                return false;
            }

            WorkspaceEditorMaterializationScheduled = true;
            return true;
        }

        public void StorePreparedWorkspaceRightContent(FrameworkElement? content)
        {
            if (IsDisposed)
            {
                return;
            }

            PreparedWorkspaceRightContent = content;
            // Storing null counts as not materialized, so materialization can be scheduled again.
            WorkspaceEditorMaterialized = content is not null;
            WorkspaceEditorMaterializationScheduled = false;
        }

        /// <summary>
        /// Also clears the right host's children, so stale editor visuals are not shown; after
        /// Dispose the host is null and only the flags change.
        /// </summary>
        public void InvalidatePreparedWorkspaceRightContent()
        {
            PreparedWorkspaceRightContent = null;
            WorkspaceEditorMaterialized = false;
            WorkspaceEditorMaterializationScheduled = false;
            WorkspaceSplitRenderState?.RightHost?.Children.Clear();
        }

        public void ClearWorkspaceEditorMaterializationSchedule()
        {
            WorkspaceEditorMaterializationScheduled = false;
        }

        /// <summary>
        /// Allows one prewarm per page lifetime: once EndIdlePrewarm marks it completed, later
        /// calls return false.
        /// </summary>
        public bool TryBeginIdlePrewarm()
        {
            if (IsDisposed || IdlePrewarmCompleted || IdlePrewarmInProgress)
            {
                return false;
            }

            IdlePrewarmInProgress = true;
            return true;
        }

        public void EndIdlePrewarm()
        {
            IdlePrewarmInProgress = false;
            if (IsDisposed)
            {
                return;
            }

            IdlePrewarmCompleted = true;
        }

        /// <summary>
        /// Merges requests so FullPage wins, and otherwise the first scope is kept. For example, X
        /// then FullPage gives FullPage, FullPage then X stays FullPage, and X then Y stays X.
        /// </summary>
        public void MarkPendingRefresh(UiLayoutRuntimeRefreshScope refreshScope)
        {
            if (IsDisposed)
            {
                return;
            }

            if (refreshScope == UiLayoutRuntimeRefreshScope.FullPage)
            {
                pendingRefreshScope = UiLayoutRuntimeRefreshScope.FullPage;
            }
            else if (!hasPendingRefresh)
            {
                pendingRefreshScope = refreshScope;
            }

            hasPendingRefresh = true;
        }

        public bool TryConsumePendingRefresh(out UiLayoutRuntimeRefreshScope refreshScope)
        {
            // The out value is set even when false is returned, so callers must check the result
            // first.
            refreshScope = pendingRefreshScope;
            if (IsDisposed || !hasPendingRefresh)
            {
                return false;
            }

            hasPendingRefresh = false;
            // Resets to FullPage after consuming; the next partial request overwrites this because
            // hasPendingRefresh is false again.
            pendingRefreshScope = UiLayoutRuntimeRefreshScope.FullPage;
            return true;
        }
    }
}
