/*
 * Immutable record types hold what the server reports about itself and about a user account.
 * ServerInfo nests a TlsInfo and a ServerLimits record. UserDto carries account, quota and profile
 * fields, plus two properties computed from them. Being records, they compare by the values of
 * their positional fields.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Client.Api;

/// <summary>Server self-description returned by GET /api/v1/server/info.</summary>
public sealed record ServerInfo(
    string Name,
    Guid ServerId,
    string ApiVersion,
    string ServerVersion,
    string MinAppVersion,
    string Status,
    TlsInfo Tls,
    IReadOnlyList<string> Capabilities,
    ServerLimits Limits);

/// <summary>Whether the server serves TLS, and the SHA-256 fingerprint of its certificate.</summary>
public sealed record TlsInfo(bool Enabled, string FingerprintSha256);

/// <summary>Upload limits advertised by the server.</summary>
public sealed record ServerLimits(long MaxUploadBytes, int PreferredChunkBytes, int MaxChunkBytes);

/// <summary>A user account as returned by the server.</summary>
public sealed record UserDto(
    Guid Id,
    string Username,
    string DisplayName,
    string FirstName,
    string LastName,
    string Email,
    bool EmailVerified,
    string Role,
    string Status,
    long UsedBytes,
    long QuotaBytes,
    bool QuotaUnlimited,
    bool UploadSuspended,
    bool MustChangePassword,
    bool HasAvatar,
    bool ProfileCompleted,
    string Bio,
    string ProfileColor)
{
    /// <summary>
    /// Role is compared with "admin" ordinally and ignoring case, so "Admin" or "ADMIN" also count,
    /// and a null Role gives false instead of throwing.
    /// </summary>
    public bool IsAdmin => string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>The display name when set, otherwise the username.</summary>
    public string Name => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Username;
}
