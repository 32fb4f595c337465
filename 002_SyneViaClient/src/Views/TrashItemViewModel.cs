/*
 * Wraps a recycle-bin item for display, adding a readable path and location, size, type label,
 * icon glyph, brush, and deletion and expiry text. The type, glyph and brush are computed once at
 * construction, while the text properties are recomputed on every read, so the expiry wording
 * follows the current clock.
 */
using System.Windows.Media;
using SyneVia.Client.Api;
using SyneVia.Client.Services;
using SyneVia.Core.Services;

namespace SyneVia.Client.Views;

/// <summary>Envoltura de presentación de un elemento de la papelera.</summary>
public sealed class TrashItemViewModel(TrashItem item)
{
    public TrashItem Item { get; } = item;

    public string Name => Item.Name;
    public string OriginalPath => Item.OriginalPath;

    /// <summary>Ruta original en formato de lectura (con barra inicial).</summary>
    public string OriginalPathText => "/" + Item.OriginalPath;

    /// <summary>Ubicación original sin el nombre del elemento.</summary>
    public string OriginalLocationText
    {
        get
        {
            var i = Item.OriginalPath.LastIndexOf('/');
            // This keeps everything before the last slash. For example, "docs/old/a.txt" gives
            // "/docs/old", while a path with no slash, or with a slash only at index 0, gives "/".
            return i > 0 ? "/" + Item.OriginalPath[..i] : "/";
        }
    }

    public string SizeText => Ui.FormatBytes(Item.Size);

    /// <summary>
    /// Folders get "Carpeta". Files get the label of the classifier's category, lowercased.
    /// </summary>
    public string TypeText { get; } = item.IsDirectory ? "Carpeta" : Ui.CategoryLabel(FileClassifier.Classify(item.Name).ToString().ToLowerInvariant());

    /// <summary>
    /// Folders pass "other" as the category and rely on the directory flag.
    /// </summary>
    public string Glyph { get; } = Ui.CategoryGlyph(item.IsDirectory ? "other" : FileClassifier.Classify(item.Name).ToString().ToLowerInvariant(), item.IsDirectory);

    public Brush IconBrush { get; } = Ui.CategoryBrush(item.IsDirectory ? "other" : FileClassifier.Classify(item.Name).ToString().ToLowerInvariant(), item.IsDirectory);

    public string DeletedText => "Eliminado " + Ui.FormatRelative(Item.DeletedAt);

    /// <summary>
    /// An expiry more than 50 years in the future is treated as no expiry.
    /// </summary>
    public bool NeverExpires => Ui.AsOffset(Item.ExpiresAt) > DateTimeOffset.UtcNow.AddYears(50);

    public string ExpiresText
    {
        get
        {
            if (NeverExpires)
            {
                return "Sin caducidad automática";
            }

            // For example, 1.5 days left gives "Caduca mañana", and 5.9 days left gives "Caduca en
            // 5 días" because the cast truncates.
            var left = Ui.AsOffset(Item.ExpiresAt) - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                return "Caducado · se eliminará pronto";
            }

            if (left.TotalDays < 1)
            {
                return "Caduca hoy";
            }

            if (left.TotalDays < 2)
            {
                return "Caduca mañana";
            }

            return $"Caduca en {(int)left.TotalDays} días";
        }
    }
}
