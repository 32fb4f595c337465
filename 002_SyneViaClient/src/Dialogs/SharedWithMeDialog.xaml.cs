/*
 * Shows what other users have shared with the signed-in user and lets them browse, open, copy or
 * hide it. The dialog is either at the root, listing every incoming share, or inside one shared
 * folder; _share and _inner record which, and ShowRootAsync and ShowFolderAsync are the only
 * methods that set them. Double-clicking a folder enters it, Back walks up one path segment and
 * then to the root, and each file request sends the share's id along with the path. Hiding a share
 * is offered only at the root.
 */
using System.Windows;
using SyneVia.Client.Api;
using SyneVia.Client.Services;
using SyneVia.Client.ViewModels;
using SyneVia.Client.Views;
using Microsoft.Win32;

namespace SyneVia.Client.Dialogs;

/// <summary>One entry of what was shared with you — a shared folder or a file.</summary>
public sealed class SharedRow
{
    public required string Name { get; init; }

    public required bool IsDirectory { get; init; }

    /// <summary>
    /// At the root this is the owner's name and the share's date; inside a folder it is "Carpeta"
    /// or the file's size and modification time.
    /// </summary>
    public required string Subtitle { get; init; }

    /// <summary>The share the entry belongs to, so it can be opened, saved or removed.</summary>
    public required ShareDto Share { get; init; }

    /// <summary>The file itself, when the entry is a file rather than a shared folder.</summary>
    public FileItem? Item { get; init; }

    /// <summary>
    /// Picks one of two icons from the Segoe MDL2 Assets font that the list template uses.
    /// </summary>
    public string Glyph => IsDirectory ? "\uE8B7" : "\uE8A5";
}

/// <summary>
/// Everything other people have shared with you, and what may be done with each of them.
/// </summary>
public partial class SharedWithMeDialog : Window
{
    private readonly ClientSession _session;

    /// <summary>The share whose inside is being looked at; <c>null</c> — the root, everyone's shares.</summary>
    private ShareDto? _share;

    /// <summary>The shared folder's own position, so going back is relative to the share.</summary>
    private string _inner = string.Empty;

    public SharedWithMeDialog(ClientSession session)
    {
        InitializeComponent();
        _session = session;

        ItemsList.SelectionChanged += (_, _) => UpdateButtons();
        Loaded += async (_, _) => await ShowRootAsync();
    }

    private SharedRow? Selected => ItemsList.SelectedItem as SharedRow;

    private async Task ShowRootAsync()
    {
        // State is reset before the request, so even when it fails the dialog counts as being at
        // the root.
        _share = null;
        _inner = string.Empty;

        try
        {
            var result = await IrisEndpoints.SharesAsync(_session.Api);
            var rows = result.Incoming.Select(share => new SharedRow
            {
                Name = share.Name,
                IsDirectory = share.IsDirectory,
                Share = share,
                Subtitle = $"De {share.Owner.Name} · {Ui.AsOffset(share.CreatedAt).LocalDateTime:d}",
            }).ToList();

            ItemsList.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            ItemsList.ItemsSource = null;
            StatusText.Text = $"No se pudo leer lo compartido contigo: {Ui.Describe(ex)}";
        }

        LocationText.Text = "Todo lo compartido contigo";
        BackButton.Visibility = Visibility.Collapsed;
        EmptyText.Text = "Nadie compartió nada contigo todavía.";
        UpdateButtons();
    }

    private async Task ShowFolderAsync(ShareDto share, string inner)
    {
        try
        {
            var result = await IrisEndpoints.ShareFilesAsync(_session.Api, share.Id, inner);
            // Assigned only after the listing succeeds, so a failed navigation leaves the previous
            // view and position untouched.
            _share = share;
            _inner = inner;

            var rows = result.Items.Select(item => new SharedRow
            {
                Name = item.Name,
                IsDirectory = item.IsDirectory,
                Share = share,
                Item = item,
                Subtitle = item.IsDirectory
                    ? "Carpeta"
                    : $"{Ui.FormatBytes(item.Size)} · {Ui.AsOffset(item.ModifiedAt).LocalDateTime:g}",
            }).ToList();

            ItemsList.ItemsSource = rows;
            // Example: share "Fotos" with inner "a/b" shows "Fotos / a / b"; at the share's top it
            // shows just "Fotos".
            LocationText.Text = inner.Length == 0 ? share.Name : $"{share.Name} / {inner.Replace("/", " / ")}";
            BackButton.Visibility = Visibility.Visible;
            EmptyText.Text = "Esta carpeta está vacía.";
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Text = string.Empty;
            UpdateButtons();
        }
        catch (Exception)
        {
            // The share or the folder under it may have been moved, deleted or unshared meanwhile.
            StatusText.Text = "Ya no está disponible: puede que lo hayan movido, borrado o dejado de compartir.";
        }
    }

    /// <summary>Saving a copy is offered for everything; hiding the entry only at the root,
    /// because removing one file from inside a shared folder would really remove the share.</summary>
    private void UpdateButtons()
    {
        var row = Selected;
        SaveButton.IsEnabled = row is not null;
        HideButton.Visibility = _share is null && row is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The file the entry stands for — the entry itself at the root, otherwise
    /// the item of a listing of its share.</summary>
    private async Task<FileItem?> FileOfAsync(SharedRow row)
    {
        if (row.Item is not null)
            return row.Item;

        // A file shared on its own has no Item at the root, so the share's top listing is read and
        // its first non-directory entry taken; the result is null when the listing holds no file.
        var result = await IrisEndpoints.ShareFilesAsync(_session.Api, row.Share.Id, string.Empty);
        return result.Items.FirstOrDefault(item => !item.IsDirectory);
    }

    private async void ItemsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        var row = Selected;
        if (row is null)
            return;

        if (row.IsDirectory)
        {
            // At the root a folder row has no Item, so the share opens at its top; inside a folder
            // the item's Path becomes the new inner position.
            await ShowFolderAsync(row.Share, row.Item?.Path ?? string.Empty);
            return;
        }

        try
        {
            var file = await FileOfAsync(row);
            // A null file, as when the share's listing holds no file, is skipped without any
            // message.
            if (file is not null)
            {
                StatusText.Text = "Abriendo…";
                await FileShell.OpenDefaultAsync(_session, file, row.Share.Id);
                StatusText.Text = string.Empty;
            }
        }
        catch (Exception)
        {
            StatusText.Text = "No se pudo abrir el archivo.";
        }
    }

    private async void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_share is null)
            return;

        if (_inner.Length == 0)
        {
            await ShowRootAsync();
            return;
        }

        // Example: "a/b/c" goes to "a/b", and "a" (no slash, split is -1) goes to the share's top;
        // from the top, the earlier branch returns to the root.
        var split = _inner.LastIndexOf('/');
        await ShowFolderAsync(_share, split > 0 ? _inner[..split] : string.Empty);
    }

    /// <summary>A copy goes wherever the owner shared it, never on top of your own file —
    /// so there is no overwrite question, just where it should land.</summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row is null)
            return;

        try
        {
            if (row.IsDirectory)
            {
                // A shared folder at the root has no Item, so a placeholder FileItem named after
                // the row and dated with the share's creation time stands for the share's top in
                // the download.
                var folder = row.Item ?? new FileItem(row.Name, string.Empty, true, 0, "other", string.Empty, row.Share.CreatedAt, false, string.Empty);
                await FileActions.DownloadAsync(_session, [folder], row.Share.Id);
                return;
            }

            var file = await FileOfAsync(row);
            if (file is null)
            {
                StatusText.Text = "El archivo ya no está disponible.";
                return;
            }

            var dialog = new SaveFileDialog
            {
                FileName = file.Name,
                Title = "Guardar una copia",
            };
            // Cancelling the save dialog ends here without a message.
            if (dialog.ShowDialog(this) != true)
                return;

            // Hands the copy to the session's transfers without waiting for it; the notification
            // points the user there to follow its progress.
            _session.Transfers.Download(file.Path, dialog.FileName, file.Size, row.Share.Id);
            UiNotifications.Info($"«{file.Name}» se está guardando. Míralo en Transferencias.");
        }
        catch (Exception ex)
        {
            StatusText.Text = $"No se pudo guardar la copia: {Ui.Describe(ex)}";
        }
    }

    private async void Hide_Click(object sender, RoutedEventArgs e)
    {
        // Only root rows are shares of their own; inside a folder the button is hidden, and this
        // guard repeats that rule.
        if (_share is not null || Selected is not { } row)
            return;

        try
        {
            // Removes the selected share; the root is reloaded only on success, so a failure keeps
            // the current list and shows the error instead.
            await IrisEndpoints.RemoveShareAsync(_session.Api, row.Share.Id);
        }
        catch (Exception ex)
        {
            StatusText.Text = Ui.Describe(ex);
            return;
        }

        await ShowRootAsync();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
