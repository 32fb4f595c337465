/*
 * Pairs the current password with its replacement in one immutable record.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1PasswordRequest(string CurrentPassword, string NewPassword);
