/*
 * Carries the user fields sent when listing share recipients.
 */
using SyneVia.Core.Models;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1ShareUserDto(
    Guid Id,
    string Username,
    string DisplayName,
    bool HasAvatar,
    string ProfileColor);
