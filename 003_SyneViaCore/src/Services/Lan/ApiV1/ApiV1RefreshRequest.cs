/*
 * Wraps a single refresh token string in an immutable record.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1RefreshRequest(string RefreshToken);
