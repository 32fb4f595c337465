/*
 * Results of the storage service: the check of a candidate storage folder, and the usage figures
 * of the active storage root, with drive space and per-category file counts from the catalog.
 */
namespace SyneVia.Core.Models;

public sealed class StorageValidation
{
    public string Path { get; set; } = string.Empty;
    public bool Exists { get; set; }
    public bool IsWritable { get; set; }
    public bool IsValid { get; set; }
    public string? Error { get; set; }
    /// <summary>Drive figures; 0 when the drive could not be queried.</summary>
    public long FreeBytes { get; set; }
    public long TotalBytes { get; set; }
}

public sealed class StorageStats
{
    public string StorageRoot { get; set; } = string.Empty;
    public string DriveName { get; set; } = string.Empty;
    public long TotalBytes { get; set; }
    public long FreeBytes { get; set; }
    public int Users { get; set; }
    public long UsedByIrisBytes { get; set; }
    public int Files { get; set; }
    public int Photos { get; set; }
    public int Videos { get; set; }
    public int Documents { get; set; }
    public int Audio { get; set; }
    public int Archives { get; set; }
    public int Others { get; set; }
    public long TrashBytes { get; set; }
}
