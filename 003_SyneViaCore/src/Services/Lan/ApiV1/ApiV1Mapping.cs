/*
 * Turns domain models into the API v1 response records, filling defaults where stored text is
 * blank and converting each timestamp to a UTC DateTime. The methods are static and keep no state;
 * callers supply the facts the models lack, such as used bytes, whether a session is the current
 * one, or whether a thumbnail exists.
 */
using SyneVia.Core.Models;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal static class ApiV1Mapping
{
    /// <summary>
    /// IsAdmin is reduced to "admin" or "user", and AccountRole is sent separately; the avatar is
    /// reported only as a flag that is true when AvatarFile is not blank.
    /// </summary>
    public static ApiV1UserDto MapUser(User user, long usedBytes)
        => new(
            user.Id,
            user.Username,
            user.DisplayName,
            user.FirstName,
            user.LastName,
            user.Email,
            user.HasVerifiedEmail,
            user.IsAdmin ? "admin" : "user",
            user.AccountRole,
            user.Status,
            usedBytes,
            user.QuotaBytes,
            user.Unlimited,
            user.UploadSuspended,
            user.MustChangePassword,
            !string.IsNullOrWhiteSpace(user.AvatarFile),
            user.ProfileCompleted,
            user.Bio,
            user.ProfileColor);

    /// <summary>
    /// The name is trimmed first, so a name of only spaces falls back to the default, and a longer
    /// name is cut to its first 128 characters.
    /// </summary>
    public static ApiV1ServerRefDto MapServer(SettingsService settings)
    {
        var name = settings.ServerName.Trim();
        if (name.Length == 0)
            name = "SYNEVIA";
        if (name.Length > 128)
            name = name[..128];
        return new ApiV1ServerRefDto(name, ApiV1Constants.ApiVersion);
    }

    /// <summary>
    /// A blank device name or platform gets an Android default, and the address prefers LastIp,
    /// falling back to RemoteAddress.
    /// </summary>
    public static ApiV1SessionDto MapSession(LanSession session, bool current)
        => new(
            session.Id,
            string.IsNullOrWhiteSpace(session.DeviceName) ? "Dispositivo Android" : session.DeviceName,
            string.IsNullOrWhiteSpace(session.Platform) ? "android" : session.Platform,
            session.AppVersion ?? string.Empty,
            session.CreatedAt.UtcDateTime,
            session.LastSeenAt.UtcDateTime,
            session.ExpiresAt.UtcDateTime,
            current,
            string.IsNullOrWhiteSpace(session.LastIp) ? session.RemoteAddress : session.LastIp);

    /// <summary>
    /// The thumbnail flag is forced to false for directories even if hasThumbnail is true, and the
    /// category enum name is sent in lower case.
    /// </summary>
    public static ApiV1FileItem MapFile(StorageItem item, bool hasThumbnail, bool isFavorite = false)
        => new(
            item.Name,
            item.RelativePath,
            item.IsDirectory,
            item.Size,
            item.Category.ToString().ToLowerInvariant(),
            item.MimeType,
            item.ModifiedAt.UtcDateTime,
            hasThumbnail && !item.IsDirectory,
            item.Sha256,
            isFavorite);

    public static ApiV1TrashItemDto MapTrash(TrashItem item)
        => new(
            item.Id,
            item.Name,
            item.OriginalPath,
            item.IsDirectory,
            item.Size,
            item.DeletedAt.UtcDateTime,
            item.ExpiresAt.UtcDateTime);

    /// <summary>
    /// The list always starts with the root entry, which has an empty path. For example,
    /// "Fotos\Viajes/Playa/" gives Inicio (""), Fotos ("Fotos"), Viajes ("Fotos/Viajes") and Playa
    /// ("Fotos/Viajes/Playa").
    /// </summary>
    public static IReadOnlyList<ApiV1Breadcrumb> BuildBreadcrumbs(string currentPath)
    {
        var breadcrumbs = new List<ApiV1Breadcrumb>
        {
            new("Inicio", string.Empty),
        };

        if (string.IsNullOrWhiteSpace(currentPath))
            return breadcrumbs;

        var normalized = currentPath.Replace('\\', '/').Trim('/');
        if (normalized.Length == 0)
            return breadcrumbs;

        // RemoveEmptyEntries drops the empty segments that doubled slashes such as "a//b" would
        // leave.
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var accumulated = new List<string>(segments.Length);
        foreach (var segment in segments)
        {
            accumulated.Add(segment);
            breadcrumbs.Add(new ApiV1Breadcrumb(segment, string.Join('/', accumulated)));
        }
        return breadcrumbs;
    }
}
