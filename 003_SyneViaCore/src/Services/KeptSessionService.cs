/*
 * Persists one remembered sign-in as a protected JSON record in settings and restores it on a
 * later launch. Keep writes the user id, a password-derived stamp and an expiry; TryRestoreAsync
 * reads the value, and Validate unprotects it, checks expiry, account state and the stamp. On
 * success the login time is saved, activity is logged and Keep runs again to renew the expiry; any
 * failed validation removes the stored value through Forget.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;

namespace SyneVia.Core.Services;

/// <summary>
/// Keeps a single, local session between launches. The stored credential is not a
/// plaintext secret: it is protected by the secret protector and invalidated by an
/// expiry timestamp, a password change and local logout. When the credential cannot
/// be trusted the normal login screen is shown.
/// </summary>
public sealed class KeptSessionService
{
    /// <summary>
    /// Gets the value related to settings key.
    /// </summary>
    public const string SettingsKey = "login.kept_session";


    private readonly SettingsService _settings;
    private readonly UserService _users;
    private readonly ActivityService _activity;
    private readonly ISecretProtector _protector;

    public KeptSessionService(
        SettingsService settings,
        UserService users,
        ActivityService activity,
        ISecretProtector protector)
    {
        _settings = settings;
        _users = users;
        _activity = activity;
        _protector = protector;
    }

    /// <summary>
    /// Gets a value indicating whether kept session is available.
    /// </summary>
    public bool HasKeptSession =>
        !string.IsNullOrWhiteSpace(_settings.Get(SettingsKey, null));

    /// <summary>How long a kept local session stays valid before being discarded.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);

    /// <param name="user">The signed-in user whose session is retained.</param>
    /// <param name="now">Override "now" for deterministic tests.</param>
    public void Keep(User user, DateTimeOffset? now = null)
    {
        // The expiry is creation time plus Lifetime: a session kept on day 1 stops restoring from
        // day 31.
        var created = now ?? DateTimeOffset.UtcNow;
        // Binding the credential to the password means changing it - ours or an
        // administrator's reset - invalidates this local session, without storing
        // the password itself.
        var record = new Record(user.Id, PasswordStamp(user), created + Lifetime);
        // Everything lives under one settings key, so keeping a session overwrites any previous
        // one and at most one exists.
        _settings.Set(SettingsKey, _protector.Protect(JsonSerializer.Serialize(record)));
    }

    /// <summary>Discards the kept local session.</summary>
    public void Forget()
    {
        _settings.Remove(SettingsKey);
    }

    /// <summary>
    /// Restores the kept session when it is still valid and its account is still
    /// able to sign in. Returns null when there is none or it cannot be trusted.
    /// </summary>
    public async Task<User?> TryRestoreAsync(DateTimeOffset? now = null)
    {
        var stored = _settings.Get(SettingsKey, null);
        // No stored value means nothing to validate and nothing to discard.
        if (string.IsNullOrWhiteSpace(stored))
        {
            return null;
        }

        var at = now ?? DateTimeOffset.UtcNow;
        var user = Validate(stored, at);
        if (user is null)
        {
            // Anything that fails is discarded, so a bad credential cannot linger.
            Forget();
            return null;
        }

        // The login time is set on the returned object and persisted, so the caller and the
        // database agree.
        user.LastLoginAt = at;
        await _users.UpdateLastLoginAsync(user.Id, at).ConfigureAwait(false);
        // Restored sessions are logged with the same action name as an ordinary login.
        _activity.Log(
            user.Id,
            "auth.login",
            "Inicio de sesión con la sesión mantenida en este equipo.");
        // Sliding expiry: an account that is actually used keeps its local session.
        Keep(user, at);
        return user;
    }

    /// <summary>Validates a stored credential and returns its user, or null.</summary>
    private User? Validate(string stored, DateTimeOffset now)
    {
        Record? record;
        try
        {
            // A null result from the protector leaves record null and is rejected below; only
            // JsonException is caught here, so other exceptions from Unprotect or Deserialize
            // reach the caller.
            var json = _protector.Unprotect(stored);
            record = json is null ? null : JsonSerializer.Deserialize<Record>(json);
        }
        catch (JsonException)
        {
            return null;
        }

        // The boundary is exclusive: at exactly ExpiresAt the record is already invalid.
        if (record is null || now >= record.ExpiresAt)
        {
            return null;
        }

        var user = _users.GetById(record.UserId);
        // Deleted, inactive, pending, blocked and forced-password-change accounts cannot be
        // restored, even with an unexpired record.
        if (user is null || !user.IsActive || user.IsPending || user.IsBlocked || user.MustChangePassword)
        {
            return null;
        }

        // A password change, ours or an administrator's reset, ends local presence.
        var expected = Encoding.ASCII.GetBytes(PasswordStamp(user));
        // A missing stamp becomes an empty byte array, whose length differs from the expected
        // stamp, so the comparison fails.
        var actual = Encoding.ASCII.GetBytes(record.PasswordStamp ?? string.Empty);
        // FixedTimeEquals compares equal-length inputs without stopping early at the first
        // differing byte.
        return CryptographicOperations.FixedTimeEquals(expected, actual) ? user : null;
    }

    /// <summary>
    /// Derives a stamp of the current password. Hashing the hash never stores the
    /// password itself, so stealing the protected settings value does not reveal it.
    /// </summary>
    private static string PasswordStamp(User user)
    {
        // The fixed prefix plus the stored hash is hashed with SHA-256 and rendered as 64
        // uppercase hex characters.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("iris.kept." + user.PasswordHash));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Serialized with System.Text.Json using these property names, so renaming one makes existing
    /// stored records unreadable.
    /// </summary>
    private sealed record Record(Guid UserId, string PasswordStamp, DateTimeOffset ExpiresAt);
}
