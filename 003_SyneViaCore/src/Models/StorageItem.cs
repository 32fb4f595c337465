/*
 * Items of a user's storage as the file service returns them: one file or folder, one page of a
 * folder or search listing, and one entry of the trash. Paths are relative to the user's files
 * root with "/" separators; folders have no catalog row, so their FileId stays null.
 */
namespace SyneVia.Core.Models;

public sealed class StorageItem
{
    public Guid? FileId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public FileCategory Category { get; set; } = FileCategory.Other;
    public string MimeType { get; set; } = "application/octet-stream";
    public string? Sha256 { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}

public sealed class DirectoryListing
{
    /// <summary>Empty for the root and for catalog-wide searches.</summary>
    public string CurrentPath { get; set; } = string.Empty;
    public List<StorageItem> Items { get; } = new();
    public int TotalCount { get; set; }
    public int Skip { get; set; }
    public int Take { get; set; }

    /// <summary>
    /// Folder pages repeat every subfolder and count them in TotalCount, so skip plus the items
    /// shown still compares the paged files against the files total.
    /// </summary>
    public bool HasMore => Skip + Items.Count < TotalCount;
}

public sealed class TrashItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>Path the item had in the files root before it was trashed.</summary>
    public string OriginalPath { get; set; } = string.Empty;
    /// <summary>"container/name" under the user's trash root.</summary>
    public string TrashPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public DateTimeOffset DeletedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
}
