/*
 * Serves the signed-in library routes: favourites, a paged photo and video gallery, a cleanup
 * report of duplicate and large files, and guest download links. Each handler first resolves the
 * caller with ApiV1Auth.RequireFilesAsync and the session service, then passes only that user's id
 * to the library or link service. File results go through MapFile, which asks the file endpoints
 * whether a thumbnail exists and marks favourites from a path set fetched once per request. Link
 * results go through MapLink, which builds the guest URL from the request host. Most handlers wrap
 * their work so that exceptions are rethrown through ApiV1Errors.MapStorage.
 */
using SyneVia.Core.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// Guest link as sent to the client; Url is the full download address, and both timestamps are UTC
/// because MapLink converts them.
/// </summary>
internal sealed record ApiV1GuestLinkDto(
    Guid Id,
    string Name,
    string Path,
    long Size,
    string Url,
    bool HasPassword,
    DateTime CreatedAt,
    DateTime ExpiresAt,
    int Downloads);

internal sealed record ApiV1GuestLinksResponse(IReadOnlyList<ApiV1GuestLinkDto> Links);

/// <summary>
/// Every field may be missing: CreateLinkAsync turns a null Path into an empty string and a null
/// Hours into 24, and passes Password through unchanged.
/// </summary>
internal sealed record ApiV1CreateGuestLinkRequest(string? Path, int? Hours, string? Password);

internal sealed class ApiV1LibraryEndpoints
{
    private readonly LibraryService _library;
    private readonly GuestLinkService _links;
    private readonly FileService _files;
    private readonly SessionService _sessions;
    private readonly SettingsService _settings;
    /// <summary>
    /// Used only by MapFile, to ask whether an item has a thumbnail.
    /// </summary>
    private readonly ApiV1FileEndpoints _fileEndpoints;

    public ApiV1LibraryEndpoints(
        LibraryService library,
        GuestLinkService links,
        FileService files,
        SessionService sessions,
        SettingsService settings,
        ApiV1FileEndpoints fileEndpoints)
    {
        _library = library;
        _links = links;
        _files = files;
        _sessions = sessions;
        _settings = settings;
        _fileEndpoints = fileEndpoints;
    }

    /// <summary>
    /// The id in the delete route is parsed as a Guid inside RevokeLinkAsync, so an id that is not
    /// a Guid gets a 404 rather than a routing failure.
    /// </summary>
    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/favorites", FavoritesAsync);
        app.MapPost("/api/v1/favorites", SetFavoriteAsync);
        app.MapGet("/api/v1/gallery", GalleryAsync);
        app.MapGet("/api/v1/cleanup", CleanupAsync);
        app.MapGet("/api/v1/links", LinksAsync);
        app.MapPost("/api/v1/links", CreateLinkAsync);
        app.MapDelete("/api/v1/links/{id}", RevokeLinkAsync);
    }

    private async Task FavoritesAsync(HttpContext context)
    {
        try
        {
            // Authentication sits inside the try here, so its exceptions also pass through
            // MapStorage, unlike in SetFavoriteAsync and CreateLinkAsync.
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            var items = await _library.GetFavoritesAsync(principal.User.Id).ConfigureAwait(false);
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1ItemsResponse(
                items.Select(item => MapFile(item, true)).ToList()));
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task SetFavoriteAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        // The body is read before the try, so a malformed body is not passed through MapStorage.
        var request = ApiV1Json.ReadJson<ApiV1FavoriteRequest>(context);
        try
        {
            // A missing Favorite defaults to true, so a body holding only a path adds a favourite;
            // a missing path is sent as an empty string.
            await _library.SetFavoriteAsync(
                principal.User.Id,
                request.Path ?? string.Empty,
                request.Favorite ?? true,
                LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            context.Response.StatusCode = StatusCodes.Status204NoContent;
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task GalleryAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            // Limit defaults to 60 and must be 1 to 200, so limit=500 throws; offset defaults to 0
            // and must not be negative.
            var limit = ParseInt(context.Request.Query["limit"], 60, 1, 200, "limit");
            var offset = ParseInt(context.Request.Query["offset"], 0, 0, int.MaxValue, "offset");
            var kind = context.Request.Query["kind"].ToString();
            // An empty or absent kind is allowed and reaches GetMedia as an empty string.
            if (kind.Length > 0 && kind is not ("photos" or "videos" or "all"))
                throw new InvalidOperationException("kind debe ser photos, videos o all.");
            var page = _library.GetMedia(principal.User.Id, offset, limit, kind);
            // Fetched once, then each item is checked by its RelativePath.
            var favorites = _library.GetFavoritePaths(principal.User.Id);
            var items = page.Items.Select(item =>
                MapFile(item, favorites.Contains(item.RelativePath))).ToList();
            // The gallery is not a folder, so the path is empty and there are no breadcrumbs;
            // offset and limit echo the parsed values.
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1FileListResponse(
                string.Empty,
                Array.Empty<ApiV1Breadcrumb>(),
                items,
                page.TotalCount,
                offset,
                limit,
                page.HasMore));
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task CleanupAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            var report = _library.GetCleanup(principal.User.Id);
            var favorites = _library.GetFavoritePaths(principal.User.Id);
            // The item lists of the duplicate groups and the largest files both get favourite
            // flags from the same path set.
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1CleanupResponse(
                report.ReclaimableBytes,
                report.Duplicates.Select(group => new ApiV1DuplicateGroupDto(
                    group.Exact,
                    group.Size,
                    group.WastedBytes,
                    group.Items.Select(item => MapFile(item, favorites.Contains(item.RelativePath))).ToList())).ToList(),
                report.Largest.Select(item => MapFile(item, favorites.Contains(item.RelativePath))).ToList()));
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task LinksAsync(HttpContext context)
    {
        // There is no try here, so errors reach the caller without going through MapStorage.
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var baseUrl = GuestBaseUrl(context);
        var links = _links.GetActive(principal.User.Id)
            .Select(link => MapLink(link, baseUrl))
            .ToList();
        await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1GuestLinksResponse(links));
    }

    private async Task CreateLinkAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1CreateGuestLinkRequest>(context);
        try
        {
            // Accepts 1 to 720 hours (30 days); for example 0 or 721 throws an ArgumentException,
            // which then goes through MapStorage because it is inside the try.
            var hours = request.Hours ?? 24;
            if (hours is < 1 or > 24 * 30)
                throw new ArgumentException("La duración debe estar entre 1 hora y 30 días.");
            var link = await _links.CreateAsync(
                principal.User.Id,
                request.Path ?? string.Empty,
                TimeSpan.FromHours(hours),
                request.Password,
                LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            await ApiV1Json.WriteJsonAsync(context, 201, MapLink(link, GuestBaseUrl(context)));
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task RevokeLinkAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        // The check short-circuits, so an id that does not parse never reaches Revoke; both that
        // case and a failed revoke give the same 404.
        if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var linkId)
            || !_links.Revoke(principal.User.Id, linkId, LanHttp.GetRemoteAddress(context)))
            throw new ApiV1Exception(StatusCodes.Status404NotFound, "not_found", "Ese enlace ya no existe.");
        context.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    private string GuestBaseUrl(HttpContext context)
        // El mismo host por el que entro la peticion.
        => $"http://{context.Request.Host.Host}:{_settings.ServerPort}";

    private ApiV1FileItem MapFile(StorageItem item, bool favorite)
        => ApiV1Mapping.MapFile(item, _fileEndpoints.HasThumbnail(item), favorite);

    private static ApiV1GuestLinkDto MapLink(GuestLink link, string baseUrl)
        => new(
            link.Id,
            link.Name,
            link.RelativePath,
            link.Size,
            GuestLinkService.BuildUrl(baseUrl, link.Token),
            link.HasPassword,
            link.CreatedAt.UtcDateTime,
            link.ExpiresAt.UtcDateTime,
            link.Downloads);

    /// <summary>
    /// A missing or blank value gives the fallback. Parsing uses the invariant culture, and an
    /// out-of-range value throws the same error as text that cannot be parsed: for example
    /// offset=-1 or offset=abc both throw "offset no es válido.".
    /// </summary>
    private static int ParseInt(string? value, int fallback, int min, int max, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        if (!int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            || parsed < min || parsed > max)
            throw new InvalidOperationException(name + " no es válido.");
        return parsed;
    }
}
