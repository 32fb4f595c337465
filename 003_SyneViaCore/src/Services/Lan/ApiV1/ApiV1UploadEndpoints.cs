/*
 * Exposes the resumable upload API as six routes under /api/v1/uploads. A client creates a session
 * with the total size, sends byte ranges with PATCH and a Content-Range header, then completes the
 * session to get the stored file item, or deletes it. Every handler first authenticates through
 * ApiV1Auth.RequireFilesAsync and passes the caller's user id to UploadSessionService, which holds
 * the session state and does the storing. Create, complete and abort first ask ApiV1Idempotency
 * whether an earlier response can be replayed. Errors thrown inside the handlers go through
 * MapUploadException, which turns upload, quota and validation failures into ApiV1Exception values
 * with an HTTP status and an error code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed class ApiV1UploadEndpoints
{
    private readonly FileService _files;
    private readonly SessionService _sessions;
    private readonly UploadSessionService _uploads;
    private readonly IThumbnailProvider _thumbnails;
    /// <summary>
    /// Optional; when null, chunk uploads run with no per-user limit on simultaneous transfers.
    /// </summary>
    private readonly TransferLimitService? _limits;

    public ApiV1UploadEndpoints(FileService files, SessionService sessions, UploadSessionService uploads, IThumbnailProvider thumbnails, TransferLimitService? limits = null)
    {
        _files = files;
        _sessions = sessions;
        _uploads = uploads;
        _thumbnails = thumbnails;
        _limits = limits;
    }

    /// <summary>
    /// Registers the handlers as instance methods, so all of them share the services passed to the
    /// constructor.
    /// </summary>
    public void Map(WebApplication app)
    {
        app.MapPost("/api/v1/uploads", CreateAsync);
        app.MapGet("/api/v1/uploads", ListAsync);
        app.MapGet("/api/v1/uploads/{id}", GetAsync);
        app.MapPatch("/api/v1/uploads/{id}", ChunkAsync);
        app.MapPost("/api/v1/uploads/{id}/complete", CompleteAsync);
        app.MapDelete("/api/v1/uploads/{id}", AbortAsync);
    }

    private async Task CreateAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        // When a response can be replayed, the handler returns at once, so no second session is
        // created.
        if (await ApiV1Idempotency.TryReplayAsync(context, _files.Database, principal.User.Id).ConfigureAwait(false)) return;
        try
        {
            var request = ApiV1Json.ReadJson<ApiV1UploadCreateRequest>(context);
            // A missing size throws InvalidOperationException, which MapUploadException turns into
            // a 400 validation_error.
            if (!request.Size.HasValue) throw new InvalidOperationException("El tamano de la subida es obligatorio.");
            var remoteAddress = LanHttp.GetRemoteAddress(context);
            // Platform is compared case-insensitively, and any value other than "windows" takes
            // the Android branch.
            var isWindows = string.Equals(principal.Session.Platform, "windows", StringComparison.OrdinalIgnoreCase);
            var appName = isWindows ? "SYNEVIA para PC" : "SYNEVIA para Android";
            // Source resolves to "pc" for Windows, to "android-backup" for other platforms whose
            // SourceKind is "backup" in any case, and to "android" otherwise. App gets the version
            // appended only when the session has one.
            var origin = new FileOrigin
            {
                Source = isWindows ? "pc" : string.Equals(request.SourceKind, "backup", StringComparison.OrdinalIgnoreCase) ? "android-backup" : "android",
                Device = principal.Session.DeviceName,
                OriginalPath = request.SourcePath,
                OriginalModifiedAt = request.SourceModifiedAt,
                Address = remoteAddress,
                App = string.IsNullOrWhiteSpace(principal.Session.AppVersion) ? appName : $"{appName} {principal.Session.AppVersion}"
            };
            var record = await _uploads.CreateAsync(
                principal.User.Id,
                request.FileName ?? string.Empty,
                request.Size.Value,
                request.Sha256,
                request.TargetPath,
                request.ConflictPolicy,
                request.ContentType,
                remoteAddress,
                context.RequestAborted,
                origin).ConfigureAwait(false);
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status201Created, Map(record));
        }
        catch (Exception exception) { throw MapUploadException(exception); }
    }

    private async Task ListAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        // An absent or blank status lists every session. Any other value must be one of the four
        // names, compared case-sensitively, or the request gets a 400.
        var status = context.Request.Query["status"].ToString();
        if (!string.IsNullOrWhiteSpace(status) && status is not ("active" or "completed" or "aborted" or "expired")) throw new ApiV1Exception(StatusCodes.Status400BadRequest, "validation_error", "status debe ser active, completed, aborted o expired.");
        var items = _uploads.List(principal.User.Id, status).Select(Map).ToList();
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1UploadListResponse(items));
    }

    private async Task GetAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        try
        {
            // An id that is not a GUID gets the same 404 as an unknown session or one that belongs
            // to another user.
            if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id)) throw new UploadNotFoundException();
            var record = _uploads.Get(principal.User.Id, id);
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, Map(record));
        }
        catch (Exception exception) { throw MapUploadException(exception); }
    }

    private async Task ChunkAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        try
        {
            if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id)) throw new UploadNotFoundException();
            // For example, "bytes 0-1023/5000" gives start 0, end 1023 and total 5000. A header
            // that does not parse becomes a 400 validation_error.
            if (!TryParseContentRange(context.Request.Headers.ContentRange.ToString(), out var start, out var end, out var total)) throw new InvalidOperationException("Content-Range debe tener el formato bytes start-end/total.");
            // The using declaration holds the slot until the handler ends and then releases it.
            // When a limiter exists and TryAcquire returns null, the user is at the limit, and the
            // request gets a 429 that reports the current limit in maxParallel.
            using var transferSlot = _limits?.TryAcquire(principal.User.Id);
            if (_limits != null && transferSlot == null)
                throw new ApiV1Exception(StatusCodes.Status429TooManyRequests, "transfer_limit", "Alcanzaste el máximo de transferencias simultáneas que te permite el servidor.", new { maxParallel = _limits.GetLimit(principal.User.Id) }, 2);
            // An absent header yields an empty string, which is passed on unchanged.
            var chunkHash = context.Request.Headers["X-Chunk-SHA256"].ToString();
            var record = await _uploads.AppendChunkAsync(principal.User.Id, id, start, end, total, chunkHash, context.Request.Body, LanHttp.GetRemoteAddress(context), context.RequestAborted).ConfigureAwait(false);
            // Remaining bytes are clamped at zero, so a record with more received bytes than its
            // size reports 0 rather than a negative number.
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status202Accepted, new ApiV1ChunkResponse(record.Id, record.ReceivedBytes, Math.Max(0, record.Size - record.ReceivedBytes)));
        }
        catch (Exception exception) { throw MapUploadException(exception); }
    }

    private async Task CompleteAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        if (await ApiV1Idempotency.TryReplayAsync(context, _files.Database, principal.User.Id).ConfigureAwait(false)) return;
        try
        {
            if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id)) throw new UploadNotFoundException();
            // The body is optional; without one, null is passed as the expected hash.
            var request = ApiV1Json.ReadOptionalJson<ApiV1UploadCompleteRequest>(context);
            var item = await _uploads.CompleteAsync(principal.User.Id, id, request?.Sha256, LanHttp.GetRemoteAddress(context), context.RequestAborted).ConfigureAwait(false);
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status201Created, new ApiV1ItemResponse(Map(item)));
        }
        catch (Exception exception) { throw MapUploadException(exception); }
    }

    private async Task AbortAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        if (await ApiV1Idempotency.TryReplayAsync(context, _files.Database, principal.User.Id).ConfigureAwait(false)) return;
        try
        {
            // An id that is not a GUID skips the abort call and still gets a 204, the same answer
            // as a successful abort.
            if (Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id)) await _uploads.AbortAsync(principal.User.Id, id, LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            // No JSON body is written here, so the empty 204 is handed to ApiV1Idempotency
            // explicitly.
            ApiV1Idempotency.CaptureEmpty(context, StatusCodes.Status204NoContent);
        }
        catch (Exception exception) { throw MapUploadException(exception); }
    }

    /// <summary>
    /// Builds the session DTO. The two fixed values passed after ReceivedBytes are 4 MiB and 8 MiB,
    /// and ExpiresAt is converted to UTC.
    /// </summary>
    private ApiV1UploadDto Map(UploadSessionRecord record) => new(record.Id, record.FileName, record.Size, record.ReceivedBytes, UploadSessionService.PreferredChunkBytes, UploadSessionService.MaxChunkBytes, record.Status, record.ExpiresAt.UtcDateTime);
    private ApiV1FileItem Map(SyneVia.Core.Models.StorageItem item)
    {
        // A preview is offered only for files, never for directories, and only when a thumbnail
        // provider exists and the name is of a supported type.
        var canPreview = _thumbnails != null && !item.IsDirectory && FileClassifier.SupportsThumbnail(item.Name);
        return ApiV1Mapping.MapFile(item, canPreview, false);
    }

    /// <summary>
    /// Arms are tried from top to bottom. An ApiV1Exception passes through unchanged, and each
    /// upload exception gets its own status and code. The general ArgumentException and
    /// InvalidOperationException arm takes what the earlier arms left, including subclasses such as
    /// ArgumentNullException, as a 400 validation_error. Anything else goes to
    /// ApiV1Errors.MapStorage.
    /// </summary>
    private static ApiV1Exception MapUploadException(Exception exception) => exception switch
    {
        ApiV1Exception mapped => mapped,
        UploadNotFoundException => new ApiV1Exception(StatusCodes.Status404NotFound, "not_found", "La sesion de subida no existe o no pertenece al usuario."),
        UploadExpiredException => new ApiV1Exception(StatusCodes.Status410Gone, "upload_expired", "La sesion de subida expiro. Inicia una nueva transferencia."),
        UploadOffsetException offset => new ApiV1Exception(StatusCodes.Status409Conflict, "upload_offset_mismatch", "El desplazamiento del chunk no coincide.", new { receivedBytes = offset.ReceivedBytes }),
        UploadHashMismatchException => new ApiV1Exception(StatusCodes.Status422UnprocessableEntity, "hash_mismatch", exception.Message),
        ChunkTooLargeException => new ApiV1Exception(StatusCodes.Status413PayloadTooLarge, "payload_too_large", exception.Message),
        UploadStateException state => new ApiV1Exception(state.Code == "upload_not_active" ? StatusCodes.Status409Conflict : StatusCodes.Status409Conflict, state.Code, state.Message, state.Details),
        QuotaExceededException => new ApiV1Exception(StatusCodes.Status413PayloadTooLarge, "quota_exceeded", exception.Message),
        UploadSuspendedException => new ApiV1Exception(StatusCodes.Status423Locked, "uploads_suspended", exception.Message),
        StorageConflictException => new ApiV1Exception(StatusCodes.Status409Conflict, "name_conflict", exception.Message),
        UnauthorizedAccessException => new ApiV1Exception(StatusCodes.Status403Forbidden, "forbidden", "La operacion no esta permitida."),
        ArgumentException or InvalidOperationException => new ApiV1Exception(StatusCodes.Status400BadRequest, "validation_error", exception.Message),
        _ => ApiV1Errors.MapStorage(exception)
    };

    private static bool TryParseContentRange(string? header, out long start, out long end, out long total)
    {
        // The outputs are zeroed first because out parameters must be assigned on every early
        // return.
        start = 0; end = 0; total = 0;
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase)) return false;
        var value = header[6..].Trim();
        var slash = value.IndexOf('/');
        if (slash <= 0 || slash == value.Length - 1) return false;
        var range = value[..slash].Trim();
        var totalText = value[(slash + 1)..].Trim();
        var dash = range.IndexOf('-');
        if (dash <= 0 || dash == range.Length - 1) return false;
        return long.TryParse(range[..dash], NumberStyles.Integer, CultureInfo.InvariantCulture, out start) &&
               long.TryParse(range[(dash + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out end) &&
               long.TryParse(totalText, NumberStyles.Integer, CultureInfo.InvariantCulture, out total) &&
               start >= 0 && end >= start && total >= 0;
    }
}
