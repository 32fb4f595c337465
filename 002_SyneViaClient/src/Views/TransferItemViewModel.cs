/*
 * Wraps one TransferItem as a row of the transfer queue and derives every shown value from the
 * item each time it is read, instead of storing copies. Any property change on the item is
 * forwarded as a change of all properties, so bindings reread the whole row. A change to State
 * also raises StateChanged, which lets listeners react to transitions without handling every
 * progress tick. The constructor subscribes to the item, and Dispose removes that subscription.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using SyneVia.Client.Services;

namespace SyneVia.Client.Views;

/// <summary>
/// Fila de una transferencia para la cola: título, adónde va, cuánto lleva y los
/// botones de su estado. El progreso y la velocidad, que cambian varias veces por
/// segundo, se leen del modelo en cada aviso en vez de estar guardados aquí.
/// </summary>
public sealed class TransferItemViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Queued and cancelled share the same colour.
    /// </summary>
    private static readonly Brush QueuedBrush = Ui.Freeze("#94A3B8");
    private static readonly Brush RunningBrush = Ui.Freeze("#22D3EE");
    private static readonly Brush CompletedBrush = Ui.Freeze("#34D399");
    private static readonly Brush FailedBrush = Ui.Freeze("#FB7185");
    private static readonly Brush CancelledBrush = Ui.Freeze("#94A3B8");

    public TransferItemViewModel(TransferItem item)
    {
        Item = item;
        Item.PropertyChanged += OnItemPropertyChanged;
    }

    public TransferItem Item { get; }

    // Enlaces estables para la interfaz.
    public Guid Id => Item.Id;
    public string FileName => Item.Name;
    // En esta cola no se muestra de quién es la carpeta.
    public string OwnerText => string.Empty;
    public Visibility OwnerVisibility => Visibility.Collapsed;
    public string DirectionGlyph => Item.IsUpload ? "\uE898" : "\uE896";  // Subir / descargar.
    /// <summary>
    /// Any state not listed, such as Canceled, falls through to "Cancelada".
    /// </summary>
    public string StatusText => Item.State switch
    {
        TransferState.Waiting => "En cola",
        TransferState.Running => Item.IsUpload ? "Subiendo" : "Descargando",
        TransferState.Done => "Completada",
        TransferState.AlreadyThere => "Ya estaba",
        TransferState.Failed => "Fallida",
        _ => "Cancelada",
    };
    /// <summary>
    /// Waiting and any unlisted state use the queued colour.
    /// </summary>
    public Brush StatusBrush => Item.State switch
    {
        TransferState.Running => RunningBrush,
        TransferState.Done or TransferState.AlreadyThere => CompletedBrush,
        TransferState.Failed => FailedBrush,
        TransferState.Canceled => CancelledBrush,
        _ => QueuedBrush,
    };

    /// <summary>
    /// AlreadyThere counts as finished, so CanOpen is also true when the server already had an
    /// identical file.
    /// </summary>
    public bool IsFinished => Item.State is TransferState.Done or TransferState.AlreadyThere;
    public bool CanCancel => Item.IsActive;
    public bool CanRetry => Item.CanRetry;
    public bool CanOpen => IsFinished;
    /// <summary>
    /// Upload paths are normalised: blank gives "/", and "docs/a/" gives "/docs/a". Downloads show
    /// the local file's folder; if GetDirectoryName returns null (a root path), the full local path
    /// is shown.
    /// </summary>
    public string DetailText => Item.IsUpload
        ? "Subida a " + (string.IsNullOrWhiteSpace(Item.RemotePath) ? "/" : "/" + Item.RemotePath.Trim('/'))
        : "Descarga a " + (Path.GetDirectoryName(Item.LocalPath) ?? Item.LocalPath);
    public string CreatedText => Ui.FormatDateTime(Item.CreatedAt);
    public double Percent => Item.Percent;
    /// <summary>
    /// A size of zero shows only the bytes moved. Otherwise the percent has at most one decimal,
    /// for example 40 → "40" and 42.5 → "42.5".
    /// </summary>
    public string ProgressText => Item.Size > 0
        ? $"{Ui.FormatBytes(Item.DoneBytes)} de {Ui.FormatBytes(Item.Size)} · {Item.Percent:0.#}%"
        : Ui.FormatBytes(Item.DoneBytes) + " transferidos";
    public string SpeedText => Item.State switch
    {
        TransferState.Running => Ui.FormatSpeed(Item.BytesPerSecond),
        TransferState.Waiting => "Esperando turno",
        TransferState.AlreadyThere => "Ya había uno igual en el núcleo",
        _ => string.Empty,
    };
    /// <summary>
    /// The error text is shown only for Failed, so an error kept on the item after a retry does not
    /// appear while the transfer runs again.
    /// </summary>
    public string ErrorText => Item.State == TransferState.Failed ? Item.Error ?? string.Empty : string.Empty;
    public Visibility ErrorVisibility => string.IsNullOrWhiteSpace(ErrorText) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Cambió el estado de la transferencia, no solo el avance.</summary>
    public event Action<TransferItemViewModel>? StateChanged;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// An empty property name tells WPF bindings that every property changed.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Se avisa de todo a la vez: la fila entera se vuelve a leer.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        if (e.PropertyName == nameof(TransferItem.State))
            StateChanged?.Invoke(this);
    }

    public void Dispose() => Item.PropertyChanged -= OnItemPropertyChanged;
}
