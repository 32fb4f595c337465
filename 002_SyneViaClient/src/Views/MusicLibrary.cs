/*
 * The music page's snapshot of the library: each track with its file and tags, and the playlists,
 * recent and top paths as the server sent them.
 */
using SyneVia.Client.Api;

namespace SyneVia.Client.Views;

public sealed class MusicTrack
{
    public FileItem Item { get; init; } = null!;
    public string Title { get; init; } = string.Empty;
    public string Artist { get; init; } = string.Empty;
    public string Album { get; init; } = string.Empty;
    public long DurationMs { get; init; }
    /// <summary>ToggleLike flips it locally before the server answers.</summary>
    public bool Liked { get; set; }
}

public sealed class MusicLibrary
{
    public List<MusicTrack> Tracks { get; init; } = new();
    public List<Playlist> Playlists { get; init; } = new();
    public List<string> Recent { get; init; } = new();
    public List<string> Top { get; init; } = new();
}
