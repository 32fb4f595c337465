/*
 * Shows the items the user starred, fetching them from the server when the control loads, when
 * Refresh is clicked and after an item is unstarred. LoadAsync is the one path that fills the
 * shared collection and sets the empty panel and the subtitle from its count. The view does not
 * navigate itself: opening a folder, or locating any item, raises OpenFolderRequested with a
 * remote path for a subscriber to handle, while files open through LibraryUi.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyneVia.Client.Api;
using SyneVia.Client.Services;
using SyneVia.Client.ViewModels;

namespace SyneVia.Client.Views;

/// <summary>Lo que el usuario marcó con la estrella.</summary>
public partial class FavoritesView : UserControl
{
    private readonly ClientSession _session;
    private readonly ObservableCollection<FileItemViewModel> _items = new();

    public FavoritesView(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        // The list is bound to this one collection, so LoadAsync clears and refills it in place
        // rather than replacing it.
        FavoriteList.ItemsSource = _items;
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Pide a la ventana principal que navegue a la carpeta de un favorito.</summary>
    public event Action<string>? OpenFolderRequested;

    private async Task LoadAsync()
    {
        try
        {
            var response = await IrisEndpoints.FavoritesAsync(_session.Api);
            // The list is cleared only after the request succeeds, so a failed load leaves the
            // previous list on screen.
            _items.Clear();
            foreach (var item in response.Items)
            {
                var vm = new FileItemViewModel(item) { IsFavorite = true };
                _items.Add(vm);
                vm.LoadThumbnailAsync(_session.Thumbnails, 360);
            }

            EmptyPanel.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // For example, 0 shows the hint, 1 uses the singular, and 1234 shows the count with
            // the current culture's group separator.
            SubtitleText.Text = _items.Count switch
            {
                0 => "Lo que marques con estrella aparecerá aquí.",
                1 => "1 elemento marcado con estrella",
                _ => $"{_items.Count:N0} elementos marcados con estrella"
            };
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudieron cargar los favoritos.", ex);
        }
    }

    private FileItemViewModel? Selected => FavoriteList.SelectedItem as FileItemViewModel;

    private void FavoriteList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled keeps the menu closed when no row is selected.
        if (Selected is null) e.Handled = true;
    }

    private void FavoriteList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Open(Selected);

    private void Open_Click(object sender, RoutedEventArgs e) => Open(Selected);

    private void Location_Click(object sender, RoutedEventArgs e)
    {
        // A folder favorite points to itself, and a file points to its parent folder.
        if (Selected is { } vm)
            OpenFolderRequested?.Invoke(vm.IsDirectory ? vm.RelativePath : ParentFolder(vm.RelativePath));
    }

    private void Open(FileItemViewModel? item)
    {
        if (item is null) return;

        if (item.IsDirectory)
        {
            OpenFolderRequested?.Invoke(item.RelativePath);
        }
        else
        {
            // Passes the favorites that are files, with folders left out, together with the chosen
            // item.
            LibraryUi.OpenFile(this, _session, _items.Where(i => !i.IsDirectory).ToList(), item);
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } vm) return;
        try
        {
            await IrisEndpoints.SetFavoriteAsync(_session.Api, vm.RelativePath, false);
            // Reloading rebuilds the list, the empty panel and the subtitle from the server
            // instead of removing the row locally.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo quitar el favorito.", ex);
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private static string ParentFolder(string path)
    {
        var slash = path.LastIndexOf('/');
        // For "docs/a/b.txt" the last slash is at 6, so the result is "docs/a"; with no slash (-1)
        // or only a leading one (0), the result is empty.
        return slash <= 0 ? string.Empty : path[..slash];
    }
}
