/*
 * Wraps a server FileItem for display, passing its fields through and formatting size, dates, icon
 * and folder location with Ui helpers. Only IsFavorite and Thumbnail raise change notifications.
 * IsFavorite starts from the item's value and is then held here. The thumbnail is requested at
 * most once per instance through a ThumbnailCache, with ShareId passed along, and setting it also
 * notifies HasThumbnail.
 */
using System.Windows.Media;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.ViewModels;

/// <summary>
/// Vista lógica sobre la DTO del servidor. No inventa categorías ni tamaños: los recibe y les pone la
/// cara.
/// </summary>
public sealed class FileItemViewModel : System.ComponentModel.INotifyPropertyChanged
{
    private ImageSource? _thumbnail;
    private bool _thumbnailRequested;
    private bool _isFavorite;

    public FileItemViewModel(FileItem item, Guid? shareId = null)
    {
        Item = item;
        ShareId = shareId;
        // The favorite flag is copied into a field, so toggling IsFavorite changes this view model
        // only, not Item.
        _isFavorite = item.IsFavorite;
    }

    public FileItem Item { get; }

    /// <summary>Token del enlace por el que se ve el archivo. Con él, la miniatura va por el enlace.</summary>
    public Guid? ShareId { get; }

    public string Name => Item.Name;
    public string RelativePath => Item.Path;
    public bool IsDirectory => Item.IsDirectory;
    public long Size => Item.Size;
    public string Category => Item.Category;
    public string? MimeType => Item.Mime;
    public DateTime ModifiedAt => Item.ModifiedAt;
    public string SizeText => IsDirectory ? "Carpeta" : Ui.FormatBytes(Size);
    public string DateText => Ui.FormatDate(Item.ModifiedAt);
    public string ModifiedText => Ui.FormatDateTime(Item.ModifiedAt);
    public string Glyph => Ui.CategoryGlyph(Item.Category, IsDirectory);
    public System.Windows.Media.Brush IconBrush => Ui.CategoryBrush(Item.Category, IsDirectory);

    /// <summary>Ruta de la carpeta contenedora, para los resultados de búsqueda.</summary>
    public string LocationText
    {
        get
        {
            // "docs/a/b.txt" has its last slash at index 6 and gives "/docs/a"; "b.txt" (index -1)
            // and "/b.txt" (index 0) both give "/".
            var slash = RelativePath.LastIndexOf('/');
            return slash <= 0 ? "/" : "/" + RelativePath[..slash];
        }
    }

    public bool IsFavorite
    {
        get => _isFavorite;
        set
        {
            // Skips the notification when the value is unchanged.
            if (_isFavorite == value) return;
            _isFavorite = value;
            OnPropertyChanged();
        }
    }

    /// <summary>¿Es un vídeo?</summary>
    public bool IsVideo => Item.Category == "videos";

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        private set
        {
            // Uses reference comparison, so setting the same image instance again raises no
            // notification.
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            OnPropertyChanged();
            // HasThumbnail is derived from _thumbnail, so it must be notified alongside Thumbnail.
            OnPropertyChanged(nameof(HasThumbnail));
        }
    }

    public bool HasThumbnail => _thumbnail is not null;
    public bool ThumbnailRequested => _thumbnailRequested;

    /// <summary>Carga la vista previa si procede. Idempotente; los errores se tragan (queda el icono).</summary>
    public async Task LoadThumbnailAsync(ThumbnailCache thumbnails, int size = 360)
    {
        // Directories return without setting the flag. For every other item the flag is set before
        // the HasThumbnail check and the await, so items without a server thumbnail and failed
        // loads are never tried again.
        if (_thumbnailRequested || IsDirectory) return;
        _thumbnailRequested = true;
        if (!Item.HasThumbnail) return;
        try
        {
            var image = await thumbnails.GetAsync(Item, size, ShareId);
            // A null result leaves Thumbnail unset, so the category icon stays.
            if (image is not null) Thumbnail = image;
        }
        catch
        {
            // Sin miniatura no es un error: queda el icono.
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
}
