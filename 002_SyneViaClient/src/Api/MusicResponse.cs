/*
 * Music library reply: tracks wrap a FileItem with tags, a duration in milliseconds and a like
 * flag, while playlists refer to items by path strings.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Client.Api;

public sealed record Track(FileItem File, string Title, string Artist, string Album, long DurationMs, bool Liked);
public sealed record Playlist(Guid Id, string Name, IReadOnlyList<string> Paths, DateTime UpdatedAt);
public sealed record MusicResponse(IReadOnlyList<Track> Tracks, IReadOnlyList<Playlist> Playlists, IReadOnlyList<string> Recent, IReadOnlyList<string> Top);
