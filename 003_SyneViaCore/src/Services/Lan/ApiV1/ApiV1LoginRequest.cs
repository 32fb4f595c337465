/*
 * Carries a username and password together with the device description sent when signing in.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1LoginRequest(string Username, string Password, ApiV1DeviceDto Device);
