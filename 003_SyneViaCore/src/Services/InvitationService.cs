/*
 * Manages invitation codes stored in the invitations table: active admins create, list and revoke
 * them, and anyone holding an open code can redeem it to register. Create keeps only a lowercase
 * hex SHA-256 of the 16-character code and hands the plaintext back once, grouped for display and
 * wrapped in a QR payload. Registration normalizes the typed code the same way before hashing, so
 * dashes, spaces, case and I/L/O look-alikes still match the stored hash. Redemption runs under an
 * instance lock and one SQLite transaction that checks the code, rejects taken usernames or
 * emails, inserts the user and marks the code used. Directories and activity entries are handled
 * only after commit.
 */
using Microsoft.Data.Sqlite;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;

namespace SyneVia.Core.Services;

/// <summary>
/// Self-service registration via a shared single-use invitation code.
/// Every code creates one regular 10 GB account; administrators control
/// its lifecycle and never receive the passwords chosen by users.
/// </summary>
public sealed class InvitationService
{
    /// <summary>
    /// Added to the creation time; redemption treats a code whose expiry is at or before the
    /// current time as expired.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(7);
    /// <summary>
    /// 10 × 1024³ = 10,737,418,240 bytes, which exceeds int.MaxValue, so the L suffix keeps the
    /// product in 64-bit arithmetic. It is copied into each invitation row, and from there into the
    /// new user's quota.
    /// </summary>
    public const long QuotaBytes = 10L * 1024 * 1024 * 1024;
    public const int CodeLength = 16;
    /// <summary>
    /// With a length of 16 and groups of 4, codes display as four dash-separated groups, such as
    /// ABCD-EFGH-JK00-11MN.
    /// </summary>
    public const int CodeGroupSize = 4;
    public const string QrVersion = "1";

    // Uppercase Crockford-style alphabet: no 0/O, 1/I/L confusion.
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    /// <summary>
    /// The QR payload is this prefix followed by the escaped normalized code.
    /// </summary>
    private const string QrPrefix = "iris://invite?v=1&t=";

    private readonly Database _database;
    private readonly UserService _users;
    private readonly SettingsService _settings;
    private readonly ActivityService _activity;
    // Redeeming consumes a code and creates an account in one
    // transaction; serializing it keeps self-service simple.
    private readonly object _redeemGate = new();

    public InvitationService(Database database, UserService users, SettingsService settings, ActivityService activity)
    {
        _database     = database;
        _users        = users;
        _settings     = settings;
        _activity     = activity;
    }

    /// <summary>Creates a code. The plaintext is returned only once; only its hash is stored.</summary>
    public InvitationCreated Create(Guid actingAdminId, string? remoteAddress = null)
    {
        // Throws UnauthorizedAccessException before any code is generated or stored when the
        // caller is not an active admin.
        var admin = RequireAdmin(actingAdminId);
        var now = DateTimeOffset.UtcNow;
        // The plaintext code exists only in this method: the row receives its hash, and the caller
        // receives the dashed form and the QR payload.
        var code = GenerateCode();
        var invitation = new Invitation
        {
            Id                = Guid.NewGuid(),
            CreatedByUserId   = admin.Id,
            CreatedByUsername = admin.Username,
            CreatedAt         = now,
            ExpiresAt         = now + Lifetime,
            QuotaBytes        = QuotaBytes
        };

        using (var conn = _database.Open())
        using (var cmd = conn.CreateCommand())
        {
            // The usage and revocation columns start as NULL, which List, Revoke and RegisterAsync
            // all treat as an open code.
            cmd.CommandText =
                """
                INSERT INTO invitations(id, code_hash, created_by, created_by_username, created_at,
                    expires_at, quota_bytes, used_at, used_by, used_by_username, revoked_at)
                VALUES ($id, $hash, $createdBy, $createdByUsername, $createdAt, $expiresAt, $quota,
                    NULL, NULL, NULL, NULL)
                """;
            cmd.Parameters.AddWithValue("$id", invitation.Id.ToString());
            cmd.Parameters.AddWithValue("$hash", HashInvitationCode(code));
            cmd.Parameters.AddWithValue("$createdBy", invitation.CreatedByUserId.ToString());
            cmd.Parameters.AddWithValue("$createdByUsername", invitation.CreatedByUsername);
            cmd.Parameters.AddWithValue("$createdAt", now.Fmt());
            cmd.Parameters.AddWithValue("$expiresAt", invitation.ExpiresAt.Fmt());
            cmd.Parameters.AddWithValue("$quota", invitation.QuotaBytes);
            cmd.ExecuteNonQuery();
        }

        // The integer division yields 10 for the quota, and TotalDays formats as 7 in the activity
        // text.
        _activity.Log(admin.Id, "invitation.create",
            $"Invitación Android creada: {QuotaBytes / 1024 / 1024 / 1024} GB, {Lifetime.TotalDays:0} días de validez.",
            remoteAddress);

        return new InvitationCreated
        {
            Invitation = invitation,
            Code       = FormatCode(code),
            QrPayload  = BuildQrPayload(code)
        };
    }

    /// <summary>
    /// Open codes (unused, unrevoked and expiring after now) sort first, and the newest come first
    /// within each group. Expiry is compared against the current time formatted with the same Fmt
    /// used when storing.
    /// </summary>
    public IReadOnlyList<Invitation> List(Guid actingAdminId, int take = 100)
    {
        RequireAdmin(actingAdminId);
        using var conn = _database.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            SELECT * FROM invitations
            ORDER BY CASE
                WHEN used_at IS NULL AND revoked_at IS NULL AND expires_at > $now THEN 0
                ELSE 1
            END, created_at DESC
            LIMIT $take
            """;
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());
        // Clamped to 1..500, so a take of 0 still returns up to one row and a take of 1000 returns
        // at most 500.
        cmd.Parameters.AddWithValue("$take", Math.Clamp(take, 1, 500));
        using var reader = cmd.ExecuteReader();
        var result = new List<Invitation>();
        while (reader.Read()) result.Add(Map(reader));
        return result;
    }

    /// <summary>
    /// Only rows that are still unused and unrevoked change, so an expired but unused code can
    /// still be revoked. It returns false without logging when the id is unknown, used or already
    /// revoked.
    /// </summary>
    public bool Revoke(Guid actingAdminId, Guid invitationId, string? remoteAddress = null)
    {
        var admin = RequireAdmin(actingAdminId);
        using var conn = _database.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            """
            UPDATE invitations
            SET revoked_at = $now
            WHERE id = $id AND used_at IS NULL AND revoked_at IS NULL
            """;
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());
        cmd.Parameters.AddWithValue("$id", invitationId.ToString());
        if (cmd.ExecuteNonQuery() == 0) return false;

        _activity.Log(admin.Id, "invitation.revoke",
            $"Invitación Android revocada ({invitationId}).", remoteAddress);
        return true;
    }

    /// <summary>
    /// Failures come back as AuthResult.Fail with a machine-readable code rather than as
    /// exceptions, wrapped in Task.FromResult. The one exception is when the committed user cannot
    /// be reloaded, which throws.
    /// </summary>
    public Task<AuthResult> RegisterAsync(
        string? code,
        string username,
        string password,
        string email,
        string? firstName,
        string? lastName,
        string? remoteAddress = null)
    {
        // A code that cannot be normalized gets the same invitation_invalid answer as an unknown,
        // used, revoked or expired one, without touching the database.
        if (!TryNormalizeCode(code, out var normalizedCode))
            return Task.FromResult(InvalidInvitation());

        // Null names become empty strings, and the 64-character limit applies after trimming.
        username = (username ?? string.Empty).Trim();
        firstName = (firstName ?? string.Empty).Trim();
        lastName = (lastName ?? string.Empty).Trim();
        if (firstName.Length > 64 || lastName.Length > 64)
            return Task.FromResult(AuthResult.Fail("El nombre y los apellidos no pueden superar 64 caracteres.", "validation_error"));

        try
        {
            UserService.ValidateUsername(username);
            UserService.ValidatePassword(password, username, _settings.ServerName);
        }
        catch (ArgumentException ex)
        {
            return Task.FromResult(AuthResult.Fail(ex.Message, "validation_error"));
        }

        if (!EmailAddress.IsValid(email, out var normalizedEmail))
            return Task.FromResult(AuthResult.Fail("El correo electrónico no es válido.", "validation_error"));

        // Joins the non-empty first and last names with one space, falls back to the username when
        // both are empty, and cuts the result to 64 characters. Two 64-character names would join
        // to 129 characters and be truncated.
        var displayName = string.Join(' ', new[] { firstName, lastName }.Where(part => part.Length > 0));
        if (displayName.Length == 0) displayName = username;
        if (displayName.Length > 64) displayName = displayName[..64];

        // The account can only be created after the code is atomically claimed.
        // Hash before taking the redemption gate so password hashing does not
        // serialize unrelated invitation attempts.
        var passwordHash = PasswordHasher.Hash(password);
        // This single timestamp serves as the expiry cutoff and as created_at and used_at, so the
        // account and the consumed code carry identical times.
        var now = DateTimeOffset.UtcNow;
        var userId = Guid.NewGuid();
        // The lock serializes redemptions through this instance, so the checks and writes below
        // are not interleaved with another redemption here.
        lock (_redeemGate)
        {
            using var conn = _database.Open();
            using var tx = conn.BeginTransaction();
            try
            {
                // Hashing the normalized code exactly as Create hashed the generated one lets the
                // lookup find the original row.
                var candidate = FindByHash(conn, tx, HashInvitationCode(normalizedCode));
                if (candidate is null || candidate.UsedAt is not null || candidate.RevokedAt is not null || candidate.ExpiresAt <= now)
                {
                    tx.Rollback();
                    return Task.FromResult(InvalidInvitation());
                }

                // COLLATE NOCASE makes 'Alice' collide with 'alice'. These checks give specific
                // error codes, and every early return rolls back so the code stays unused.
                if (Exists(conn, tx, "SELECT 1 FROM users WHERE username = $value COLLATE NOCASE LIMIT 1", username))
                {
                    tx.Rollback();
                    return Task.FromResult(AuthResult.Fail("Ese nombre de usuario ya está en uso.", "username_taken"));
                }
                if (Exists(conn, tx, "SELECT 1 FROM users WHERE email = $value COLLATE NOCASE LIMIT 1", normalizedEmail))
                {
                    tx.Rollback();
                    return Task.FromResult(AuthResult.Fail("Ya existe una cuenta con ese correo.", "email_taken"));
                }

                using (var insert = conn.CreateCommand())
                {
                    insert.Transaction = tx;
                    insert.CommandText =
                        """
                        INSERT INTO users(id, username, display_name, password_hash, role, is_active,
                            quota_bytes, quota_unlimited, upload_suspended, must_change_password, created_at,
                            email, email_verified_at, email_verification_required,
                            first_name, last_name, status, profile_completed_at)
                        VALUES ($id, $username, $displayName, $hash, 'user', 1, $quota, 0, 0, 0, $createdAt,
                            $email, NULL, $emailVerificationRequired, $firstName, $lastName, 'active', NULL)
                        """;
                    insert.Parameters.AddWithValue("$id", userId.ToString());
                    insert.Parameters.AddWithValue("$username", username);
                    insert.Parameters.AddWithValue("$displayName", displayName);
                    insert.Parameters.AddWithValue("$hash", passwordHash);
                    // The quota comes from the invitation row rather than the current constant.
                    insert.Parameters.AddWithValue("$quota", candidate.QuotaBytes);
                    insert.Parameters.AddWithValue("$createdAt", now.Fmt());
                    insert.Parameters.AddWithValue("$email", normalizedEmail);
                    // A null setting counts as enabled, so only an explicit false lets the account
                    // skip email verification.
                    insert.Parameters.AddWithValue("$emailVerificationRequired", _settings.EmailVerificationEnabled != false ? 1 : 0);
                    insert.Parameters.AddWithValue("$firstName", firstName);
                    insert.Parameters.AddWithValue("$lastName", lastName);
                    insert.ExecuteNonQuery();
                }

                using (var consume = conn.CreateCommand())
                {
                    consume.Transaction = tx;
                    // The WHERE clause re-checks that the row is still open. Anything other than
                    // one affected row rolls back the user already inserted in this transaction.
                    consume.CommandText =
                        """
                        UPDATE invitations
                        SET used_at = $usedAt, used_by = $usedBy, used_by_username = $usedByUsername
                        WHERE id = $id AND used_at IS NULL AND revoked_at IS NULL
                        """;
                    consume.Parameters.AddWithValue("$usedAt", now.Fmt());
                    consume.Parameters.AddWithValue("$usedBy", userId.ToString());
                    consume.Parameters.AddWithValue("$usedByUsername", username);
                    consume.Parameters.AddWithValue("$id", candidate.Id.ToString());
                    if (consume.ExecuteNonQuery() != 1)
                    {
                        tx.Rollback();
                        return Task.FromResult(InvalidInvitation());
                    }
                }

                // Committing makes the new user and the consumed code appear together.
                tx.Commit();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
            {
                // 19 is SQLite's constraint-violation result code; rolling back discards the
                // inserted user and leaves the invitation unused.
                tx.Rollback();
                return Task.FromResult(AuthResult.Fail(
                    "Ese usuario o correo ya está en uso. Vuelve a intentarlo.", "already_exists"));
            }
        }

        // These run after commit and outside the lock, so a failure here leaves the account
        // created and the code consumed.
        _users.EnsureUserDirectories(userId);
        _activity.Log(userId, "auth.register",
            "Cuenta creada desde la app Android con una invitación.", remoteAddress);
        _activity.Log(userId, "invitation.redeem",
            $"Invitación canjeada por '{username}'.", remoteAddress);
        // Reloads the user through UserService, so the result carries the stored record rather
        // than the inserted values.
        return Task.FromResult(AuthResult.Ok(
            _users.GetById(userId) ?? throw new InvalidOperationException("No se pudo cargar la cuenta recién creada.")));
    }

    public static bool TryNormalizeCode(string? raw, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var builder = new System.Text.StringBuilder(CodeLength);
        foreach (var character in raw.Trim().ToUpperInvariant())
        {
            if (character is ' ' or '-' or '_') continue;
            var corrected = character switch { 'I' or 'L' => '1', 'O' => '0', _ => character };
            if (Alphabet.IndexOf(corrected) < 0) return false;
            if (builder.Length >= CodeLength) return false;
            builder.Append(corrected);
        }
        if (builder.Length != CodeLength) return false;
        normalized = builder.ToString();
        return true;
    }

    /// <summary>
    /// Expects the undashed 16-character code and splits it into 4 groups of 4 joined by dashes;
    /// any other length throws ArgumentException.
    /// </summary>
    public static string FormatCode(string normalizedCode)
    {
        if (normalizedCode.Length != CodeLength)
            throw new ArgumentException("El código no tiene la longitud esperada.", nameof(normalizedCode));
        var groups = new string[CodeLength / CodeGroupSize];
        for (var index = 0; index < groups.Length; index++)
        {
            var startIndex = index * CodeGroupSize;
            groups[index] = normalizedCode.Substring(startIndex, Math.Min(CodeGroupSize, CodeLength - startIndex));
        }
        return string.Join('-', groups);
    }

    /// <summary>
    /// EscapeDataString leaves letters and digits unchanged, so the payload carries the bare
    /// 16-character code without dashes.
    /// </summary>
    public static string BuildQrPayload(string normalizedCode)
        => QrPrefix + Uri.EscapeDataString(normalizedCode);

    private static Invitation? FindByHash(SqliteConnection connection, SqliteTransaction transaction, string hash)
    {
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // the command is enlisted in it, so every helper here sets Transaction.
        command.Transaction = transaction;
        command.CommandText = "SELECT * FROM invitations WHERE code_hash = $hash LIMIT 1";
        command.Parameters.AddWithValue("$hash", hash);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    private static bool Exists(SqliteConnection connection, SqliteTransaction transaction, string sql, string value)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.Parameters.AddWithValue("$value", value);
        // ExecuteScalar returns null when the query yields no row, so any returned value counts as
        // a match.
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// An unparsable created_by becomes Guid.Empty, and a null or unparsable used_by becomes null,
    /// but a malformed id throws.
    /// </summary>
    private static Invitation Map(SqliteDataReader reader)
    {
        var usedByText = reader.GetNullableString("used_by");
        return new Invitation
        {
            Id                = Guid.Parse(reader.GetString("id")),
            CreatedByUserId   = Guid.TryParse(reader.GetString("created_by"), out var creatorId) ? creatorId : Guid.Empty,
            CreatedByUsername = reader.GetString("created_by_username"),
            CreatedAt         = reader.GetDateTimeOffset("created_at"),
            ExpiresAt         = reader.GetDateTimeOffset("expires_at"),
            QuotaBytes        = reader.GetInt64("quota_bytes"),
            UsedAt            = reader.GetNullableDateTimeOffset("used_at"),
            UsedByUserId      = usedByText is not null && Guid.TryParse(usedByText, out var used) ? used : null,
            UsedByUsername    = reader.GetNullableString("used_by_username"),
            RevokedAt         = reader.GetNullableDateTimeOffset("revoked_at")
        };
    }

    private User RequireAdmin(Guid actingAdminId)
    {
        // Missing, non-admin and inactive users all produce the same exception.
        var admin = _users.GetById(actingAdminId);
        if (admin is null || !admin.IsAdmin || !admin.IsActive)
            throw new UnauthorizedAccessException("Solo un administrador activo puede gestionar invitaciones.");
        return admin;
    }

    private static AuthResult InvalidInvitation()
        => AuthResult.Fail(
            "La invitación no es válida, ha caducado o ya se ha utilizado.", "invitation_invalid");

    private static string GenerateCode()
    {
        // Each of the 16 random bytes picks a character by byte % 32. Since 256 is a multiple of
        // 32, every character is backed by exactly 8 byte values, giving uniform picks and 32¹⁶ =
        // 2⁸⁰ possible codes.
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(CodeLength);
        var builder = new System.Text.StringBuilder(CodeLength);
        foreach (var byteValue in bytes)
            builder.Append(Alphabet[byteValue % Alphabet.Length]);
        return builder.ToString();
    }

    /// <summary>
    /// The hash is deterministic, so the same normalized code always produces the same 64 lowercase
    /// hex characters, which is what lets FindByHash match a typed code to its stored row.
    /// </summary>
    private static string HashInvitationCode(string normalizedCode)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(normalizedCode))).ToLowerInvariant();
}
