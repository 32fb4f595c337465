/*
 * Bundles a file item with its origin, sections and optional location coordinates.
 */
namespace SyneVia.Client.Api;

public sealed record FileDetails(
    FileItem Item,
    DateTime? AddedAt,
    FileOrigin Origin,
    IReadOnlyList<DetailSection> Sections,
    double? Latitude,
    double? Longitude);
