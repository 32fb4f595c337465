/*
 * Registers the LAN server's HTTP routes: the browser app's static assets, cookie-based sign-in
 * and sign-out, password change, file listing, preview and download, file and trash changes,
 * uploads, and admin account requests. Every GET handler gets its session from _auth.Authenticate.
 * Every POST except login gets it from _auth.RequireCsrf, while logout authenticates and then
 * checks CSRF separately. A null result is answered with a JSON error, mostly 401, before any work
 * is passed to FileService, UserService, ActivityService and the other services. Login throttling
 * keeps in-memory state per IP and username, shared by all requests and guarded by one lock.
 * Uploads take an optional per-user transfer slot before reading the form, and record where each
 * file came from using optional "meta" JSON and the User-Agent header.
 */
using SyneVia.Core.Models;
using SyneVia.Core.Services;
using SyneVia.Core.Services.IrisBot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Collections.Concurrent;
using System.Text.Json;

namespace SyneVia.Core.Services.Lan;

/// <summary>
/// Holds the services the handlers delegate to, plus the login-attempt table. Map wires every route
/// in one call, and the private static helpers shape the anonymous JSON objects the handlers
/// return.
/// </summary>
internal sealed class LegacyWebEndpoints
{
    private readonly FileService _files;
    private readonly UserService _users;
    private readonly SessionService _sessions;
    private readonly SettingsService _settings;
    private readonly ActivityService _activity;
    private readonly IrisPaths _paths;
    private readonly IThumbnailProvider _thumbnails;
    private readonly UserRequestService _requests;
    private readonly LanCookieAuth _auth;
    private readonly FileDetailsService _details;
    /// <summary>
    /// Optional. When null, uploads are never throttled and the profile reports maxParallel as 0.
    /// </summary>
    private readonly TransferLimitService? _transferLimits;
    /// <summary>
    /// Optional. When null, irisBotAccess and irisBotControl are reported as false for every user.
    /// </summary>
    private readonly IrisBotService? _irisBot;
    /// <summary>
    /// Maps "remoteAddress|lowercased username" to the timestamps of recent login attempts. The
    /// lists are plain List&lt;T&gt;, which is not thread-safe, so they are only read or changed
    /// under _limitGate.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<DateTimeOffset>> _loginAttempts = new();
    /// <summary>
    /// Single lock around each check-and-append on _loginAttempts, so that two concurrent logins
    /// for the same key cannot both slip under the limit.
    /// </summary>
    private readonly object _limitGate = new();

    public LegacyWebEndpoints(
    FileService files,
    UserService users,
    SessionService sessions,
    SettingsService settings,
    ActivityService activity,
    IrisPaths paths,
    UserRequestService requests,
    IThumbnailProvider thumbnails,
    LanCookieAuth auth,
    IFileMetadataReader? metadata = null,
    TransferLimitService? transferLimits = null,
    IrisBotService? irisBot = null)
    {
        _irisBot = irisBot;
        // The details service is built here from the same FileService and the optional metadata
        // reader, rather than being injected; metadata may be null.
        _details = new FileDetailsService(files, metadata);
        _transferLimits = transferLimits;
        _files = files;
        _users = users;
        _sessions = sessions;
        _settings = settings;
        _activity = activity;
        _paths = paths;
        _requests = requests;
        _thumbnails = thumbnails;
        _auth = auth;
    }

    public void Map(WebApplication app)
    {
        // Each asset is loaded through LanHttp on every request, and the content type with charset
        // is set explicitly.
        app.MapGet("/", () => Results.Content(LanHttp.LoadAsset("index.html"), "text/html; charset=utf-8"));
        app.MapGet("/app.css", () => Results.Content(LanHttp.LoadAsset("app.css"), "text/css; charset=utf-8"));
        app.MapGet("/app.js", () => Results.Content(LanHttp.LoadAsset("app.js"), "text/javascript; charset=utf-8"));
        app.MapGet("/fx.css", () => Results.Content(LanHttp.LoadAsset("fx.css"), "text/css; charset=utf-8"));
        app.MapGet("/fx.js", () => Results.Content(LanHttp.LoadAsset("fx.js"), "text/javascript; charset=utf-8"));
        app.MapGet("/sky.js", () => Results.Content(LanHttp.LoadAsset("sky.js"), "text/javascript; charset=utf-8"));
        (string, string)[] assets = new[]
        {
          ("favicon.ico", "image/x-icon"),
          ("favicon-16.png", "image/png"),
          ("favicon-32.png", "image/png"),
          ("apple-touch-icon.png", "image/png"),
          ("iris-logo.png", "image/png")
        };
        // C# foreach variables are fresh on each iteration, so each lambda serves its own file
        // name and MIME type rather than the last pair.
        foreach ((var file, var type) in assets)
            app.MapGet("/" + file, () => Results.Bytes(LanHttp.LoadAssetBytes(file), type));

        // Order matters here: validate input, cap lengths, check the throttle, authenticate, then
        // log and return 401 on failure or clear the throttle and open a session on success. The
        // throttle check comes before AuthenticateAsync, so blocked attempts never reach password
        // verification.
        app.MapPost("/api/login", async (LoginRequest request, HttpContext context) =>
        {
            string remote = LanHttp.GetRemoteAddress(context);
            // A null body, a blank username or an empty password gets 400 without touching the
            // throttle. Passwords are not trimmed, so a whitespace-only password is still checked.
            if (request == null || string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrEmpty(request.Password))
                return Results.Json(new { error = "Introduce usuario y contrasena." }, statusCode: 400);
            // Oversized credentials are rejected before they become part of a throttle key or
            // reach the user service.
            if (request.Username.Length > 64 || request.Password.Length > 256)
                return Results.Json(new { error = "Credenciales no validas." }, statusCode: 400);
            // Clave por combinación IP+usuario: otro usuario desde la misma IP no se ve afectado.
            string limitKey = remote + "|" + request.Username.ToLowerInvariant();
            // The username is lowercased with ToLowerInvariant, so "Ana" and "ANA" from the same
            // address share one counter.
            if (IsRateLimited(limitKey))
                return Results.Json(new { error = "Demasiados intentos. Espera unos minutos." }, statusCode: 429);
            var auth = await _users.AuthenticateAsync(request.Username, request.Password, remote);
            if (!auth.Success || auth.User == null)
            {
                // A failed attempt is logged with no user id, because none is known yet. The
                // supplied username and the remote address go into the detail text.
                _activity.Log(null, "lan.login_failed", "Intento LAN para '" + request.Username + "' desde " + remote + ".", remote);
                // The service's own error text is passed to the client when it gives one;
                // otherwise a generic message is used.
                return Results.Json(new { error = auth.Error ?? "Usuario o contrasena incorrectos." }, statusCode: 401);
            }
            // A successful login removes the whole key, so earlier failures no longer count
            // against the next attempt.
            ResetRateLimit(limitKey);
            var created = _sessions.CreateLanSession(auth.User.Id, remote);
            // The session token travels only in the cookie, while the session's CSRF token is
            // returned in the JSON body below.
            LanCookieAuth.AppendCookie(context, created.Token);
            long used = _users.GetUsedBytes(auth.User.Id);
            _activity.Log(auth.User.Id, "lan.login", "Sesion LAN iniciada desde " + remote + ".", remote);
            return Results.Json(new
            {
                user = MapUser(auth.User, used),
                csrfToken = created.Session.CsrfToken,
                serverName = _settings.ServerName,
                transfers = MapTransfers(auth.User.Id),
                irisBotAccess = _irisBot?.HasAccess(auth.User.Id) ?? false,
                irisBotControl = _irisBot?.CanControl(auth.User.Id) ?? false
            });
        });

        // Returns the same profile shape as a successful login, CSRF token included, for a client
        // that already holds a valid session cookie.
        app.MapGet("/api/me", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o expirada." }, statusCode: 401);
            long used = _users.GetUsedBytes(auth.User.Id);
            return Results.Json(new
            {
                user = MapUser(auth.User, used),
                csrfToken = auth.Session.CsrfToken,
                serverName = _settings.ServerName,
                transfers = MapTransfers(auth.User.Id),
                irisBotAccess = _irisBot?.HasAccess(auth.User.Id) ?? false,
                irisBotControl = _irisBot?.CanControl(auth.User.Id) ?? false
            });
        });

        // Logging out without a valid session still answers ok, so repeating the call is harmless.
        // With a session, a failed CSRF check gives 403 and leaves the session active.
        app.MapPost("/api/logout", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { ok = true });
            if (!LanCookieAuth.ValidateCsrf(context, auth.Session))
                return Results.Json(new { error = "Solicitud no valida." }, statusCode: 403);
            // The session is revoked on the server before the cookie is deleted, so the token
            // cannot be reused even if the browser keeps it.
            _sessions.Revoke(auth.Session.Id);
            LanCookieAuth.DeleteCookie(context);
            _activity.Log(auth.User.Id, "lan.logout", "Sesion LAN cerrada.", LanHttp.GetRemoteAddress(context));
            return Results.Json(new { ok = true });
        });

        // Requires a session with a valid CSRF token. Empty fields give 400, and values over 256
        // characters are rejected before any hashing work.
        app.MapPost("/api/password", async (PasswordChangeRequest request, HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o CSRF incorrecto." }, statusCode: 401);
            if (request == null || string.IsNullOrEmpty(request.CurrentPassword) || string.IsNullOrEmpty(request.NewPassword))
                return Results.Json(new { error = "Introduce la contraseña actual y la nueva." }, statusCode: 400);
            if (request.NewPassword.Length > 256 || request.CurrentPassword.Length > 256)
                return Results.Json(new { error = "Credenciales no validas." }, statusCode: 400);
            try
            {
                // Validation failures and a wrong current password surface from the user service
                // as InvalidOperationException or ArgumentException, and their messages are
                // returned as 400.
                await _users.ChangePasswordAsync(auth.User.Id, request.CurrentPassword, request.NewPassword, LanHttp.GetRemoteAddress(context));
                // After a successful change the cookie is removed and reauthenticate=true tells
                // the client to sign in again.
                LanCookieAuth.DeleteCookie(context);
                return Results.Json(new { ok = true, reauthenticate = true });
            }
            catch (InvalidOperationException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
        });

        // Gathers storage figures for the signed-in user: usage against quota, per-category totals
        // and trash totals.
        app.MapGet("/api/summary", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            User user = auth.User;
            // Each tuple is (category, bytes, count). The category enum name is lowercased to form
            // the JSON key, for example a value named Images becomes "images".
            var cats = _files.GetCategoryStats(user.Id);
            return Results.Json(new
            {
                usedBytes = _users.GetUsedBytes(user.Id),
                quotaBytes = user.QuotaBytes,
                quotaUnlimited = user.Unlimited,
                uploadSuspended = user.UploadSuspended,
                categories = cats.ToDictionary(x => x.Item1.ToString().ToLowerInvariant(), x => new { bytes = x.Item2, count = x.Item3 }),
                trashBytes = _files.GetTrashSize(user.Id),
                trashCount = _files.GetTrash(user.Id).Count
            });
        });

        // Parses paging, filtering and sorting from the query string, applies defaults and clamps,
        // and passes them to FileService.ListAsync.
        app.MapGet("/api/files", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            IQueryCollection query = context.Request.Query;
            string path = query["path"].ToString();
            string category = query["category"].ToString();
            string search = query["search"].ToString();
            // Parsing ignores case. An empty or unknown category gives null, which passes no
            // category filter.
            FileCategory? cat = Enum.TryParse<FileCategory>(category, true, out FileCategory p) ? p : null;
            // A missing or unparsable skip becomes 0, and negative values are raised to 0, for
            // example -5 becomes 0.
            int skip = int.TryParse(query["skip"], out int s) ? Math.Max(0, s) : 0;
            // A missing take defaults to 100, and parsed values are clamped to 1..200, so take=500
            // becomes 200 and take=0 becomes 1.
            int take = int.TryParse(query["take"], out int t) ? Math.Clamp(t, 1, 200) : 100;
            string sort = query["sort"].ToString();
            // An empty sort falls back to "name". Any other value is passed through unchanged for
            // ListAsync to interpret.
            string order = sort is { Length: > 0 } ? sort : "name";
            // Descending order applies only when desc parses as true, which bool.TryParse accepts
            // in any case. Anything else means ascending.
            bool desc = bool.TryParse(query["desc"], out bool d) && d;
            DirectoryListing listing = _files.ListAsync(auth.User.Id, path, cat, search, skip, take, order, desc).GetAwaiter().GetResult();
            // hasThumbnail is only a hint computed from the file name and whether a provider
            // exists. The /api/thumbnail route decides for real and can still answer 404.
            return Results.Json(new
            {
                currentPath = listing.CurrentPath,
                totalCount = listing.TotalCount,
                hasMore = listing.HasMore,
                breadcrumbs = BuildBreadcrumbs(listing.CurrentPath),
                items = listing.Items.Select(x => new
                {
                    name = x.Name,
                    path = x.RelativePath,
                    isDirectory = x.IsDirectory,
                    size = x.Size,
                    category = x.Category.ToString().ToLowerInvariant(),
                    mime = x.MimeType,
                    modifiedAt = x.ModifiedAt,
                    hasThumbnail = _thumbnails != null && !x.IsDirectory && FileClassifier.SupportsThumbnail(x.Name)
                })
            });
        });

        app.MapGet("/api/thumbnail", async (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            // With no thumbnail provider configured, every thumbnail request is a 404.
            if (_thumbnails == null)
                return Results.NotFound();
            string path = context.Request.Query["path"].ToString();
            try
            {
                // ResolveReadPath turns the user-relative path into a file path for this user. Any
                // exception from it, or from thumbnail generation, falls into the catch-all below
                // and becomes 404.
                string file = _files.ResolveReadPath(auth.User.Id, path);
                // Asks for a 360-pixel thumbnail and passes the request's abort token, so
                // generation can stop if the client disconnects.
                string? thumb = await _thumbnails.GetThumbnailPathAsync(file, Path.GetFileName(file), 360, context.RequestAborted).ConfigureAwait(false);
                if (thumb == null || !File.Exists(thumb))
                    return Results.NotFound();
                // The thumbnail may be cached privately by the browser for one day (86400
                // seconds).
                context.Response.Headers["Cache-Control"] = "private, max-age=86400";
                return Results.File(thumb, "image/png");
            }
            catch
            {
                return Results.NotFound();
            }
        });

        app.MapGet("/api/download", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            string path = context.Request.Query["path"].ToString();
            // Inline display is enabled only when the query value is exactly "1".
            bool inline = context.Request.Query["inline"] == "1";
            string full = _files.ResolveReadPath(auth.User.Id, path);
            string name = Path.GetFileName(full);
            string mime = FileClassifier.GetMimeType(name);
            // Only images, video and audio may be shown inline. Passing a null download name omits
            // the attachment file name, while every other type always goes out with the file name
            // as an attachment.
            if (inline && (FileClassifier.IsImage(name) || FileClassifier.IsVideo(name) || FileClassifier.IsAudio(name)))
                return Results.File(full, mime, null, enableRangeProcessing: true);
            return Results.File(full, mime, name, enableRangeProcessing: true);
        });

        // Returns item metadata, origin information and grouped detail sections for one path,
        // mapping service exceptions to 404, 403 or 400.
        app.MapGet("/api/details", async (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            string relativePath = context.Request.Query["path"].ToString();
            // A blank path is rejected here rather than being passed down to FileDetailsService.
            if (string.IsNullOrWhiteSpace(relativePath))
                return Results.Json(new { error = "Falta indicar el archivo." }, statusCode: 400);
            FileDetails details;
            try
            {
                details = await _details.GetAsync(auth.User.Id, relativePath, context.RequestAborted).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return Results.Json(new { error = "El archivo o la carpeta ya no existe." }, statusCode: 404);
            }
            catch (UnauthorizedAccessException)
            {
                return Results.Json(new { error = "La ruta solicitada no esta permitida." }, statusCode: 403);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }

            StorageItem? item = details.Item;
            FileOrigin? origin = details.Origin;
            return Results.Json(new
            {
                item = new
                {
                    name = item.Name,
                    path = item.RelativePath,
                    isDirectory = item.IsDirectory,
                    size = item.Size,
                    category = item.Category.ToString().ToLowerInvariant(),
                    mime = item.MimeType,
                    modifiedAt = item.ModifiedAt,
                    sha256 = item.Sha256,
                    hasThumbnail = _thumbnails != null && !item.IsDirectory && FileClassifier.SupportsThumbnail(item.Name)
                },
                addedAt = details.AddedAt,
                origin = origin == null ? null : new
                {
                    source = origin.Source,
                    device = origin.Device,
                    originalPath = origin.OriginalPath,
                    originalModifiedAt = origin.OriginalModifiedAt,
                    downloadUrl = origin.DownloadUrl,
                    referrerUrl = origin.ReferrerUrl,
                    address = origin.Address,
                    app = origin.App
                },
                sections = details.Sections.Select(section => new
                {
                    title = section.Title,
                    entries = section.Entries.Select(entry => new { label = entry.Label, value = entry.Value })
                }),
                latitude = details.Latitude,
                longitude = details.Longitude
            });
        });

        // Creates a folder called Name under Path and returns the relative path of the new folder.
        // The change requires a session with a valid CSRF token.
        app.MapPost("/api/folder", (FolderRequest request, HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            StorageItem item = _files.CreateFolderAsync(auth.User.Id, request.Path, request.Name, LanHttp.GetRemoteAddress(context)).GetAwaiter().GetResult();
            return Results.Json(new { ok = true, path = item.RelativePath });
        });

        app.MapPost("/api/rename", (RenameRequest request, HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o CSRF incorrecto." }, statusCode: 401);
            // Each file change passes the caller's remote address along with the user id.
            _files.RenameAsync(auth.User.Id, request.Path, request.NewName, LanHttp.GetRemoteAddress(context)).GetAwaiter().GetResult();
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/move", (MoveRequest request, HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o CSRF incorrecto." }, statusCode: 401);
            _files.MoveAsync(auth.User.Id, request.Path, request.Destination, LanHttp.GetRemoteAddress(context)).GetAwaiter().GetResult();
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/trash", (PathRequest request, HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o CSRF incorrecto." }, statusCode: 401);
            // The returned trash id is the value /api/trash/restore and /api/trash/purge expect in
            // their request body.
            TrashItem trash = _files.MoveToTrashAsync(auth.User.Id, request.Path, LanHttp.GetRemoteAddress(context)).GetAwaiter().GetResult();
            return Results.Json(new { ok = true, id = trash.Id });
        });

        // Lists the user's trash with deletion and expiry times, plus trash size, total usage and
        // quota, so the client can show space recovered by purging.
        app.MapGet("/api/trash", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            User user = auth.User;
            return Results.Json(new
            {
                items = _files.GetTrash(user.Id).Select(x => new
                {
                    id = x.Id,
                    name = x.Name,
                    originalPath = x.OriginalPath,
                    isDirectory = x.IsDirectory,
                    size = x.Size,
                    deletedAt = x.DeletedAt,
                    expiresAt = x.ExpiresAt
                }),
                trashBytes = _files.GetTrashSize(user.Id),
                usedBytes = _users.GetUsedBytes(user.Id),
                quotaBytes = user.QuotaBytes
            });
        });

        app.MapPost("/api/trash/restore", (TrashIdRequest request, HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o CSRF incorrecto." }, statusCode: 401);
            _files.RestoreTrashAsync(auth.User.Id, request.Id, LanHttp.GetRemoteAddress(context)).GetAwaiter().GetResult();
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/trash/purge", (TrashIdRequest request, HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o CSRF incorrecto." }, statusCode: 401);
            _files.PurgeTrashAsync(auth.User.Id, request.Id, LanHttp.GetRemoteAddress(context)).GetAwaiter().GetResult();
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/trash/empty", (HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o CSRF incorrecto." }, statusCode: 401);
            // Empties the user's whole trash; the number of items removed is returned as count.
            int count = _files.EmptyTrashAsync(auth.User.Id, LanHttp.GetRemoteAddress(context)).GetAwaiter().GetResult();
            return Results.Json(new { ok = true, count });
        });

        // Checks the session and CSRF, the content type and the transfer limit before reading the
        // form. Each file is then saved on its own, and the result lists both successes and
        // per-file errors.
        app.MapPost("/api/upload", async (HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o CSRF incorrecto." }, statusCode: 401);
            // Non-form bodies are rejected before a transfer slot is taken.
            if (!context.Request.HasFormContentType)
                return Results.Json(new { error = "La solicitud no contiene archivos." }, statusCode: 400);
            // Carril de transferencia: si no queda hueco se rechaza antes de leer el formulario.
            using var transferSlot = _transferLimits?.TryAcquire(auth.User.Id);
            // When a limiter exists but returns no slot, the user already has their maximum number
            // of parallel transfers. The request is refused with 429 before the form body is read.
            if (_transferLimits != null && transferSlot == null)
            {
                // Retry-After tells the client to wait 2 seconds before trying again.
                context.Response.Headers.RetryAfter = "2";
                return Results.Json(new
                {
                    error = "Alcanzaste el máximo de transferencias simultáneas que te permite el servidor.",
                    code = "transfer_limit",
                    maxParallel = _transferLimits.GetLimit(auth.User.Id)
                }, statusCode: 429);
            }
            // The target folder comes from the query string, not the form, and is shared by every
            // file in the request.
            string targetPath = context.Request.Query["path"].ToString();
            IFormCollection form = await context.Request.ReadFormAsync(context.RequestAborted).ConfigureAwait(false);
            if (form.Files.Count == 0)
                return Results.Json(new { error = "No se recibieron archivos." }, statusCode: 400);
            // A form with more than 100 files is refused as a whole; none of its files are saved.
            if (form.Files.Count > 100)
                return Results.Json(new { error = "Se pueden subir como maximo 100 archivos por solicitud." }, statusCode: 400);

            var uploaded = new List<object>();
            var errors = new List<string>();
            // Origen por archivo. Si el formulario no trae meta, cada archivo queda con el origen genérico "web".
            IReadOnlyList<WebUploadMeta> meta = ReadUploadMeta(form);
            for (int index = 0; index < form.Files.Count; index++)
            {
                IFormFile file = form.Files[index];
                try
                {
                    // Zero-length files are recorded as errors and skipped, while the rest of the
                    // batch goes on.
                    if (file.Length <= 0)
                    {
                        errors.Add("'" + file.FileName + "' esta vacio.");
                        continue;
                    }
                    // Each file's stream is disposed at the end of its own loop iteration, before
                    // the next file is opened.
                    await using System.IO.Stream stream = file.OpenReadStream();
                    // The file's own length and the request's abort token are passed along. The
                    // origin is built from the meta entry at the same index as the file.
                    StorageItem saved = await _files.UploadStreamAsync(auth.User.Id, stream, file.FileName, file.Length, targetPath, null, context.RequestAborted, WebOrigin(context, meta, index)).ConfigureAwait(false);
                    uploaded.Add(new { name = saved.Name, path = saved.RelativePath, size = saved.Size, category = saved.Category.ToString().ToLowerInvariant() });
                }
                catch (Exception ex)
                {
                    // One file's failure is caught and recorded so that the remaining files are
                    // still tried. The text shown comes from ApiResults.SafeMessage, not from the
                    // raw exception.
                    errors.Add(file.FileName + ": " + ApiResults.SafeMessage(ex));
                }
            }
            // A 400 is returned only when no file succeeded. A partial success answers ok with
            // both lists, so the client must check errors as well.
            if (uploaded.Count == 0)
                return Results.Json(new { error = errors.FirstOrDefault() ?? "No se pudo subir ningun archivo.", errors }, statusCode: 400);
            return Results.Json(new { ok = true, uploaded, errors });
        });

        app.MapGet("/api/avatar", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            // The avatar path is derived from the user's stored avatar file name. An empty result
            // or a missing file gives 404.
            string file = _paths.GetAvatarPath(auth.User.AvatarFile);
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return Results.NotFound();
            return Results.File(file, "image/png");
        });

        app.MapGet("/api/activity", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            // Returns at most the 100 most recent activity entries for this user, with action,
            // details and time only.
            return Results.Json(new { items = _activity.GetRecent(100, auth.User.Id).Select(x => new { action = x.Action, details = x.Details, createdAt = x.CreatedAt }) });
        });

        app.MapGet("/api/users", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            // A valid session that is not an admin gets 403, which is kept separate from 401 for
            // no session.
            if (!auth.User.IsAdmin)
                return Results.Json(new { error = "Solo un administrador puede consultar las cuentas." }, statusCode: 403);
            return Results.Json(new
            {
                users = _users.GetUserSummaries().Select(summary => new
                {
                    id = summary.User.Id,
                    username = summary.User.Username,
                    displayName = summary.User.DisplayName,
                    role = summary.User.IsAdmin ? "admin" : "user",
                    isActive = summary.User.IsActive,
                    usedBytes = summary.UsedBytes,
                    fileCount = summary.FileCount,
                    quotaBytes = summary.User.QuotaBytes,
                    quotaUnlimited = summary.Unlimited,
                    uploadSuspended = summary.User.UploadSuspended,
                    mustChangePassword = summary.User.MustChangePassword,
                    createdAt = summary.User.CreatedAt,
                    lastLoginAt = summary.User.LastLoginAt,
                    lastActivityAt = summary.LastActivityAt
                })
            });
        });

        app.MapGet("/api/user-requests", (HttpContext context) =>
        {
            var auth = _auth.Authenticate(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida." }, statusCode: 401);
            if (!auth.User.IsAdmin)
                return Results.Json(new { error = "Solo un administrador puede consultar las solicitudes." }, statusCode: 403);
            // Admins see up to the 150 most recent account requests, shaped by MapUserRequest.
            return Results.Json(new { requests = _requests.GetRecent(150).Select(MapUserRequest) });
        });

        // Queues an account request rather than creating the account. The password is validated
        // and hashed here, and only the hash is handed to UserRequestService.
        app.MapPost("/api/user-requests", async (UserRequestCreate request, HttpContext context) =>
        {
            var auth = _auth.RequireCsrf(context);
            if (auth == null)
                return Results.Json(new { error = "Sesion no valida o CSRF incorrecto." }, statusCode: 401);
            if (!auth.User.IsAdmin)
                return Results.Json(new { error = "Solo un administrador puede solicitar cuentas." }, statusCode: 403);
            if (request == null)
                return Results.Json(new { error = "La solicitud esta vacia." }, statusCode: 400);
            // Null names become empty strings and are trimmed, so ValidateUsername sees exactly
            // the value that will be stored.
            string username = (request.Username ?? string.Empty).Trim();
            string displayName = (request.DisplayName ?? string.Empty).Trim();
            try
            {
                UserService.ValidateUsername(username);
                // Password rules may take the username and the server name into account. A failure
                // throws ArgumentException, which is returned as 400.
                UserService.ValidatePassword(request.Password ?? string.Empty, username, _settings.ServerName);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            // Display names are cut to 64 characters instead of being rejected, so a 70-character
            // name keeps its first 64.
            if (displayName.Length > 64)
                displayName = displayName[..64];
            // "admin" in any case maps to Admin. "user" in any case, or a null or blank role, maps
            // to User. Anything else, such as "owner", gives null and a 400.
            UserRole? role = string.Equals(request.Role, "admin", StringComparison.OrdinalIgnoreCase)
              ? UserRole.Admin
              : string.Equals(request.Role, "user", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(request.Role)
                ? UserRole.User : null;
            if (role == null)
                return Results.Json(new { error = "El rol solicitado no es valido." }, statusCode: 400);
            // The quota must be between 0 and 1125899906842624 bytes, which is 1024^5. Negative
            // values or anything larger are refused.
            if (request.QuotaBytes < 0 || request.QuotaBytes > 1125899906842624)
                return Results.Json(new { error = "La cuota solicitada no es valida." }, statusCode: 400);
            string remote = LanHttp.GetRemoteAddress(context);
            string hash;
            try
            {
                string plain = request.Password ?? string.Empty;
                // Hashing runs on the thread pool through Task.Run. The abort token only stops the
                // work if the request is cancelled before the hashing starts.
                hash = await Task.Run(() => Security.PasswordHasher.Hash(plain), context.RequestAborted).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A hashing failure is logged under the requesting admin's id and answered with
                // 500, without passing the exception text to the client.
                _activity.LogException(ex, "users", "request_hash", auth.User.Id, remote);
                return Results.Json(new { error = "No se pudo proteger la credencial de la solicitud." }, statusCode: 500);
            }
            // Create can also refuse: UnauthorizedAccessException becomes 403, ArgumentException
            // becomes 400 and InvalidOperationException becomes 409. The client RequestId is
            // passed through unchanged. Success answers 202 because the account is only queued,
            // not created.
            try
            {
                UserRequest queued = _requests.Create(auth.User.Id, username, displayName, hash, role.Value, request.QuotaBytes, request.QuotaUnlimited, request.RequestId, remote);
                return Results.Json(new { ok = true, request = MapUserRequest(queued) }, statusCode: 202);
            }
            catch (UnauthorizedAccessException ex) { return Results.Json(new { error = ex.Message }, statusCode: 403); }
            catch (ArgumentException ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
            catch (InvalidOperationException ex) { return Results.Json(new { error = ex.Message }, statusCode: 409); }
        });
    }

    /// <summary>
    /// Builds the profile object shared by /api/login and /api/me. The role is reduced to "admin"
    /// or "user", and hasAvatar is true whenever an avatar file name is set.
    /// </summary>
    private static object MapUser(User user, long usedBytes)
    {
        return new
        {
            id = user.Id,
            username = user.Username,
            displayName = user.DisplayName,
            role = user.IsAdmin ? "admin" : "user",
            usedBytes = usedBytes,
            quotaBytes = user.QuotaBytes,
            quotaUnlimited = user.Unlimited,
            uploadSuspended = user.UploadSuspended,
            mustChangePassword = user.MustChangePassword,
            hasAvatar = !string.IsNullOrEmpty(user.AvatarFile)
        };
    }

    // Cuántos carriles de subida caben a la vez y los pasos que ofrece el menú.
    private object MapTransfers(Guid userId)
    {
        // Without a transfer limiter, maxParallel is reported as 0 while options still lists
        // TransferLimitService.Options.
        return new
        {
            maxParallel = _transferLimits?.GetLimit(userId) ?? 0,
            options = TransferLimitService.Options
        };
    }

    /// <summary>
    /// Shapes a queued account request for JSON. The password hash is not included, and the role is
    /// reduced to "admin" or "user".
    /// </summary>
    private static object MapUserRequest(UserRequest request)
    {
        return new
        {
            id = request.Id,
            username = request.Username,
            displayName = request.DisplayName,
            role = request.Role == UserRole.Admin ? "admin" : "user",
            quotaBytes = request.QuotaBytes,
            quotaUnlimited = request.QuotaUnlimited,
            status = request.Status,
            statusLabel = request.StatusLabel,
            requestedBy = request.RequestedByUsername,
            error = request.Error,
            resultUserId = request.ResultUserId,
            attempts = request.Attempts,
            createdAt = request.CreatedAt,
            updatedAt = request.UpdatedAt
        };
    }

    // Campos de meta.* de un archivo, ya alineados por posición con los de 'file', que es como llegan en un FormData con varios archivos.
    private sealed record WebUploadMeta(long? LastModified, string? Path);

    /// <summary>
    /// Reads the optional "meta" form field as a JSON array of entries with lastModified and path.
    /// Web defaults make property names camelCase and case-insensitive.
    /// </summary>
    private static IReadOnlyList<WebUploadMeta> ReadUploadMeta(IFormCollection form)
    {
        string raw = form["meta"].ToString();
        // A blank field, or one over 512 * 1024 (524288) characters, yields an empty list without
        // trying to parse it.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > 512 * 1024)
            return Array.Empty<WebUploadMeta>();
        try
        {
            // A JSON literal null deserializes to null and is turned into an empty list, so
            // callers never receive null.
            return JsonSerializer.Deserialize<List<WebUploadMeta>>(raw, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new List<WebUploadMeta>();
        }
        catch (JsonException)
        {
            // Malformed JSON is ignored the same way, and every file then falls back to the
            // generic web origin.
            return Array.Empty<WebUploadMeta>();
        }
    }

    /// <summary>
    /// Builds the origin record for the file at index. The device and app come from the User-Agent,
    /// and the original path and modification time come from the matching meta entry when one
    /// exists.
    /// </summary>
    private static FileOrigin WebOrigin(HttpContext context, IReadOnlyList<WebUploadMeta> meta, int index)
    {
        // The meta list may be shorter than the file list, and files past its end get no extra
        // data.
        WebUploadMeta? extra = index < meta.Count ? meta[index] : null;
        string agent = context.Request.Headers.UserAgent.ToString();
        DateTimeOffset? modified = null;
        // lastModified is in Unix milliseconds. Only values above 0 and below 253402300799999 are
        // used, because larger values make FromUnixTimeMilliseconds throw; 0, negative or larger
        // values leave the time null.
        if (extra?.LastModified is long ms && ms > 0 && ms < 253402300799999)
            modified = DateTimeOffset.FromUnixTimeMilliseconds(ms);
        return new FileOrigin
        {
            Source = "web",
            Device = DescribeSystem(agent),
            OriginalPath = extra?.Path,
            OriginalModifiedAt = modified,
            Address = LanHttp.GetRemoteAddress(context),
            App = DescribeBrowser(agent)
        };
    }

    // Solo se devuelve un nombre conocido, nunca el User-Agent en bruto.
    internal static string? DescribeBrowser(string agent)
    {
        // A missing or blank User-Agent gives null rather than a generic label.
        if (string.IsNullOrWhiteSpace(agent)) return null;
        // The first match wins, and one agent string can contain several markers. An agent with
        // both "Edg/" and "Chrome/" counts as Edge, and Chrome is tested before Safari, since a
        // Chrome agent also contains "Safari/". Reordering these tests changes the results.
        string name = agent.Contains("Edg/", StringComparison.Ordinal) ? "Microsoft Edge"
          : agent.Contains("OPR/", StringComparison.Ordinal) ? "Opera"
          : agent.Contains("SamsungBrowser", StringComparison.Ordinal) ? "Samsung Internet"
          : agent.Contains("Brave", StringComparison.Ordinal) ? "Brave"
          : agent.Contains("Firefox/", StringComparison.Ordinal) ? "Firefox"
          : agent.Contains("Chrome/", StringComparison.Ordinal) ? "Chrome"
          : agent.Contains("Safari/", StringComparison.Ordinal) ? "Safari"
          : "Navegador";
        return "Navegador web (" + name + ")";
    }

    internal static string? DescribeSystem(string agent)
    {
        // A blank agent gives null, and any agent with none of the markers also gives null.
        if (string.IsNullOrWhiteSpace(agent)) return null;
        // Android is tested before Linux, and iPhone and iPad before Mac OS, because those agent
        // strings usually also contain the later markers.
        return agent.Contains("Android", StringComparison.Ordinal) ? "Teléfono o tablet Android"
            : agent.Contains("iPhone", StringComparison.Ordinal) ? "iPhone"
            : agent.Contains("iPad", StringComparison.Ordinal) ? "iPad"
            : agent.Contains("Windows", StringComparison.Ordinal) ? "PC con Windows"
            : agent.Contains("Mac OS", StringComparison.Ordinal) ? "Mac"
            : agent.Contains("Linux", StringComparison.Ordinal) ? "Equipo con Linux"
            : null;
    }

    /// <summary>
    /// Always starts with the root crumb "Inicio" and an empty path, then adds one crumb per path
    /// segment with its cumulative path. For example "Fotos/Viaje" gives Inicio (""), Fotos
    /// ("Fotos") and Viaje ("Fotos/Viaje").
    /// </summary>
    private static List<object> BuildBreadcrumbs(string? currentPath)
    {
        var crumbs = new List<object> { new { name = "Inicio", path = "" } };
        if (string.IsNullOrWhiteSpace(currentPath))
            return crumbs;
        // Empty segments are dropped, so "a//b/" gives the crumbs a and a/b.
        string[] parts = currentPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string accumulated = string.Empty;
        foreach (string part in parts)
        {
            accumulated = accumulated.Length == 0 ? part : accumulated + "/" + part;
            crumbs.Add(new { name = part, path = accumulated });
        }
        return crumbs;
    }

    /// <summary>
    /// Sliding-window check: entries older than 5 minutes are dropped, and a key with 10 or more
    /// attempts left is blocked. Otherwise this attempt is recorded and allowed. Blocked calls are
    /// not recorded, so after ten attempts in one minute the key opens again once the oldest entry
    /// passes the 5-minute mark.
    /// </summary>
    private bool IsRateLimited(string key)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        lock (_limitGate)
        {
            // The first attempt for a key creates its list while still under the lock.
            if (!_loginAttempts.TryGetValue(key, out List<DateTimeOffset>? attempts))
            {
                attempts = new List<DateTimeOffset>();
                _loginAttempts[key] = attempts;
            }
            attempts.RemoveAll(x => now - x > TimeSpan.FromMinutes(5));
            if (attempts.Count >= 10)
                return true;
            // The attempt is counted before authentication runs, so a login that then succeeds
            // also counts until ResetRateLimit removes the key.
            attempts.Add(now);
            return false;
        }
    }

    /// <summary>
    /// Removes a key's history after a successful login. The same lock is taken, so the removal
    /// cannot interleave with IsRateLimited changing that key's list.
    /// </summary>
    private void ResetRateLimit(string key)
    {
        lock (_limitGate)
            _loginAttempts.TryRemove(key, out _);
    }
}
