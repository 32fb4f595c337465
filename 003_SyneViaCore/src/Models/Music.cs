/*
 * Music library models: the tags read from an audio file, one track of the library (its file plus
 * the resolved title, artist, album, duration and like state), a user's playlist with its ordered
 * relative paths, and the whole library snapshot returned by MusicService.GetLibrary.
 */
namespace SyneVia.Core.Models;

/// <summary>Tags read from an audio file; any value may be missing.</summary>
public sealed record MusicTags(string? Title, string? Artist, string? Album, TimeSpan? Duration);

public sealed class MusicTrack
{
    public StorageItem Item { get; set; } = null!;
    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    public long DurationMs { get; set; }
    public bool Liked { get; set; }
}

/// <summary>A user's playlist; Paths are relative paths in play order.</summary>
public sealed class Playlist
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<string> Paths { get; set; } = new();
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class MusicLibrary
{
    public List<MusicTrack> Tracks { get; set; } = new();
    public List<Playlist> Playlists { get; set; } = new();
    public List<string> Recent { get; set; } = new();
    public List<string> Top { get; set; } = new();
}
