/*
 * Shows the trash list with its count, total size and retention period, and sends restore, purge
 * and empty requests through the session's API. LoadAsync is the single refresh path: it refills
 * the shared _items collection bound to the list, derives the retention period, updates the
 * summary and visibility, then resyncs the selection buttons. Restore and purge send one awaited
 * request per selected item, collect each item's failure without stopping, then reload and show at
 * most three errors. Emptying asks for confirmation with the count and size taken before the
 * request, then reloads.
 */
using System.Windows;
using SyneVia.Client.Api;
using SyneVia.Client.Dialogs;
using SyneVia.Client.Services;
using SyneVia.Client.ViewModels;

namespace SyneVia.Client.Views;

/// <summary>
/// Papelera: restaurar o purgar elementos eliminados.
/// </summary>
public partial class TrashView
{
    private readonly ClientSession _session;
    /// <summary>
    /// Bound as the list's ItemsSource; LoadAsync clears and refills this same instance in place,
    /// so the binding never needs to be reset.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<TrashItemViewModel> _items = [];
    /// <summary>
    /// Set only after a successful fetch, so a later Loaded event retries if the first load failed
    /// but does not refetch once data has arrived.
    /// </summary>
    private bool _loaded;

    public TrashView(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        TrashList.ItemsSource = _items;
        // Null shows the neutral retention text until the first load derives a period.
        ShowRetention(null);
        Loaded += async (_, _) => { if (!_loaded) await LoadAsync(); };
    }

    /// <summary>
    /// Null means no period could be derived (empty trash), zero means items never expire, and a
    /// positive value is a day count; for example 30 gives "30 días" and an automatic-purge hint.
    /// </summary>
    private void ShowRetention(int? days)
    {
        if (days is null)
        {
            RetentionText.Text = "Núcleo";
            RetentionHintText.Text = "lo decide quien administra IRIS";
            SubtitleText.Text = "Puedes restaurar lo que eliminaste mientras siga en la papelera.";
            return;
        }
        RetentionText.Text = days > 0 ? $"{days} días" : "Manual";
        RetentionHintText.Text = days > 0
            ? "los elementos vencidos se purgan solos"
            : "los elementos no caducan automáticamente";
        SubtitleText.Text = days > 0
            ? $"Puedes restaurar los elementos eliminados durante {days} días antes de su purga automática."
            : "Puedes restaurar los elementos eliminados hasta que vacíes la papelera manualmente.";
    }

    private async Task LoadAsync()
    {
        try
        {
            Cursor = System.Windows.Input.Cursors.Wait;
            // If this throws, _items keeps its previous contents and _loaded stays false.
            var response = await IrisEndpoints.TrashAsync(_session.Api);
            _items.Clear();
            foreach (var item in response.Items) _items.Add(new TrashItemViewModel(item));
            _loaded = true;

            // La retención se deduce del elemento eliminado más recientemente.
            var newest = _items.MaxBy(vm => vm.Item.DeletedAt);
            // Zero is reserved for NeverExpires: for example, a 29.6-day gap between DeletedAt and
            // ExpiresAt rounds to 30, and a gap under half a day rounds to 0 and is lifted to 1 by
            // Math.Max.
            int? retention = newest is null
                ? null
                : newest.NeverExpires
                    ? 0
                    : Math.Max(1, (int)Math.Round((Ui.AsOffset(newest.Item.ExpiresAt) - Ui.AsOffset(newest.Item.DeletedAt))
                        .TotalDays));
            ShowRetention(retention);

            CountText.Text = _items.Count.ToString("N0");
            SizeText.Text = Ui.FormatBytes(_items.Sum(x => x.Item.Size));
            EmptyButton.IsEnabled = _items.Count > 0;
            // EmptyPanel and TrashList share one grid cell, and exactly one of them is visible.
            EmptyPanel.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TrashList.Visibility = _items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            StatusText.Text = _items.Count == 0
                ? "No hay elementos en la papelera."
                : $"{_items.Count} elemento(s).";
            // Resyncs the buttons and selection text with whatever selection remains after the
            // list was refilled.
            UpdateSelection();
        }
        catch (Exception exception)
        {
            UiNotifications.ReportError("No se pudo cargar la papelera.", exception);
        }
        finally
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }
    }

    private void TrashList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        => UpdateSelection();

    /// <summary>
    /// Restore and Purge are enabled only when at least one item is selected; for example, 3
    /// selected items show "3 seleccionados".
    /// </summary>
    private void UpdateSelection()
    {
        var count = TrashList.SelectedItems.Count;
        RestoreButton.IsEnabled = count > 0;
        PurgeButton.IsEnabled = count > 0;
        SelectionText.Text = count switch
        {
            0 => string.Empty,
            1 => "1 seleccionado",
            _ => $"{count} seleccionados",
        };
    }

    /// <summary>
    /// LoadAsync catches its own exceptions, so nothing escapes this async void handler.
    /// </summary>
    private async void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) => await LoadAsync();

    private async void Restore_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Snapshot of the selection, so a selection change during the awaits below does not alter
        // which items are sent.
        var selected = TrashList.SelectedItems.Cast<TrashItemViewModel>().ToList();
        if (selected.Count == 0) return;

        var errors = new List<string>();
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // Requests go one at a time; a failed item is recorded and the loop continues with the
            // rest.
            foreach (var item in selected)
            {
                try
                {
                    await IrisEndpoints.RestoreAsync(_session.Api, item.Item.Id);
                }
                catch (Exception ex)
                {
                    errors.Add(item.Name + ": " + Ui.Describe(ex));
                }
            }
            // Reloads even after failures, so the list shows what the server actually restored.
            await LoadAsync();
            // The success text is singular only when exactly one item was selected; on failure
            // only the first three errors are joined with " · ".
            if (errors.Count == 0)
                UiNotifications.Success(selected.Count == 1
                    ? "Elemento restaurado en su ubicación original."
                    : "Elementos restaurados en sus ubicaciones originales.");
            else
                UiNotifications.Error(string.Join(" · ", errors.Take(3)));
        }
        finally
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }
    }

    private async void Purge_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var selected = TrashList.SelectedItems.Cast<TrashItemViewModel>().ToList();
        if (selected.Count == 0) return;

        // For a single item the message names it; otherwise it gives the count.
        var message = selected.Count == 1
            ? "«" + selected[0].Name + "» se eliminará definitivamente. Esta acción no se puede deshacer y no afecta a otros archivos."
            : $"{selected.Count} elementos se eliminarán definitivamente. Esta acción no se puede deshacer.";
        // A cancelled dialog returns before any request is sent.
        if (!ConfirmDialog.Show(Window.GetWindow(this), "Eliminar definitivamente", message,
            "Eliminar definitivamente", danger: true))
        {
            return;
        }

        var errors = new List<string>();
        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            foreach (var item in selected)
            {
                try
                {
                    await IrisEndpoints.PurgeAsync(_session.Api, item.Item.Id);
                }
                catch (Exception ex)
                {
                    errors.Add(item.Name + ": " + Ui.Describe(ex));
                }
            }
            // Reloads whether or not some purges failed, so items that were purged disappear and
            // failed ones stay.
            await LoadAsync();
            if (errors.Count == 0)
                UiNotifications.Success("Elementos eliminados definitivamente.");
            else
                UiNotifications.Error(string.Join(" · ", errors.Take(3)));
        }
        finally
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }
    }

    private async void Empty_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With nothing listed there is nothing to confirm or send.
        if (_items.Count == 0) return;
        // Count and size are captured before the request because LoadAsync will clear _items, and
        // the success message still needs them.
        var total = _items.Count;
        var totalSize = _items.Sum(x => x.Item.Size);

        if (!ConfirmDialog.Show(Window.GetWindow(this), "Vaciar la papelera",
            $"Se eliminarán definitivamente {total} elementos ({Ui.FormatBytes(totalSize)}).\n\n" +
            "Esta acción no se puede deshacer. Los archivos que no estén en la papelera no se modifican.",
            "Vaciar papelera", danger: true))
        {
            return;
        }

        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // One request empties the whole trash; if it throws, the reload is skipped and the
            // list keeps its old contents until the next refresh.
            await IrisEndpoints.EmptyTrashAsync(_session.Api);
            await LoadAsync();
            UiNotifications.Success($"{total} elemento(s) eliminados definitivamente.");
        }
        catch (Exception exception)
        {
            UiNotifications.ReportError("No se pudo vaciar la papelera.", exception);
        }
        finally
        {
            Cursor = System.Windows.Input.Cursors.Arrow;
        }
    }
}
