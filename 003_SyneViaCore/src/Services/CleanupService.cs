using SyneVia.Core.Models;

namespace SyneVia.Core.Services;

/// <summary>Agrupa archivos que comparten hash (exacto) o tamaño (aproximado).</summary>
public sealed class DuplicateGroup
{
    /// <summary>
    /// Gets or sets whether the group is an exact match.
    /// </summary>
    public bool Exact { get; set; }


    /// <summary>
    /// Gets or sets the size of each item.
    /// </summary>
    public long Size { get; set; }


    /// <summary>
    /// Gets the bytes taken by all copies beyond the first.
    /// </summary>
    public long WastedBytes => Size * Math.Max(0, Items.Count - 1);


    /// <summary>
    /// Gets or sets a collection of items.
    /// </summary>
    public List<StorageItem> Items { get; set; } = new();
}

/// <summary>Resultado de un análisis de limpieza.</summary>
public sealed class CleanupReport
{
    /// <summary>
    /// Gets or sets reclaimable bytes.
    /// </summary>
    public long ReclaimableBytes { get; set; }


    /// <summary>
    /// Gets or sets a collection of duplicates.
    /// </summary>
    public List<DuplicateGroup> Duplicates { get; set; } = new();


    /// <summary>
    /// Gets or sets a collection of largest.
    /// </summary>
    public List<StorageItem> Largest { get; set; } = new();
}
