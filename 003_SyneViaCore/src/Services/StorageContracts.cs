/*
 * Declares a file metadata reader, a thumbnail provider that returns a thumbnail file path for a
 * requested size, and the phases of a restore listed from Preparing to Committed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using SyneVia.Core.Configuration;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

public interface IFileMetadataReader
{
    FileMetadata Read(string physicalPath, StorageItem item);
}

public interface IThumbnailProvider
{
    Task<string> GetThumbnailPathAsync(
        string physicalPath,
        string fileName,
        int size,
        CancellationToken cancellationToken = default);
}

public enum RestorePhase
{
    Preparing,
    Prepared,
    ApplyingFiles,
    ApplyingDatabase,
    Committed,
    StagingPrepared,
    Rollback,
    RollbackComplete,
}
