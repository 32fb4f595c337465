/*
 * Lets the user pick a destination folder for a move by browsing the server's folder tree from the
 * root. Every navigation goes through LoadFolderAsync: the initial load, breadcrumbs, Up, double
 * click and the reload after creating a folder. It lists the folder, keeps only directories and
 * sets _currentPath, which all other methods read. The _busy flag keeps a second listing from
 * starting while one runs and blocks Move meanwhile. Move_Click checks _currentPath against the
 * source paths and, if it passes, exposes it in SelectedPath and closes with a true DialogResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Dialogs;

/// <summary>
/// Selector de carpeta destino para "Mover a...". Navega únicamente por
/// carpetas (las operaciones de mover/copiar solo aceptan carpetas como
/// destino) y permite crear una carpeta nueva. Devuelve la ruta de la
/// carpeta elegida.
/// </summary>
public partial class MoveDialog : Window
{
    private readonly ClientSession _session;
    private readonly List<string> _sourcePaths;
    /// <summary>
    /// Relative folder path with no leading or trailing slash; empty means the root.
    /// </summary>
    private string _currentPath = string.Empty;
    private bool _busy;

    /// <summary>
    /// Stays empty unless Move_Click accepts a destination, so read it only after ShowDialog
    /// returns true.
    /// </summary>
    public string SelectedPath { get; private set; } = string.Empty;

    public MoveDialog(ClientSession session, List<string> sourcePaths)
    {
        InitializeComponent();
        _session = session;
        _sourcePaths = sourcePaths;
        SourceSummaryText.Text = sourcePaths.Count == 1
            ? $"Selecciona la carpeta de destino para «{Path.GetFileName(sourcePaths[0])}»."
            : $"Selecciona la carpeta de destino para {sourcePaths.Count} elementos.";
        Loaded += async (_, _) => await LoadFolderAsync(string.Empty);
    }

    private async Task LoadFolderAsync(string path)
    {
        // A request that arrives while a listing is in progress is dropped, not queued, so a
        // breadcrumb click during a load does nothing.
        if (_busy) return;
        _busy = true;
        MoveButton.IsEnabled = false;
        ErrorText.Text = string.Empty;
        try
        {
            var listing = await IrisEndpoints.ListAsync(_session.Api, path, null, null, "name", false, 0, 200, default);
            // The server's path becomes the current path, so "/docs/fotos/" becomes "docs/fotos";
            // if the call throws, the previous folder stays current.
            _currentPath = listing.CurrentPath.Trim('/');
            FolderList.ItemsSource = listing.Items.Where(x => x.IsDirectory).ToList();
            EmptyPanel.Visibility = listing.Items.Any(x => x.IsDirectory)
                ? Visibility.Collapsed : Visibility.Visible;
            DestinationText.Text = "/" + _currentPath;
            UpButton.IsEnabled = !string.IsNullOrEmpty(_currentPath);
            BuildBreadcrumbs();
        }
        catch (Exception ex)
        {
            ErrorText.Text = "No se pudo abrir la carpeta: " + Ui.Describe(ex);
        }
        finally
        {
            // Move is enabled again even after a failed load, with _currentPath still naming the
            // last folder that loaded.
            _busy = false;
            MoveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// For "docs/fotos" it builds Inicio / docs / fotos, whose crumbs open "", "docs" and
    /// "docs/fotos"; only the last is semibold.
    /// </summary>
    private void BuildBreadcrumbs()
    {
        BreadcrumbPanel.Children.Clear();
        AddBreadcrumb("Inicio", string.Empty, string.IsNullOrEmpty(_currentPath));
        if (string.IsNullOrEmpty(_currentPath)) return;
        var accumulated = string.Empty;
        var parts = _currentPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++)
        {
            // FindResource throws if TextFaintBrush cannot be found from this window, and the same
            // holds for LinkButton below.
            BreadcrumbPanel.Children.Add(new TextBlock
            {
                Text = "/",
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("TextFaintBrush"),
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            accumulated = accumulated.Length == 0 ? parts[i] : accumulated + "/" + parts[i];
            AddBreadcrumb(parts[i], accumulated, i == parts.Length - 1);
        }
    }

    private void AddBreadcrumb(string text, string path, bool current)
    {
        var crumb = new Button
        {
            Content = text,
            Style = (Style)FindResource("LinkButton"),
            Padding = new Thickness(3, 2, 3, 2),
            FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal
        };
        // The lambda captures this crumb's own path, so each button reopens its own folder.
        crumb.Click += async (_, _) => await LoadFolderAsync(path);
        BreadcrumbPanel.Children.Add(crumb);
    }

    private async void Up_Click(object sender, RoutedEventArgs e)
    {
        // Drops the last segment: "docs/fotos" goes to "docs", and "docs" goes to the root.
        var parent = _currentPath.Contains('/')
            ? _currentPath[.._currentPath.LastIndexOf('/')]
            : string.Empty;
        await LoadFolderAsync(parent);
    }

    private async void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PromptDialog(
            "Nueva carpeta",
            "Escribe el nombre de la nueva carpeta de destino.",
            string.Empty,
            "Nombre de la carpeta",
            "Crear carpeta")
        {
            Owner = this
        };
        // Cancelling, or entering only whitespace, creates nothing.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value)) return;
        try
        {
            ErrorText.Text = "Creando carpeta…";
            // The folder is created inside the folder shown; the reload then clears this status
            // text and lists the new folder.
            await IrisEndpoints.CreateFolderAsync(_session.Api, _currentPath, dialog.Value.Trim(), default);
            await LoadFolderAsync(_currentPath);
        }
        catch (Exception ex)
        {
            ErrorText.Text = Ui.Describe(ex);
        }
    }

    // Doble clic dentro del área de selección navega a la carpeta elegida.
    private async void FolderList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The list holds only directories, so this mainly guards against an empty selection.
        if (FolderList.SelectedItem is not FileItem item || !item.IsDirectory) return;
        await LoadFolderAsync(item.Path);
    }

    private void Move_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Rejects a destination equal to a source or below it, ignoring case. The appended "/"
        // keeps "docs2" from matching the source "docs", while "docs/fotos" does match.
        if (_sourcePaths.Any(source =>
                string.Equals(source, _currentPath, StringComparison.OrdinalIgnoreCase) ||
                _currentPath.StartsWith(source + "/", StringComparison.OrdinalIgnoreCase)))
        {
            ErrorText.Text = "No se puede mover una carpeta dentro de sí misma. Elige otra ubicación.";
            return;
        }
        // Rejected only when every source already sits in the current folder; items from mixed
        // parents may still be moved here.
        if (_sourcePaths.All(source =>
                string.Equals(ParentFolder(source), _currentPath, StringComparison.OrdinalIgnoreCase)))
        {
            ErrorText.Text = "Los elementos ya están en esta carpeta. Elige otra ubicación.";
            return;
        }
        SelectedPath = _currentPath;
        DialogResult = true;
    }

    /// <summary>
    /// Returns the text before the last slash, so "docs/a.txt" gives "docs". A path with no slash,
    /// or whose only slash is the first character, gives the root.
    /// </summary>
    private static string ParentFolder(string path)
    {
        var i = path.LastIndexOf('/');
        return i <= 0 ? string.Empty : path[..i];
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
