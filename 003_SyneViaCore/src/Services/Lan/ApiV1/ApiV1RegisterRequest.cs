/*
 * Bundles a new account's credentials, name, email and device, and InviteCode defaults to null, so
 * a request may omit it.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1RegisterRequest(
    string Username,
    string Password,
    string FirstName,
    string LastName,
    string Email,
    ApiV1DeviceDto Device,
    string? InviteCode = null);
