/*
 * Immutable records holding /api/v1 response data, with user, server, session and transfer-policy
 * records nested inside the sign-in and current-user replies.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

// Request / response shapes for the /api/v1 surface.

internal sealed record ApiV1AuthResponse(
    string TokenType,
    string AccessToken,
    DateTime AccessExpiresAt,
    string RefreshToken,
    DateTime RefreshExpiresAt,
    ApiV1UserDto User,
    ApiV1ServerRefDto Server);

/// <summary>
/// Transfers defaults to null, so callers can build this reply without a transfer policy.
/// </summary>
internal sealed record ApiV1MeResponse(
    ApiV1UserDto User,
    ApiV1ServerRefDto Server,
    ApiV1SessionDto Session,
    ApiV1TransferPolicyDto? Transfers = null);

internal sealed record ApiV1TransferPolicyDto(
    int MaxParallel,
    IReadOnlyList<int> Options);

internal sealed record ApiV1SessionsResponse(IReadOnlyList<ApiV1SessionDto> Items);

/// <summary>
/// Reauthenticate stays null unless a caller sets it.
/// </summary>
internal sealed record ApiV1OkResponse(
    bool Ok,
    bool? Reauthenticate = null);

internal sealed record ApiV1Breadcrumb(
    string Name,
    string Path);
