namespace SyneVia.Client.Services;

/// <summary>
/// Metainformación de un archivo de audio.
/// </summary>
public sealed record AudioTags(
    string? Title,
    string? Artist,
    string? Album,
    TimeSpan? Duration);
