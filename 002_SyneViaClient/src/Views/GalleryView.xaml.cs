/*
 * Shows media from the server as a scrolling gallery split into month strips, fetching it in pages
 * of PageSize items. LoadAsync is the single entry point. The Loaded event, the kind selector and
 * the refresh button call it with reset, which clears everything and starts again from offset
 * zero. Scrolling near the bottom calls it without reset to append the next page. Each item
 * becomes a view model in _items and a tile in the strip returned by MonthPanel, and thumbnails
 * are requested for the tiles in view. _version and _loading together keep overlapping loads from
 * mixing their results.
 */
using SyneVia.Client.Api;
using SyneVia.Client.Services;
using SyneVia.Client.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Control = System.Windows.Controls.Control;

namespace SyneVia.Client.Views;

/// <summary>
/// Galería de medios: las fotos y vídeos de todas las carpetas, agrupados por mes.
/// </summary>
public partial class GalleryView
{
    private const int PageSize = 120;
    private static readonly System.Globalization.CultureInfo Spanish = new("es-ES");

    private readonly ClientSession _session;
    private readonly List<FileItemViewModel> _items = [];
    /// <summary>
    /// Maps a year-month key to its tile strip, so items of the same month land in one strip even
    /// when they arrive in a later page.
    /// </summary>
    private readonly Dictionary<string, WrapPanel> _months = [];
    private int _total;
    private bool _hasMore;
    private bool _loading;
    /// <summary>
    /// Stays false until the constructor has assigned the session, so selection changes raised
    /// while the XAML is initialised do not start a load.
    /// </summary>
    private bool _ready;
    private string _kind = "all";
    /// <summary>
    /// Incremented by every reset load; a load that finds a different value after its await knows a
    /// newer reset has superseded it.
    /// </summary>
    private int _version;

    public GalleryView(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        _ready = true;
        Loaded += async (_, _) => await LoadAsync(reset: true);
    }

    private async Task LoadAsync(bool reset)
    {
        // A paging load is dropped while another load runs, but a reset always proceeds and
        // supersedes the running load through _version.
        if (_loading && !reset)
        {
            return;
        }

        _loading = true;
        var version = reset ? ++_version : _version;
        try
        {
            if (reset)
            {
                _items.Clear();
                _months.Clear();
                MonthsPanel.Children.Clear();
                Scroller.ScrollToTop();
            }

            // The offset is the number of items already held, so after two full pages the third
            // request starts at 240.
            var page = await IrisEndpoints.GalleryAsync(_session.Api, _kind, _items.Count, PageSize);
            // A response from a superseded load is discarded so it cannot add items to the freshly
            // cleared lists.
            if (version != _version)
            {
                return;
            }
            _total = page.Total;
            _hasMore = page.HasMore;

            foreach (var item in page.Items)
            {
                var vm = new FileItemViewModel(item);
                _items.Add(vm);
                MonthPanel(Ui.AsOffset(item.ModifiedAt)).Children.Add(CreateTile(vm));
            }

            EmptyPanel.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            LoadingMoreText.Visibility = _hasMore ? Visibility.Visible : Visibility.Collapsed;
            SubtitleText.Text = _total switch
            {
                0 => "Fotos y vídeos de todas tus carpetas",
                1 => "1 elemento · de todas tus carpetas",
                _ => $"{_total:N0} elementos · de todas tus carpetas"
            };
            // Queued at Loaded priority so that layout has placed the new tiles before the code
            // decides which of them are visible.
            await Dispatcher.InvokeAsync(RequestVisibleThumbnails, DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            if (version == _version)
            {
                UiNotifications.ReportError("No se pudo cargar la galería.", ex);
            }
        }
        finally
        {
            // Only the load that owns the current version clears the flag, so a superseded load
            // cannot mark the newer load as finished.
            if (version == _version)
            {
                _loading = false;
            }
        }
    }

    /// <summary>
    /// Devuelve la tira de un mes; si aún no existe, la crea con su cabecera
    /// al final de la lista.
    /// </summary>
    private WrapPanel MonthPanel(DateTimeOffset date)
    {
        var local = date.ToLocalTime();
        // The invariant key keeps grouping independent of the user's culture, while the Spanish
        // month name is used only for the header text.
        var key = local.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        if (_months.TryGetValue(key, out var panel))
        {
            return panel;
        }

        var label = local.ToString("MMMM yyyy", Spanish);
        // Each header gets an 18-pixel top margin, except the first, which sits flush with the
        // top.
        MonthsPanel.Children.Add(new TextBlock
        {
            Text = char.ToUpper(label[0], Spanish) + label[1..],
            Style = (Style)FindResource("SectionTitleText"),
            FontSize = 16,
            Margin = new Thickness(4, _months.Count == 0 ? 0 : 18, 0, 8)
        });
        panel = new WrapPanel();
        MonthsPanel.Children.Add(panel);
        _months[key] = panel;
        return panel;
    }

    private FrameworkElement CreateTile(FileItemViewModel vm)
    {
        var control = new ContentControl
        {
            Content = vm,
            ContentTemplate = (DataTemplate)FindResource("GalleryTileTemplate"),
            Focusable = false
        };
        control.MouseLeftButtonUp += (_, e) =>
        {
            // Marked handled so the click is not processed further up the tree after the file is
            // opened.
            e.Handled = true;
            LibraryUi.OpenFile(this, _session, _items, vm);
        };

        var menu = new ContextMenu();
        var favorite = new MenuItem();
        // The header is chosen each time the menu opens, so it matches the current favourite
        // state.
        menu.Opened += (_, _) => favorite.Header = vm.IsFavorite ? "Quitar de favoritos" : "Añadir a favoritos";
        favorite.Click += async (_, _) =>
        {
            try
            {
                await IrisEndpoints.SetFavoriteAsync(_session.Api, vm.RelativePath, !vm.IsFavorite);
                // The local flag flips only after the server call succeeds; on failure it keeps
                // its old value.
                vm.IsFavorite = !vm.IsFavorite;
            }
            catch (Exception ex)
            {
                UiNotifications.ReportError("No se pudo cambiar el favorito.", ex);
            }
        };
        menu.Items.Add(favorite);
        var download = new MenuItem { Header = "Descargar…" };
        download.Click += async (_, _) => await FileActions.DownloadAsync(_session, [vm.Item]);
        menu.Items.Add(download);
        control.ContextMenu = menu;
        return control;
    }

    private async void KindCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        _kind = (KindCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all";
        await LoadAsync(reset: true);
    }

    private void RequestVisibleThumbnails()
    {
        // Walks the visual tree depth-first and stops descending once it reaches a tile, yielding
        // every tile under the root.
        static IEnumerable<FrameworkElement> Tiles(DependencyObject root)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is ContentControl { Content: FileItemViewModel } tile)
                {
                    yield return tile;
                }
                else
                {
                    foreach (var nested in Tiles(child))
                    {
                        yield return nested;
                    }
                }
            }
        }

        var tiles = MonthsPanel.Children.OfType<FrameworkElement>().SelectMany(Tiles);
        LazyThumbnails.RequestVisible(Scroller, tiles, _session.Thumbnails);
    }

    private async void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        RequestVisibleThumbnails();
        // Loads the next page when the bottom of the viewport comes within 400 pixels of the end.
        // With an extent of 3000 and a viewport of 800, an offset of 1800 reaches 2600 and
        // triggers the load.
        if (_hasMore && !_loading &&
            e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 400)
        {
            await LoadAsync(reset: false);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync(reset: true);
}
