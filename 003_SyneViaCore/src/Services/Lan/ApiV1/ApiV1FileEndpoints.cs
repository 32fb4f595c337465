/*
 * Serves a signed-in user's read-only storage API: a storage summary, paged folder listing and
 * search, file download, thumbnails, file details, the avatar, activity history and the trash.
 * Every routed handler first authenticates through ApiV1Auth.RequireFilesAsync, then validates its
 * query string by throwing InvalidOperationException, and passes any exception through
 * ApiV1Errors.MapStorage. File and thumbnail delivery live in internal Serve methods that take an
 * explicit owner id, apart from the handlers that authenticate. ServeContentAsync sets every
 * caching header before choosing between 304, 416, 206 and 200, using the ETag, If-Range and Range
 * helpers at the end. HasThumbnail is shared by listing and details so the thumbnail flag follows
 * the same checks ServeThumbnailAsync makes first.
 */
using System.Globalization;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using SyneVia.Core.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// Endpoints GET de exploracion de archivos.
/// </summary>
internal sealed class ApiV1FileEndpoints
{
    private readonly FileService _files;
    private readonly UserService _users;
    private readonly SessionService _sessions;
    private readonly ActivityService _activity;
    private readonly IrisPaths _paths;
    /// <summary>
    /// May be null: HasThumbnail then reports no thumbnails and ServeThumbnailAsync answers every
    /// request with FileNotFoundException.
    /// </summary>
    private readonly IThumbnailProvider _thumbnails;
    private readonly FileDetailsService _details;
    private readonly LibraryService _library;

    /// <summary><paramref name="thumbnails"/> y <paramref name="metadata"/> son opcionales y solo enriquecen la respuesta cuando el host los aporta.</summary>
    public ApiV1FileEndpoints(FileService files, UserService users, SessionService sessions, ActivityService activity, IrisPaths paths, IThumbnailProvider thumbnails, IFileMetadataReader? metadata = null)
    {
        // Details and library services are built here from the injected services rather than
        // injected themselves; a null metadata reader is passed through unchanged.
        _details = new FileDetailsService(files, metadata);
        _library = new LibraryService(files.Database, files, activity);
        _files = files;
        _users = users;
        _sessions = sessions;
        _activity = activity;
        _paths = paths;
        _thumbnails = thumbnails;
    }

    public void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/v1/summary", SummaryAsync);
        app.MapGet("/api/v1/files", ListAsync);
        // HEAD is routed to the same handler so a client can read size, ETag and range support;
        // ServeContentAsync sets the headers but skips sending the body for HEAD.
        app.MapMethods("/api/v1/files/content", new[] { "GET", "HEAD" }, ContentAsync);
        app.MapGet("/api/v1/files/thumbnail", ThumbnailAsync);
        app.MapGet("/api/v1/files/details", DetailsAsync);
        app.MapGet("/api/v1/avatar", AvatarAsync);
        app.MapGet("/api/v1/activity", ActivityAsync);
        app.MapGet("/api/v1/trash", TrashAsync);
    }

    /// <summary>
    /// Requires a non-empty path, loads details for the caller's own files, and maps the item with
    /// the same thumbnail and favorite flags the listing uses; origin is emitted only when known
    /// and all timestamps are converted to UTC.
    /// </summary>
    private async Task DetailsAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            var relativePath = context.Request.Query["path"].ToString();
            if (string.IsNullOrWhiteSpace(relativePath)) throw new InvalidOperationException("path es obligatorio.");
            var details = await _details.GetAsync(principal.User.Id, relativePath, context.RequestAborted).ConfigureAwait(false);
            var origin = details.Origin;
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1FileDetailsResponse(
                ApiV1Mapping.MapFile(details.Item, HasThumbnail(details.Item), _library.IsFavorite(principal.User.Id, details.Item.RelativePath)),
                details.AddedAt?.UtcDateTime,
                origin is null ? null : new ApiV1FileOrigin(origin.Source, origin.Device, origin.OriginalPath, origin.OriginalModifiedAt?.UtcDateTime, origin.DownloadUrl, origin.ReferrerUrl, origin.Address, origin.App),
                details.Sections.Select(section => new ApiV1DetailSection(section.Title, section.Entries.Select(entry => new ApiV1DetailEntry(entry.Label, entry.Value)).ToList())).ToList(),
                details.Latitude, details.Longitude)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task SummaryAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            // Falls back to the session's copy of the user when the store no longer returns one,
            // so quota fields still come from somewhere.
            var user = _users.GetById(principal.User.Id) ?? principal.User;
            // Every category is seeded with zero size and count so the JSON always carries all six
            // keys, even for a user with no files of that kind; keys are the lowercased enum
            // names, e.g. Photos becomes "photos".
            var categories = new Dictionary<string, ApiV1CategoryStat>(StringComparer.Ordinal);
            foreach (var category in new[] { FileCategory.Photos, FileCategory.Videos, FileCategory.Documents, FileCategory.Audio, FileCategory.Archives, FileCategory.Other })
                categories[category.ToString().ToLowerInvariant()] = new ApiV1CategoryStat(0, 0);
            // Real stats overwrite the seeded zero entries under the same lowercased key.
            foreach (var (category, sizeBytes, count) in _files.GetCategoryStats(user.Id))
                categories[category.ToString().ToLowerInvariant()] = new ApiV1CategoryStat(sizeBytes, count);
            // Without a configured storage root no disk check is made and the level is reported as
            // unknown.
            var disk = _paths.HasStorage ? DiskSpace.Check(_paths.StorageRoot) : DiskSpaceStatus.Unknown;
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1SummaryResponse(
                _users.GetUsedBytes(user.Id), user.QuotaBytes, user.Unlimited, user.UploadSuspended,
                _files.GetTrashSize(user.Id), _files.GetTrash(user.Id).Count, categories,
                new ApiV1ServerDiskDto(DiskSpace.ToApiValue(disk.Level), disk.FreeBytes, disk.TotalBytes))).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task ListAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            var query = context.Request.Query;
            var path = query["path"].ToString();
            var search = query["search"].ToString();
            // Searches longer than 200 characters are rejected before reaching the file service.
            if (search.Length > 200) throw new InvalidOperationException("La busqueda no puede superar 200 caracteres.");
            FileCategory? category = null;
            var categoryRaw = query["category"].ToString();
            if (!string.IsNullOrWhiteSpace(categoryRaw))
            {
                // The category is matched against the enum ignoring case, so "Photos" and "photos"
                // both work; an empty or whitespace value means no category filter.
                if (!Enum.TryParse<FileCategory>(categoryRaw, ignoreCase: true, out var parsed))
                    throw new InvalidOperationException("category debe ser photos, videos, documents, audio, archives u other.");
                category = parsed;
            }
            var sortRaw = query["sort"].ToString();
            // Sort defaults to name; the comparison below is case-sensitive, so only the lowercase
            // words name, date, size and type pass.
            var sort = string.IsNullOrWhiteSpace(sortRaw) ? "name" : sortRaw;
            if (sort != "name" && sort != "date" && sort != "size" && sort != "type")
                throw new InvalidOperationException("sort debe ser name, date, size o type.");
            var direction = query["direction"].ToString();
            if (!string.IsNullOrWhiteSpace(direction) && !string.Equals(direction, "asc", StringComparison.OrdinalIgnoreCase) && !string.Equals(direction, "desc", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("direction debe ser asc o desc.");
            // A missing direction means ascending; only "desc" in any case turns on descending
            // order.
            var descending = string.Equals(direction, "desc", StringComparison.OrdinalIgnoreCase);
            int limit = 50;
            // TryParse runs only when limit is present, so the default of 50 survives an absent
            // parameter; present values must be 1 to 200, e.g. limit=0 or limit=500 both throw.
            if (!string.IsNullOrWhiteSpace(query["limit"]) && (!int.TryParse(query["limit"], NumberStyles.Integer, CultureInfo.InvariantCulture, out limit) || limit < 1 || limit > 200))
                throw new InvalidOperationException("limit debe estar entre 1 y 200.");
            int offset = 0;
            if (!string.IsNullOrWhiteSpace(query["offset"]) && (!int.TryParse(query["offset"], NumberStyles.Integer, CultureInfo.InvariantCulture, out offset) || offset < 0))
                throw new InvalidOperationException("offset no puede ser negativo.");

            // Filtering, sorting and paging are all delegated to the file service, which also
            // returns the total and whether more items follow.
            var listing = await _files.ListAsync(principal.User.Id, path, category, search, offset, limit, sort, descending, context.RequestAborted).ConfigureAwait(false);
            // Favorites are loaded once for the whole page and then looked up per item, instead of
            // one favorite query per file.
            var favorites = _library.GetFavoritePaths(principal.User.Id);
            var items = listing.Items.Select(item => ApiV1Mapping.MapFile(item, HasThumbnail(item), favorites.Contains(item.RelativePath))).ToList();
            // Breadcrumbs come from the path the listing resolved, not from the raw query value;
            // offset and limit are echoed back as validated.
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1FileListResponse(
                listing.CurrentPath,
                ApiV1Mapping.BuildBreadcrumbs(listing.CurrentPath),
                items,
                listing.TotalCount,
                offset,
                limit,
                listing.HasMore)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task ContentAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            var path = context.Request.Query["path"].ToString();
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("El parametro path es obligatorio.");
            await ServeContentAsync(context, principal.User.Id, path).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    /// <summary>Entrega el archivo con cabeceras seguras, soporte Range basico y cache controlada por ETag.</summary>
    internal async Task ServeContentAsync(HttpContext context, Guid ownerId, string path)
    {
        // The requested path is resolved to a physical file and then turned back into a path
        // relative to the user's root, so the database lookup uses that form rather than the
        // client's spelling.
        var physical = _files.ResolveReadPath(ownerId, path);
        var relativePath = PathGuard.ToRelative(_files.GetUserFilesRoot(ownerId), physical);
        var item = await _files.GetItemAsync(ownerId, relativePath).ConfigureAwait(false)
            ?? throw new FileNotFoundException("No se encontro el archivo.");
        var info = new FileInfo(physical);
        var length = info.Length;
        var lastModified = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
        // A stored SHA-256 gives a strong ETag; otherwise a weak one is built from length and
        // write-time ticks, e.g. 1024 bytes with ticks 5 gives W/"1024-5".
        var etag = string.IsNullOrWhiteSpace(item.Sha256) ? $"W/\"{length}-{info.LastWriteTimeUtc.Ticks}\"" : $"\"{item.Sha256}\"";
        var contentType = string.IsNullOrWhiteSpace(item.MimeType) ? "application/octet-stream" : item.MimeType;
        // Inline display is granted only when asked for and the file is an image, video or audio;
        // everything else is sent as an attachment.
        var inline = string.Equals(context.Request.Query["disposition"].ToString(), "inline", StringComparison.OrdinalIgnoreCase)
            && (FileClassifier.IsImage(item.Name) || FileClassifier.IsVideo(item.Name) || FileClassifier.IsAudio(item.Name));
        var disposition = inline ? "inline" : "attachment";
        // RFC 5987: nombre seguro en UTF-8 percent-encoded para caracteres no ASCII.
        var encodedName = Uri.EscapeDataString(item.Name);
        // Only the RFC 5987 filename* form is sent, carrying the percent-encoded UTF-8 name.
        context.Response.Headers.ContentDisposition = $"{disposition}; filename*=UTF-8''{encodedName}";
        context.Response.Headers.ETag = etag;
        context.Response.Headers.LastModified = lastModified.ToString("R", CultureInfo.InvariantCulture);
        context.Response.Headers.AcceptRanges = "bytes";
        // max-age=0 with must-revalidate makes clients check the ETag on every use instead of
        // reusing the body silently.
        context.Response.Headers.CacheControl = "private, max-age=0, must-revalidate";
        context.Response.ContentType = contentType;

        // Cache condicional: si el ETag coincide se responde 304.
        var ifNoneMatch = context.Request.Headers.IfNoneMatch.ToString();
        // The 304 check runs after the headers are set, so the not-modified reply still carries
        // ETag and Last-Modified; comparison is weak, ignoring W/ prefixes.
        if (!string.IsNullOrWhiteSpace(ifNoneMatch) && ETagMatches(ifNoneMatch, etag))
        {
            context.Response.StatusCode = StatusCodes.Status304NotModified;
            return;
        }

        var rangeHeader = context.Request.Headers.Range.ToString();
        var ifRange = context.Request.Headers.IfRange.ToString();
        // A Range header is honoured only when there is no If-Range or If-Range still matches;
        // otherwise the whole file is sent with 200.
        if (!string.IsNullOrWhiteSpace(rangeHeader) && (string.IsNullOrWhiteSpace(ifRange) || IfRangeMatches(ifRange, etag, lastModified)))
        {
            // Malformed, multiple or out-of-bounds ranges, and any range on an empty file, get 416
            // with the total length so the client can retry.
            if (!TryParseRange(rangeHeader, length, out var start, out var end))
            {
                context.Response.StatusCode = StatusCodes.Status416RequestedRangeNotSatisfiable;
                context.Response.Headers.ContentRange = $"bytes */{length}";
                return;
            }
            // Range ends are inclusive, so bytes=0-499 gives a count of 500.
            var count = end - start + 1;
            context.Response.StatusCode = StatusCodes.Status206PartialContent;
            context.Response.Headers.ContentRange = $"bytes {start}-{end}/{length}";
            context.Response.ContentLength = count;
            // HEAD gets the 206 headers and length but no body.
            if (!HttpMethods.IsHead(context.Request.Method))
                await context.Response.SendFileAsync(physical, start, count, context.RequestAborted).ConfigureAwait(false);
            return;
        }

        // No usable range: the whole file is sent, again skipping the body for HEAD.
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentLength = length;
        if (!HttpMethods.IsHead(context.Request.Method))
            await context.Response.SendFileAsync(physical, 0, length, context.RequestAborted).ConfigureAwait(false);
    }

    private async Task ThumbnailAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            var path = context.Request.Query["path"].ToString();
            if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("El parametro path es obligatorio.");
            await ServeThumbnailAsync(context, principal.User.Id, path).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    /// <summary>Entrega una miniatura PNG o 404 si el archivo no admite miniatura.</summary>
    internal async Task ServeThumbnailAsync(HttpContext context, Guid ownerId, string path)
    {
        // Without a provider the thumbnail is reported as not found rather than as an error.
        if (_thumbnails == null) throw new FileNotFoundException("No hay proveedor de miniaturas.");
        var physical = _files.ResolveReadPath(ownerId, path);
        var fileName = Path.GetFileName(physical);
        // Support is judged from the physical file's name, the same test HasThumbnail uses for
        // listings.
        if (!FileClassifier.SupportsThumbnail(fileName)) throw new FileNotFoundException("El archivo no admite miniatura.");
        // Default edge size is 360; a present size must be 16 to 720 or the request fails.
        var size = 360;
        if (!string.IsNullOrWhiteSpace(context.Request.Query["size"]))
        {
            if (!int.TryParse(context.Request.Query["size"], out size) || size < 16 || size > 720)
                throw new InvalidOperationException("size debe estar entre 16 y 720.");
        }
        var thumbPath = await _thumbnails.GetThumbnailPathAsync(physical, fileName, size, context.RequestAborted).ConfigureAwait(false);
        // The provider may return no path or a path whose file is gone; both end as not found.
        if (string.IsNullOrWhiteSpace(thumbPath) || !File.Exists(thumbPath))
            throw new FileNotFoundException("No hay miniatura disponible.");
        var info = new FileInfo(thumbPath);
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "image/png";
        context.Response.ContentLength = info.Length;
        // Thumbnails may be reused privately for a day (86400 seconds).
        context.Response.Headers.CacheControl = "private, max-age=86400";
        // The ETag changes when the requested size or the thumbnail file's write time changes;
        // this method sends the body without reading request cache headers.
        context.Response.Headers.ETag = $"\"thumb-{size}-{info.LastWriteTimeUtc.Ticks}\"";
        await context.Response.SendFileAsync(thumbPath, 0, info.Length, context.RequestAborted).ConfigureAwait(false);
    }

    private async Task AvatarAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            // The user is reread from the store so a newly set avatar file name is used instead of
            // the session's copy.
            var user = _users.GetById(principal.User.Id) ?? principal.User;
            // A missing avatar, whether no path or no file on disk, becomes not found; the
            // response is always labelled image/png.
            var path = _paths.GetAvatarPath(user.AvatarFile);
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("El usuario no tiene avatar.");
            var len = new FileInfo(path).Length;
            context.Response.StatusCode = StatusCodes.Status200OK;
            context.Response.ContentType = "image/png";
            context.Response.ContentLength = len;
            context.Response.Headers.CacheControl = "private, max-age=86400";
            await context.Response.SendFileAsync(path, 0, len, context.RequestAborted).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task ActivityAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            int limit = 50;
            // Limit defaults to 50 and must be 1 to 100; offset must not be negative.
            if (!string.IsNullOrWhiteSpace(context.Request.Query["limit"]) && (!int.TryParse(context.Request.Query["limit"], out limit) || limit < 1 || limit > 100))
                throw new InvalidOperationException("limit debe estar entre 1 y 100.");
            int offset = 0;
            if (!string.IsNullOrWhiteSpace(context.Request.Query["offset"]) && (!int.TryParse(context.Request.Query["offset"], out offset) || offset < 0))
                throw new InvalidOperationException("offset no puede ser negativo.");
            // The newest offset+limit entries are fetched and the first offset are dropped, e.g.
            // offset 100 and limit 50 asks for 150 and returns entries 100 to 149.
            var entries = _activity.GetRecent(offset + limit, principal.User.Id, null, null, null)
                .Skip(offset).Take(limit)
                .Select(entry => new ApiV1ActivityItem(entry.Action, entry.Details, entry.CreatedAt.UtcDateTime))
                .ToList();
            // HasMore compares what has been returned so far with the user's total, e.g. offset
            // 100 plus 50 entries against a total of 160 is true.
            var total = _activity.CountForUser(principal.User.Id);
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1ActivityResponse(entries, total, offset, limit, offset + entries.Count < total)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    /// <summary>
    /// True means the item could have a thumbnail, not that one exists: the provider may still find
    /// none and ServeThumbnailAsync then answers not found.
    /// </summary>
    internal bool HasThumbnail(StorageItem item) => _thumbnails != null && !item.IsDirectory && FileClassifier.SupportsThumbnail(item.Name);

    private async Task TrashAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
            var user = _users.GetById(principal.User.Id) ?? principal.User;
            // Besides the trashed items, the reply carries the trash size and used bytes against
            // quota.
            var items = _files.GetTrash(user.Id).Select(ApiV1Mapping.MapTrash).ToList();
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1TrashResponse(
                items, _files.GetTrashSize(user.Id),
                _users.GetUsedBytes(user.Id), user.QuotaBytes)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    /// <summary>Comprueba If-None-Match contra el ETag actual de una representacion.</summary>
    private static bool ETagMatches(string header, string etag)
    {
        foreach (var candidate in header.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (candidate == "*") return true;
            // Weak comparison: W/ is stripped from both sides, so W/"abc" matches "abc".
            if (StripWeak(candidate) == StripWeak(etag)) return true;
        }
        return false;
    }

    /// <summary>If-Range solo permite Range si el cliente envia un ETag fuerte o una fecha que coincida.</summary>
    private static bool IfRangeMatches(string header, string etag, DateTimeOffset lastModified)
    {
        header = header.Trim();
        if (header.StartsWith("W/", StringComparison.OrdinalIgnoreCase)) return false;
        if (header.StartsWith('"')) return string.Equals(header, etag, StringComparison.Ordinal);
        // The file's write time may be up to one second after the sent date, e.g. last modified
        // 12:00:00.4 against If-Range 12:00:00 passes because it is not later than 12:00:01.
        return DateTimeOffset.TryParse(header, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
            && lastModified <= parsed.AddSeconds(1); // La fecha HTTP tiene precision de segundo.
    }

    /// <summary>
    /// Removes a leading W/ in any case and leaves the quotes in place.
    /// </summary>
    private static string StripWeak(string value) => value.StartsWith("W/", StringComparison.OrdinalIgnoreCase) ? value[2..] : value;

    /// <summary>Interpreta una sola peticion Range bytes=inicio-fin; los rangos multiples se rechazan.</summary>
    private static bool TryParseRange(string header, long size, out long start, out long end)
    {
        start = 0;
        end = 0;
        // Empty files and units other than bytes cannot be satisfied.
        if (size <= 0 || !header.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) return false;
        var range = header[6..].Trim();
        // A comma means several ranges, which are all refused rather than served one by one.
        if (range.Contains(',')) return false;
        var dash = range.IndexOf('-');
        if (dash < 0) return false;
        var startPart = range[..dash].Trim();
        var endPart = range[(dash + 1)..].Trim();
        if (startPart.Length == 0)
        {
            // bytes=-N: ultimos N bytes del archivo.
            if (!long.TryParse(endPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out var suffix) || suffix <= 0) return false;
            // A suffix longer than the file is clamped, e.g. bytes=-500 on a 300-byte file gives 0
            // to 299.
            suffix = Math.Min(suffix, size);
            start = size - suffix;
            end = size - 1;
            return true;
        }
        // The start must fall inside the file; bytes=1000- on a 1000-byte file fails.
        if (!long.TryParse(startPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out start) || start < 0 || start >= size) return false;
        if (endPart.Length == 0)
        {
            // An open end, as in bytes=100-, runs to the last byte.
            end = size - 1;
        }
        else
        {
            // An end before the start is rejected rather than swapped.
            if (!long.TryParse(endPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out end) || end < start) return false;
            // Ends past the file are clamped, e.g. bytes=0-9999 on 1000 bytes gives 0 to 999.
            end = Math.Min(end, size - 1);
        }
        return true;
    }
}
