/*
 * The product settings window MainWindow opens from the sidebar's settings button: a page list on
 * the left and the chosen page on the right. Activation shows the licence state, the activation
 * code form, "检查权益", the activation guide and purchase links; Updates runs an update check and
 * shows the links, history and announcements, marking the release seen; VideoTutorial shows the
 * activated users' tutorials and the contact groups; Donation shows the donation text and QR code.
 * Content comes from the settings content cache, so the pages open on what was prefetched. The
 * window is built in code and holds no licence logic of its own: activation and entitlement checks
 * go to the functions MainWindow passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalleBex.Shell.Desktop.Announcements;
using ZalleBex.Shell.Desktop.AppRuntime;
using ZalleBex.Shell.Desktop.Platform;
using ZalleBex.Shell.Desktop.Updates;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;

namespace ZalleBex.Shell.Desktop.Licensing
{
    internal enum LicenseSettingsPage
    {
        Activation,
        Updates,
        VideoTutorial,
        Donation
    }

    internal sealed class LicenseSettingsWindow : Window
    {
        private readonly DesktopLicenseManager licenseManager;
        private readonly DesktopUpdateService? updateService;
        private readonly DesktopSettingsContentCache? contentCache;
        private readonly Func<string, Task<DesktopLicenseOperationResult>> activate;
        private readonly Func<Task<DesktopLicenseOperationResult>> checkEntitlements;
        private readonly ListBox pageList = new ListBox { Width = 150, BorderThickness = new Thickness(0) };
        private readonly StackPanel content = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        private TextBlock? licenseStatusText;
        private int pageVersion;

        public LicenseSettingsWindow(
            string productDisplayName,
            DesktopLicenseManager licenseManager,
            DesktopUpdateService? updateService,
            DesktopSettingsContentCache? contentCache,
            IReadOnlyList<LicenseSettingsPage> pages,
            Func<string, Task<DesktopLicenseOperationResult>> activate,
            Func<Task<DesktopLicenseOperationResult>> checkEntitlements)
        {
            this.licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
            this.updateService = updateService;
            this.contentCache = contentCache;
            this.activate = activate ?? throw new ArgumentNullException(nameof(activate));
            this.checkEntitlements = checkEntitlements ?? throw new ArgumentNullException(nameof(checkEntitlements));
            Title = productDisplayName + " · 设置";
            Width = 760;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            foreach (LicenseSettingsPage page in pages ?? Array.Empty<LicenseSettingsPage>())
            {
                pageList.Items.Add(new ListBoxItem { Content = ResolvePageTitle(page), Tag = page, Padding = new Thickness(16, 10, 16, 10) });
            }

            pageList.SelectionChanged += (sender, args) =>
            {
                if (pageList.SelectedItem is ListBoxItem { Tag: LicenseSettingsPage page })
                {
                    _ = ShowPageContentAsync(page);
                }
            };
            DockPanel root = new DockPanel();
            DockPanel.SetDock(pageList, Dock.Left);
            root.Children.Add(pageList);
            root.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            licenseManager.StateChanged += LicenseManager_OnStateChanged;
            Closed += (sender, args) => licenseManager.StateChanged -= LicenseManager_OnStateChanged;
        }

        /// <summary>
        /// Raised when the Updates page has shown a check result and marked it seen, so the owner
        /// can clear its unread dot.
        /// </summary>
        public event EventHandler? UpdatesSeen;

        public void ShowPage(LicenseSettingsPage page)
        {
            ListBoxItem? item = pageList.Items.OfType<ListBoxItem>().FirstOrDefault(candidate => Equals(candidate.Tag, page))
                ?? pageList.Items.OfType<ListBoxItem>().FirstOrDefault();
            if (ReferenceEquals(pageList.SelectedItem, item) && item?.Tag is LicenseSettingsPage selected)
            {
                _ = ShowPageContentAsync(selected);
                return;
            }

            pageList.SelectedItem = item;
        }

        private static string ResolvePageTitle(LicenseSettingsPage page)
        {
            return page switch
            {
                LicenseSettingsPage.Activation => "激活",
                LicenseSettingsPage.Updates => "更新",
                LicenseSettingsPage.VideoTutorial => "视频教程",
                _ => "赞助"
            };
        }

        /// <summary>
        /// The version counter drops the result of a page load that finished after another page
        /// was chosen.
        /// </summary>
        private async Task ShowPageContentAsync(LicenseSettingsPage page)
        {
            int version = ++pageVersion;
            content.Children.Clear();
            licenseStatusText = null;
            AddHeading(ResolvePageTitle(page));
            TextBlock loading = AddLine("正在加载…");
            List<UIElement> elements = new List<UIElement>();
            try
            {
                switch (page)
                {
                    case LicenseSettingsPage.Activation:
                        await BuildActivationPageAsync(elements).ConfigureAwait(true);
                        break;
                    case LicenseSettingsPage.Updates:
                        await BuildUpdatesPageAsync(elements).ConfigureAwait(true);
                        break;
                    case LicenseSettingsPage.VideoTutorial:
                        await BuildVideoTutorialPageAsync(elements).ConfigureAwait(true);
                        break;
                    default:
                        await BuildDonationPageAsync(elements).ConfigureAwait(true);
                        break;
                }
            }
            catch
            {
                elements.Add(CreateText("内容暂时无法加载，请稍后重试。"));
            }

            if (version != pageVersion)
            {
                return;
            }

            content.Children.Remove(loading);
            elements.ForEach(element => content.Children.Add(element));
        }

        private async Task BuildActivationPageAsync(List<UIElement> elements)
        {
            licenseStatusText = CreateText(DescribeLicense(licenseManager.Current));
            elements.Add(licenseStatusText);
            TextBox codeBox = new TextBox { Margin = new Thickness(0, 12, 0, 8), MinHeight = 30, VerticalContentAlignment = VerticalAlignment.Center };
            TextBlock resultText = CreateText(string.Empty);
            Button activateButton = new Button { Content = "激活", Padding = new Thickness(18, 5, 18, 5), Margin = new Thickness(0, 0, 8, 0) };
            Button checkButton = new Button { Content = "检查权益", Padding = new Thickness(18, 5, 18, 5) };
            activateButton.Click += async (sender, args) => await RunLicenseOperationAsync(() => activate(codeBox.Text), resultText, activateButton, checkButton).ConfigureAwait(true);
            checkButton.Click += async (sender, args) => await RunLicenseOperationAsync(checkEntitlements, resultText, activateButton, checkButton).ConfigureAwait(true);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(activateButton);
            buttons.Children.Add(checkButton);
            elements.Add(CreateText("激活码"));
            elements.Add(codeBox);
            elements.Add(buttons);
            elements.Add(resultText);
            if (contentCache == null)
            {
                return;
            }

            AddAnnouncementElements(elements, "如何获取激活码", await contentCache.GetActivationGuideAsync().ConfigureAwait(true));
            PlatformPurchaseLinks purchaseLinks = await contentCache.GetPurchaseLinksAsync().ConfigureAwait(true);
            foreach (var link in purchaseLinks.Links.Where(link => link.Enabled))
            {
                elements.Add(CreateLinkButton(string.IsNullOrWhiteSpace(link.Name) ? "购买激活码" : link.Name, link.Url));
            }
        }

        private async Task RunLicenseOperationAsync(Func<Task<DesktopLicenseOperationResult>> operation, TextBlock resultText, params Button[] buttons)
        {
            Array.ForEach(buttons, button => button.IsEnabled = false);
            resultText.Text = "正在处理…";
            try
            {
                DesktopLicenseOperationResult result = await operation().ConfigureAwait(true);
                resultText.Text = result.Message;
                resultText.Foreground = result.Success ? Brushes.SeaGreen : Brushes.Firebrick;
            }
            catch
            {
                resultText.Text = "操作失败，请稍后重试。";
                resultText.Foreground = Brushes.Firebrick;
            }
            finally
            {
                Array.ForEach(buttons, button => button.IsEnabled = true);
            }
        }

        private async Task BuildUpdatesPageAsync(List<UIElement> elements)
        {
            if (updateService == null)
            {
                elements.Add(CreateText("当前产品的更新由平台管理。"));
                return;
            }

            DesktopUpdateCheckResult result = await updateService.CheckAsync().ConfigureAwait(true);
            updateService.MarkCheckCompleted(result, DateTimeOffset.UtcNow);
            updateService.MarkUpdateSeen(result, DateTimeOffset.UtcNow);
            UpdatesSeen?.Invoke(this, EventArgs.Empty);
            elements.Add(CreateText(result.Message));
            elements.Add(CreateText("当前版本 " + result.CurrentVersion + "　最新版本 " + result.LatestVersion));
            foreach (DesktopUpdateDownloadLink link in result.DownloadLinks)
            {
                string extraction = string.IsNullOrWhiteSpace(link.ExtractionCode) ? string.Empty : "（提取码 " + link.ExtractionCode + "）";
                elements.Add(CreateLinkButton(link.Name + extraction, link.Url));
            }

            foreach (DesktopUpdateHistoryItem item in result.History)
            {
                elements.Add(CreateHeading(string.IsNullOrWhiteSpace(item.Title) ? item.Version : item.Title, 15));
                if (item.PublishedAtUtc.HasValue)
                {
                    elements.Add(CreateText(item.PublishedAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd")));
                }

                elements.Add(CreateText(item.Summary));
                foreach (DesktopUpdateHistorySection section in item.Sections)
                {
                    elements.Add(CreateText(section.Title + "\n" + string.Join("\n", section.Items.Select(change => "· " + change))));
                }
            }

            if (contentCache != null)
            {
                AddAnnouncementElements(elements, "公告", await contentCache.GetAnnouncementsAsync().ConfigureAwait(true));
            }
        }

        private async Task BuildVideoTutorialPageAsync(List<UIElement> elements)
        {
            if (contentCache == null)
            {
                elements.Add(CreateText("暂无视频教程。"));
                return;
            }

            DesktopActivatedSupportResult support = await contentCache.GetActivatedSupportAsync(licenseManager.Current).ConfigureAwait(true);
            elements.Add(CreateHeading(support.Title, 15));
            elements.Add(CreateText(string.IsNullOrWhiteSpace(support.Message) ? support.Body : support.Message));
            foreach (DesktopAnnouncementLink link in support.Links)
            {
                elements.Add(CreateLinkButton(link.Name, link.Url));
            }

            var contact = await contentCache.GetContactAsync().ConfigureAwait(true);
            elements.Add(CreateHeading(contact.Title, 15));
            elements.Add(CreateText(contact.HasContent ? contact.Description : contact.Message));
            foreach (var section in contact.Sections)
            {
                elements.Add(CreateText(section.Title + "\n" + string.Join("\n", section.Items.Select(item => item.Name + "：" + item.Value))));
            }
        }

        private async Task BuildDonationPageAsync(List<UIElement> elements)
        {
            if (contentCache == null)
            {
                elements.Add(CreateText("暂无赞助内容。"));
                return;
            }

            var donation = await contentCache.GetDonationAsync().ConfigureAwait(true);
            elements.Add(CreateHeading(donation.Title, 15));
            elements.Add(CreateText(donation.Headline));
            elements.Add(CreateText(donation.Body));
            if (!string.IsNullOrWhiteSpace(donation.LocalImagePath))
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(donation.LocalImagePath, UriKind.Absolute);
                image.EndInit();
                elements.Add(new Image { Source = image, Width = 200, Height = 200, Margin = new Thickness(0, 12, 0, 12), HorizontalAlignment = HorizontalAlignment.Left, ToolTip = donation.ImageAlt });
            }

            elements.Add(CreateText(donation.Hint));
        }

        private void AddAnnouncementElements(List<UIElement> elements, string heading, DesktopAnnouncementResult result)
        {
            elements.Add(CreateHeading(heading, 15));
            List<DesktopAnnouncementItem> items = (result.Pinned == null ? result.Items : result.Items.Prepend(result.Pinned)).ToList();
            if (items.Count == 0)
            {
                elements.Add(CreateText(result.Message));
            }

            foreach (DesktopAnnouncementItem item in items)
            {
                elements.Add(CreateText(item.Title + "\n" + item.Body));
                foreach (DesktopAnnouncementLink link in item.Links)
                {
                    elements.Add(CreateLinkButton(link.Name, link.Url));
                }
            }
        }

        private void LicenseManager_OnStateChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (licenseStatusText != null)
                {
                    licenseStatusText.Text = DescribeLicense(licenseManager.Current);
                }
            }));
        }

        private static string DescribeLicense(DesktopLicenseSnapshot license)
        {
            if (license.HasUsableTicket)
            {
                return license.ExpiresAtUtc.HasValue
                    ? "已激活 · 有效期至 " + license.ExpiresAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                    : "已激活";
            }

            return string.IsNullOrWhiteSpace(license.Message) ? "未激活" : "未激活 · " + license.Message;
        }

        private void AddHeading(string text)
        {
            content.Children.Add(CreateHeading(text, 20));
        }

        private TextBlock AddLine(string text)
        {
            TextBlock block = CreateText(text);
            content.Children.Add(block);
            return block;
        }

        private static TextBlock CreateHeading(string text, double fontSize)
        {
            return new TextBlock { Text = text ?? string.Empty, FontSize = fontSize, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6), TextWrapping = TextWrapping.Wrap };
        }

        private static TextBlock CreateText(string text)
        {
            return new TextBlock { Text = text ?? string.Empty, Margin = new Thickness(0, 2, 0, 2), TextWrapping = TextWrapping.Wrap };
        }

        private static Button CreateLinkButton(string text, string url)
        {
            Button button = new Button { Content = text, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 4, 0, 4), ToolTip = url };
            button.Click += (sender, args) => DesktopExternalLinkLauncher.TryOpenHttpUrl(url, true);
            return button;
        }
    }
}
