/*
 * Handles the file-changing routes: create folder, rename, copy, move, delete to trash, restore,
 * purge and empty trash. Each handler first calls BeginWriteAsync, which authenticates and may
 * replay a stored idempotent response, and it stops at once if a replay was sent. Inside the try,
 * request paths go through PathGuard, the FileService call runs with the client's remote address,
 * and the handler re-reads the item where it needs one to answer. Every exception, including the
 * handlers' own "root" and not-found errors, goes through ApiV1Errors.MapStorage.
 */
using SyneVia.Core.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed class ApiV1OperationEndpoints
{
    private readonly FileService _files;
    private readonly SessionService _sessions;
    /// <summary>
    /// This may be null. Map then never advertises a thumbnail.
    /// </summary>
    private readonly IThumbnailProvider? _thumbnails;

    public ApiV1OperationEndpoints(FileService files, SessionService sessions, IThumbnailProvider? thumbnails)
    {
        _files = files;
        _sessions = sessions;
        _thumbnails = thumbnails;
    }

    public void Map(WebApplication app)
    {
        app.MapPost("/api/v1/folders", CreateFolderAsync);
        app.MapPatch("/api/v1/files", RenameAsync);
        app.MapPost("/api/v1/files/copy", CopyAsync);
        app.MapPost("/api/v1/files/move", MoveAsync);
        app.MapDelete("/api/v1/files", DeleteAsync);
        app.MapPost("/api/v1/trash/{id}/restore", RestoreAsync);
        app.MapDelete("/api/v1/trash/{id}", PurgeAsync);
        app.MapDelete("/api/v1/trash", EmptyTrashAsync);
    }

    private async Task CreateFolderAsync(HttpContext context)
    {
        var principal = await BeginWriteAsync(context).ConfigureAwait(false);
        // A null principal means BeginWriteAsync already replayed a stored response, so nothing
        // more may be written.
        if (principal is null) return;
        try
        {
            var request = ApiV1Json.ReadJson<ApiV1FolderRequest>(context);
            var parent = PathGuard.NormalizeRelative(request.Path);
            var name = PathGuard.ValidateFileName(request.Name);
            var item = await _files.CreateFolderAsync(
                principal.User.Id, parent, name, LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            await ApiV1Json.WriteJsonAsync(context, 201, new ApiV1ItemResponse(Map(item))).ConfigureAwait(false);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task RenameAsync(HttpContext context)
    {
        var principal = await BeginWriteAsync(context).ConfigureAwait(false);
        if (principal is null) return;
        try
        {
            var request = ApiV1Json.ReadJson<ApiV1RenameRequest>(context);
            var path = PathGuard.NormalizeRelative(request.Path);
            // An empty normalized path means the storage root, which cannot be renamed.
            if (path.Length == 0) throw new InvalidOperationException("No se puede renombrar la raiz.");
            var newName = PathGuard.ValidateFileName(request.NewName);
            await _files.RenameAsync(principal.User.Id, path, newName, LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            // The new path is worked out locally rather than returned by the service. For
            // "music/a.mp3" renamed to "b.mp3" the parent is "music" and the result is
            // "music/b.mp3". For "a.mp3" it is just "b.mp3".
            var parent = path.Contains('/') ? path[..path.LastIndexOf('/')] : string.Empty;
            var resultPath = parent.Length == 0 ? newName : parent + "/" + newName;
            var item = await _files.GetItemAsync(principal.User.Id, resultPath).ConfigureAwait(false)
                ?? throw new FileNotFoundException("No se encontro el elemento renombrado.");
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1ItemResponse(Map(item))).ConfigureAwait(false);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task CopyAsync(HttpContext context)
    {
        var principal = await BeginWriteAsync(context).ConfigureAwait(false);
        if (principal is null) return;
        try
        {
            var request = ApiV1Json.ReadJson<ApiV1MoveRequest>(context);
            var path = PathGuard.NormalizeRelative(request.Path);
            if (path.Length == 0) throw new InvalidOperationException("No se puede copiar la raiz.");
            var destination = PathGuard.NormalizeRelative(request.Destination);
            // CancellationToken.None means an aborted request does not cancel a copy already under
            // way.
            var item = await _files.CopyAsync(principal.User.Id, path, destination,
                LanHttp.GetRemoteAddress(context), CancellationToken.None).ConfigureAwait(false);
            // A copy answers 201 with the item returned by CopyAsync, while rename and move answer
            // 200 after a fresh lookup.
            await ApiV1Json.WriteJsonAsync(context, 201, new ApiV1ItemResponse(Map(item))).ConfigureAwait(false);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task MoveAsync(HttpContext context)
    {
        var principal = await BeginWriteAsync(context).ConfigureAwait(false);
        if (principal is null) return;
        try
        {
            var request = ApiV1Json.ReadJson<ApiV1MoveRequest>(context);
            var path = PathGuard.NormalizeRelative(request.Path);
            if (path.Length == 0) throw new InvalidOperationException("No se puede mover la raiz.");
            var destination = PathGuard.NormalizeRelative(request.Destination);
            // This takes the last segment. For "docs/x.txt" it is "x.txt", and for a top-level
            // "x.txt" LastIndexOf gives -1, so the whole string is used.
            var name = path[(path.LastIndexOf('/') + 1)..];
            await _files.MoveAsync(principal.User.Id, path, destination, LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            // Moving "docs/x.txt" to "archive" gives "archive/x.txt". Moving it to the root, where
            // destination is empty, gives "x.txt".
            var resultPath = destination.Length == 0 ? name : destination + "/" + name;
            var item = await _files.GetItemAsync(principal.User.Id, resultPath).ConfigureAwait(false)
                ?? throw new FileNotFoundException("No se encontro el elemento movido.");
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1ItemResponse(Map(item))).ConfigureAwait(false);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task DeleteAsync(HttpContext context)
    {
        var principal = await BeginWriteAsync(context).ConfigureAwait(false);
        if (principal is null) return;
        try
        {
            // The path comes from the query string, not the body, and an empty or missing value is
            // refused so the root is never trashed.
            var path = PathGuard.NormalizeRelative(context.Request.Query["path"].ToString());
            if (path.Length == 0) throw new InvalidOperationException("El parametro path es obligatorio.");
            var trash = await _files.MoveToTrashAsync(
                principal.User.Id, path, LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            // The reply carries the trash entry id, which the restore and purge routes take as
            // {id}.
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1TrashIdResponse(trash.Id)).ConfigureAwait(false);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task RestoreAsync(HttpContext context)
    {
        var principal = await BeginWriteAsync(context).ConfigureAwait(false);
        if (principal is null) return;
        try
        {
            if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var trashId))
                throw new FileNotFoundException("El elemento de papelera no existe.");
            // The entry is read before restoring so that its OriginalPath is at hand for the
            // lookup after the restore.
            var trash = _files.GetTrash(principal.User.Id).FirstOrDefault(x => x.Id == trashId)
                ?? throw new FileNotFoundException("El elemento de papelera no existe.");
            await _files.RestoreTrashAsync(principal.User.Id, trashId,
                LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            var item = await _files.GetItemAsync(principal.User.Id, trash.OriginalPath).ConfigureAwait(false)
                ?? throw new FileNotFoundException("No se encontro el elemento restaurado.");
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1ItemResponse(Map(item))).ConfigureAwait(false);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task PurgeAsync(HttpContext context)
    {
        var principal = await BeginWriteAsync(context).ConfigureAwait(false);
        if (principal is null) return;
        try
        {
            if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var trashId))
                throw new FileNotFoundException("El elemento de papelera no existe.");
            // The id is checked against this user's trash first, so an unknown id gives a
            // not-found error before PurgeTrashAsync is called.
            if (_files.GetTrash(principal.User.Id).All(x => x.Id != trashId))
                throw new FileNotFoundException("El elemento de papelera no existe.");
            await _files.PurgeTrashAsync(principal.User.Id, trashId,
                LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            context.Response.StatusCode = StatusCodes.Status204NoContent;
            // This handler writes no body, so the empty 204 is handed to
            // ApiV1Idempotency.CaptureEmpty explicitly.
            ApiV1Idempotency.CaptureEmpty(context, StatusCodes.Status204NoContent);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task EmptyTrashAsync(HttpContext context)
    {
        var principal = await BeginWriteAsync(context).ConfigureAwait(false);
        if (principal is null) return;
        try
        {
            var count = await _files.EmptyTrashAsync(principal.User.Id,
                LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1CountResponse(count)).ConfigureAwait(false);
        }
        catch (Exception exception) { throw ApiV1Errors.MapStorage(exception); }
    }

    private async Task<ApiV1Principal?> BeginWriteAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions).ConfigureAwait(false);
        // When TryReplayAsync returns true, a response for this request has already been sent, and
        // null tells the caller to return at once.
        if (await ApiV1Idempotency.TryReplayAsync(context, _files.Database, principal.User.Id)
            .ConfigureAwait(false)) return null;
        return principal;
    }

    private ApiV1FileItem Map(Models.StorageItem item)
    {
        // The flag is true only with a provider present, for a file rather than a directory, and
        // for a name that FileClassifier.SupportsThumbnail accepts.
        var thumbnail = _thumbnails is not null && !item.IsDirectory
                        && FileClassifier.SupportsThumbnail(item.Name);
        return ApiV1Mapping.MapFile(item, thumbnail, false);
    }
}
