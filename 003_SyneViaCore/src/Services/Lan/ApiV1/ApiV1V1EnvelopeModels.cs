/*
 * Immutable positional records, compared by value, that carry user, server, session and device
 * data with no behavior of their own.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// QuotaUnlimited is stored apart from QuotaBytes, and nothing here relates UsedBytes to
/// QuotaBytes.
/// </summary>
internal sealed record ApiV1UserDto(
    Guid Id,
    string Username,
    string? DisplayName,
    string? FirstName,
    string? LastName,
    string? Email,
    bool EmailVerified,
    string Role,
    string AccountRole,
    string Status,
    long UsedBytes,
    long QuotaBytes,
    bool QuotaUnlimited,
    bool UploadSuspended,
    bool MustChangePassword,
    bool HasAvatar,
    bool ProfileCompleted,
    string Bio,
    string ProfileColor);

internal sealed record ApiV1ServerRefDto(
    string Name,
    string ApiVersion);

internal sealed record ApiV1SessionDto(
    Guid Id,
    string DeviceName,
    string Platform,
    string AppVersion,
    DateTime CreatedAt,
    DateTime LastSeenAt,
    DateTime ExpiresAt,
    bool Current,
    string RemoteAddress);

/// <summary>
/// Unlike the user and session records, the device Id is a string rather than a Guid.
/// </summary>
internal sealed record ApiV1DeviceDto(
    string Id,
    string Name,
    string Platform,
    string AppVersion);
