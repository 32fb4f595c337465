/*
 * Serves the signed-in user's music library and playlists over HTTP. Map routes each music URL to
 * a handler, and each handler first authenticates the caller through ApiV1Auth.RequireFilesAsync,
 * then calls MusicService with that user's id and writes JSON or a 204. Handlers fill in defaults
 * for missing request fields before calling the service. They turn service exceptions into API
 * errors through ApiV1Errors.MapStorage. Playlist routes read their id from the route, and a
 * missing playlist becomes a 404 built by NotFound.
 */
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed class ApiV1MusicEndpoints
{
    private readonly MusicService _music;
    private readonly SessionService _sessions;
    private readonly ApiV1FileEndpoints _fileEndpoints;

    public ApiV1MusicEndpoints(MusicService music, SessionService sessions, ApiV1FileEndpoints fileEndpoints)
    {
        _music = music;
        _sessions = sessions;
        _fileEndpoints = fileEndpoints;
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/music", LibraryAsync);
        app.MapPost("/api/v1/music/likes", LikeAsync);
        app.MapPost("/api/v1/music/plays", PlayAsync);
        app.MapPost("/api/v1/music/playlists", CreatePlaylistAsync);
        app.MapPut("/api/v1/music/playlists/{id}", UpdatePlaylistAsync);
        app.MapPost("/api/v1/music/playlists/{id}/tracks", AddTracksAsync);
        app.MapDelete("/api/v1/music/playlists/{id}", DeletePlaylistAsync);
    }

    /// <summary>
    /// Authentication runs inside the try here, so a failure there also passes through
    /// ApiV1Errors.MapStorage. The other handlers authenticate before their try.
    /// </summary>
    private async Task LibraryAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            var library = _music.GetLibrary(principal.User.Id);
            // Each track's file entry is built with its own HasThumbnail check, and its metadata
            // and like state are copied from the library track.
            var tracks = library.Tracks.Select(track => new ApiV1TrackDto(
                ApiV1Mapping.MapFile(track.Item, _fileEndpoints.HasThumbnail(track.Item), false),
                track.Title, track.Artist, track.Album, track.DurationMs, track.Liked)).ToList();
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1MusicResponse(tracks,
                library.Playlists.Select(MapPlaylist).ToList(), library.Recent, library.Top)).ConfigureAwait(false);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task LikeAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1LikeRequest>(context);
        // A missing path becomes an empty string, and a missing Liked flag counts as true, so a
        // body carrying only a path likes the track.
        try { _music.SetLike(principal.User.Id, request.Path ?? string.Empty, request.Liked ?? true); context.Response.StatusCode = StatusCodes.Status204NoContent; }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task PlayAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1PlayRequest>(context);
        try { _music.RecordPlay(principal.User.Id, request.Path ?? string.Empty); context.Response.StatusCode = StatusCodes.Status204NoContent; }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task CreatePlaylistAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1PlaylistRequest>(context);
        try
        {
            var list = _music.CreatePlaylist(principal.User.Id, request.Name ?? string.Empty, request.Paths);
            await ApiV1Json.WriteJsonAsync(context, 201, MapPlaylist(list)).ConfigureAwait(false);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task UpdatePlaylistAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var id = PlaylistId(context);
        var request = ApiV1Json.ReadJson<ApiV1PlaylistRequest>(context);
        try
        {
            // The playlist is fetched first so that an unknown id gives a 404 before any change.
            // If the body has neither Name nor Paths, the playlist comes back unchanged.
            var list = _music.GetPlaylist(principal.User.Id, id) ?? throw NotFound();
            // The rename runs before the track update, and each step replaces list, so the
            // response shows the state after the last step that ran.
            if (request.Name is not null) list = _music.RenamePlaylist(principal.User.Id, id, request.Name);
            if (request.Paths is not null) list = _music.SetPlaylistTracks(principal.User.Id, id, request.Paths);
            await ApiV1Json.WriteJsonAsync(context, 200, MapPlaylist(list)).ConfigureAwait(false);
        }
        catch (KeyNotFoundException) { throw NotFound(); }
        catch (Exception exception) when (exception is not ApiV1Exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task AddTracksAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var id = PlaylistId(context);
        var request = ApiV1Json.ReadJson<ApiV1PlaylistTracksRequest>(context);
        try
        {
            // A missing Paths array becomes an empty one, so the service is called with no tracks
            // to add rather than with null.
            var list = _music.AddToPlaylist(principal.User.Id, id, request.Paths ?? Array.Empty<string>());
            await ApiV1Json.WriteJsonAsync(context, 200, MapPlaylist(list)).ConfigureAwait(false);
        }
        catch (KeyNotFoundException) { throw NotFound(); }
        catch (Exception exception) when (exception is not ApiV1Exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task DeletePlaylistAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        // This handler has no try block. A false result from the service becomes a 404, and any
        // exception leaves the method unmapped.
        if (!_music.DeletePlaylist(principal.User.Id, PlaylistId(context))) throw NotFound();
        context.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    private static Guid PlaylistId(HttpContext context)
    {
        // A missing or non-GUID id is answered with the same 404 as an unknown playlist, not with
        // a 400.
        if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id)) throw NotFound();
        return id;
    }

    private static ApiV1Exception NotFound()
        => new(404, "not_found", "La lista no existe.");

    /// <summary>
    /// UpdatedAt is sent as its UtcDateTime, so clients always get the instant in UTC whatever
    /// offset is stored.
    /// </summary>
    private static ApiV1PlaylistDto MapPlaylist(Playlist list)
        => new(list.Id, list.Name, list.Paths, list.UpdatedAt.UtcDateTime);
}
