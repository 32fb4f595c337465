/*
 * One row of the sessions table: a browser ('lan') or mobile ('android') sign-in. Only the hash of
 * the bearer token is kept; the CSRF value is stored as is.
 */
namespace SyneVia.Core.Models;

public sealed class LanSession
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public string CsrfToken { get; set; } = string.Empty;
    public string Kind { get; set; } = "lan";
    public string RemoteAddress { get; set; } = string.Empty;
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public string? Platform { get; set; }
    public string? AppVersion { get; set; }
    public string? LastIp { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>Only android sessions have a separate, shorter access-token expiry.</summary>
    public DateTimeOffset? AccessExpiresAt { get; set; }
}
