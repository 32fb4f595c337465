/*
 * Extra details a metadata reader extracts from a file's content (camera, media tags and the
 * like), grouped in titled sections of label/value rows, plus optional GPS coordinates.
 */
namespace SyneVia.Core.Models;

public sealed record FileDetailEntry(string Label, string Value);

public sealed record FileDetailSection(string Title, IReadOnlyList<FileDetailEntry> Entries);

public sealed class FileMetadata
{
    public IReadOnlyList<FileDetailSection> Sections { get; init; } = [];
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
}
