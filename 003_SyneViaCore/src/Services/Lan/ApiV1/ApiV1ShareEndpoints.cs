/*
 * Serves the /api/v1/shares routes, through which a signed-in user lists incoming and outgoing
 * shares, picks recipients, creates and deletes shares, and browses, downloads or previews shared
 * content. Each handler first requires a session with file access, then hands share lookup and
 * access checks to ShareService. Listings go to FileService, and bytes and thumbnails go to
 * ApiV1FileEndpoints, always against the owner's storage. Paths sent back are rewritten relative
 * to the share through ShareService.ToSharedPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>Endpoints para elementos compartidos entre usuarios.</summary>
internal sealed class ApiV1ShareEndpoints
{
    private readonly ShareService _shares;
    private readonly UserService _users;
    private readonly FileService _files;
    private readonly SessionService _sessions;
    private readonly ApiV1FileEndpoints _fileEndpoints;

    public ApiV1ShareEndpoints(ShareService shares, UserService users, FileService files, SessionService sessions, ApiV1FileEndpoints fileEndpoints)
    {
        _shares = shares;
        _users = users;
        _files = files;
        _sessions = sessions;
        _fileEndpoints = fileEndpoints;
    }

    /// <summary>
    /// Call once at startup. The content route also answers HEAD, so headers can be read without
    /// the body.
    /// </summary>
    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/shares", ListAsync);
        app.MapPost("/api/v1/shares", CreateAsync);
        app.MapGet("/api/v1/shares/users", UsersAsync);
        app.MapDelete("/api/v1/shares/{id}", DeleteAsync);
        app.MapGet("/api/v1/shares/{id}/files", FilesAsync);
        app.MapMethods("/api/v1/shares/{id}/content", new[] { "GET", "HEAD" }, ContentAsync);
        app.MapGet("/api/v1/shares/{id}/thumbnail", ThumbnailAsync);
    }

    private async Task UsersAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions);
        // The single-argument MapUser is used, since these are live user records.
        var users = _shares.GetShareableUsers(principal.User.Id).Select(MapUser).ToList();
        await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1ShareUsersResponse(users));
    }

    private async Task ListAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions);
        var userId = principal.User.Id;
        // The viewer id is passed so that Path is filled only on shares the viewer owns.
        await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1SharesResponse(
            _shares.GetIncoming(userId).Select(share => Map(share, userId)).ToList(),
            _shares.GetOutgoing(userId).Select(share => Map(share, userId)).ToList()));
    }

    private async Task CreateAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions);
        // Either field may be null. Null becomes an empty string below, and ShareService handles
        // the validation.
        var request = ApiV1Json.ReadJson<ApiV1CreateShareRequest>(context);
        try
        {
            var item = await _shares.ShareAsync(principal.User.Id, request.Path ?? string.Empty, request.Username ?? string.Empty, LanHttp.GetRemoteAddress(context));
            await ApiV1Json.WriteJsonAsync(context, 201, Map(item, principal.User.Id));
        }
        catch (KeyNotFoundException ex)
        {
            // An unknown recipient surfaces as KeyNotFoundException and becomes 404
            // user_not_found. All other failures go through MapStorage.
            throw new ApiV1Exception(404, "user_not_found", ex.Message);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task DeleteAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions);
        // A malformed id and a Remove that returns false produce the same 404.
        if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id) || !_shares.Remove(principal.User.Id, id, LanHttp.GetRemoteAddress(context)))
        {
            throw new ApiV1Exception(404, "not_found", "Ese elemento compartido no existe.");
        }

        // No body is written; the 204 status alone reports success.
        context.Response.StatusCode = StatusCodes.Status204NoContent;
    }

    private async Task FilesAsync(HttpContext context)
    {
        // Authentication runs inside the try, so its exceptions also pass through MapStorage.
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions);
            var (share, path) = Resolve(context, principal.User.Id);
            IReadOnlyList<SyneVia.Core.Models.StorageItem> items;
            string sharedPath;
            if (share.IsDirectory)
            {
                var sort = context.Request.Query["sort"].ToString();
                // Unknown values fall back to name; for example, sort=foo sorts by name.
                if (sort is not ("name" or "date" or "size" or "type"))
                {
                    sort = "name";
                }
                // Only "desc", in any case, sorts descending; a missing or other value sorts
                // ascending.
                var descending = string.Equals((string?)context.Request.Query["direction"], "desc", StringComparison.OrdinalIgnoreCase);
                // Lists the owner's storage at the resolved path, from offset 0 with at most 500
                // entries.
                var listing = await _files.ListAsync(share.OwnerId, path, null, null, 0, 500, sort, descending, context.RequestAborted);
                items = listing.Items;
                sharedPath = ShareService.ToSharedPath(share, listing.CurrentPath);
            }
            else
            {
                // A file share lists just that one item. If the file is gone, the
                // FileNotFoundException is mapped by MapStorage.
                var item = await _files.GetItemAsync(share.OwnerId, path) ?? throw new FileNotFoundException("El archivo compartido ya no existe.");
                items = [item];
                sharedPath = string.Empty;
            }

            var breadcrumbs = ApiV1Mapping.BuildBreadcrumbs(sharedPath).ToList();
            // Relies on BuildBreadcrumbs returning at least one entry. The root crumb is renamed
            // to the share name and points at the share root.
            breadcrumbs[0] = new ApiV1Breadcrumb(share.Name, string.Empty);
            // Total and page size are both items.Count, with offset 0 and no further pages.
            await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1FileListResponse(
                sharedPath,
                breadcrumbs,
                items.Select(item => ToShared(share, item)).ToList(),
                items.Count,
                0,
                items.Count,
                false));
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
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions);
            var (_, path) = Resolve(context, principal.User.Id);
            // Guid.Parse cannot fail here, because Resolve has already rejected ids that do not
            // parse.
            var share = _shares.Get(Guid.Parse(context.Request.RouteValues["id"]!.ToString()!));
            await _fileEndpoints.ServeContentAsync(context, share.OwnerId, path);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    private async Task ThumbnailAsync(HttpContext context)
    {
        try
        {
            var principal = await ApiV1Auth.RequireFilesAsync(context, _sessions);
            var (share, path) = Resolve(context, principal.User.Id);
            await _fileEndpoints.ServeThumbnailAsync(context, share.OwnerId, path);
        }
        catch (Exception ex)
        {
            throw ApiV1Errors.MapStorage(ex);
        }
    }

    /// <summary>
    /// Parses the route id and lets ShareService.Resolve check the caller's access and apply the
    /// ?path= query. A denial is reported as 404 share_not_found rather than 403.
    /// </summary>
    private (SharedItem Share, string Path) Resolve(HttpContext context, Guid userId)
    {
        if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var id))
        {
            throw new ApiV1Exception(404, "not_found", "Ese elemento compartido no existe.");
        }
        try
        {
            return _shares.Resolve(userId, id, context.Request.Query["path"].ToString());
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new ApiV1Exception(404, "share_not_found", ex.Message);
        }
    }

    /// <summary>
    /// Reuses the normal file mapping but replaces Path with the share-relative path, so clients
    /// never receive owner paths.
    /// </summary>
    private ApiV1FileItem ToShared(SharedItem share, SyneVia.Core.Models.StorageItem item)
    {
        return ApiV1Mapping.MapFile(item, _fileEndpoints.HasThumbnail(item)) with
        {
            Path = ShareService.ToSharedPath(share, item.RelativePath)
        };
    }

    /// <summary>
    /// When the live user record is null, the names stored on the share are used for that party
    /// instead.
    /// </summary>
    private ApiV1ShareDto Map(SharedItem share, Guid viewerId)
    {
        return new ApiV1ShareDto(
            share.Id,
            share.Name,
            share.IsDirectory,
            share.OwnerId == viewerId ? share.RelativePath : null,
            MapUser(_users.GetById(share.OwnerId), share.OwnerId, share.OwnerUsername, share.OwnerDisplayName),
            MapUser(_users.GetById(share.RecipientId), share.RecipientId, share.RecipientUsername, share.RecipientDisplayName),
            share.CreatedAt.UtcDateTime);
    }

    /// <summary>
    /// HasAvatar is true when AvatarFile is not blank.
    /// </summary>
    private static ApiV1ShareUserDto MapUser(SyneVia.Core.Models.User user)
    {
        return new ApiV1ShareUserDto(
            user.Id,
            user.Username,
            user.FullName,
            !string.IsNullOrWhiteSpace(user.AvatarFile),
            user.ProfileColor);
    }

    /// <summary>
    /// The fallback has no avatar and an empty profile colour.
    /// </summary>
    private static ApiV1ShareUserDto MapUser(SyneVia.Core.Models.User? user, Guid id, string username, string displayName)
    {
        if (user is not null)
        {
            return MapUser(user);
        }
        return new ApiV1ShareUserDto(id, username, displayName, false, string.Empty);
    }
}
