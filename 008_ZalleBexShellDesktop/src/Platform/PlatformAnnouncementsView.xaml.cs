/*
 * Loads announcements for the coordinator's current snapshot through the announcement service and
 * renders each item as a read-only flow document in which https URLs become hyperlinks. A load
 * starts on Loaded, on the refresh button, and on snapshot changes whose source signature differs
 * from the last one loaded. LoadAnnouncementsAsync is the only loader. A flag lets just one load
 * run at a time, and forced requests that arrive during it set reloadRequested so the running loop
 * fetches again. Link clicks are handled here instead of by WPF navigation: only https URIs are
 * opened, and failures are reported both as a notification and in the status line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Announcements;
using ZalleBex.Shell.Desktop.GameLibrary;

namespace ZalleBex.Shell.Desktop.Platform
{
    public partial class PlatformAnnouncementsView : UserControl
    {
        private static readonly Regex AnnouncementUrlPattern = new Regex(
            "https?://[^\\s<>\"']+",
            RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly char[] TrailingUrlPunctuation = new[] { '.', ',', ';', ':', '!', '?', ')', ']', '}', '。', '，', '；', '：', '！', '？', '）', '】', '》' };

        private readonly PlatformDataCoordinator dataCoordinator;
        private readonly PlatformAnnouncementService announcementService;
        private readonly DesktopNotificationService notificationService;
        public Geometry RefreshIconGeometry { get; } = ShellNavigationIconRegistry.ResolveIcon("RefreshCw");
        public Geometry EmptyIconGeometry { get; } = ShellNavigationIconRegistry.ResolveIcon("Bell");
        /// <summary>
        /// Set on Loaded and cleared on Unloaded; it gates snapshot-triggered reloads and whether
        /// the load loop may repeat.
        /// </summary>
        private bool pageLoaded;
        private bool loadInProgress;
        private bool reloadRequested;
        /// <summary>
        /// True once any service call has completed; until then a loading pass clears the list and
        /// shows the loading text in the empty-state area.
        /// </summary>
        private bool hasLoaded;
        /// <summary>
        /// Signature of the snapshot passed to the last completed LoadAsync call; compared against
        /// new snapshots to decide whether a reload is needed.
        /// </summary>
        private string loadedSourceSignature = string.Empty;

        internal PlatformAnnouncementsView(
            ProductDefinition platformProduct,
            PlatformRuntimeContext runtimeContext,
            PlatformDataCoordinator dataCoordinator,
            DesktopNotificationService notificationService)
        {
            InitializeComponent();
            this.dataCoordinator = dataCoordinator ?? throw new ArgumentNullException(nameof(dataCoordinator));
            this.notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            announcementService = new PlatformAnnouncementService(platformProduct, runtimeContext);
            // SnapshotChanged may be raised on any thread, so the handler marshals to the
            // dispatcher before touching fields or controls.
            this.dataCoordinator.SnapshotChanged += DataCoordinator_OnSnapshotChanged;
            Loaded += PlatformAnnouncementsView_OnLoaded;
            Unloaded += PlatformAnnouncementsView_OnUnloaded;
        }

        /// <summary>
        /// Unforced, so coming back to the page with an unchanged signature after a completed load
        /// does no work.
        /// </summary>
        private async void PlatformAnnouncementsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            pageLoaded = true;
            await LoadAnnouncementsAsync(force: false).ConfigureAwait(true);
        }

        private void PlatformAnnouncementsView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            pageLoaded = false;
        }

        private void DataCoordinator_OnSnapshotChanged(object sender, EventArgs e)
        {
            // BeginInvoke queues the work on the UI thread, so the flags and controls are only
            // ever read and written there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(HandleSnapshotChanged));
                return;
            }

            HandleSnapshotChanged();
        }

        private void HandleSnapshotChanged()
        {
            // Changes that arrive while unloaded are ignored; the next Loaded runs an unforced
            // load that compares signatures and catches up.
            if (!pageLoaded)
            {
                return;
            }

            var snapshot = dataCoordinator.Current;
            var signature = CreateSourceSignature(snapshot);
            if (!string.Equals(signature, loadedSourceSignature, StringComparison.Ordinal))
            {
                // Forced because the signature is already known to differ; the task is discarded,
                // and the load runs inside its own try block.
                _ = LoadAnnouncementsAsync(force: true);
            }
        }

        private async void RefreshAnnouncementsButton_OnClick(object sender, RoutedEventArgs e)
        {
            await LoadAnnouncementsAsync(force: true).ConfigureAwait(true);
        }

        /// <summary>
        /// Single-flight loader: runs the service in a loop on the UI thread, recording each
        /// snapshot's signature and applying each result, until no forced request is pending or the
        /// page is unloaded.
        /// </summary>
        private async Task LoadAnnouncementsAsync(bool force)
        {
            if (loadInProgress)
            {
                // A forced request made during a load is remembered so the loop runs again with
                // the newer snapshot; an unforced one is dropped.
                reloadRequested |= force;
                return;
            }

            var currentSignature = CreateSourceSignature(dataCoordinator.Current);
            // Skips only when a load has completed for an identical signature; the first call
            // always proceeds because hasLoaded is false.
            if (!force && hasLoaded && string.Equals(currentSignature, loadedSourceSignature, StringComparison.Ordinal))
            {
                return;
            }

            loadInProgress = true;
            RefreshAnnouncementsButton.IsEnabled = false;
            try
            {
                // Repeats only while a forced request arrived and the page is still loaded; after
                // an unload the next Loaded decides via the signature check.
                do
                {
                    // Cleared before the await, so any request made during this iteration causes
                    // exactly one more pass.
                    reloadRequested = false;
                    var snapshot = dataCoordinator.Current;
                    currentSignature = CreateSourceSignature(snapshot);
                    SetLoadingState();
                    var result = await announcementService.LoadAsync(snapshot).ConfigureAwait(true);
                    // Stores the signature of the snapshot that was sent, so a change made during
                    // the await still counts as different.
                    loadedSourceSignature = currentSignature;
                    hasLoaded = true;
                    ApplyResult(result);
                }
                while (reloadRequested && pageLoaded);
            }
            catch
            {
                // Any exception from the service or from applying a result ends the loop and shows
                // the fixed failure message, with an error notification raised by ApplyResult.
                ApplyResult(PlatformAnnouncementLoadResult.Failed("公告暂时无法加载，请稍后重试。"));
            }
            finally
            {
                loadInProgress = false;
                RefreshAnnouncementsButton.IsEnabled = true;
            }
        }

        private void SetLoadingState()
        {
            AnnouncementStatusTextBlock.Text = "正在加载公告...";
            AnnouncementStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(96, 113, 132));
            // Only before the first load is the list cleared; on later loads the previous items
            // stay visible while the status line shows progress.
            if (!hasLoaded)
            {
                AnnouncementItemsControl.ItemsSource = null;
                EmptyStateTextBlock.Text = "正在加载公告...";
                EmptyStateBorder.Visibility = Visibility.Visible;
            }
        }

        private void ApplyResult(PlatformAnnouncementLoadResult result)
        {
            // A null result is treated as a failure with the same message as the exception path.
            result ??= PlatformAnnouncementLoadResult.Failed("公告暂时无法加载，请稍后重试。");
            if (!result.Success)
            {
                notificationService.ShowError(result.Message);
            }

            AnnouncementStatusTextBlock.Text = result.Message;
            AnnouncementStatusTextBlock.Foreground = result.Success
                ? new SolidColorBrush(Color.FromRgb(96, 113, 132))
                : new SolidColorBrush(Color.FromRgb(164, 73, 67));
            AnnouncementItemsControl.ItemsSource = result.Items;
            EmptyStateTextBlock.Text = result.Message;
            // The empty state shows the same message and appears only when there are no items, so
            // a failed empty load shows the error in both places.
            EmptyStateBorder.Visibility = result.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AnnouncementBody_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Fires for each realised item template, so every card builds its document from its
            // own DataContext.
            if (sender is not RichTextBox richTextBox
                || richTextBox.DataContext is not PlatformAnnouncementDisplayItem item)
            {
                return;
            }

            richTextBox.Document = CreateAnnouncementDocument(item);
        }

        private FlowDocument CreateAnnouncementDocument(PlatformAnnouncementDisplayItem item)
        {
            var document = new FlowDocument
            {
                PagePadding = new Thickness(3)
            };
            var body = item?.Body ?? string.Empty;
            var paragraph = new Paragraph
            {
                LineHeight = 21,
                Margin = new Thickness(0)
            };
            AppendTextWithLinks(paragraph, body);
            document.Blocks.Add(paragraph);

            // Trimmed body URLs, compared ignoring case, so a link already shown inline is not
            // repeated in the links line.
            var bodyUrls = new HashSet<string>(
                AnnouncementUrlPattern.Matches(body)
                    .Cast<Match>()
                    .Select(match => TrimTrailingUrlPunctuation(match.Value)),
                StringComparer.OrdinalIgnoreCase);
            var links = (item?.Links ?? Array.Empty<DesktopAnnouncementLink>())
                .Where(link => TryCreateSafeAnnouncementUri(link?.Url, out _))
                .Where(link => !bodyUrls.Contains(link.Url.Trim()))
                .GroupBy(link => link.Url.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToArray();
            if (links.Length == 0)
            {
                return document;
            }

            var linksParagraph = new Paragraph
            {
                LineHeight = 21,
                Margin = new Thickness(0, 7, 0, 0)
            };
            linksParagraph.Inlines.Add(new Run("相关链接："));
            for (var index = 0; index < links.Length; index++)
            {
                if (index > 0)
                {
                    linksParagraph.Inlines.Add(new Run("  ·  "));
                }

                var link = links[index];
                AddHyperlink(linksParagraph, link.Name, link.Url);
            }

            document.Blocks.Add(linksParagraph);
            return document;
        }

        private void AppendTextWithLinks(Paragraph paragraph, string text)
        {
            var cursor = 0;
            foreach (Match match in AnnouncementUrlPattern.Matches(text ?? string.Empty))
            {
                if (match.Index > cursor)
                {
                    paragraph.Inlines.Add(new Run(text.Substring(cursor, match.Index - cursor)));
                }

                var url = TrimTrailingUrlPunctuation(match.Value);
                // http matches fail the https check in AddHyperlink and stay plain text, so only
                // https URLs become clickable.
                AddHyperlink(paragraph, url, url);
                var trailingLength = match.Value.Length - url.Length;
                if (trailingLength > 0)
                {
                    paragraph.Inlines.Add(new Run(match.Value.Substring(url.Length, trailingLength)));
                }

                cursor = match.Index + match.Length;
            }

            if (cursor < (text?.Length ?? 0))
            {
                paragraph.Inlines.Add(new Run(text.Substring(cursor)));
            }
        }

        private void AddHyperlink(Paragraph paragraph, string label, string url)
        {
            if (!TryCreateSafeAnnouncementUri(url, out var uri))
            {
                // A URL that is not https is added as plain text, showing the label if it has one.
                paragraph.Inlines.Add(new Run(label ?? url ?? string.Empty));
                return;
            }

            // A blank label falls back to the absolute URI; a non-blank label is trimmed.
            var hyperlink = new Hyperlink(new Run(string.IsNullOrWhiteSpace(label) ? uri.AbsoluteUri : label.Trim()))
            {
                NavigateUri = uri
            };
            // A resource reference rather than a fixed brush, so the link colour follows theme
            // changes.
            hyperlink.SetResourceReference(TextElement.ForegroundProperty, "ThemeAccentBrush");
            hyperlink.RequestNavigate += AnnouncementHyperlink_OnRequestNavigate;
            paragraph.Inlines.Add(hyperlink);
        }

        private void AnnouncementHyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Marked handled so WPF does not navigate on its own; opening goes only through
            // OpenAnnouncementUri.
            e.Handled = true;
            OpenAnnouncementUri(e.Uri);
        }

        private void OpenAnnouncementUri(Uri uri)
        {
            // Checks https again at click time before handing the URI to the launcher.
            if (uri == null || uri.Scheme != Uri.UriSchemeHttps)
            {
                ShowAnnouncementLinkError("公告链接无效。", warning: true);
                return;
            }

            if (!DesktopExternalLinkLauncher.TryOpenHttpUrl(uri.AbsoluteUri, true))
            {
                ShowAnnouncementLinkError("无法打开公告链接。", warning: false);
            }
        }

        private void ShowAnnouncementLinkError(string message, bool warning)
        {
            if (warning)
            {
                notificationService.ShowWarning(message);
            }
            else
            {
                notificationService.ShowError(message);
            }

            AnnouncementStatusTextBlock.Text = message;
            AnnouncementStatusTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(164, 73, 67));
        }

        private static bool TryCreateSafeAnnouncementUri(string url, out Uri uri)
        {
            // Requires an absolute URI with the https scheme after trimming; null, empty, relative
            // and http inputs all return false.
            return Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps;
        }

        private static string TrimTrailingUrlPunctuation(string url)
        {
            return (url ?? string.Empty).TrimEnd(TrailingUrlPunctuation);
        }

        private static string CreateSourceSignature(PlatformDataSnapshot snapshot)
        {
            IEnumerable<string> accountIds = snapshot == null
                ? Array.Empty<string>()
                : snapshot.AccountLibrary
                    .Select(item => item.ProductId)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase);
            IEnumerable<string> favoriteIds = (snapshot?.FavoriteProductIds ?? Array.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase);
            IEnumerable<string> gameSignatures = (snapshot?.Products ?? Array.Empty<GameLibraryProduct>())
                .Select(item => item.ProductId + "@" + item.LatestVersion)
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase);
            return string.Join("|", accountIds)
                + "\n"
                + string.Join("|", favoriteIds)
                + "\n"
                + string.Join("|", gameSignatures);
        }
    }
}
