/*
 * Builds the details shown for one item of a user's storage: the item itself, when it was added
 * and where it came from (read from its catalog row), and the sections and coordinates an optional
 * metadata reader extracts from the file's content. Folders get only the item. A reader failure
 * leaves the content sections out instead of failing the whole request.
 */
using SyneVia.Core.Models;
using SyneVia.Core.Security;

namespace SyneVia.Core.Services;

public sealed record FileDetails(
    StorageItem Item,
    DateTimeOffset? AddedAt,
    FileOrigin? Origin,
    IReadOnlyList<FileDetailSection> Sections,
    double? Latitude,
    double? Longitude);

public sealed class FileDetailsService
{
    private readonly FileService _files;
    private readonly IFileMetadataReader? _metadata;

    public FileDetailsService(FileService files, IFileMetadataReader? metadata = null)
    {
        _files = files;
        _metadata = metadata;
    }

    /// <summary>The root, or a path with no file or folder, throws FileNotFoundException.</summary>
    public async Task<FileDetails> GetAsync(Guid userId, string relativePath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var normalized = PathGuard.NormalizeRelative(relativePath);
        var item = (normalized.Length == 0 ? null : await _files.GetItemAsync(userId, normalized).ConfigureAwait(false))
                   ?? throw new FileNotFoundException("No se encontro el archivo o la carpeta.");
        if (item.IsDirectory)
        {
            return new FileDetails(item, null, null, [], null, null);
        }

        var (addedAt, origin) = _files.GetRecordInfo(userId, item.RelativePath);
        FileMetadata? metadata = null;
        if (_metadata is not null)
        {
            var physicalPath = _files.ResolveReadPath(userId, item.RelativePath);
            try
            {
                metadata = await Task.Run(() => _metadata.Read(physicalPath, item), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Los metadatos son un extra: un archivo ilegible sigue mostrando lo demas.
            }
        }

        return new FileDetails(item, addedAt, origin, metadata?.Sections ?? [], metadata?.Latitude, metadata?.Longitude);
    }
}
