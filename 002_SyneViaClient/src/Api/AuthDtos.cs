/*
 * Positional sealed records with value-based equality; LoginRequest embeds a DeviceDto,
 * AuthResponse bundles both tokens with a ServerRef, and RefreshRequest holds only a token string.
 */
namespace SyneVia.Client.Api;

public sealed record ServerRef(string Name, string ApiVersion);

public sealed record DeviceDto(string Id, string Name, string Platform, string AppVersion);

public sealed record LoginRequest(string Username, string Password, DeviceDto Device);

/// <summary>
/// Each token has its own expiry field, so access and refresh lifetimes are tracked separately.
/// </summary>
public sealed record AuthResponse(
    string TokenType,
    string AccessToken,
    DateTime AccessExpiresAt,
    string RefreshToken,
    DateTime RefreshExpiresAt,
    UserDto User,
    ServerRef Server);

public sealed record RefreshRequest(string RefreshToken);

public sealed record SessionDto(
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
/// Options is a read-only list of ints kept next to the single MaxParallel value.
/// </summary>
public sealed record TransferPolicy(int MaxParallel, IReadOnlyList<int> Options);
