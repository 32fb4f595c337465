/*
 * Defines data carriers for device sessions: device details, a limit exception that carries the
 * active-session count, a newly created session with its access and refresh tokens and expiry
 * times, and the outcome of a token refresh.
 */
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

public sealed class DeviceSessionInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "android" when no platform is set.
    /// </summary>
    public string Platform { get; set; } = "android";
    public string AppVersion { get; set; } = string.Empty;
}

public sealed class DeviceLimitException : Exception
{
    public DeviceLimitException(int activeSessions)
        : base("Se alcanzo el limite de sesiones Android activas.")
    {
        ActiveSessions = activeSessions;
    }

    /// <summary>
    /// The count passed in by the thrower, reported alongside the limit message.
    /// </summary>
    public int ActiveSessions { get; }
}

public sealed class CreatedDeviceSession
{
    public required SyneVia.Core.Models.LanSession Session { get; init; }
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required DateTimeOffset AccessExpiresAt { get; init; }
    public required DateTimeOffset RefreshExpiresAt { get; init; }
}

public sealed class RefreshResult
{
    public RefreshStatus Status { get; init; }
    public SyneVia.Core.Models.LanSession? Session { get; init; }
    public SyneVia.Core.Models.User? User { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public DateTimeOffset? AccessExpiresAt { get; init; }
    public DateTimeOffset? RefreshExpiresAt { get; init; }

    /// <summary>
    /// Invalid and Reuse set only Status, leaving session, user, tokens and expiry times null.
    /// </summary>
    public static RefreshResult Invalid() => new() { Status = RefreshStatus.Invalid };
    public static RefreshResult Reuse() => new() { Status = RefreshStatus.ReuseDetected };
}
