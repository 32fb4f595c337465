/*
 * Issues, checks, rotates and deletes sign-in sessions kept in the sessions and
 * session_refresh_tokens tables. The tables hold SHA-256 hashes of tokens, and the raw values go
 * back to the caller when a session is created or refreshed. Browser sessions ('lan') have one
 * bearer token and a CSRF value. Mobile sessions ('android') keep a short-lived access token hash
 * on the session row and a chain of refresh tokens in the second table. A client creates a
 * session, sends its token on each request, and exchanges its refresh token through Refresh, which
 * revokes the old token, adds a new one and swaps the access hash in one transaction; a revoked
 * refresh token seen again deletes its whole session.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

/// <summary>
/// Holds no per-request state; every public method that touches the database opens its own
/// connection through Database.Open.
/// </summary>
public sealed class SessionService
{
    private readonly Database _database;
    /// <summary>
    /// Optional; when it is null, refresh-token reuse is still handled by deleting the session, but
    /// nothing is logged.
    /// </summary>
    private readonly ActivityService? _activity;

    /// <summary>
    /// The activity service can be left out, which only disables the reuse log entry in
    /// RevokeFamily.
    /// </summary>
    public SessionService(
        Database database,
        ActivityService? activity = null)
    {
        _database = database;
        _activity = activity;
    }

    /// <summary>
    /// Builds a browser session from two independent 32-byte random values: the bearer token, whose
    /// hash is stored, and a CSRF value, stored as is so it can be read back with the session. The
    /// raw token is returned once in CreatedSession and is not kept by the service.
    /// </summary>
    public CreatedSession CreateLanSession(
        Guid userId,
        string remoteAddress,
        TimeSpan? lifetime = null)
    {
        var rawToken = Base64Url(RandomNumberGenerator.GetBytes(32));
        var csrf = Base64Url(RandomNumberGenerator.GetBytes(32));
        var now = DateTimeOffset.UtcNow;
        var session = new LanSession
        {
            Id = Guid.NewGuid(),
            UserId = userId,
            TokenHash = HashToken(rawToken),
            CsrfToken = csrf,
            Kind = "lan",
            RemoteAddress = remoteAddress ?? string.Empty,
            CreatedAt = now,
            LastSeenAt = now,
            ExpiresAt = now.Add(lifetime ?? TimeSpan.FromHours(12))
        };

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            INSERT INTO sessions(id, user_id, token_hash, csrf_token, kind, remote_address,
                                 created_at, last_seen_at, expires_at)
            VALUES ($id, $userId, $tokenHash, $csrf, 'lan', $remote, $createdAt, $lastSeen, $expires)
            """;
        // Guids and times are stored as text (Guid.ToString and Fmt), and every lookup in this
        // class passes the same string forms, so the formats must stay in step.
        command.Parameters.AddWithValue("$id", session.Id.ToString());
        command.Parameters.AddWithValue("$userId", userId.ToString());
        command.Parameters.AddWithValue("$tokenHash", session.TokenHash);
        command.Parameters.AddWithValue("$csrf", session.CsrfToken);
        command.Parameters.AddWithValue("$remote", session.RemoteAddress);
        command.Parameters.AddWithValue("$createdAt", session.CreatedAt.Fmt());
        command.Parameters.AddWithValue("$lastSeen", session.LastSeenAt.Fmt());
        command.Parameters.AddWithValue("$expires", session.ExpiresAt.Fmt());
        command.ExecuteNonQuery();

        return new CreatedSession
        {
            Session = session,
            Token = rawToken
        };
    }

    /// <summary>
    /// Resolves a raw browser token by hashing it and fetching the matching 'lan' row joined to its
    /// user. Returns null for a blank, unknown or expired token, or for an inactive user. Because
    /// of the kind filter, an android access token never matches here.
    /// </summary>
    public (LanSession Session, User User)? ValidateLanToken(string? rawToken)
    {
        if (string.IsNullOrWhiteSpace(rawToken))
        {
            return null;
        }

        // Lookups always go through the hash, so the same HashToken output must be used when
        // storing and when checking.
        var hash = HashToken(rawToken);
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT s.id, s.user_id, s.token_hash, s.csrf_token, s.kind, s.remote_address,
                   s.device_id, s.device_name, s.platform, s.app_version, s.last_ip,
                   s.created_at, s.last_seen_at, s.expires_at, s.access_expires_at,
                   u.username, u.display_name, u.role, u.is_active, u.quota_bytes, u.quota_unlimited,
                   u.upload_suspended, u.must_change_password, u.created_at AS user_created,
                   u.last_login_at, u.avatar_file, u.first_name, u.last_name, u.status, u.bio, u.profile_color,
                   u.profile_completed_at, u.email, u.email_verified_at,
                   u.email_verification_required
            FROM sessions s
            JOIN users u ON u.id = s.user_id
            WHERE s.token_hash = $hash AND s.kind = 'lan'
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$hash", hash);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // Expiry is tested in code rather than in SQL, so expired rows are still found and
        // rejected here until CleanupExpired removes them. Example: expires_at equal to now
        // already counts as expired because of the <= test.
        var expiresAt = reader.GetDateTimeOffset("expires_at");
        var isActive = reader.GetBool("is_active");
        if (expiresAt <= DateTimeOffset.UtcNow || !isActive)
        {
            return null;
        }

        // ReadUser and ReadSession read columns by name from this one joined row, so the SELECT
        // must keep the names and aliases they expect, such as user_created.
        var user = ReadUser(reader);
        var session = ReadSession(reader, hash, user);
        // The read is finished before the update runs on the same connection.
        reader.Close();

        using var update = connection.CreateCommand();
        // Only last_seen_at changes, so a busy browser session still ends at the expiry set when
        // it was created.
        update.CommandText = "UPDATE sessions SET last_seen_at = $now WHERE id = $id";
        update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());
        update.Parameters.AddWithValue("$id", session.Id.ToString());
        update.ExecuteNonQuery();

        return (session, user);
    }

    /// <summary>
    /// Upper bound on unexpired android sessions per user, enforced in CreateDeviceSession before
    /// the insert.
    /// </summary>
    public const int MaxAndroidSessions = 10;
    /// <summary>
    /// Default access token life; Refresh always uses it, whatever lifetime the session was created
    /// with.
    /// </summary>
    public static readonly TimeSpan AndroidAccessLifetime = TimeSpan.FromHours(1);
    /// <summary>
    /// Default refresh life, which is also the session row's expires_at; Refresh resets it from now
    /// on each rotation.
    /// </summary>
    public static readonly TimeSpan AndroidRefreshLifetime = TimeSpan.FromDays(30);

    /// <summary>Crea sesión móvil con refresh token y límite de dispositivos activos.</summary>
    public CreatedDeviceSession CreateDeviceSession(
        Guid userId,
        string remoteAddress,
        DeviceSessionInfo device,
        TimeSpan? accessLifetime = null,
        TimeSpan? refreshLifetime = null)
    {
        // The session row's expires_at is the refresh expiry, while access_expires_at holds the
        // shorter one. With the defaults, the access token ends now + 1 hour, and the session and
        // its first refresh token end now + 30 days.
        var now = DateTimeOffset.UtcNow;
        var accessExpires = now.Add(accessLifetime ?? AndroidAccessLifetime);
        var refreshExpires = now.Add(refreshLifetime ?? AndroidRefreshLifetime);
        var rawAccess = Base64Url(RandomNumberGenerator.GetBytes(32));
        var rawRefresh = Base64Url(RandomNumberGenerator.GetBytes(32));
        var sessionId = Guid.NewGuid();
        var refreshId = Guid.NewGuid();

        using var connection = _database.Open();
        // The delete, count and both inserts share this transaction. If DeviceLimitException is
        // thrown, the transaction is disposed without Commit, so the removal of an earlier session
        // for the same device is rolled back too.
        using var transaction = connection.BeginTransaction();

        // Si la app manda device_id, el login reemplaza la sesión de ese dispositivo (reinstalación).
        if (!string.IsNullOrWhiteSpace(device.Id))
        {
            // Runs before the count, so logging in again from a device with a known id frees that
            // device's own slot instead of counting against the limit. The match uses device.Id
            // after Trim, as it is stored.
            using var replace = connection.CreateCommand();
            replace.Transaction = transaction;
            replace.CommandText =
                """
                DELETE FROM sessions
                WHERE user_id = $userId AND kind = 'android' AND device_id = $deviceId
                """;
            replace.Parameters.AddWithValue("$userId", userId.ToString());
            replace.Parameters.AddWithValue("$deviceId", Trim(device.Id, 128));
            replace.ExecuteNonQuery();
        }

        using (var count = connection.CreateCommand())
        {
            count.Transaction = transaction;
            // Only sessions whose expires_at is still in the future count, so expired rows that
            // CleanupExpired has not removed yet do not block a login.
            count.CommandText =
                """
                SELECT COUNT(*) FROM sessions
                WHERE user_id = $userId AND kind = 'android' AND expires_at > $now
                """;
            count.Parameters.AddWithValue("$userId", userId.ToString());
            count.Parameters.AddWithValue("$now", now.Fmt());
            var activeCount = Convert.ToInt32(count.ExecuteScalar());
            // Example: with 9 active sessions the new one is created as the 10th; with 10 active,
            // DeviceLimitException(10) is thrown and nothing is written.
            if (activeCount >= MaxAndroidSessions)
            {
                throw new DeviceLimitException(activeCount);
            }
        }

        // The android session reuses LanSession with Kind "android". Device fields are cut by Trim
        // to 128, 120, 40 and 40 characters, and blank ones become null.
        var session = new LanSession
        {
            Id = sessionId,
            UserId = userId,
            TokenHash = HashToken(rawAccess),
            CsrfToken = Base64Url(RandomNumberGenerator.GetBytes(32)),
            Kind = "android",
            RemoteAddress = remoteAddress ?? string.Empty,
            DeviceId = Trim(device.Id, 128),
            DeviceName = Trim(device.Name, 120),
            Platform = Trim(device.Platform, 40),
            AppVersion = Trim(device.AppVersion, 40),
            LastIp = remoteAddress ?? string.Empty,
            CreatedAt = now,
            LastSeenAt = now,
            ExpiresAt = refreshExpires,
            AccessExpiresAt = accessExpires
        };

        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText =
                """
                INSERT INTO sessions(id, user_id, token_hash, csrf_token, kind, remote_address,
                                     device_id, device_name, platform, app_version, last_ip,
                                     access_expires_at, created_at, last_seen_at, expires_at)
                VALUES ($id, $userId, $tokenHash, $csrf, 'android', $remote,
                        $deviceId, $deviceName, $platform, $appVersion, $lastIp,
                        $accessExpires, $createdAt, $lastSeen, $expires)
                """;
            insert.Parameters.AddWithValue("$id", session.Id.ToString());
            insert.Parameters.AddWithValue("$userId", userId.ToString());
            insert.Parameters.AddWithValue("$tokenHash", session.TokenHash);
            insert.Parameters.AddWithValue("$csrf", session.CsrfToken);
            insert.Parameters.AddWithValue("$remote", session.RemoteAddress);
            // Null device fields are passed as DBNull.Value so that SQL NULL is stored; a plain
            // null is not a parameter value that SQLite can bind.
            insert.Parameters.AddWithValue("$deviceId", (object?)session.DeviceId ?? DBNull.Value);
            insert.Parameters.AddWithValue("$deviceName", (object?)session.DeviceName ?? DBNull.Value);
            insert.Parameters.AddWithValue("$platform", (object?)session.Platform ?? DBNull.Value);
            insert.Parameters.AddWithValue("$appVersion", (object?)session.AppVersion ?? DBNull.Value);
            insert.Parameters.AddWithValue("$lastIp", (object?)session.LastIp ?? DBNull.Value);
            insert.Parameters.AddWithValue("$accessExpires", accessExpires.Fmt());
            insert.Parameters.AddWithValue("$createdAt", now.Fmt());
            insert.Parameters.AddWithValue("$lastSeen", now.Fmt());
            insert.Parameters.AddWithValue("$expires", refreshExpires.Fmt());
            insert.ExecuteNonQuery();
        }

        // The first refresh token belongs to the new session and shares its 30-day expiry. Refresh
        // links each later token to this one through replaced_by_id.
        using (var refresh = connection.CreateCommand())
        {
            refresh.Transaction = transaction;
            refresh.CommandText =
                """
                INSERT INTO session_refresh_tokens(id, session_id, token_hash, created_at, expires_at, remote_address)
                VALUES ($id, $sessionId, $hash, $createdAt, $expires, $remote)
                """;
            refresh.Parameters.AddWithValue("$id", refreshId.ToString());
            refresh.Parameters.AddWithValue("$sessionId", sessionId.ToString());
            // Only the hash of the refresh token is stored; rawRefresh leaves the method solely in
            // the returned object.
            refresh.Parameters.AddWithValue("$hash", HashToken(rawRefresh));
            refresh.Parameters.AddWithValue("$createdAt", now.Fmt());
            refresh.Parameters.AddWithValue("$expires", refreshExpires.Fmt());
            refresh.Parameters.AddWithValue("$remote", (object?)remoteAddress ?? DBNull.Value);
            refresh.ExecuteNonQuery();
        }

        transaction.Commit();

        // The raw access and refresh tokens are handed back to the caller only here.
        return new CreatedDeviceSession
        {
            Session = session,
            AccessToken = rawAccess,
            RefreshToken = rawRefresh,
            AccessExpiresAt = accessExpires,
            RefreshExpiresAt = refreshExpires
        };
    }

    /// <summary>
    /// Android counterpart of ValidateLanToken. It returns null unless the token hashes to an
    /// 'android' row, the session and the access token are both unexpired, access_expires_at is set
    /// and the user is active. Example: an access token that ended five minutes ago on a 30-day
    /// session gives null here, while IsExpiredAccessToken reports true for it.
    /// </summary>
    public (LanSession Session, User User)? ValidateAccessToken(string? rawToken)
    {
        if (string.IsNullOrWhiteSpace(rawToken))
        {
            return null;
        }

        var hash = HashToken(rawToken);
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT s.id, s.user_id, s.token_hash, s.csrf_token, s.kind, s.remote_address,
                   s.device_id, s.device_name, s.platform, s.app_version, s.last_ip,
                   s.created_at, s.last_seen_at, s.expires_at, s.access_expires_at,
                   u.username, u.display_name, u.role, u.is_active, u.quota_bytes, u.quota_unlimited,
                   u.upload_suspended, u.must_change_password, u.created_at AS user_created,
                   u.last_login_at, u.avatar_file, u.first_name, u.last_name, u.status, u.bio, u.profile_color,
                   u.profile_completed_at, u.email, u.email_verified_at,
                   u.email_verification_required
            FROM sessions s
            JOIN users u ON u.id = s.user_id
            WHERE s.token_hash = $hash AND s.kind = 'android'
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$hash", hash);

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // One timestamp serves both expiry tests and the last_seen_at write, so they agree on the
        // instant.
        var now = DateTimeOffset.UtcNow;
        var refreshExpires = reader.GetDateTimeOffset("expires_at");
        var accessExpires = reader.GetNullableDateTimeOffset("access_expires_at");
        if (refreshExpires <= now || accessExpires is null || accessExpires <= now ||
            !reader.GetBool("is_active"))
        {
            return null;
        }

        var user = ReadUser(reader);
        var session = ReadSession(reader, hash, user);
        reader.Close();

        // Neither expiry moves on validation; only Refresh extends the access token or the
        // session.
        using var update = connection.CreateCommand();
        update.CommandText =
            """
            UPDATE sessions
            SET last_seen_at = $now, last_ip = $ip
            WHERE id = $id
            """;
        update.Parameters.AddWithValue("$now", now.Fmt());
        update.Parameters.AddWithValue("$ip", (object?)session.LastIp ?? DBNull.Value);
        update.Parameters.AddWithValue("$id", session.Id.ToString());
        update.ExecuteNonQuery();

        return (session, user);
    }

    /// <summary>
    /// Exchanges a refresh token for a new access token and refresh token. The token is found by
    /// hash together with its session and user. A revoked token triggers revocation of the session
    /// as reuse. An expired token, an inactive user or a non-android session gives Invalid.
    /// Otherwise the token is rotated in a transaction, and the session and user are read again.
    /// </summary>
    public RefreshResult Refresh(string? rawRefreshToken, string remoteAddress)
    {
        if (string.IsNullOrWhiteSpace(rawRefreshToken))
        {
            return RefreshResult.Invalid();
        }

        var refreshHash = HashToken(rawRefreshToken);
        var now = DateTimeOffset.UtcNow;

        using var connection = _database.Open();
        string tokenId;
        string sessionId;
        DateTimeOffset expiresAt;
        DateTimeOffset? revokedAt;
        User user;

        // This read runs outside any transaction; the rotate step below checks again that the
        // token is still unrevoked.
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                """
                SELECT r.id, r.session_id, r.expires_at, r.revoked_at,
                       s.user_id, s.token_hash, s.csrf_token, s.kind, s.remote_address,
                       s.device_id, s.device_name, s.platform, s.app_version, s.last_ip,
                       s.created_at, s.last_seen_at, s.expires_at AS session_expires, s.access_expires_at,
                       u.username, u.display_name, u.role, u.is_active, u.quota_bytes, u.quota_unlimited,
                       u.upload_suspended, u.must_change_password, u.created_at AS user_created,
                       u.last_login_at, u.avatar_file, u.first_name, u.last_name, u.status, u.bio, u.profile_color,
                   u.profile_completed_at, u.email, u.email_verified_at,
                   u.email_verification_required
                FROM session_refresh_tokens r
                JOIN sessions s ON s.id = r.session_id
                JOIN users u ON u.id = s.user_id
                WHERE r.token_hash = $hash
                LIMIT 1
                """;
            command.Parameters.AddWithValue("$hash", refreshHash);

            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return RefreshResult.Invalid();
            }

            tokenId = reader.GetString(reader.GetOrdinal("id"));
            sessionId = reader.GetString(reader.GetOrdinal("session_id"));
            // This is the refresh token's own expiry; the session's column is aliased
            // session_expires so the two names do not clash.
            expiresAt = reader.GetDateTimeOffset("expires_at");
            revokedAt = reader.GetNullableDateTimeOffset("revoked_at");
            user = ReadUser(reader);

            // A token that already has revoked_at set was replaced earlier, so presenting it again
            // deletes the whole session. That stops its current access token and any newer refresh
            // token too. The reader is closed first because RevokeFamily runs its own command on
            // this connection.
            if (revokedAt is not null)
            {
                reader.Close();
                RevokeFamily(connection, sessionId, user.Id, remoteAddress);
                return RefreshResult.Reuse();
            }

            // The reuse check comes before the expiry check, so even an expired, revoked token
            // still triggers revocation. Kind is compared case-insensitively here, while the SQL
            // filters elsewhere match 'android' exactly.
            if (expiresAt <= now || !user.IsActive ||
                !string.Equals(reader.GetString(reader.GetOrdinal("kind")), "android",
                    StringComparison.OrdinalIgnoreCase))
            {
                return RefreshResult.Invalid();
            }

            reader.Close();
        }

        var newRefreshId = Guid.NewGuid();
        var newRefresh = Base64Url(RandomNumberGenerator.GetBytes(32));
        var newAccess = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The expiry slides: each refresh sets the session and the new refresh token to now + 30
        // days. Example: a refresh on day 29 keeps the session alive until day 59.
        var accessExpires = now.Add(AndroidAccessLifetime);
        var refreshExpires = now.Add(AndroidRefreshLifetime);

        using (var transaction = connection.BeginTransaction())
        {
            using (var rotate = connection.CreateCommand())
            {
                rotate.Transaction = transaction;
                // The revoked_at IS NULL guard makes this a compare-and-set. If a concurrent
                // refresh with the same token revoked it after the read above, zero rows change
                // and the call is treated as reuse.
                rotate.CommandText =
                    """
                    UPDATE session_refresh_tokens
                    SET revoked_at = $now, replaced_by_id = $replacement
                    WHERE id = $id AND revoked_at IS NULL
                    """;
                rotate.Parameters.AddWithValue("$now", now.Fmt());
                rotate.Parameters.AddWithValue("$replacement", newRefreshId.ToString());
                rotate.Parameters.AddWithValue("$id", tokenId);
                if (rotate.ExecuteNonQuery() == 0)
                {
                    // The transaction is rolled back before RevokeFamily, so the session delete
                    // runs on its own and is not undone with the abandoned transaction.
                    transaction.Rollback();
                    RevokeFamily(connection, sessionId, user.Id, remoteAddress);
                    return RefreshResult.Reuse();
                }
            }

            using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // Overwriting token_hash makes the previous access token stop matching at once.
                // Zero rows means the session is gone or is not 'android', and the refresh is
                // refused.
                update.CommandText =
                    """
                    UPDATE sessions
                    SET token_hash = $tokenHash, access_expires_at = $accessExpires,
                        last_seen_at = $now, last_ip = $remote, expires_at = $expires
                    WHERE id = $id AND kind = 'android'
                    """;
                update.Parameters.AddWithValue("$tokenHash", HashToken(newAccess));
                update.Parameters.AddWithValue("$accessExpires", accessExpires.Fmt());
                update.Parameters.AddWithValue("$now", now.Fmt());
                update.Parameters.AddWithValue("$remote", remoteAddress ?? string.Empty);
                update.Parameters.AddWithValue("$expires", refreshExpires.Fmt());
                update.Parameters.AddWithValue("$id", sessionId);
                if (update.ExecuteNonQuery() == 0)
                {
                    transaction.Rollback();
                    return RefreshResult.Invalid();
                }
            }

            using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                // The new row's id equals the replaced_by_id just written, so the revoked token
                // points to its successor.
                insert.CommandText =
                    """
                    INSERT INTO session_refresh_tokens(id, session_id, token_hash, created_at, expires_at, remote_address)
                    VALUES ($id, $sessionId, $hash, $createdAt, $expires, $remote)
                    """;
                insert.Parameters.AddWithValue("$id", newRefreshId.ToString());
                insert.Parameters.AddWithValue("$sessionId", sessionId);
                insert.Parameters.AddWithValue("$hash", HashToken(newRefresh));
                insert.Parameters.AddWithValue("$createdAt", now.Fmt());
                insert.Parameters.AddWithValue("$expires", refreshExpires.Fmt());
                insert.Parameters.AddWithValue("$remote", (object?)remoteAddress ?? DBNull.Value);
                insert.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        using (var probe = connection.CreateCommand())
        {
            probe.CommandText = "SELECT id FROM sessions WHERE id = $id LIMIT 1";
            probe.Parameters.AddWithValue("$id", sessionId);
            probe.ExecuteScalar();
        }

        // The session is re-read through GetSessionById on a separate connection after the commit.
        // The returned LanSession has an empty TokenHash because that method passes string.Empty
        // to ReadSession.
        var session = GetSessionById(user.Id, Guid.Parse(sessionId));
        if (session is null)
        {
            return RefreshResult.Invalid();
        }

        // The user is read again from the users table, and the copy read before rotation is used
        // if that row is not found.
        var refreshedUser = ReadUserById(connection, user.Id) ?? user;

        return new RefreshResult
        {
            Status = RefreshStatus.Ok,
            Session = session,
            User = refreshedUser,
            AccessToken = newAccess,
            RefreshToken = newRefresh,
            AccessExpiresAt = accessExpires,
            RefreshExpiresAt = refreshExpires
        };
    }

    /// <summary>
    /// Deletes the session row that a reused refresh token belongs to, outside any transaction,
    /// then logs the event when an activity service is present. Refresh rows are not deleted here.
    /// </summary>
    private void RevokeFamily(
        SqliteConnection connection,
        string sessionId,
        Guid userId,
        string remoteAddress)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM sessions WHERE id = $id";
        command.Parameters.AddWithValue("$id", sessionId);
        command.ExecuteNonQuery();

        _activity?.Log(
            userId,
            "auth.refresh_reuse",
            "Se detecto reutilizacion de un refresh token; se revoco la familia completa.",
            remoteAddress,
            "INFO");
    }

    /// <summary>
    /// Lists unexpired sessions of every kind for all users, most recently seen first. No user is
    /// passed to ReadSession, so usernames come from the joined column and TokenHash is left empty.
    /// </summary>
    public List<LanSession> GetActiveSessions()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT s.id, s.user_id, s.token_hash, s.csrf_token, s.kind, s.remote_address,
                   s.device_id, s.device_name, s.platform, s.app_version, s.last_ip,
                   s.created_at, s.last_seen_at, s.expires_at, s.access_expires_at, u.username
            FROM sessions s
            JOIN users u ON u.id = s.user_id
            WHERE s.expires_at > $now
            ORDER BY s.last_seen_at DESC
            """;
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());

        using var reader = command.ExecuteReader();
        var result = new List<LanSession>();
        while (reader.Read())
        {
            result.Add(ReadSession(reader, string.Empty, null));
        }

        return result;
    }

    /// <summary>
    /// Same listing, limited to one user's unexpired android sessions; this is the set the device
    /// limit counts.
    /// </summary>
    public List<LanSession> GetAndroidSessions(Guid userId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT s.id, s.user_id, s.token_hash, s.csrf_token, s.kind, s.remote_address,
                   s.device_id, s.device_name, s.platform, s.app_version, s.last_ip,
                   s.created_at, s.last_seen_at, s.expires_at, s.access_expires_at, u.username
            FROM sessions s
            JOIN users u ON u.id = s.user_id
            WHERE s.user_id = $userId AND s.kind = 'android' AND s.expires_at > $now
            ORDER BY s.last_seen_at DESC
            """;
        command.Parameters.AddWithValue("$userId", userId.ToString());
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());

        using var reader = command.ExecuteReader();
        var result = new List<LanSession>();
        while (reader.Read())
        {
            result.Add(ReadSession(reader, string.Empty, null));
        }

        return result;
    }

    /// <summary>
    /// Matching on both the id and the user id means a session id that belongs to another user
    /// returns null rather than that user's session. Expired sessions are still returned.
    /// </summary>
    public LanSession? GetSessionById(Guid userId, Guid sessionId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT s.id, s.user_id, s.token_hash, s.csrf_token, s.kind, s.remote_address,
                   s.device_id, s.device_name, s.platform, s.app_version, s.last_ip,
                   s.created_at, s.last_seen_at, s.expires_at, s.access_expires_at, u.username
            FROM sessions s
            JOIN users u ON u.id = s.user_id
            WHERE s.id = $id AND s.user_id = $userId
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$id", sessionId.ToString());
        command.Parameters.AddWithValue("$userId", userId.ToString());

        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadSession(reader, string.Empty, null) : null;
    }

    /// <summary>
    /// Returns true when a row was deleted. It returns false for an unknown id, another user's
    /// session or a 'lan' session.
    /// </summary>
    public bool RevokeAndroidSession(Guid userId, Guid sessionId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            DELETE FROM sessions
            WHERE id = $id AND user_id = $userId AND kind = 'android'
            """;
        command.Parameters.AddWithValue("$id", sessionId.ToString());
        command.Parameters.AddWithValue("$userId", userId.ToString());
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns how many sessions were deleted, expired ones included. If currentSessionId is not
    /// one of this user's android sessions, all of them are removed. Browser sessions are left
    /// alone.
    /// </summary>
    public int RevokeOtherAndroidSessions(Guid userId, Guid currentSessionId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            DELETE FROM sessions
            WHERE user_id = $userId AND kind = 'android' AND id <> $current
            """;
        command.Parameters.AddWithValue("$userId", userId.ToString());
        command.Parameters.AddWithValue("$current", currentSessionId.ToString());
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Tells an expired access token apart from an unknown one. It is true when the token matches
    /// an android session of an active user and the access expiry is missing or past, or the
    /// session itself has expired. A blank or unknown token, or an inactive user, gives false.
    /// </summary>
    public bool IsExpiredAccessToken(string? rawToken)
    {
        if (string.IsNullOrWhiteSpace(rawToken))
        {
            return false;
        }

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT s.access_expires_at, s.expires_at, u.is_active
            FROM sessions s
            JOIN users u ON u.id = s.user_id
            WHERE s.token_hash = $hash AND s.kind = 'android'
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$hash", HashToken(rawToken));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return false;
        }

        var accessExpires = reader.GetNullableDateTimeOffset("access_expires_at");
        var sessionExpires = reader.GetDateTimeOffset("expires_at");
        return reader.GetBool("is_active") && (accessExpires is null || accessExpires <= DateTimeOffset.UtcNow ||
        sessionExpires <= DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Logs a device out by its refresh token. The lookup has no revoked_at filter, so an older,
    /// already rotated token of the same session also finds it. Returns false for a blank or
    /// unknown token, or when the session is not 'android'.
    /// </summary>
    public bool RevokeByRefreshToken(string? rawRefreshToken)
    {
        if (string.IsNullOrWhiteSpace(rawRefreshToken))
        {
            return false;
        }

        using var connection = _database.Open();
        string? sessionId;
        using (var lookup = connection.CreateCommand())
        {
            // The token is matched by its hash, so the raw value is hashed first, as in every
            // other lookup.
            lookup.CommandText = "SELECT session_id FROM session_refresh_tokens WHERE token_hash = $hash LIMIT 1";
            lookup.Parameters.AddWithValue("$hash", HashToken(rawRefreshToken));
            sessionId = lookup.ExecuteScalar()?.ToString();
        }

        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM sessions WHERE id = $id AND kind = 'android'";
            command.Parameters.AddWithValue("$id", sessionId);
            return command.ExecuteNonQuery() > 0;
        }

        return false;
    }

    /// <summary>
    /// Deletes one session of any kind without checking its owner; an unknown id does nothing.
    /// </summary>
    public void Revoke(Guid sessionId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM sessions WHERE id = $id";
        command.Parameters.AddWithValue("$id", sessionId.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes every session of the user, both 'lan' and 'android'.
    /// </summary>
    public void RevokeAllForUser(Guid userId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM sessions WHERE user_id = $userId";
        command.Parameters.AddWithValue("$userId", userId.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes refresh token rows, then sessions, whose own expiry is past, using one command with
    /// two statements. The strict &lt; keeps a row that ends exactly now, which validation has
    /// already rejected with &lt;=. Rotated tokens expire before the session they belong to, and
    /// they stay (and keep triggering reuse detection) until their own expiry.
    /// </summary>
    public void CleanupExpired()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            DELETE FROM session_refresh_tokens WHERE expires_at < $now;
            DELETE FROM sessions WHERE expires_at < $now;
            """;
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// SHA-256 of the token's UTF-8 bytes as 64 lowercase hex characters. The output has no salt
    /// and is always the same for the same token, which is what lets the service find rows by hash;
    /// the lowercase form must match what was stored.
    /// </summary>
    public static string HashToken(string token)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Standard Base64 made URL-safe: padding removed, '+' to '-' and '/' to '_'. Example: 32
    /// random bytes give 44 Base64 characters ending in one '=', so 43 characters come out.
    /// </summary>
    public static string Base64Url(byte[] data)
    {
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Builds a User from a sessions-join-users row, where the user's id is in user_id and its
    /// creation time in the user_created alias. Any role other than "admin" (ignoring case) maps to
    /// User, a null status becomes "active", and null name, bio and color fields become empty
    /// strings.
    /// </summary>
    private static User ReadUser(SqliteDataReader reader)
    {
        return new User
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("user_id"))),
            Username = reader.GetString(reader.GetOrdinal("username")),
            DisplayName = reader.GetString(reader.GetOrdinal("display_name")),
            Role = reader.GetString(reader.GetOrdinal("role"))
                .Equals("admin", StringComparison.OrdinalIgnoreCase)
                ? UserRole.Admin
                : UserRole.User,
            IsActive = reader.GetBool("is_active"),
            QuotaBytes = reader.GetInt64("quota_bytes"),
            QuotaUnlimited = reader.GetBool("quota_unlimited"),
            UploadSuspended = reader.GetBool("upload_suspended"),
            MustChangePassword = reader.GetBool("must_change_password"),
            CreatedAt = reader.GetDateTimeOffset("user_created"),
            LastLoginAt = reader.GetNullableDateTimeOffset("last_login_at"),
            AvatarFile = reader.GetNullableString("avatar_file"),
            FirstName = reader.GetNullableString("first_name") ?? string.Empty,
            LastName = reader.GetNullableString("last_name") ?? string.Empty,
            Bio = reader.GetNullableString("bio") ?? string.Empty,
            ProfileColor = reader.GetNullableString("profile_color") ?? string.Empty,
            Status = reader.GetNullableString("status") ?? "active",
            ProfileCompletedAt = reader.GetNullableDateTimeOffset("profile_completed_at"),
            Email = reader.GetNullableString("email"),
            EmailVerifiedAt = reader.GetNullableDateTimeOffset("email_verified_at"),
            EmailVerificationRequired = reader.GetBool("email_verification_required")
        };
    }

    /// <summary>
    /// Reads a user straight from the users table, where the columns are id and created_at instead
    /// of the join aliases. It also fills PasswordHash and returns null when no row matches.
    /// </summary>
    private static User? ReadUserById(SqliteConnection connection, Guid userId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM users WHERE id = $id LIMIT 1";
        command.Parameters.AddWithValue("$id", userId.ToString());
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        return new User
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            Username = reader.GetString(reader.GetOrdinal("username")),
            DisplayName = reader.GetString(reader.GetOrdinal("display_name")),
            PasswordHash = reader.GetString(reader.GetOrdinal("password_hash")),
            Role = reader.GetString(reader.GetOrdinal("role"))
                .Equals("admin", StringComparison.OrdinalIgnoreCase)
                ? UserRole.Admin
                : UserRole.User,
            IsActive = reader.GetBool("is_active"),
            QuotaBytes = reader.GetInt64("quota_bytes"),
            QuotaUnlimited = reader.GetBool("quota_unlimited"),
            UploadSuspended = reader.GetBool("upload_suspended"),
            MustChangePassword = reader.GetBool("must_change_password"),
            CreatedAt = reader.GetDateTimeOffset("created_at"),
            LastLoginAt = reader.GetNullableDateTimeOffset("last_login_at"),
            AvatarFile = reader.GetNullableString("avatar_file"),
            FirstName = reader.GetNullableString("first_name") ?? string.Empty,
            LastName = reader.GetNullableString("last_name") ?? string.Empty,
            Bio = reader.GetNullableString("bio") ?? string.Empty,
            ProfileColor = reader.GetNullableString("profile_color") ?? string.Empty,
            Status = reader.GetNullableString("status") ?? "active",
            ProfileCompletedAt = reader.GetNullableDateTimeOffset("profile_completed_at"),
            Email = reader.GetNullableString("email"),
            EmailVerifiedAt = reader.GetNullableDateTimeOffset("email_verified_at"),
            EmailVerificationRequired = reader.GetBool("email_verification_required")
        };
    }

    /// <summary>
    /// Maps a joined session row to LanSession. TokenHash comes from the argument rather than the
    /// row, so listings pass an empty string. The username is taken from the supplied user if there
    /// is one, otherwise from the username column that every caller's SELECT includes.
    /// </summary>
    private static LanSession ReadSession(SqliteDataReader reader, string tokenHash, User? user)
    {
        return new LanSession
        {
            Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            UserId = Guid.Parse(reader.GetString(reader.GetOrdinal("user_id"))),
            Username = user?.Username ?? reader.GetString(reader.GetOrdinal("username")),
            TokenHash = tokenHash,
            CsrfToken = reader.GetString(reader.GetOrdinal("csrf_token")),
            Kind = reader.GetString(reader.GetOrdinal("kind")),
            RemoteAddress = reader.GetString(reader.GetOrdinal("remote_address")),
            DeviceId = reader.GetNullableString("device_id"),
            DeviceName = reader.GetNullableString("device_name"),
            Platform = reader.GetNullableString("platform"),
            AppVersion = reader.GetNullableString("app_version"),
            LastIp = reader.GetNullableString("last_ip"),
            CreatedAt = reader.GetDateTimeOffset("created_at"),
            LastSeenAt = reader.GetDateTimeOffset("last_seen_at"),
            ExpiresAt = reader.GetDateTimeOffset("expires_at"),
            AccessExpiresAt = reader.GetNullableDateTimeOffset("access_expires_at")
        };
    }

    /// <summary>
    /// Returns null for null or whitespace input, otherwise trims and cuts to maxLength. Example: "
    /// Pixel  " gives "Pixel", and a 50-character platform is cut to its first 40 characters.
    /// </summary>
    private static string? Trim(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.Trim();
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>
    /// Result of CreateLanSession: the stored session plus the raw token, which exists nowhere in
    /// the database.
    /// </summary>
    public sealed class CreatedSession
    {
        public required LanSession Session { get; init; }
        public required string Token { get; init; }
    }
}
