/*
 * Shows the products from the coordinator's current snapshot as a card grid, plus a small store
 * for remembered sign-in details. Each snapshot, whether it comes on load or from the
 * coordinator's SnapshotChanged event, rebuilds the owned and favourite id sets. The search box,
 * filter buttons, sort box and collection mode all rerun one filter pass. That pass refills the
 * bound collection in place and rewrites the status line and empty-state text. The grid size is
 * recomputed from the viewport width. The login store keeps its JSON encrypted with the Windows
 * data protection API under the current user, and wipes the file when it cannot be read back as
 * valid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.GameLibrary;

namespace ZalleBex.Shell.Desktop.Platform
{
    public partial class PlatformLibraryView : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Width per column, margin included, used to decide how many columns fit.
        /// </summary>
        private const double GridTargetCellWidth = 244d;
        /// <summary>
        /// Sum of the card template's Margin="6" on both sides, so it is taken off each column to
        /// get the card width.
        /// </summary>
        private const double GridCardMargin = 12d;
        /// <summary>
        /// Width kept free at the right edge before the columns are laid out.
        /// </summary>
        private const double GridRightReserve = 10d;

        /// <summary>
        /// Icons are resolved once per instance and reach the XAML through DataContext, which is
        /// set to this view.
        /// </summary>
        public Geometry SearchIconGeometry { get; } = ShellNavigationIconRegistry.ResolveIcon("Search");
        public Geometry RefreshIconGeometry { get; } = ShellNavigationIconRegistry.ResolveIcon("RefreshCw");
        public Geometry FavoriteIconGeometry { get; } = ShellNavigationIconRegistry.ResolveIcon("Star");
        public Geometry EmptyIconGeometry { get; } = ShellNavigationIconRegistry.ResolveIcon("LibraryBig");

        private readonly PlatformDataCoordinator dataCoordinator;
        private readonly DesktopNotificationService notificationService;
        /// <summary>
        /// Set once as the ItemsSource; filtering clears and refills it rather than replacing it,
        /// so the binding never changes.
        /// </summary>
        private readonly ObservableCollection<GameLibraryProduct> visibleProducts = new ObservableCollection<GameLibraryProduct>();
        private PlatformDataSnapshot snapshot;
        private IReadOnlyList<GameLibraryProduct> products = Array.Empty<GameLibraryProduct>();
        /// <summary>
        /// Ids of products the signed-in account owns, rebuilt from every snapshot; used by the
        /// MyGames collection mode.
        /// </summary>
        private HashSet<string> accountProductIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> favoriteProductIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private double cardHeight = 140d;
        private int gridColumnCount = 4;
        /// <summary>
        /// True between Loaded and Unloaded; a mode change while unloaded is only stored and takes
        /// effect through the next Loaded.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Viewport width last used for the grid, so that plain scrolling does not redo the layout
        /// sums.
        /// </summary>
        private double lastGridViewportWidth;
        private PlatformLibraryCollectionMode collectionMode;

        internal PlatformLibraryView(PlatformDataCoordinator dataCoordinator, DesktopNotificationService notificationService)
        {
            // Must run first; events raised while the XAML is built reach ApplyFilters, which
            // returns early because later elements do not exist yet.
            InitializeComponent();
            DataContext = this;
            this.dataCoordinator = dataCoordinator ?? throw new ArgumentNullException(nameof(dataCoordinator));
            this.notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            ProductsItemsControl.ItemsSource = visibleProducts;
            this.dataCoordinator.SnapshotChanged += DataCoordinator_OnSnapshotChanged;
            Loaded += PlatformLibraryView_OnLoaded;
            Unloaded += PlatformLibraryView_OnUnloaded;
        }

        public event EventHandler<PlatformProductOpenRequestedEventArgs> ProductOpenRequested;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Bound by each card through a RelativeSource lookup; changes under half a pixel are
        /// ignored, so no change notice is raised for them.
        /// </summary>
        public double CardHeight
        {
            get => cardHeight;
            private set
            {
                if (Math.Abs(cardHeight - value) < 0.5)
                {
                    return;
                }

                cardHeight = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Bound to the UniformGrid's Columns; it is only raised when the count actually changes.
        /// </summary>
        public int GridColumnCount
        {
            get => gridColumnCount;
            private set
            {
                if (gridColumnCount == value)
                {
                    return;
                }

                gridColumnCount = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A repeat of the current mode does nothing, so the list is not rebuilt and the scroll
        /// position is not reset.
        /// </summary>
        internal void SetCollectionMode(PlatformLibraryCollectionMode mode)
        {
            if (collectionMode == mode)
            {
                return;
            }

            collectionMode = mode;
            if (loaded)
            {
                ApplyFilters();
            }
        }

        public void SetProductLoading(string productId, bool isLoading, string message)
        {
            ProductsItemsControl.IsEnabled = !isLoading;
        }

        /// <summary>
        /// Looks up the display name case-insensitively; an unknown id gives a warning with no name
        /// prefix, and a null message becomes empty.
        /// </summary>
        public void ShowProductMessage(string productId, string message)
        {
            var product = products.FirstOrDefault(item => string.Equals(item.ProductId, productId, StringComparison.OrdinalIgnoreCase));
            var prefix = string.IsNullOrWhiteSpace(product?.DisplayName) ? string.Empty : product.DisplayName + "：";
            notificationService.ShowWarning(prefix + (message ?? string.Empty));
        }

        /// <summary>
        /// WPF can raise Loaded more than once; the flag makes each load apply the current snapshot
        /// only once.
        /// </summary>
        private void PlatformLibraryView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (loaded)
            {
                return;
            }

            loaded = true;
            ApplySnapshot(dataCoordinator.Current);
        }

        private void PlatformLibraryView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            loaded = false;
        }

        /// <summary>
        /// The event can come from a worker thread, so the work is queued to the UI thread. The
        /// queued call reads Current when it runs, so it applies the newest snapshot, not the one
        /// from the moment of the event.
        /// </summary>
        private void DataCoordinator_OnSnapshotChanged(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ApplySnapshot(dataCoordinator.Current);
                }));
                return;
            }

            ApplySnapshot(dataCoordinator.Current);
        }

        /// <summary>
        /// A null argument falls back to the coordinator's current snapshot. The id sets are
        /// rebuilt with case-insensitive comparers, so ids that differ only in case match.
        /// </summary>
        private void ApplySnapshot(PlatformDataSnapshot value)
        {
            snapshot = value ?? dataCoordinator.Current;
            products = snapshot.Products;
            accountProductIds = new HashSet<string>(
                snapshot.AccountLibrary.Select(item => item.ProductId),
                StringComparer.OrdinalIgnoreCase);
            favoriteProductIds = new HashSet<string>(
                snapshot.FavoriteProductIds,
                StringComparer.OrdinalIgnoreCase);
            foreach (var product in products)
            {
                // Writes the favourite state onto the shared product objects, so the star toggles
                // show the snapshot's state after every sync.
                product.IsFavorite = favoriteProductIds.Contains(product.ProductId);
            }

            ApplyFilters();
        }

        private void SearchTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Checked fires only on the newly selected radio button of the group, so a switch filters
        /// once; the IsChecked test also skips any call where the sender is not checked.
        /// </summary>
        private void FilterButton_OnChecked(object sender, RoutedEventArgs e)
        {
            var toggle = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (toggle == null || toggle.IsChecked != true)
            {
                return;
            }

            ApplyFilters();
        }

        private void SortComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// The button stays disabled until the refresh ends, which stops refreshes from
        /// overlapping.
        /// </summary>
        private async void RefreshButton_OnClick(object sender, RoutedEventArgs e)
        {
            RefreshButton.IsEnabled = false;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which is needed to touch the
                // button and show notices after the await.
                await dataCoordinator.RefreshAsync().ConfigureAwait(true);
                var refreshed = dataCoordinator.Current;
                if (refreshed?.CatalogAvailability == PlatformCatalogAvailability.Unavailable)
                {
                    notificationService.ShowError(string.IsNullOrWhiteSpace(refreshed.CatalogMessage)
                        ? "游戏库暂时无法同步，请稍后重试。"
                        : refreshed.CatalogMessage);
                }
                else
                {
                    notificationService.ShowSuccess("游戏库已刷新。");
                }
            }
            catch
            {
                notificationService.ShowError("游戏库刷新失败，请稍后重试。");
            }
            finally
            {
                RefreshButton.IsEnabled = true;
            }
        }

        private void ProductCard_OnClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is GameLibraryProduct product)
            {
                ProductOpenRequested?.Invoke(this, new PlatformProductOpenRequestedEventArgs(product.ProductId, product.DisplayName));
            }
        }

        /// <summary>
        /// By the time Click fires, the toggle has already flipped and its TwoWay binding has
        /// pushed the new value into IsFavorite.
        /// </summary>
        private async void FavoriteButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Primitives.ToggleButton toggle) ||
                !(toggle.DataContext is GameLibraryProduct product))
            {
                return;
            }

            // The value the user just asked for; on failure it is reversed, so the star goes back
            // to its old state.
            var requestedValue = product.IsFavorite;
            try
            {
                var result = await dataCoordinator.SetFavoriteAsync(product.ProductId, requestedValue).ConfigureAwait(true);
                if (!result.Success)
                {
                    // Only the product flag is reverted; favoriteProductIds changes only when the
                    // next snapshot is applied.
                    product.IsFavorite = !requestedValue;
                    ShowProductMessage(product.ProductId, result.Message);
                }
                else
                {
                    notificationService.ShowSuccess(requestedValue ? "已添加到收藏。" : "已取消收藏。");
                }
            }
            catch
            {
                product.IsFavorite = !requestedValue;
                notificationService.ShowError("收藏操作失败，请稍后重试。");
            }

            e.Handled = true;
        }

        /// <summary>
        /// Before the first layout ViewportWidth is 0, so the control's new outer width is used
        /// instead.
        /// </summary>
        private void LibraryScrollViewer_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateGridMetrics(LibraryScrollViewer.ViewportWidth > 0 ? LibraryScrollViewer.ViewportWidth : e.NewSize.Width);
        }

        /// <summary>
        /// The viewport can narrow when a vertical scrollbar appears while the outer size stays the
        /// same, so width changes are caught here too; pure scrolling is skipped by the half-pixel
        /// check.
        /// </summary>
        private void LibraryScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (Math.Abs(e.ViewportWidth - lastGridViewportWidth) >= 0.5)
            {
                UpdateGridMetrics(e.ViewportWidth);
            }
        }

        /// <summary>
        /// Worked example: viewport 1000 gives safeWidth 990, (990+12)/244 = 4.1, so 4 columns.
        /// Card width is 990/4 - 12 = 235.5, and the 16:9 height is 132.47, which rounds to 132. A
        /// 150-wide viewport is raised to 180 and gives 0 columns, clamped to 1, with card height
        /// 101.
        /// </summary>
        private void UpdateGridMetrics(double viewportWidth)
        {
            if (double.IsNaN(viewportWidth) || double.IsInfinity(viewportWidth) || viewportWidth <= 0)
            {
                return;
            }

            lastGridViewportWidth = viewportWidth;
            var safeWidth = Math.Max(180d, viewportWidth - GridRightReserve);
            var preferredColumnCount = (int)Math.Floor((safeWidth + GridCardMargin) / GridTargetCellWidth);
            // Columns are held between 1 and 6 whatever the width.
            GridColumnCount = Math.Max(1, Math.Min(6, preferredColumnCount));

            var cardWidth = Math.Max(180d, (safeWidth / GridColumnCount) - GridCardMargin);
            CardHeight = Math.Round(cardWidth * 9d / 16d, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Runs on every search, filter, sort, mode or snapshot change. It rebuilds the visible
        /// list, then the status line, then the empty state, and scrolls back to the top.
        /// </summary>
        private void ApplyFilters()
        {
            // Null while InitializeComponent is still building the tree, as happens when the
            // preset IsChecked and SelectedIndex raise their events.
            if (ProductsItemsControl == null)
            {
                return;
            }

            // The query is trimmed and lowercased, then matched against SearchText with
            // string.Contains, which is ordinal and case-sensitive.
            var query = (SearchTextBox?.Text ?? string.Empty).Trim().ToLowerInvariant();
            var filter = ResolveSelectedFilter();

            IEnumerable<GameLibraryProduct> filtered = products
                .Where(product => query.Length == 0 || product.SearchText.Contains(query))
                .Where(IsProductInCurrentCollection)
                .Where(product => filter switch
                {
                    "normal" => product.IsNormal,
                    "special" => product.IsSpecial,
                    _ => true
                });

            // Sorting by name is ascending and ignores case. Any other tag sorts by newest update
            // first, and ties are broken by name.
            filtered = ResolveSelectedSort() == "name"
                ? filtered.OrderBy(product => product.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                : filtered.OrderByDescending(product => product.LastUpdatedSortValue)
                    .ThenBy(product => product.DisplayName, StringComparer.CurrentCultureIgnoreCase);

            visibleProducts.Clear();
            foreach (var product in filtered)
            {
                visibleProducts.Add(product);
            }

            // Must come after the refill, because the filtered count in the status line reads
            // visibleProducts.Count.
            UpdateStatusText();
            EmptyStateTextBlock.Text = ResolveEmptyStateText(query, filter);
            EmptyStateBorder.Visibility = visibleProducts.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            LibraryScrollViewer?.ScrollToTop();
        }

        private bool IsProductInCurrentCollection(GameLibraryProduct product)
        {
            return collectionMode switch
            {
                PlatformLibraryCollectionMode.MyGames => accountProductIds.Contains(product.ProductId),
                PlatformLibraryCollectionMode.Favorites => favoriteProductIds.Contains(product.ProductId),
                _ => true
            };
        }

        /// <summary>
        /// Checks run in a fixed order: catalog syncing, MyGames while signed out, account section
        /// loading or unavailable, active search or filter, cached offline data, and finally the
        /// plain total.
        /// </summary>
        private void UpdateStatusText()
        {
            var query = (SearchTextBox?.Text ?? string.Empty).Trim();
            var filter = ResolveSelectedFilter();
            // Counts the whole collection, ignoring search and filter. For example, 10 owned
            // products in MyGames give the 10 total even when the search shows 3.
            var totalVisibleInCollection = products.Count(IsProductInCurrentCollection);
            if (snapshot?.CatalogAvailability == PlatformCatalogAvailability.Loading)
            {
                SetStatusText("正在同步游戏库...");
                return;
            }

            if (collectionMode == PlatformLibraryCollectionMode.MyGames && snapshot?.IsSignedIn != true)
            {
                SetStatusText("登录后查看已绑定的游戏");
                return;
            }

            if (collectionMode != PlatformLibraryCollectionMode.Library && snapshot?.IsSignedIn == true &&
                ((collectionMode == PlatformLibraryCollectionMode.MyGames && snapshot.AccountLibraryAvailability == PlatformAccountSectionAvailability.Loading) ||
                 (collectionMode == PlatformLibraryCollectionMode.Favorites && snapshot.FavoritesAvailability == PlatformAccountSectionAvailability.Loading)))
            {
                SetStatusText("正在同步账号数据...");
                return;
            }

            if (collectionMode != PlatformLibraryCollectionMode.Library && snapshot?.IsSignedIn == true &&
                ((collectionMode == PlatformLibraryCollectionMode.MyGames && snapshot.AccountLibraryAvailability == PlatformAccountSectionAvailability.Unavailable) ||
                 (collectionMode == PlatformLibraryCollectionMode.Favorites && snapshot.FavoritesAvailability == PlatformAccountSectionAvailability.Unavailable)))
            {
                SetStatusText("账号数据暂时无法同步", isError: true);
                return;
            }

            // The shown count is the filtered one; the total is used only when there is no query
            // and the filter is all.
            if (query.Length > 0 || filter != "all")
            {
                SetStatusText($"筛选结果 {visibleProducts.Count} 个游戏");
                return;
            }

            var usingCachedCatalog = snapshot?.CatalogAvailability == PlatformCatalogAvailability.Cached;
            var usingCachedCollection = (collectionMode == PlatformLibraryCollectionMode.MyGames &&
                                         snapshot?.AccountLibraryAvailability == PlatformAccountSectionAvailability.Cached) ||
                                        (collectionMode == PlatformLibraryCollectionMode.Favorites &&
                                         snapshot?.FavoritesAvailability == PlatformAccountSectionAvailability.Cached);
            if (usingCachedCatalog || usingCachedCollection)
            {
                SetStatusText($"离线内容 · {totalVisibleInCollection} 个游戏", isOffline: true);
                return;
            }

            var collectionLabel = collectionMode switch
            {
                PlatformLibraryCollectionMode.MyGames => $"已绑定 {totalVisibleInCollection} 个游戏",
                PlatformLibraryCollectionMode.Favorites => $"已收藏 {totalVisibleInCollection} 个游戏",
                _ => $"共 {totalVisibleInCollection} 个游戏"
            };
            SetStatusText(collectionLabel);
        }

        /// <summary>
        /// Unlike the status line, the MyGames signed-out case is checked before catalog loading.
        /// An unavailable catalog or account section shows the snapshot's own message when it has
        /// one.
        /// </summary>
        private string ResolveEmptyStateText(string query, string filter)
        {
            if (collectionMode == PlatformLibraryCollectionMode.MyGames && snapshot?.IsSignedIn != true)
            {
                return "登录后可查看已绑定的游戏。";
            }

            if (snapshot?.CatalogAvailability == PlatformCatalogAvailability.Loading)
            {
                return "正在加载游戏库...";
            }

            if (snapshot?.CatalogAvailability == PlatformCatalogAvailability.Unavailable)
            {
                return string.IsNullOrWhiteSpace(snapshot.CatalogMessage)
                    ? "游戏库暂时无法连接，请稍后重试。"
                    : snapshot.CatalogMessage;
            }

            if (collectionMode != PlatformLibraryCollectionMode.Library && snapshot?.IsSignedIn == true &&
                ((collectionMode == PlatformLibraryCollectionMode.MyGames && snapshot.AccountLibraryAvailability == PlatformAccountSectionAvailability.Loading) ||
                 (collectionMode == PlatformLibraryCollectionMode.Favorites && snapshot.FavoritesAvailability == PlatformAccountSectionAvailability.Loading)))
            {
                return "正在同步账号数据...";
            }

            if (collectionMode != PlatformLibraryCollectionMode.Library && snapshot?.IsSignedIn == true &&
                ((collectionMode == PlatformLibraryCollectionMode.MyGames && snapshot.AccountLibraryAvailability == PlatformAccountSectionAvailability.Unavailable) ||
                 (collectionMode == PlatformLibraryCollectionMode.Favorites && snapshot.FavoritesAvailability == PlatformAccountSectionAvailability.Unavailable)))
            {
                return string.IsNullOrWhiteSpace(snapshot.AccountMessage)
                    ? "账号数据暂时无法同步，请稍后重试。"
                    : snapshot.AccountMessage;
            }

            if (query.Length > 0 || filter != "all")
            {
                return "没有找到匹配的游戏。";
            }

            var fallback = collectionMode switch
            {
                PlatformLibraryCollectionMode.MyGames => "当前账号还没有激活任何单产品。",
                PlatformLibraryCollectionMode.Favorites => "还没有收藏游戏。",
                _ => "游戏库暂时还没有内容。"
            };
            return fallback;
        }

        private string ResolveSelectedFilter()
        {
            if (NormalFilterButton?.IsChecked == true)
            {
                return "normal";
            }

            if (SpecialFilterButton?.IsChecked == true)
            {
                return "special";
            }

            return "all";
        }

        /// <summary>
        /// Reads the selected item's Tag; a missing item or null Tag becomes "recent".
        /// </summary>
        private string ResolveSelectedSort()
        {
            return SortComboBox?.SelectedItem is ComboBoxItem item
                ? Convert.ToString(item.Tag) ?? "recent"
                : "recent";
        }

        /// <summary>
        /// A new brush is made on each call: red-brown for errors, amber (the favourite icon's
        /// colour) for offline, and otherwise the grey used by the XAML.
        /// </summary>
        private void SetStatusText(string text, bool isError = false, bool isOffline = false)
        {
            StatusTextBlock.Text = text ?? string.Empty;
            StatusTextBlock.Foreground = new SolidColorBrush(isError
                ? System.Windows.Media.Color.FromRgb(164, 73, 67)
                : isOffline
                    ? System.Windows.Media.Color.FromRgb(139, 102, 42)
                    : System.Windows.Media.Color.FromRgb(122, 131, 143));
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Null id or name becomes an empty string, so handlers never get null.
    /// </summary>
    public sealed class PlatformProductOpenRequestedEventArgs : EventArgs
    {
        public PlatformProductOpenRequestedEventArgs(string productId, string displayName)
        {
            ProductId = productId ?? string.Empty;
            DisplayName = displayName ?? string.Empty;
        }

        public string ProductId { get; }

        public string DisplayName { get; }
    }

    /// <summary>
    /// Stores the remembered sign-in as UTF-8 JSON encrypted with ProtectedData under CurrentUser
    /// scope, so only the same Windows user can decrypt it. A sibling ".tmp" file is used while
    /// writing.
    /// </summary>
    internal sealed class PlatformLoginPreferencesStore
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; data sealed with other entropy does
        /// not decrypt.
        /// </summary>
        private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("ZalleBex.Platform.LoginPreferences.v1");
        private readonly string preferencePath;

        public PlatformLoginPreferencesStore(string preferencePathOverride = null)
        {
            // A blank override uses the default account path; any other override is made absolute.
            preferencePath = string.IsNullOrWhiteSpace(preferencePathOverride)
                ? PlatformStoragePaths.AccountLoginPreferencesPath
                : System.IO.Path.GetFullPath(preferencePathOverride);
        }

        /// <summary>
        /// A missing file gives the shared Empty instance. Any read, decrypt or JSON failure, or
        /// content that fails IsValid, deletes both files and also gives Empty.
        /// </summary>
        public PlatformLoginPreferences Load()
        {
            try
            {
                if (!System.IO.File.Exists(preferencePath))
                {
                    return PlatformLoginPreferences.Empty;
                }

                var encryptedPayload = System.IO.File.ReadAllBytes(preferencePath);
                var payload = System.Security.Cryptography.ProtectedData.Unprotect(
                    encryptedPayload,
                    Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                var json = System.Text.Encoding.UTF8.GetString(payload);
                var preferences = System.Text.Json.JsonSerializer.Deserialize<PlatformLoginPreferences>(json);
                if (!IsValid(preferences))
                {
                    Clear();
                    return PlatformLoginPreferences.Empty;
                }

                return preferences;
            }
            catch
            {
                Clear();
                return PlatformLoginPreferences.Empty;
            }
        }

        /// <summary>
        /// An unticked remember-account box or a blank email deletes the stored data instead of
        /// saving, and returns whether the delete worked.
        /// </summary>
        public bool Save(string email, string password, bool rememberAccount, bool rememberPassword)
        {
            email = (email ?? string.Empty).Trim();
            if (!rememberAccount || string.IsNullOrWhiteSpace(email))
            {
                return Clear();
            }

            var preferences = new PlatformLoginPreferences
            {
                RememberAccount = true,
                RememberPassword = rememberPassword,
                Email = email,
                Password = rememberPassword ? password ?? string.Empty : string.Empty
            };
            // Fails without touching the disk when a password is to be remembered but is null or
            // empty.
            if (!IsValid(preferences))
            {
                return false;
            }

            // The encrypted bytes go to a temp file first and then replace the main file in one
            // step, so a failed write leaves the old file whole.
            var tempPath = preferencePath + ".tmp";
            try
            {
                var directory = System.IO.Path.GetDirectoryName(preferencePath);
                if (string.IsNullOrWhiteSpace(directory))
                {
                    return false;
                }

                System.IO.Directory.CreateDirectory(directory);
                var payload = System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(preferences));
                var encryptedPayload = System.Security.Cryptography.ProtectedData.Protect(
                    payload,
                    Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                System.IO.File.WriteAllBytes(tempPath, encryptedPayload);
                if (System.IO.File.Exists(preferencePath))
                {
                    // File.Replace needs an existing target and Move needs it absent, hence the
                    // two paths; no backup copy is kept.
                    System.IO.File.Replace(tempPath, preferencePath, null, ignoreMetadataErrors: true);
                }
                else
                {
                    System.IO.File.Move(tempPath, preferencePath);
                }

                return true;
            }
            catch
            {
                TryDelete(tempPath);
                return false;
            }
        }

        /// <summary>
        /// Both deletes always run. The result is true only when neither file is left, and a file
        /// that never existed counts as deleted.
        /// </summary>
        public bool Clear()
        {
            var mainDeleted = TryDelete(preferencePath);
            var tempDeleted = TryDelete(preferencePath + ".tmp");
            return mainDeleted && tempDeleted;
        }

        /// <summary>
        /// A valid entry must remember the account and have a non-blank email; if it remembers the
        /// password, the password must not be empty.
        /// </summary>
        private static bool IsValid(PlatformLoginPreferences preferences)
        {
            return preferences != null &&
                   preferences.RememberAccount &&
                   !string.IsNullOrWhiteSpace(preferences.Email) &&
                   (!preferences.RememberPassword || !string.IsNullOrEmpty(preferences.Password));
        }

        private static bool TryDelete(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }

                // The result comes from checking the file after the delete, so a missing path
                // returns true and a failed delete returns false.
                return !System.IO.File.Exists(path);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Plain shape for System.Text.Json; the public setters let deserialization fill it in, and the
    /// strings default to empty rather than null.
    /// </summary>
    internal sealed class PlatformLoginPreferences
    {
        public static PlatformLoginPreferences Empty { get; } = new PlatformLoginPreferences();

        public bool RememberAccount { get; set; }

        public bool RememberPassword { get; set; }

        public string Email { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;
    }
}
