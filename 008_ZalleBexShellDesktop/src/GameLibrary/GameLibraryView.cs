/*
 * The single-product shell's library page, opened from the sidebar's library button: the public
 * game catalog as a list of cards with each game's version, summary and its enabled download and
 * purchase links, which open in the browser. The catalog loads once, the first time the page is
 * shown; a failed load shows the service's message instead.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalleBex.Contracts.Products;
using ZalleBex.Shell.Desktop.Platform;

namespace ZalleBex.Shell.Desktop.GameLibrary;

internal sealed class GameLibraryView : UserControl
{
    private readonly DesktopGameLibraryService libraryService;
    private readonly TextBlock statusTextBlock = new TextBlock { Margin = new Thickness(0, 0, 0, 10), Foreground = Brushes.DimGray };
    private readonly StackPanel productPanel = new StackPanel();
    private bool loadStarted;

    public GameLibraryView(ProductDefinition product)
    {
        libraryService = new DesktopGameLibraryService(product, null);
        DockPanel root = new DockPanel();
        DockPanel.SetDock(statusTextBlock, Dock.Top);
        root.Children.Add(statusTextBlock);
        root.Children.Add(new ScrollViewer { Content = productPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        Loaded += async (sender, args) =>
        {
            if (!loadStarted)
            {
                loadStarted = true;
                await LoadAsync().ConfigureAwait(true);
            }
        };
    }

    private async Task LoadAsync()
    {
        statusTextBlock.Text = "正在加载游戏库…";
        GameLibraryLoadResult result = await libraryService.LoadAsync().ConfigureAwait(true);
        productPanel.Children.Clear();
        if (!result.Success)
        {
            statusTextBlock.Text = result.Message;
            return;
        }

        statusTextBlock.Text = result.FromCache ? $"离线内容 · {result.Products.Count}" : $"共 {result.Products.Count} 个游戏";
        foreach (GameLibraryProduct product in result.Products)
        {
            StackPanel card = new StackPanel();
            card.Children.Add(new TextBlock { Text = product.DisplayName, FontSize = 15, FontWeight = FontWeights.SemiBold });
            card.Children.Add(new TextBlock { Text = product.VersionText + "  ·  " + product.CardAccessLabel + "  ·  " + product.LastUpdatedText, Foreground = Brushes.DimGray, Margin = new Thickness(0, 2, 0, 4) });
            if (!string.IsNullOrWhiteSpace(product.Summary))
            {
                card.Children.Add(new TextBlock { Text = product.Summary, TextWrapping = TextWrapping.Wrap });
            }

            WrapPanel links = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (PublicCatalogLink link in product.DownloadLinks.Concat(product.PurchaseLinks).Where(link => link.Enabled && !string.IsNullOrWhiteSpace(link.Url)))
            {
                Button button = new Button { Content = string.IsNullOrWhiteSpace(link.Name) ? "打开链接" : link.Name, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 0, 8, 0) };
                string url = link.Url;
                button.Click += (sender, args) => DesktopExternalLinkLauncher.TryOpenHttpUrl(url, true);
                links.Children.Add(button);
            }

            card.Children.Add(links);
            productPanel.Children.Add(new Border
            {
                Child = card,
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(217, 222, 230)),
                Background = Brushes.White
            });
        }
    }
}
