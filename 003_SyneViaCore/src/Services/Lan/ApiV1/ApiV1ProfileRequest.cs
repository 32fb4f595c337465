/*
 * Requires the username and both name fields, while Bio and ProfileColor default to null, so a
 * request may leave them out.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1ProfileRequest(
    string Username,
    string FirstName,
    string LastName,
    string? Bio = null,
    string? ProfileColor = null);
