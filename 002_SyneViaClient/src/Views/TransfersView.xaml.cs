/*
 * Shows the session's transfers as view-model rows, with the last item in the session's collection
 * first, plus a filter, a summary of counts, and per-row and bulk actions. Loading, refreshing and
 * every change to the session's collection call Reload. Reload disposes the old rows and rebuilds
 * them, then ApplyFilter copies the matching rows into the bound collection and UpdateSummary
 * recounts from the session itself. A state change in a single row skips the rebuild and only
 * refilters and recounts. Handlers raised off the UI thread re-post themselves through the
 * Dispatcher before touching any control.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using SyneVia.Client.Dialogs;
using SyneVia.Client.Services;

namespace SyneVia.Client.Views;

/// <summary>Vista de transferencias: lista en vivo con progreso, velocidad y acciones por elemento.</summary>
public partial class TransfersView : UserControl
{
    private readonly ClientSession _session;
    /// <summary>
    /// Bound to the list. It holds only the rows that pass the current filter, in the same order as
    /// _all.
    /// </summary>
    private readonly ObservableCollection<TransferItemViewModel> _displayed = new();
    /// <summary>
    /// Every row built by the last Reload. Each row is subscribed to StateChanged and is disposed
    /// before it is dropped.
    /// </summary>
    private readonly List<TransferItemViewModel> _all = new();
    /// <summary>
    /// Stays false until the constructor ends, so Filter_Changed ignores any selection event raised
    /// while InitializeComponent builds the combo box.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Prevents a second subscription when Loaded fires again without an Unloaded in between.
    /// </summary>
    private bool _subscribed;

    public TransfersView(ClientSession session)
    {
        InitializeComponent();

        _session = session;
        TransferList.ItemsSource = _displayed;
        SubtitleText.Text = "Consulta el progreso de tus subidas y descargas.";
        LimitText.Text = "Las de esta PC durante esta sesión";

        Loaded += (_, _) =>
        {
            if (!_subscribed)
            {
                // The subscription is made on Loaded rather than in the constructor, so each
                // Unloaded can detach it and a later Loaded can reattach it.
                _session.Transfers.Items.CollectionChanged += OnItemsChanged;
                _subscribed = true;
            }
            Reload();
        };
        Unloaded += (_, _) =>
        {
            // While this handler stays attached, the session's collection keeps a reference to the
            // view, so detaching it lets an unloaded view be released.
            _session.Transfers.Items.CollectionChanged -= OnItemsChanged;
            _subscribed = false;
            // Las filas sin suscribir siguen recibiendo el progreso en vivo, pero
            // sin observador que las muestre: se liberan para no leakear handlers.
            foreach (var vm in _all)
            {
                vm.Dispose();
            }
            _all.Clear();
        };

        _initialized = true;
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // BeginInvoke re-enters this method asynchronously on the UI thread, so Reload never
        // touches controls from another thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnItemsChanged(sender, e));
            return;
        }

        Reload();
    }

    private void OnStateChanged(TransferItemViewModel item)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnStateChanged(item));
            return;
        }

        // Solo reordena si el filtro actual depende del estado; el resumen siempre se refresca.
        if (CurrentFilter != "all")
        {
            // Under "active" or "finished", a row whose state just changed may move between the
            // two sets. For example, a running upload that completes leaves the "active" list.
            ApplyFilter();
        }

        UpdateSummary();
    }

    // ---------- Datos ----------

    private void Reload()
    {
        // The old rows are disposed before they are replaced, as on Unloaded, so repeated rebuilds
        // do not leave earlier rows still attached to their transfers.
        foreach (var old in _all)
        {
            old.Dispose();
        }

        _all.Clear();
        // The order is reversed, so the last item in the session's collection appears at the top.
        foreach (var transfer in _session.Transfers.Items.Reverse())
        {
            var vm = new TransferItemViewModel(transfer);
            vm.StateChanged += OnStateChanged;
            _all.Add(vm);
        }

        ApplyFilter();
        UpdateSummary();
    }

    private string CurrentFilter =>
        FilterCombo.SelectedItem is ComboBoxItem { Tag: string tag } ? tag : "all";

    private void ApplyFilter()
    {
        var filter = CurrentFilter;
        // Any tag other than "active" or "finished" keeps every row.
        var shown = _all
            .Where(item => filter switch
            {
                "active" => item.Item.IsActive,
                "finished" => !item.Item.IsActive,
                _ => true,
            })
            .ToList();

        // The same collection instance is cleared and refilled, so the ItemsSource binding set in
        // the constructor stays valid.
        _displayed.Clear();
        foreach (var item in shown)
        {
            _displayed.Add(item);
        }

        EmptyPanel.Visibility = _displayed.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TransferList.Visibility = _displayed.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        EmptyHint.Text = filter switch
        {
            "active" => "No hay transferencias activas en este momento.",
            "finished" => "Todavía no hay transferencias finalizadas.",
            _ => "Sube o descarga archivos desde «Mis archivos» para ver el progreso aquí.",
        };
        // For example, 3 rows shown out of 1200 gives "Mostrando 3 de 1,200"; N0 adds group
        // separators according to the current culture.
        FooterStatusText.Text = _displayed.Count == 0
            ? "No hay transferencias que mostrar."
            : $"Mostrando {_displayed.Count:N0} de {_all.Count:N0} transferencias. La velocidad se actualiza en tiempo real.";
    }

    private void UpdateSummary()
    {
        // The counts come from the session, not from the filtered rows, so the summary ignores the
        // filter. Cancelled transfers are counted together with completed ones.
        var items = _session.Transfers.Items.ToList();
        ActiveCountText.Text = items.Count(i => i.State == TransferState.Running).ToString("N0");
        QueuedCountText.Text = items.Count(i => i.State == TransferState.Waiting).ToString("N0");
        CompletedCountText.Text = items.Count(i => i.State is TransferState.Done or TransferState.Canceled).ToString("N0");
        FailedCountText.Text = items.Count(i => i.State == TransferState.Failed).ToString("N0");

        // These flags mirror the empty checks in ClearFinished_Click and CancelAll_Click.
        ClearButton.IsEnabled = items.Any(i => !i.IsActive);
        CancelAllButton.IsEnabled = items.Any(i => i.IsActive);
    }

    // ---------- Acciones de la cabecera ----------

    private void CancelAll_Click(object sender, RoutedEventArgs e)
    {
        // The snapshot fixes both the number shown in the dialog and the exact set of transfers
        // that the loop cancels.
        var active = _session.Transfers.Items.Where(i => i.IsActive).ToList();
        if (active.Count == 0)
        {
            UiNotifications.Info("No hay transferencias en curso ni en cola.");
            return;
        }

        if (!ConfirmDialog.Show(
                Window.GetWindow(this),
                "Cancelar todas las transferencias",
                $"Se cancelarán {active.Count} transferencia(s) en curso o en cola. Lo que ya terminó no se toca.",
                "Cancelar todas",
                danger: true))
        {
            return;
        }

        foreach (var transfer in active)
        {
            _session.Transfers.Cancel(transfer);
        }

        UiNotifications.Success(active.Count == 1 ? "Se canceló 1 transferencia." : $"Se cancelaron {active.Count} transferencias.");
        // This rebuilds the rows right away rather than waiting for a collection change event.
        Reload();
    }

    private void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialized)
        {
            return;
        }
        ApplyFilter();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void ClearFinished_Click(object sender, RoutedEventArgs e)
    {
        var finished = _session.Transfers.Items.Count(i => !i.IsActive);
        if (finished == 0)
        {
            UiNotifications.Info("No hay transferencias finalizadas para limpiar.");
            return;
        }

        if (!ConfirmDialog.Show(
                Window.GetWindow(this),
                "Limpiar transferencias finalizadas",
                $"Se quitarán {finished} transferencia(s) de la lista. Los archivos transferidos no se eliminan.",
                "Limpiar historial",
                danger: false))
        {
            return;
        }

        _session.Transfers.ClearFinished();
        Reload();
    }

    // ---------- Acciones por elemento ----------

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Each row's button carries its view-model in Tag. Any other sender is ignored.
        if (sender is not Button { Tag: TransferItemViewModel item })
        {
            return;
        }
        _session.Transfers.Cancel(item.Item);
        UiNotifications.Info("Cancelación solicitada para «" + item.FileName + "».");
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TransferItemViewModel item })
        {
            return;
        }

        try
        {
            // If Retry throws, the error is reported to the user and the summary is not refreshed.
            _session.Transfers.Retry(item.Item);
            UiNotifications.Info("Transferencia añadida de nuevo a la cola.");
            UpdateSummary();
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo reintentar la transferencia.", ex);
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TransferItemViewModel item })
        {
            return;
        }

        // For uploads, the remote folder opens inside the main window. For downloads, the local
        // path opens in the system file explorer.
        if (item.Item.IsUpload)
        {
            // Subida: se localiza el archivo dentro de la nube, en su carpeta.
            if (Window.GetWindow(this) is MainWindow window)
            {
                // Trim removes both leading and trailing slashes. For example, "/docs/a.txt"
                // becomes "docs/a.txt".
                window.OpenFolder(item.Item.RemotePath.Trim('/'));
            }
            return;
        }

        Ui.OpenInExplorer(item.Item.LocalPath);
    }
}
