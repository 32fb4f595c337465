/*
 * Carries only a refresh token, with the same shape as the refresh request but as a distinct type.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1LogoutRequest(string RefreshToken);
