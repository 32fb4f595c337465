/*
 * Lists the contents of one remote folder, or of a fixed file category, and runs the file actions
 * on them. LoadPageAsync is the single path for fetching items: it sends the current path (or
 * category), the search text, the sort key and the direction, then either replaces or extends the
 * bound list. Four pieces of shared state coordinate the calls. `_loadVersion` drops stale
 * responses, `_loading` stops overlapping page appends, `_busy` disables bulk actions while they
 * run, and `_suppressSearch` mutes the search box while the code edits it. Two one-shot timers
 * delay work: one waits for typing to pause before searching, the other refreshes after uploads
 * end. Uploads from the file dialog are queued directly; dropped paths and chosen folders go
 * through EnqueuePathsAsync, which may ask for a type filter and then maps each local file to a
 * remote folder with CollectUploads.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SyneVia.Client.Api;
using SyneVia.Client.Dialogs;
using SyneVia.Client.Services;
using SyneVia.Client.ViewModels;
using SyneVia.Core.Services;
using Microsoft.Win32;

namespace SyneVia.Client.Views;

public partial class FilesView : UserControl
{
    /// <summary>
    /// Items requested per call; `_offset` advances by what each call returns, so pages are
    /// requested at 0, 100, 200 and so on.
    /// </summary>
    private const int PageSize = 100;
    private readonly ClientSession _session;
    /// <summary>
    /// When non-null, the view lists a category instead of a folder tree: an empty path is sent,
    /// the new-folder button is hidden, and breadcrumbs show only the category label.
    /// </summary>
    private readonly string? _category;

    /// <summary>
    /// Bound as the ListBox source; entries are kept unique by RelativePath, compared
    /// case-insensitively, within one listing.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<FileItemViewModel> _items = new();
    /// <summary>
    /// Slash-separated remote path with no leading or trailing slash; empty means the root folder.
    /// </summary>
    private string _currentPath = string.Empty;
    private string _search = string.Empty;
    private string _sort = "name";
    private bool _descending;
    private bool _loading;
    /// <summary>
    /// Set at the end of the constructor so selection and text events raised while the XAML is
    /// built do not start searches or loads.
    /// </summary>
    private bool _initialized;
    private readonly DispatcherTimer _searchTimer;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Raised while ClearSearchBox writes to the search box, so the resulting TextChanged does not
    /// restart the search timer.
    /// </summary>
    private bool _suppressSearch;
    /// <summary>
    /// True while a move, trash or download runs; UpdateSelection reads it to disable the actions
    /// that could overlap.
    /// </summary>
    private bool _busy;
    private int _total;
    private int _offset;
    /// <summary>
    /// Server's flag that more items exist beyond those loaded; it gates the load on scroll.
    /// </summary>
    private bool _hasMore;
    /// <summary>
    /// Incremented by every load; a load applies its response, reports errors and clears `_loading`
    /// only while its number is still the latest.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Tracks whether OnTransferCompleted is attached, so repeated Loaded/Unloaded pairs attach it
    /// at most once.
    /// </summary>
    private bool _listening;

    public FilesView(ClientSession session, string? category, string? initialPath = null)
    {
        InitializeComponent();
        _session = session;
        _category = category;
        if (category is null && !string.IsNullOrWhiteSpace(initialPath))
        {
            // Only the folder view uses an initial path; for example "\Docs\Work\" becomes
            // "Docs/Work".
            _currentPath = initialPath.Replace('\\', '/').Trim('/');
        }

        FileList.ItemsSource = _items;
        // Debounce: each keystroke stops and restarts this timer, so a search only runs after
        // typing pauses for 360 ms.
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(360) };
        _searchTimer.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per restart instead of repeating while the
            // load is awaited.
            _searchTimer.Stop();
            await ApplySearchAsync();
        };

        // Every finished upload restarts this timer, so a burst of completions within 900 ms of
        // each other causes a single reload.
        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _refreshTimer.Tick += async (_, _) =>
        {
            _refreshTimer.Stop();
            await LoadPageAsync(reset: true);
        };

        NewFolderButton.Visibility = category is null ? Visibility.Visible : Visibility.Collapsed;
        TitleText.Text = category is null ? "Mis archivos" : Ui.CategoryLabel(category);
        UpdateHeader();
        BuildBreadcrumbs();
        FileList.SelectionChanged += (_, _) => UpdateSelection();
        // Detaching on unload stops transfer events from reaching a view that is no longer shown,
        // and pending timers are cancelled.
        Unloaded += (_, _) =>
        {
            if (_listening)
            {
                _session.Transfers.Completed -= OnTransferCompleted;
            }
            _listening = false;
            _searchTimer.Stop();
            _refreshTimer.Stop();
        };
        // Loads only when the list is empty and nothing is loading, so a view that is shown again
        // keeps its items and scroll position.
        Loaded += async (_, _) =>
        {
            if (!_listening)
            {
                _session.Transfers.Completed += OnTransferCompleted;
            }
            _listening = true;
            if (_items.Count == 0 && !_loading)
            {
                await LoadPageAsync(reset: true);
            }
        };
        _initialized = true;
    }

    /// <summary>
    /// With reset the first page is fetched and replaces the list; without it the next page is
    /// appended at `_offset`. An append is skipped while any load runs, but a reset always proceeds
    /// and supersedes the running load through the version number.
    /// </summary>
    private async Task LoadPageAsync(bool reset)
    {
        if (_loading && !reset)
        {
            return;
        }

        _loading = true;
        var version = ++_loadVersion;
        try
        {
            // The offset is read before the await, so an append uses the position reached by the
            // last applied page.
            var offset = reset ? 0 : _offset;
            // Category views send an empty path; blank search text is sent as null so the server
            // lists without filtering.
            var result = await IrisEndpoints.ListAsync(
                _session.Api,
                path: _category is null ? _currentPath : string.Empty,
                category: _category,
                search: string.IsNullOrWhiteSpace(_search) ? null : _search,
                sort: _sort,
                desc: _descending,
                offset: offset,
                limit: PageSize);
            // A newer load began while this request was in flight; its response is discarded, and
            // the finally block leaves `_loading` to the newer load.
            if (version != _loadVersion)
            {
                return;
            }

            // The folder path reported by the server replaces the local one, but only when not
            // searching, because search results are not tied to one folder.
            if (_category is null && string.IsNullOrWhiteSpace(_search))
            {
                _currentPath = result.CurrentPath.Trim('/');
            }

            // The list is cleared only after the response arrives, so it does not sit empty during
            // the request.
            if (reset)
            {
                _items.Clear();
                _offset = 0;
            }

            // Entries already in the list are skipped. If the server's listing shifts between page
            // requests, an item can come back on the next page and would otherwise appear twice.
            var existing = new HashSet<string>(_items.Select(x => x.RelativePath), StringComparer.OrdinalIgnoreCase);
            foreach (var item in result.Items)
            {
                // Counts every returned item, duplicates included, so the next request continues
                // after the server's page: 100 items from offset 0 lead to offset 100.
                _offset++;
                if (existing.Add(item.Path))
                {
                    _items.Add(new FileItemViewModel(item, null));
                }
            }

            _total = result.Total;
            _hasMore = result.HasMore;
            UpdateHeader();
            BuildBreadcrumbs();
            UpdateSelection();
            EmptyPanel.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            LoadingMoreText.Visibility = _hasMore ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = _items.Count == 0
                ? "Sin elementos"
                : $"{_items.Count:N0} de {_total:N0} elementos";
            SetEmptyMessage();
            // Runs at Loaded priority so the containers for the new items exist before thumbnails
            // are requested for them.
            await Dispatcher.InvokeAsync(RequestVisibleThumbnails, DispatcherPriority.Loaded);
        }
        catch (IrisApiException ex) when (ex.Status == 404 && _category is null && !string.IsNullOrEmpty(_currentPath))
        {
            // The folder no longer exists, so the view falls back to the root. The filter needs a
            // non-empty path, so a 404 at the root goes to the general handler and this retry
            // cannot repeat.
            _currentPath = string.Empty;
            _loading = false;
            await LoadPageAsync(reset: true);
        }
        catch (Exception ex)
        {
            // Failures of superseded loads are not reported; only the latest request shows an
            // error.
            if (version == _loadVersion)
            {
                UiNotifications.ReportError("No se pudieron cargar los archivos.", ex);
            }
        }
        finally
        {
            // A superseded load finishing late must not clear the flag while the newer load is
            // still running.
            if (version == _loadVersion)
            {
                _loading = false;
            }
        }
    }

    /// <summary>
    /// Message priority: active search first, then category, then the plain empty-folder text.
    /// </summary>
    private void SetEmptyMessage()
    {
        if (_items.Count > 0)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(_search))
        {
            EmptyTitle.Text = "No se encontraron archivos";
            EmptyHint.Text = "No hay resultados para «" + _search + "». Prueba con otro término.";
        }
        else if (_category is not null)
        {
            EmptyTitle.Text = "No hay archivos en esta categoría";
            EmptyHint.Text = "Sube archivos y se clasificarán automáticamente según su formato.";
        }
        else
        {
            EmptyTitle.Text = "Esta carpeta está vacía";
            EmptyHint.Text = "Arrastra archivos aquí o utiliza el botón Subir archivos.";
        }
    }

    /// <summary>
    /// A search takes over the title. Otherwise a category shows its label and subtitle, and a
    /// folder shows its last segment: "Docs/Work" gives the title "Work" and the subtitle
    /// "Ubicación: /Docs/Work".
    /// </summary>
    private void UpdateHeader()
    {
        if (!string.IsNullOrWhiteSpace(_search))
        {
            TitleText.Text = "Resultados de búsqueda";
            SubtitleText.Text = "Buscando «" + _search + "» en tus archivos.";
            return;
        }

        if (_category is not null)
        {
            TitleText.Text = Ui.CategoryLabel(_category);
            SubtitleText.Text = _category switch
            {
                "photos" => "Galería de imágenes con vista previa y miniaturas.",
                "videos" => "Videos con reproductor integrado y miniaturas.",
                "documents" => "Documentos, textos y hojas de cálculo.",
                "audio" => "Música y archivos de audio con reproductor.",
                "archives" => "Archivos comprimidos y paquetes.",
                _ => "Archivos que no pertenecen a otra categoría."
            };
            return;
        }

        TitleText.Text = string.IsNullOrEmpty(_currentPath) ? "Mis archivos" : _currentPath.Split('/').Last();
        SubtitleText.Text = string.IsNullOrEmpty(_currentPath)
            ? "Explora, organiza y administra tus archivos."
            : "Ubicación: /" + _currentPath;
    }

    /// <summary>
    /// Rebuilt from scratch on every call. In folder mode each segment button carries the path up
    /// to that segment, so "A/B/C" gives Inicio (""), A ("A"), B ("A/B") and C ("A/B/C"), with the
    /// last one marked current; a search adds a text crumb at the end.
    /// </summary>
    private void BuildBreadcrumbs()
    {
        BreadcrumbPanel.Children.Clear();
        if (_category is not null)
        {
            AddBreadcrumbText(Ui.CategoryLabel(_category), isCurrent: true);
            return;
        }

        AddBreadcrumbButton("Inicio", string.Empty, isCurrent: string.IsNullOrEmpty(_currentPath));
        if (!string.IsNullOrEmpty(_currentPath))
        {
            var parts = _currentPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var accumulated = string.Empty;
            for (var i = 0; i < parts.Length; i++)
            {
                AddBreadcrumbSeparator();
                accumulated = accumulated.Length == 0 ? parts[i] : accumulated + "/" + parts[i];
                AddBreadcrumbButton(parts[i], accumulated, i == parts.Length - 1);
            }
        }
        if (!string.IsNullOrWhiteSpace(_search))
        {
            AddBreadcrumbSeparator();
            AddBreadcrumbText("Búsqueda: " + _search, isCurrent: true);
        }
    }

    private void AddBreadcrumbButton(string text, string path, bool isCurrent)
    {
        // FindResource throws when the LinkButton style is not in scope for this control.
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource("LinkButton"),
            Tag = path,
            Padding = new Thickness(4, 2, 4, 2)
        };
        if (isCurrent)
        {
            // A resource reference rather than a fixed brush, so the highlight follows later
            // changes to that resource.
            button.SetResourceReference(Control.ForegroundProperty, "AccentSecondaryBrush");
        }
        // The path is captured per button, so clicking any crumb, including the current one,
        // reloads that folder.
        button.Click += async (_, _) => await NavigateToAsync(path);
        BreadcrumbPanel.Children.Add(button);
    }

    private void AddBreadcrumbText(string text, bool isCurrent)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0)
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, isCurrent ? "AccentSecondaryBrush" : "TextMutedBrush");
        BreadcrumbPanel.Children.Add(block);
    }

    private void AddBreadcrumbSeparator()
    {
        var block = new TextBlock
        {
            Text = "/",
            FontSize = 11,
            Margin = new Thickness(2, 0, 2, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextFaintBrush");
        BreadcrumbPanel.Children.Add(block);
    }

    /// <summary>
    /// Clears the search first so the new folder is listed unfiltered, and updates header and
    /// breadcrumbs before the request so they change without waiting for the network.
    /// </summary>
    private async Task NavigateToAsync(string path)
    {
        ClearSearchBox();
        _currentPath = path;
        UpdateHeader();
        BuildBreadcrumbs();
        await LoadPageAsync(reset: true);
    }

    private void ClearSearchBox()
    {
        _suppressSearch = true;
        SearchBox.Text = string.Empty;
        SearchPlaceholder.Visibility = Visibility.Visible;
        _search = string.Empty;
        _suppressSearch = false;
    }

    private async Task ApplySearchAsync()
    {
        if (_suppressSearch)
        {
            return;
        }

        // The stored term is trimmed, while the placeholder follows the raw text, so a box holding
        // only spaces hides the placeholder but lists unfiltered.
        _search = SearchBox.Text.Trim();
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        await LoadPageAsync(reset: true);
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        // The placeholder is kept in sync even before initialisation or while suppressed; only the
        // search itself is gated.
        if (!_initialized || _suppressSearch)
        {
            return;
        }

        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The item's Tag string is sent to the server as the sort key; items without a string Tag
        // are ignored.
        if (!_initialized || SortCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string tag)
        {
            return;
        }

        _sort = tag;
        await LoadPageAsync(reset: true);
    }

    private async void SortDirection_Click(object sender, RoutedEventArgs e)
    {
        _descending = !_descending;
        // Swaps between the two icon glyphs and tooltips, then reloads from the first page in the
        // new order.
        SortDirectionButton.Content = _descending ? "\uE74B" : "\uE74A";
        SortDirectionButton.ToolTip = _descending ? "Orden descendente" : "Orden ascendente";
        await LoadPageAsync(reset: true);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        await LoadPageAsync(reset: true);
    }

    /// <summary>
    /// Items that have no generated container yield null from ContainerFromItem and are dropped by
    /// OfType; only the realized containers and the scroller go to LazyThumbnails.
    /// </summary>
    private void RequestVisibleThumbnails()
    {
        var scroller = LazyThumbnails.FindScroller(FileList);
        var containers = FileList.Items.Cast<object>()
            .Select(item => FileList.ItemContainerGenerator.ContainerFromItem(item) as FrameworkElement)
            .OfType<FrameworkElement>();
        LazyThumbnails.RequestVisible(scroller, containers, _session.Thumbnails);
    }

    private async void FileList_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Thumbnails are requested on every scroll, even when no further page will load.
        RequestVisibleThumbnails();
        if (!_hasMore || _loading)
        {
            return;
        }

        // Loads the next page within 400 px of the end: an extent of 5000 with a viewport of 600
        // triggers at a vertical offset of 4000, since 4600 >= 4600.
        if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 400)
        {
            await LoadPageAsync(reset: false);
        }
    }

    private async void Up_Click(object sender, RoutedEventArgs e)
    {
        // "A/B/C" gives "A/B"; a single segment such as "A" gives the root "".
        var parent = _currentPath.Contains('/')
            ? _currentPath[.._currentPath.LastIndexOf('/')]
            : string.Empty;
        await NavigateToAsync(parent);
    }

    private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateSelection();
    }

    /// <summary>
    /// Details stays available while busy because it only opens a dialog; the actions that change
    /// or download items wait for `_busy` to clear. The up button appears only in folder mode below
    /// the root.
    /// </summary>
    private void UpdateSelection()
    {
        var count = FileList.SelectedItems.Count;
        DownloadButton.IsEnabled = count > 0 && !_busy;
        RenameButton.IsEnabled = count == 1 && !_busy;
        DetailsButton.IsEnabled = count == 1;
        MoveButton.IsEnabled = count > 0 && !_busy;
        DeleteButton.IsEnabled = count > 0 && !_busy;
        SelectionText.Text = count switch
        {
            0 => string.Empty,
            1 => "1 seleccionado",
            _ => $"{count} seleccionados"
        };
        UpButton.Visibility = _category is null && !string.IsNullOrEmpty(_currentPath)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private List<FileItemViewModel> SelectedItems() =>
        FileList.SelectedItems.Cast<FileItemViewModel>().ToList();

    private async void FileList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (FileList.SelectedItem is not FileItemViewModel item)
        {
            return;
        }
        await OpenItemAsync(item);
    }

    private async void FileList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Alt+Enter arrives as Key.System with the real key in SystemKey, and is checked before
        // plain Enter so it opens details instead of the item.
        if (e.Key == System.Windows.Input.Key.System && e.SystemKey == System.Windows.Input.Key.Enter)
        {
            e.Handled = true;
            ShowDetails();
            return;
        }

        if (e.Key == System.Windows.Input.Key.Enter && FileList.SelectedItem is FileItemViewModel current)
        {
            e.Handled = true;
            await OpenItemAsync(current);
            return;
        }

        if (e.Key == System.Windows.Input.Key.Delete)
        {
            e.Handled = true;
            await DeleteSelectionAsync();
            return;
        }

        if (e.Key == System.Windows.Input.Key.F2)
        {
            e.Handled = true;
            await RenameSelectionAsync();
            return;
        }

        // Modifiers must be exactly Control, so Ctrl+Shift+C does not copy.
        if (e.Key == System.Windows.Input.Key.C
            && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
            && FileList.SelectedItems.Count > 0)
        {
            e.Handled = true;
            await FileShell.CopyToClipboardAsync(_session, SelectedItems().Select(x => x.Item));
            return;
        }

        if (e.Key == System.Windows.Input.Key.F5)
        {
            e.Handled = true;
            await LoadPageAsync(reset: true);
        }
    }

    private void Details_Click(object sender, RoutedEventArgs e)
    {
        ShowDetails();
    }

    /// <summary>
    /// Does nothing unless exactly one item is selected; the dialog is modal and owned by the
    /// hosting window.
    /// </summary>
    private void ShowDetails()
    {
        var selected = SelectedItems();
        if (selected.Count != 1)
        {
            return;
        }
        new DetailsWindow(_session, selected[0].Item)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    private async void OpenMenu_Click(object sender, RoutedEventArgs e)
    {
        if (FileList.SelectedItem is FileItemViewModel item)
        {
            await OpenItemAsync(item);
        }
    }

    /// <summary>
    /// Marking the event handled with no selection stops the menu from opening. Download, move and
    /// trash mirror the toolbar buttons, so they also follow `_busy`. The favourite header offers
    /// removal only when every selected item is already a favourite.
    /// </summary>
    private void FileList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var count = FileList.SelectedItems.Count;
        if (count == 0)
        {
            e.Handled = true;
            return;
        }

        var selected = SelectedItems();
        var single = count == 1 ? selected[0] : null;
        OpenMenuItem.IsEnabled = count == 1;
        OpenWithMenuItem.IsEnabled = single is not null && !single.IsDirectory;
        ExplorerMenuItem.IsEnabled = single is not null && !single.IsDirectory;
        CopyFileMenuItem.IsEnabled = selected.Any(x => !x.IsDirectory);
        DownloadMenuItem.IsEnabled = DownloadButton.IsEnabled;
        DetailsMenuItem.IsEnabled = count == 1;
        RenameMenuItem.IsEnabled = count == 1;
        MoveMenuItem.IsEnabled = MoveButton.IsEnabled;
        FavoriteMenuItem.IsEnabled = count >= 1;
        FavoriteMenuItem.Header = selected.All(x => x.IsFavorite) ? "Quitar de favoritos" : "Añadir a favoritos";
        ShareMenuItem.IsEnabled = count == 1;
        GuestLinkMenuItem.IsEnabled = single is not null && !single.IsDirectory;
        DeleteMenuItem.IsEnabled = DeleteButton.IsEnabled;
    }

    /// <summary>
    /// In folder mode a folder opens in place; in a category view the request goes to the main
    /// window, and nothing happens if the host is not a MainWindow. Files are opened with a
    /// snapshot of the loaded items alongside the chosen one.
    /// </summary>
    private async Task OpenItemAsync(FileItemViewModel item)
    {
        if (item.IsDirectory)
        {
            if (_category is null)
            {
                await NavigateToAsync(item.RelativePath);
            }
            else
            {
                (Window.GetWindow(this) as MainWindow)?.OpenFolder(item.RelativePath);
            }
            return;
        }

        LibraryUi.OpenFile(this, _session, _items.ToList(), item);
    }

    private void Upload_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Selecciona los archivos que deseas subir",
            Multiselect = true,
            Filter = UploadFilter(),
            CheckFileExists = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Category views have no folder of their own, so files are uploaded to the root.
        var basePath = _category is null ? _currentPath : string.Empty;
        var queued = 0;
        var failed = new List<string>();
        // Each file is queued separately, so one failure does not stop the rest; only the first
        // three errors are shown.
        foreach (var path in dialog.FileNames)
        {
            try
            {
                _session.Transfers.Upload(path, basePath);
                queued++;
            }
            catch (Exception ex)
            {
                failed.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
        }

        if (queued > 0)
        {
            // Plural endings depend on the count: 1 gives "1 archivo añadido", 3 gives "3 archivos
            // añadidos".
            UiNotifications.Info($"{queued} archivo{(queued == 1 ? "" : "s")} añadido{(queued == 1 ? "" : "s")} a la cola de transferencias.");
        }
        if (failed.Count > 0)
        {
            UiNotifications.Error(string.Join(" · ", failed.Take(3)));
        }
    }

    private async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        // The button is hidden in category views; this check covers any other way the handler is
        // reached.
        if (_category is not null)
        {
            UiNotifications.Info("Las carpetas se crean desde «Mis archivos».");
            return;
        }

        var dialog = new PromptDialog(
            "Nueva carpeta",
            "Escribe el nombre de la nueva carpeta.",
            string.Empty,
            "Nombre de la carpeta",
            "Crear carpeta")
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value))
        {
            return;
        }

        try
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            await IrisEndpoints.CreateFolderAsync(_session.Api, _currentPath, dialog.Value.Trim());
            // The search is cleared so the new folder is visible in the reloaded, unfiltered
            // listing.
            ClearSearchBox();
            await LoadPageAsync(reset: true);
            UiNotifications.Success("Carpeta creada.");
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo crear la carpeta.", ex);
        }
        finally
        {
            Cursor = null;
        }
    }

    private void Share_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems();
        if (selected.Count != 1)
        {
            return;
        }
        var item = selected[0];
        new ShareDialog(_session, item.RelativePath, item.Name)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    private async void Favorite_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems();
        if (selected.Count == 0)
        {
            return;
        }

        // Removes favourites only when all selected items already are favourites; if 2 of 3 are,
        // all three become favourites.
        var favorite = !selected.All(x => x.IsFavorite);
        try
        {
            // Calls run one at a time and each item is updated locally after its call succeeds;
            // the first failure ends the loop and leaves earlier items changed.
            foreach (var item in selected)
            {
                await IrisEndpoints.SetFavoriteAsync(_session.Api, item.RelativePath, favorite);
                item.IsFavorite = favorite;
            }
            UiNotifications.Success(selected.Count == 1
                ? (favorite ? "«" + selected[0].Name + "» está en tus favoritos." : "«" + selected[0].Name + "» ya no está en favoritos.")
                : (favorite ? $"{selected.Count} elementos añadidos a favoritos." : $"{selected.Count} elementos quitados de favoritos."));
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo cambiar el favorito.", ex);
        }
    }

    private void GuestLink_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems();
        if (selected.Count != 1 || selected[0].IsDirectory)
        {
            return;
        }
        var item = selected[0];
        new GuestLinkDialog(_session, item.RelativePath, item.Name)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    private async void OpenWith_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems();
        if (selected.Count == 1 && !selected[0].IsDirectory)
        {
            await FileShell.OpenWithAsync(_session, selected[0].Item);
        }
    }

    private async void ShowInExplorer_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems();
        if (selected.Count == 1)
        {
            await FileShell.ShowInExplorerAsync(_session, selected[0].Item);
        }
    }

    private async void CopyFile_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems();
        if (selected.Count > 0)
        {
            await FileShell.CopyToClipboardAsync(_session, selected.Select(x => x.Item));
        }
    }

    private void SharedWithMe_Click(object sender, RoutedEventArgs e)
    {
        new SharedWithMeDialog(_session)
        {
            Owner = Window.GetWindow(this)
        }.ShowDialog();
    }

    private async void Rename_Click(object sender, RoutedEventArgs e)
    {
        await RenameSelectionAsync();
    }

    /// <summary>
    /// Needs exactly one selected item; keyboard F2 reaches it too, so the check does not rely on
    /// the button state.
    /// </summary>
    private async Task RenameSelectionAsync()
    {
        var selected = SelectedItems();
        if (selected.Count != 1)
        {
            return;
        }

        var item = selected[0];
        var dialog = new PromptDialog("Renombrar", "Escribe el nuevo nombre. Se conservará la extensión si no indicas otra.", item.Name, "Nuevo nombre", "Renombrar")
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value))
        {
            return;
        }

        var newName = dialog.Value.Trim();
        // Files keep their extension when none is typed: "report.pdf" renamed to "final" becomes
        // "final.pdf", while "final.txt" is kept as typed. Folders are not changed.
        if (!item.IsDirectory && string.IsNullOrEmpty(Path.GetExtension(newName)))
        {
            newName += Path.GetExtension(item.Name);
        }
        // The comparison is ordinal, so a change of letter case alone is still sent to the server.
        if (string.Equals(newName, item.Name, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            await IrisEndpoints.RenameAsync(_session.Api, item.RelativePath, newName);
            await LoadPageAsync(reset: true);
            UiNotifications.Success("Elemento renombrado.");
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo renombrar el elemento.", ex);
        }
        finally
        {
            Cursor = null;
        }
    }

    private async void Move_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems();
        if (selected.Count == 0)
        {
            return;
        }

        // The dialog receives the paths of every selected item and returns one destination folder
        // for all of them.
        var dialog = new MoveDialog(_session, selected.Select(x => x.RelativePath).ToList())
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var destination = dialog.SelectedPath;
        var errors = new List<string>();
        Cursor = System.Windows.Input.Cursors.Wait;
        SetBusy(true);
        try
        {
            // Items are moved one by one and failures are collected, so one error does not stop
            // the rest; the list reloads afterwards even on partial failure.
            foreach (var item in selected)
            {
                try
                {
                    await IrisEndpoints.MoveAsync(_session.Api, item.RelativePath, destination);
                }
                catch (Exception ex)
                {
                    errors.Add(item.Name + ": " + Ui.Describe(ex));
                }
            }
            await LoadPageAsync(reset: true);
            if (errors.Count == 0)
            {
                UiNotifications.Success(selected.Count == 1 ? "Elemento movido." : "Elementos movidos.");
            }
            else
            {
                UiNotifications.Error(string.Join(" · ", errors.Take(3)));
            }
        }
        finally
        {
            SetBusy(false);
            Cursor = null;
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        await DeleteSelectionAsync();
    }

    /// <summary>
    /// The `_busy` check matters for the Delete key, which does not go through the disabled toolbar
    /// button.
    /// </summary>
    private async Task DeleteSelectionAsync()
    {
        var selected = SelectedItems();
        if (selected.Count == 0 || _busy)
        {
            return;
        }

        var containsDirectory = selected.Any(x => x.IsDirectory);
        var message = selected.Count == 1
            ? "«" + selected[0].Name + "» se moverá a la papelera. Podrás restaurarlo durante el período de retención."
            : $"{selected.Count} elementos se moverán a la papelera. Podrás restaurarlos durante el período de retención.";
        // Folders are moved to the trash whole, so the confirmation warns about their contents.
        if (containsDirectory)
        {
            message += "\n\nLas carpetas se mueven completas, con todo su contenido.";
        }

        if (!ConfirmDialog.Show(Window.GetWindow(this), "Mover a la papelera", message, "Mover a la papelera", danger: true))
        {
            return;
        }

        var errors = new List<string>();
        Cursor = System.Windows.Input.Cursors.Wait;
        SetBusy(true);
        try
        {
            // Each item is trashed separately and failures are collected, so one error does not
            // stop the rest; the reload runs afterwards whatever the outcome.
            foreach (var item in selected)
            {
                try
                {
                    await IrisEndpoints.TrashFileAsync(_session.Api, item.RelativePath);
                }
                catch (Exception ex)
                {
                    errors.Add(item.Name + ": " + Ui.Describe(ex));
                }
            }

            await LoadPageAsync(reset: true);
            if (errors.Count == 0)
            {
                UiNotifications.Success("Elementos movidos a la papelera.");
            }
            else
            {
                UiNotifications.Error(string.Join(" · ", errors.Take(3)));
            }
        }
        finally
        {
            SetBusy(false);
            Cursor = null;
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        var selected = SelectedItems();
        if (selected.Count == 0)
        {
            return;
        }

        // Busy state covers only the preparation awaited here; the other actions are enabled again
        // once DownloadAsync returns.
        SetBusy(true);
        try
        {
            await FileActions.DownloadAsync(_session, selected.Select(x => x.Item).ToList());
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo preparar la descarga.", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Every change of the flag refreshes the enabled state of the buttons right away.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        UpdateSelection();
    }

    private void OnTransferCompleted(TransferItem item)
    {
        // Only uploads that have ended in Completed or Failed trigger a refresh; downloads and
        // other states are ignored.
        if (!item.IsUpload || item.State is not (TransferState.Done or TransferState.Failed))
        {
            return;
        }

        // The restart is queued on this view's dispatcher, so the handler works whichever thread
        // raises the event.
        Dispatcher.BeginInvoke(() =>
        {
            _refreshTimer.Stop();
            _refreshTimer.Start();
        });
    }

    /// <summary>
    /// Only file drops show the overlay and the copy effect; any other data gets no effect. The
    /// event is marked handled in both cases.
    /// </summary>
    private void Root_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            DropOverlay.Visibility = Visibility.Visible;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void Root_DragLeave(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
    }

    private async void Root_Drop(object sender, DragEventArgs e)
    {
        DropOverlay.Visibility = Visibility.Collapsed;
        // File drops come as an array of local paths, which may mix files and folders.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }
        await EnqueuePathsAsync(paths);
    }

    private async void UploadFolder_Click(object sender, RoutedEventArgs e)
    {
        // Several folders may be picked at once; their paths go through the same route as dropped
        // paths.
        var dialog = new OpenFolderDialog
        {
            Title = "Selecciona las carpetas que deseas subir",
            Multiselect = true
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true || dialog.FolderNames.Length == 0)
        {
            return;
        }

        await EnqueuePathsAsync(dialog.FolderNames);
    }

    /// <summary>
    /// Builds the dialog filter as label|pattern pairs joined by '|', with all files first. A group
    /// labelled X with jpg and png adds "X (.jpg, .png)|*.jpg;*.png".
    /// </summary>
    private static string UploadFilter()
    {
        var parts = new List<string> { "Todos los archivos (*.*)|*.*" };
        foreach (var group in FileTypeFilter.Groups)
        {
            var pattern = string.Join(';', group.Extensions.Select(e => "*." + e));
            parts.Add($"{group.Label} ({string.Join(", ", group.Extensions.Select(e => "." + e))})|{pattern}");
        }

        return string.Join('|', parts);
    }

    /// <summary>
    /// The type dialog appears only when some path is a folder, and the filter applies only inside
    /// folders. Loose files are always queued, but cancelling the dialog drops the whole batch,
    /// loose files included.
    /// </summary>
    private async Task EnqueuePathsAsync(string[] paths)
    {
        IReadOnlySet<string>? types = null;
        if (paths.Any(Directory.Exists))
        {
            string? remembered = null;
            try
            {
                // Loading the saved choice may fail silently; the dialog then starts from whatever
                // FileTypeFilter.Parse gives for null.
                var preferences = await IrisEndpoints.PreferencesAsync(_session.Api);
                remembered = preferences.UploadFileTypes;
            }
            catch
            {
            }

            var dialog = new FileTypesDialog(
                "¿Qué tipos de archivo subir?",
                "De las carpetas elegidas se subirán solo los tipos que marque. Sin marcar ninguno, se sube todo. Los archivos sueltos se suben siempre.",
                "Subir",
                FileTypeFilter.Parse(remembered))
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The choice is saved in the background without waiting, and a failed save is ignored,
            // so the upload does not depend on it.
            types = new HashSet<string>(dialog.Selected, StringComparer.OrdinalIgnoreCase);
            var serialized = FileTypeFilter.Serialize(types);
            _ = Task.Run(async () =>
            {
                try
                {
                    await IrisEndpoints.SavePreferencesAsync(_session.Api, uploadFileTypes: serialized);
                }
                catch
                {
                }
            });
        }

        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // Path and category are copied before the background scan, which reads the copies
            // instead of the view's fields.
            var currentPath = _currentPath;
            var category = _category;
            // Walking folders runs off the UI thread so large trees do not freeze the window.
            var uploads = await Task.Run(() => CollectUploads(paths, types, category is null ? currentPath : string.Empty));
            // Reported only when a non-empty filter was chosen; if no filter is set and no files
            // are found, nothing is queued and no message appears.
            if (uploads.Count == 0 && types is { Count: > 0 })
            {
                UiNotifications.Info($"No hay archivos de los tipos elegidos ({FileTypeFilter.Describe(types)}) en esas carpetas.");
                return;
            }

            var queued = 0;
            var failed = new List<string>();
            foreach (var upload in uploads)
            {
                try
                {
                    _session.Transfers.Upload(upload.Path, upload.RelativePath);
                    queued++;
                }
                catch (Exception ex)
                {
                    failed.Add(Path.GetFileName(upload.Path) + ": " + ex.Message);
                }
            }
            if (queued > 0)
            {
                UiNotifications.Info($"{queued} archivo{(queued == 1 ? "" : "s")} añadido{(queued == 1 ? "" : "s")} a la cola de transferencias.");
            }
            if (failed.Count > 0)
            {
                UiNotifications.Error(string.Join(" · ", failed.Take(3)));
            }
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudieron preparar los archivos.", ex);
        }
        finally
        {
            Cursor = null;
        }
    }

    /// <summary>
    /// Loose files go to basePath. Each file inside a chosen folder goes to basePath, then the
    /// folder's name, then its subfolder path. With basePath "Docs" and C:\Pics, the file
    /// C:\Pics\Trip\a.jpg goes to "Docs/Pics/Trip" and C:\Pics\b.jpg to "Docs/Pics"; at the root
    /// they go to "Pics/Trip" and "Pics".
    /// </summary>
    private static List<(string Path, string RelativePath)> CollectUploads(string[] paths, IReadOnlySet<string>? types, string basePath)
    {
        var uploads = new List<(string Path, string RelativePath)>();
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                uploads.Add((path, basePath));
                continue;
            }

            if (!Directory.Exists(path))
            {
                continue;
            }

            // The trailing separator is trimmed so "C:\Pics\" still gives "Pics"; a drive root
            // gives an empty name, which is skipped, so its files land directly under basePath.
            var folderName = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                if (!FileTypeFilter.Matches(file, types))
                {
                    continue;
                }
                // Files directly in the chosen folder give ".", which adds no segment; nested ones
                // give a backslash path that becomes slash-separated.
                var relative = Path.GetRelativePath(path, Path.GetDirectoryName(file) ?? path);
                var segments = new List<string>();
                if (!string.IsNullOrEmpty(basePath))
                {
                    segments.Add(basePath);
                }
                if (!string.IsNullOrWhiteSpace(folderName))
                {
                    segments.Add(folderName);
                }
                if (relative != ".")
                {
                    segments.Add(relative.Replace('\\', '/'));
                }
                uploads.Add((file, string.Join('/', segments)));
            }
        }
        return uploads;
    }
}
