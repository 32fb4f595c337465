/*
 * Runs the self-service account flows: sign-up with an emailed code, password reset, and linking a
 * new email address to an existing account. Each flow has two halves. A begin call generates a
 * six-digit code, stores it through the code protector in pending_registrations or auth_tokens,
 * and emails it. A finish call then checks expiry, the attempt count and the code before changing
 * users. If delivery fails, the begin call removes the row it just wrote. All send requests share
 * one in-memory, per-address rate limit kept in _sendWindows under _sendGate.
 */
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;

namespace SyneVia.Core.Services;

public sealed class AccountAuthService
{
    public const int CodeLength = 6;
    /// <summary>
    /// A code allows this many wrong guesses. Because the check is attempts &gt;= 5, five wrong
    /// entries push attempts to 5, and the sixth request is refused even with the right code until
    /// a new code is sent.
    /// </summary>
    public const int MaxVerificationAttempts = 5;
    /// <summary>
    /// This many sends are allowed per key within one SendWindow. TryBeginSend counts a call when
    /// it passes the limit, not when the email is actually delivered.
    /// </summary>
    public const int MaxSendsPerWindow = 5;

    /// <summary>
    /// The lifetime is added to "now" for every expires_at this class writes. The email bodies
    /// below state "15 minutes" as fixed text, so changing this value means editing those texts
    /// too.
    /// </summary>
    private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The window is fixed, not sliding. It starts at the first counted send for a key and is
    /// replaced only once more than this much time has passed.
    /// </summary>
    private static readonly TimeSpan SendWindow = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The pattern is anchored at both ends and uses [0-9] rather than \d, so only exactly six
    /// ASCII digits match. Callers trim the input first, so " 012345 " is accepted and "12345" or
    /// "0123456" are not.
    /// </summary>
    private static readonly Regex CodeRegex = new("^[0-9]{6}$", RegexOptions.Compiled);

    private readonly Database _database;
    private readonly UserService _users;
    private readonly SettingsService _settings;
    private readonly ActivityService _activity;
    private readonly IEmailSender _email;
    private readonly AuthCodeProtector _codes;
    /// <summary>
    /// This lock guards _sendWindows, because Dictionary is not safe for concurrent readers and
    /// writers.
    /// </summary>
    private readonly object _sendGate = new();
    /// <summary>
    /// Keys are a purpose prefix ("register:", "reset:" or "verify:") plus the normalized email,
    /// compared case-insensitively. Each value holds the count of sends and the start time of the
    /// current window. The map lives in memory per service instance.
    /// </summary>
    private readonly Dictionary<string, (int Count, DateTimeOffset WindowStart)> _sendWindows =
        new(StringComparer.OrdinalIgnoreCase);

    public AccountAuthService(
        Database database,
        UserService users,
        SettingsService settings,
        ActivityService activity,
        IEmailSender email,
        AuthCodeProtector codes)
    {
        _database = database;
        _users = users;
        _settings = settings;
        _activity = activity;
        _email = email;
        _codes = codes;
    }

    public bool IsEmailConfigured => _email.IsConfigured;

    /// <summary>
    /// Saves or refreshes one pending_registrations row per email and emails the code. No users row
    /// is created here; that happens only in VerifyRegistrationAsync once the code is confirmed.
    /// </summary>
    public async Task<AuthOperationResult> RegisterAsync(
        string username, string displayName, string email, string password,
        string? remoteAddress = null, CancellationToken cancellationToken = default)
    {
        // This is checked first, so no pending row or rate-limit count is created when mail cannot
        // be sent at all.
        if (!_email.IsConfigured)
            return AuthOperationResult.Fail(
                "El envío de correo no está configurado. Un administrador debe configurar SMTP antes de registrar cuentas.",
                "email_not_configured");

        // A null username becomes empty and is left for ValidateUsername to reject. A blank
        // display name falls back to the trimmed username.
        username = (username ?? string.Empty).Trim();
        displayName = string.IsNullOrWhiteSpace(displayName) ? username : displayName.Trim();
        // An ArgumentException from either validator becomes a "validation" failure that shows its
        // message. Any other exception type propagates to the caller.
        try
        {
            UserService.ValidateUsername(username);
            UserService.ValidatePassword(password, username, _settings.ServerName);
        }
        catch (ArgumentException ex)
        {
            return AuthOperationResult.Fail(ex.Message, "validation");
        }

        // IsValid yields the normalized address. All later lookups, rate-limit keys, stored values
        // and log masks use that form, not the raw input.
        if (!EmailAddress.IsValid(email, out var normalizedEmail))
            return AuthOperationResult.Fail("El correo electrónico no es válido.", "validation");

        // Long display names are cut, not rejected. For example, a 70-character name keeps its
        // first 64 characters.
        if (displayName.Length > 64)
            displayName = displayName[..64];

        // The limit is counted before the database checks. A request that then fails with
        // username_taken or email_taken still uses one of the five sends. The "register:" key is
        // shared with ResendRegistrationAsync.
        if (!TryBeginSend("register:" + normalizedEmail, out var retry))
            return AuthOperationResult.Fail("Demasiadas solicitudes para este correo. Espera unos minutos.", "rate_limited", retry);

        using (var connection = _database.Open())
        {
            // Expired rows are purged first, so an abandoned sign-up can neither block its
            // username or email nor be reused below.
            DeleteExpired(connection);
            if (_users.GetByUsername(username) is not null)
                return AuthOperationResult.Fail("Ese nombre de usuario ya está en uso.", "username_taken");
            if (_users.GetByEmail(normalizedEmail) is not null)
                return AuthOperationResult.Fail("Ya existe una cuenta con ese correo.", "email_taken");

            // A pending row with the same email is reused, while the same username pending under a
            // different email is refused. If the username row is the email row itself, the ids
            // match and the same person may re-register. If no email row exists, any username row
            // fails the id comparison against null.
            var existingByEmail = FindPendingByEmail(connection, normalizedEmail);
            var existingByUsername = FindPendingByUsername(connection, username);
            if (existingByUsername is not null
                && existingByUsername.Id != existingByEmail?.Id)
            {
                return AuthOperationResult.Fail("Ese nombre de usuario está pendiente de verificación.", "username_taken");
            }

            var now = DateTimeOffset.UtcNow;
            // Reusing the existing id keeps one pending row per email. It also keeps the context
            // for Protect tied to that row.
            var id = existingByEmail?.Id ?? Guid.NewGuid();
            var code = GenerateCode();
            // Only the protected form of the code is stored. The plain code stays in memory just
            // long enough to be emailed.
            var codeHash = _codes.Protect(PendingContext(id), code);
            // The password is hashed now and carried in the pending row. VerifyRegistrationAsync
            // copies that hash into users unchanged.
            var passwordHash = PasswordHasher.Hash(password);
            // Both branches write a fresh code hash, a new expiry and attempts = 0. Re-registering
            // therefore replaces the old code, password and display name.
            if (existingByEmail is null)
            {
                using var command = connection.CreateCommand();
                command.CommandText = @"INSERT INTO pending_registrations(id, username, display_name, email, password_hash,
    code_hash, created_at, expires_at, attempts, last_sent_at, remote_address)
VALUES ($id, $username, $displayName, $email, $passwordHash, $codeHash, $createdAt,
    $expiresAt, 0, $createdAt, $remote)";
                AddPendingParameters(command, id, username, displayName, normalizedEmail, passwordHash, codeHash, now, remoteAddress);
                command.ExecuteNonQuery();
            }
            else
            {
                using var command = connection.CreateCommand();
                command.CommandText = @"UPDATE pending_registrations
SET username = $username, display_name = $displayName, password_hash = $passwordHash,
    code_hash = $codeHash, created_at = $createdAt, expires_at = $expiresAt,
    attempts = 0, last_sent_at = $createdAt, remote_address = $remote
WHERE id = $id";
                AddPendingParameters(command, id, username, displayName, normalizedEmail, passwordHash, codeHash, now, remoteAddress);
                command.ExecuteNonQuery();
            }

            // The email is sent while the connection is still open, so the same connection can
            // remove the row if delivery fails.
            try
            {
                await SendRegistrationCodeAsync(normalizedEmail, username, code, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The row is deleted even when it was an older pending row that was just updated.
                // That earlier sign-up is discarded too.
                using var delete = connection.CreateCommand();
                delete.CommandText = "DELETE FROM pending_registrations WHERE id = $id";
                delete.Parameters.AddWithValue("$id", id.ToString());
                delete.ExecuteNonQuery();
                // The log keeps the raw exception text. The caller gets the shorter message from
                // DescribeEmailFailure.
                _activity.Log(null, "auth.register_email_failed",
                    "No se pudo enviar el código de registro: " + ex.Message, remoteAddress);
                return AuthOperationResult.Fail(DescribeEmailFailure(ex), "email_delivery_failed");
            }
        }

        // EmailAddress.Mask is applied so the activity log does not hold the full address.
        _activity.Log(null, "auth.register_pending",
            $"Registro pendiente para '{EmailAddress.Mask(normalizedEmail)}'.", remoteAddress);
        return AuthOperationResult.Ok();
    }

    /// <summary>
    /// Issues a new code for an existing pending sign-up without touching its username, display
    /// name or password hash.
    /// </summary>
    public async Task<AuthOperationResult> ResendRegistrationAsync(
        string email, string? remoteAddress = null, CancellationToken cancellationToken = default)
    {
        if (!_email.IsConfigured)
            return AuthOperationResult.Fail(
                "El envío de correo no está configurado. Un administrador debe configurar SMTP.", "email_not_configured");

        if (!EmailAddress.IsValid(email, out var normalizedEmail))
            return AuthOperationResult.Fail("El correo electrónico no es válido.", "validation");

        if (!TryBeginSend("register:" + normalizedEmail, out var retry))
            return AuthOperationResult.Fail("Demasiadas solicitudes para este correo. Espera unos minutos.", "rate_limited", retry);

        // These values are captured inside the block so the connection is closed before the
        // network send.
        string username;
        string code;
        using (var connection = _database.Open())
        {
            DeleteExpired(connection);
            var pending = FindPendingByEmail(connection, normalizedEmail);
            if (pending is null)
                return AuthOperationResult.Fail("No hay un registro pendiente para ese correo.", "not_pending");

            // An expired row cannot be refreshed, because its stored password and names are not
            // re-entered here. The row is dropped and the user must register again.
            if (pending.ExpiresAt < DateTimeOffset.UtcNow)
            {
                using var delete = connection.CreateCommand();
                delete.CommandText = "DELETE FROM pending_registrations WHERE id = $id";
                delete.Parameters.AddWithValue("$id", pending.Id.ToString());
                delete.ExecuteNonQuery();
                return AuthOperationResult.Fail("El registro ha caducado. Vuelve a crear la cuenta.", "expired");
            }

            // A new code replaces the stored hash, the expiry restarts at now plus CodeLifetime
            // and attempts go back to 0. The previous code stops verifying from this point on.
            username = pending.Username;
            code = GenerateCode();
            var now = DateTimeOffset.UtcNow;
            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE pending_registrations
SET code_hash = $codeHash, created_at = $createdAt, expires_at = $expiresAt,
    attempts = 0, last_sent_at = $createdAt
WHERE id = $id";
            command.Parameters.AddWithValue("$codeHash", _codes.Protect(PendingContext(pending.Id), code));
            command.Parameters.AddWithValue("$createdAt", now.Fmt());
            command.Parameters.AddWithValue("$expiresAt", (now + CodeLifetime).Fmt());
            command.Parameters.AddWithValue("$id", pending.Id.ToString());
            command.ExecuteNonQuery();
        }

        // Unlike RegisterAsync, a failed send keeps the updated row. The undelivered new code has
        // already replaced the old one, so a later resend is needed.
        try
        {
            await SendRegistrationCodeAsync(normalizedEmail, username, code, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return AuthOperationResult.Fail(DescribeEmailFailure(ex), "email_delivery_failed");
        }

        _activity.Log(null, "auth.register_resent",
            $"Código de registro reenviado a '{EmailAddress.Mask(normalizedEmail)}'.", remoteAddress);
        return AuthOperationResult.Ok();
    }

    /// <summary>
    /// Turns a pending row into a users row once the code matches. requireApproval is decided by
    /// the caller and controls the new account's status.
    /// </summary>
    public async Task<AuthResult> VerifyRegistrationAsync(
        string email, string code, string? remoteAddress = null, bool requireApproval = false)
    {
        if (!EmailAddress.IsValid(email, out var normalizedEmail))
            return AuthResult.Fail("El correo electrónico no es válido.", "validation");
        // A malformed code is rejected before any database access and does not count as an
        // attempt.
        if (string.IsNullOrWhiteSpace(code) || !CodeRegex.IsMatch(code.Trim()))
            return AuthResult.Fail("Escribe el código de 6 dígitos que enviamos a tu correo.", "invalid_code");
        code = code.Trim();

        using var connection = _database.Open();
        var pending = FindPendingByEmail(connection, normalizedEmail);
        if (pending is null)
            return AuthResult.Fail("El código no es válido o ha caducado. Solicita uno nuevo.", "invalid_code");
        // No cleanup ran before this lookup, so expiry is checked here. An expired row is removed
        // at once.
        if (pending.ExpiresAt < DateTimeOffset.UtcNow)
        {
            DeletePending(connection, pending.Id);
            return AuthResult.Fail("El código ha caducado. Solicita uno nuevo.", "expired_code");
        }
        // A row that has reached the attempt limit is refused before Verify is called. It stays
        // locked until ResendRegistrationAsync resets attempts.
        if (pending.Attempts >= MaxVerificationAttempts)
            return AuthResult.Fail("Demasiados intentos con este código. Solicita uno nuevo.", "too_many_attempts");
        // The same context string that RegisterAsync or ResendRegistrationAsync passed to Protect
        // must be used here. A mismatch increments attempts by one in a single statement.
        if (!_codes.Verify(PendingContext(pending.Id), code, pending.CodeHash))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE pending_registrations SET attempts = attempts + 1 WHERE id = $id";
            command.Parameters.AddWithValue("$id", pending.Id.ToString());
            command.ExecuteNonQuery();
            return AuthResult.Fail("El código no es correcto.", "invalid_code");
        }

        // The account may have been taken since the code was sent, so both checks run again. On a
        // clash the pending row is dropped, because it can never complete.
        if (_users.GetByUsername(pending.Username) is not null)
        {
            DeletePending(connection, pending.Id);
            return AuthResult.Fail("Ese nombre de usuario ya está en uso. Vuelve a registrarte.", "username_taken");
        }
        if (_users.GetByEmail(normalizedEmail) is not null)
        {
            DeletePending(connection, pending.Id);
            return AuthResult.Fail("Ya existe una cuenta con ese correo. Inicia sesión o recupera tu contraseña.", "email_taken");
        }

        var now = DateTimeOffset.UtcNow;
        var userId = Guid.NewGuid();
        // The users insert and the pending delete commit together. A crash cannot leave both an
        // account and a still-usable pending row.
        using (var transaction = connection.BeginTransaction())
        {
            try
            {
                using (var insert = connection.CreateCommand())
                {
                    insert.Transaction = transaction;
                    insert.CommandText = @"INSERT INTO users(id, username, display_name, password_hash, role, is_active,
    quota_bytes, quota_unlimited, upload_suspended, must_change_password, created_at,
    last_login_at, email, email_verified_at, email_verification_required, status)
VALUES ($id, $username, $displayName, $passwordHash, 'user', 1, $quota, 0, 0, 0,
    $createdAt, $lastLoginAt, $email, $verifiedAt, 0, $status)";
                    // An approval-held account is stored with status "pending" and a null
                    // last_login_at. Otherwise it is "active" and counted as logged in now.
                    insert.Parameters.AddWithValue("$status", requireApproval ? "pending" : "active");
                    insert.Parameters.AddWithValue("$id", userId.ToString());
                    insert.Parameters.AddWithValue("$username", pending.Username);
                    insert.Parameters.AddWithValue("$displayName", pending.DisplayName);
                    insert.Parameters.AddWithValue("$passwordHash", pending.PasswordHash);
                    // This fixed starting value is written into quota_bytes, with quota_unlimited
                    // set to 0.
                    insert.Parameters.AddWithValue("$quota", UserService.DefaultQuotaBytes);
                    insert.Parameters.AddWithValue("$createdAt", now.Fmt());
                    insert.Parameters.AddWithValue("$lastLoginAt", requireApproval ? DBNull.Value : now.Fmt());
                    insert.Parameters.AddWithValue("$email", normalizedEmail);
                    // A matched code shows the user controls the address, so the email is stored
                    // as verified immediately and no further verification is required.
                    insert.Parameters.AddWithValue("$verifiedAt", now.Fmt());
                    insert.ExecuteNonQuery();
                }
                using (var delete = connection.CreateCommand())
                {
                    delete.Transaction = transaction;
                    delete.CommandText = "DELETE FROM pending_registrations WHERE id = $id";
                    delete.Parameters.AddWithValue("$id", pending.Id.ToString());
                    delete.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
            {
                // SQLite result code 19 is a constraint violation. Only that error is rolled back
                // and reported as already_exists; other SQLite errors propagate.
                transaction.Rollback();
                return AuthResult.Fail("Ese usuario o correo ya está en uso. Vuelve a intentarlo.", "already_exists");
            }
        }

        // Directories are created only after the commit, and the account is then re-read through
        // UserService. If the read returns null, an exception is thrown rather than a failure
        // result.
        _users.EnsureUserDirectories(userId);
        var user = _users.GetById(userId)
            ?? throw new InvalidOperationException("No se pudo cargar la cuenta recién creada.");
        // Both branches return Ok with the user. Callers tell an approval-held account apart by
        // the requireApproval value they passed in.
        if (requireApproval)
        {
            _activity.Log(userId, "auth.register_pending",
                "Correo verificado. Solicitud de acceso pendiente de aprobación.", remoteAddress);
            return AuthResult.Ok(user);
        }

        _activity.Log(userId, "auth.register", "Cuenta creada y correo verificado.", remoteAddress);
        await _users.UpdateLastLoginAsync(userId, now).ConfigureAwait(false);
        return AuthResult.Ok(user);
    }

    /// <summary>
    /// Stores at most one reset token per user and emails its code. Unknown, unverified or inactive
    /// addresses get the same Ok result.
    /// </summary>
    public async Task<AuthOperationResult> RequestPasswordResetAsync(
        string email, string? remoteAddress = null, CancellationToken cancellationToken = default)
    {
        if (!_email.IsConfigured)
            return AuthOperationResult.Fail(
                "El envío de correo no está configurado. Un administrador debe configurar SMTP.", "email_not_configured");
        if (!EmailAddress.IsValid(email, out var normalizedEmail))
            return AuthOperationResult.Fail("El correo electrónico no es válido.", "validation");
        // The rate limit is applied before the user lookup. Addresses with no account use up sends
        // and hit rate_limited just like real ones.
        if (!TryBeginSend("reset:" + normalizedEmail, out var retry))
            return AuthOperationResult.Fail("Demasiadas solicitudes para este correo. Espera unos minutos.", "rate_limited", retry);

        var user = _users.GetByEmail(normalizedEmail);
        // An account qualifies only with a verified email and an active status. Anything else
        // returns Ok without creating a token.
        if (user is null || !user.HasVerifiedEmail || !user.IsActive)
        {
            // No se revela si existe una cuenta con ese correo.
            return AuthOperationResult.Ok();
        }

        var tokenId = Guid.NewGuid();
        var code = GenerateCode();
        var now = DateTimeOffset.UtcNow;
        using (var connection = _database.Open())
        using (var transaction = connection.BeginTransaction())
        {
            // Older reset tokens are deleted in the same transaction as the insert. Only the
            // newest code can work, and FindToken never has to pick between several.
            using (var deleteOld = connection.CreateCommand())
            {
                deleteOld.Transaction = transaction;
                deleteOld.CommandText = @"DELETE FROM auth_tokens
WHERE user_id = $userId AND purpose = 'password_reset'";
                deleteOld.Parameters.AddWithValue("$userId", user.Id.ToString());
                deleteOld.ExecuteNonQuery();
            }
            using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = @"INSERT INTO auth_tokens(id, user_id, purpose, email, code_hash, created_at, expires_at,
    attempts, consumed_at, remote_address)
VALUES ($id, $userId, 'password_reset', $email, $codeHash, $createdAt, $expiresAt,
    0, NULL, $remote)";
                insert.Parameters.AddWithValue("$id", tokenId.ToString());
                insert.Parameters.AddWithValue("$userId", user.Id.ToString());
                insert.Parameters.AddWithValue("$email", normalizedEmail);
                insert.Parameters.AddWithValue("$codeHash", _codes.Protect(TokenContext(tokenId), code));
                insert.Parameters.AddWithValue("$createdAt", now.Fmt());
                insert.Parameters.AddWithValue("$expiresAt", (now + CodeLifetime).Fmt());
                insert.Parameters.AddWithValue("$remote", remoteAddress ?? (object)DBNull.Value);
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        // Sending happens after commit on a closed connection. A failure opens a new connection
        // just to remove the token.
        try
        {
            await SendPasswordResetCodeAsync(normalizedEmail, user.DisplayName, code, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The earlier reset tokens were already deleted in the transaction above. After this
            // delete the user has no reset token at all.
            using var connection = _database.Open();
            using var delete = connection.CreateCommand();
            delete.CommandText = "DELETE FROM auth_tokens WHERE id = $id";
            delete.Parameters.AddWithValue("$id", tokenId.ToString());
            delete.ExecuteNonQuery();
            return AuthOperationResult.Fail(DescribeEmailFailure(ex), "email_delivery_failed");
        }

        _activity.Log(user.Id, "auth.password_reset_requested",
            $"Código de recuperación enviado a '{EmailAddress.Mask(normalizedEmail)}'.", remoteAddress);
        return AuthOperationResult.Ok();
    }

    /// <summary>
    /// Checks a reset code and, on a match, replaces the password, marks the token consumed and
    /// ends all sessions in one transaction.
    /// </summary>
    public async Task<AuthOperationResult> ResetPasswordAsync(
        string email, string code, string newPassword, string? remoteAddress = null)
    {
        if (!EmailAddress.IsValid(email, out var normalizedEmail))
            return AuthOperationResult.Fail("El correo electrónico no es válido.", "validation");

        try
        {
            // This first pass has no username or server name. A bad password gets the same
            // validation error whether or not an account exists for the email.
            UserService.ValidatePassword(newPassword, null, null);
        }
        catch (ArgumentException ex)
        {
            return AuthOperationResult.Fail(ex.Message, "validation");
        }
        if (string.IsNullOrWhiteSpace(code) || !CodeRegex.IsMatch(code.Trim()))
            return AuthOperationResult.Fail("Escribe el código de 6 dígitos que enviamos a tu correo.", "invalid_code");
        code = code.Trim();

        var user = _users.GetByEmail(normalizedEmail);
        // A missing user and an unverified email get the same message as a missing or expired
        // token.
        if (user is null || !user.HasVerifiedEmail)
            return AuthOperationResult.Fail("El código no es válido o ha caducado.", "invalid_code");

        try
        {
            // The second pass adds the username and server name, now that the account is known.
            UserService.ValidatePassword(newPassword, user.Username, _settings.ServerName);
        }
        catch (ArgumentException ex)
        {
            return AuthOperationResult.Fail(ex.Message, "validation");
        }

        using var connection = _database.Open();
        // Only the newest unconsumed password_reset token is considered.
        var token = FindToken(connection, user.Id, "password_reset");
        if (token is null)
            return AuthOperationResult.Fail("El código no es válido o ha caducado.", "invalid_code");
        if (token.ExpiresAt < DateTimeOffset.UtcNow)
        {
            DeleteToken(connection, token.Id);
            return AuthOperationResult.Fail("El código ha caducado. Solicita uno nuevo.", "expired_code");
        }
        // The attempt limit and the increment below follow the same rules as
        // VerifyRegistrationAsync. Five wrong codes lock this token until a new reset is
        // requested.
        if (token.Attempts >= MaxVerificationAttempts)
            return AuthOperationResult.Fail("Demasiados intentos con este código. Solicita uno nuevo.", "too_many_attempts");
        if (!_codes.Verify(TokenContext(token.Id), code, token.CodeHash))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE auth_tokens SET attempts = attempts + 1 WHERE id = $id";
            command.Parameters.AddWithValue("$id", token.Id.ToString());
            command.ExecuteNonQuery();
            return AuthOperationResult.Fail("El código no es correcto.", "invalid_code");
        }

        // The password change, token consumption and session removal all commit together. Without
        // this, a changed password could coexist with live sessions or a reusable code.
        using (var transaction = connection.BeginTransaction())
        {
            using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                // COALESCE keeps an existing email_verified_at and fills it only when it is null.
                // Proving control of the address also clears must_change_password and
                // email_verification_required.
                update.CommandText = @"UPDATE users
SET password_hash = $hash, must_change_password = 0,
    email_verified_at = COALESCE(email_verified_at, $verifiedAt),
    email_verification_required = 0
WHERE id = $id";
                update.Parameters.AddWithValue("$hash", PasswordHasher.Hash(newPassword));
                update.Parameters.AddWithValue("$verifiedAt", DateTimeOffset.UtcNow.Fmt());
                update.Parameters.AddWithValue("$id", user.Id.ToString());
                update.ExecuteNonQuery();
            }
            using (var consume = connection.CreateCommand())
            {
                consume.Transaction = transaction;
                consume.CommandText = "UPDATE auth_tokens SET consumed_at = $now WHERE id = $id";
                consume.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());
                consume.Parameters.AddWithValue("$id", token.Id.ToString());
                consume.ExecuteNonQuery();
            }
            // Deleting every session of the user logs out all existing logins under the old
            // password.
            using (var deleteSessions = connection.CreateCommand())
            {
                deleteSessions.Transaction = transaction;
                deleteSessions.CommandText = "DELETE FROM sessions WHERE user_id = $id";
                deleteSessions.Parameters.AddWithValue("$id", user.Id.ToString());
                deleteSessions.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        _activity.Log(user.Id, "auth.password_reset",
            "Contraseña restablecida mediante un código enviado al correo.", remoteAddress);
        return AuthOperationResult.Ok();
    }

    /// <summary>
    /// Starts linking a new address to a signed-in account. It needs the current password and
    /// allows at most one open email_verification token per user.
    /// </summary>
    public async Task<AuthOperationResult> BeginEmailLinkAsync(
        Guid userId, string email, string currentPassword, string? remoteAddress = null,
        CancellationToken cancellationToken = default)
    {
        if (!_email.IsConfigured)
            return AuthOperationResult.Fail(
                "El envío de correo no está configurado. Un administrador debe configurar SMTP.", "email_not_configured");
        if (!EmailAddress.IsValid(email, out var normalizedEmail))
            return AuthOperationResult.Fail("El correo electrónico no es válido.", "validation");

        var user = _users.GetById(userId);
        if (user is null)
            return AuthOperationResult.Fail("La cuenta no existe.", "not_found");
        // A null password is compared as an empty string, so it simply fails verification instead
        // of throwing.
        if (!PasswordHasher.Verify(currentPassword ?? string.Empty, user.PasswordHash))
            return AuthOperationResult.Fail("La contraseña actual no es correcta.", "invalid_credentials");
        // Only an address that is both stored and verified is refused. An unverified stored
        // address may be requested again to get a fresh code.
        if (user.HasVerifiedEmail && string.Equals(user.Email, normalizedEmail, StringComparison.OrdinalIgnoreCase))
            return AuthOperationResult.Fail("Ese correo ya está verificado en tu cuenta.", "already_verified");
        // An owner that is this same user is allowed. Only an address belonging to another account
        // is refused.
        var owner = _users.GetByEmail(normalizedEmail);
        if (owner is not null && owner.Id != userId)
            return AuthOperationResult.Fail("Ya existe una cuenta con ese correo.", "email_taken");
        // The limit is counted only after every check has passed, so rejected requests do not use
        // sends.
        if (!TryBeginSend("verify:" + normalizedEmail, out var retry))
            return AuthOperationResult.Fail("Demasiadas solicitudes para este correo. Espera unos minutos.", "rate_limited", retry);

        var tokenId = Guid.NewGuid();
        var code = GenerateCode();
        var now = DateTimeOffset.UtcNow;
        using (var connection = _database.Open())
        using (var transaction = connection.BeginTransaction())
        {
            // Replacing earlier verification tokens means only the address requested last can be
            // confirmed.
            using (var deleteOld = connection.CreateCommand())
            {
                deleteOld.Transaction = transaction;
                deleteOld.CommandText = @"DELETE FROM auth_tokens
WHERE user_id = $userId AND purpose = 'email_verification'";
                deleteOld.Parameters.AddWithValue("$userId", userId.ToString());
                deleteOld.ExecuteNonQuery();
            }
            using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = @"INSERT INTO auth_tokens(id, user_id, purpose, email, code_hash, created_at, expires_at,
    attempts, consumed_at, remote_address)
VALUES ($id, $userId, 'email_verification', $email, $codeHash, $createdAt, $expiresAt,
    0, NULL, $remote)";
                insert.Parameters.AddWithValue("$id", tokenId.ToString());
                insert.Parameters.AddWithValue("$userId", userId.ToString());
                // The target address is stored on the token. ConfirmEmailLinkAsync links this
                // address, not whatever the user's current email field holds.
                insert.Parameters.AddWithValue("$email", normalizedEmail);
                insert.Parameters.AddWithValue("$codeHash", _codes.Protect(TokenContext(tokenId), code));
                insert.Parameters.AddWithValue("$createdAt", now.Fmt());
                insert.Parameters.AddWithValue("$expiresAt", (now + CodeLifetime).Fmt());
                insert.Parameters.AddWithValue("$remote", remoteAddress ?? (object)DBNull.Value);
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        try
        {
            await SendEmailVerificationCodeAsync(normalizedEmail, user.DisplayName, code, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // If delivery fails, the new token is removed. The tokens deleted by the transaction
            // are not restored.
            using var connection = _database.Open();
            using var delete = connection.CreateCommand();
            delete.CommandText = "DELETE FROM auth_tokens WHERE id = $id";
            delete.Parameters.AddWithValue("$id", tokenId.ToString());
            delete.ExecuteNonQuery();
            return AuthOperationResult.Fail(DescribeEmailFailure(ex), "email_delivery_failed");
        }

        _activity.Log(userId, "auth.email_verification_sent",
            $"Código de verificación enviado a '{EmailAddress.Mask(normalizedEmail)}'.", remoteAddress);
        return AuthOperationResult.Ok();
    }

    /// <summary>
    /// Confirms the newest email_verification token for userId and saves its address as the
    /// verified email.
    /// </summary>
    public async Task<AuthOperationResult> ConfirmEmailLinkAsync(
        Guid userId, string code, string? remoteAddress = null)
    {
        if (string.IsNullOrWhiteSpace(code) || !CodeRegex.IsMatch(code.Trim()))
            return AuthOperationResult.Fail("Escribe el código de 6 dígitos que enviamos a tu correo.", "invalid_code");
        code = code.Trim();

        using var connection = _database.Open();
        // Only unconsumed tokens are returned, so a code that has already been used reads as not
        // found.
        var token = FindToken(connection, userId, "email_verification");
        if (token is null)
            return AuthOperationResult.Fail("El código no es válido o ha caducado. Solicita uno nuevo.", "invalid_code");
        if (token.ExpiresAt < DateTimeOffset.UtcNow)
        {
            DeleteToken(connection, token.Id);
            return AuthOperationResult.Fail("El código ha caducado. Solicita uno nuevo.", "expired_code");
        }
        if (token.Attempts >= MaxVerificationAttempts)
            return AuthOperationResult.Fail("Demasiados intentos con este código. Solicita uno nuevo.", "too_many_attempts");
        if (!_codes.Verify(TokenContext(token.Id), code, token.CodeHash))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "UPDATE auth_tokens SET attempts = attempts + 1 WHERE id = $id";
            command.Parameters.AddWithValue("$id", token.Id.ToString());
            command.ExecuteNonQuery();
            return AuthOperationResult.Fail("El código no es correcto.", "invalid_code");
        }

        try
        {
            // An InvalidOperationException from UserService is reported as email_taken with its
            // message. In that case the token stays unconsumed and its attempts are unchanged.
            await _users.SetVerifiedEmailAsync(userId, token.Email, remoteAddress).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            return AuthOperationResult.Fail(ex.Message, "email_taken");
        }

        // Every email_verification token of the user is marked consumed, not just the one that
        // matched.
        using (var consume = connection.CreateCommand())
        {
            consume.CommandText = @"UPDATE auth_tokens SET consumed_at = $now
WHERE user_id = $userId AND purpose = 'email_verification'";
            consume.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());
            consume.Parameters.AddWithValue("$userId", userId.ToString());
            consume.ExecuteNonQuery();
        }
        using (var deletePending = connection.CreateCommand())
        {
            // Any pending sign-up for the newly linked address is removed, case-insensitively. It
            // could no longer pass the email_taken check in VerifyRegistrationAsync anyway.
            deletePending.CommandText = "DELETE FROM pending_registrations WHERE email = $email COLLATE NOCASE";
            deletePending.Parameters.AddWithValue("$email", token.Email);
            deletePending.ExecuteNonQuery();
        }
        return AuthOperationResult.Ok();
    }

    /// <summary>
    /// Public entry point for purging outside a request. It opens its own connection and runs the
    /// same purge as RegisterAsync and ResendRegistrationAsync.
    /// </summary>
    public void CleanupExpired()
    {
        using var connection = _database.Open();
        DeleteExpired(connection);
    }

    /// <summary>
    /// Timestamps are compared as stored text, so this depends on the output of Fmt sorting in time
    /// order. Pending rows go once they are past expiry. Tokens go once they are past expiry or
    /// were consumed more than a day ago.
    /// </summary>
    private void DeleteExpired(SqliteConnection connection)
    {
        var now = DateTimeOffset.UtcNow.Fmt();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "DELETE FROM pending_registrations WHERE expires_at < $now";
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
        }
        using var deleteTokens = connection.CreateCommand();
        deleteTokens.CommandText = @"DELETE FROM auth_tokens
WHERE expires_at < $now
   OR (consumed_at IS NOT NULL AND consumed_at < $old)";
        deleteTokens.Parameters.AddWithValue("$now", now);
        // This cutoff is the current time minus one day, taken from a second UtcNow read.
        deleteTokens.Parameters.AddWithValue("$old", DateTimeOffset.UtcNow.AddDays(-1).Fmt());
        deleteTokens.ExecuteNonQuery();
    }

    /// <summary>
    /// The body carries only the username and the code; no link or account id is included.
    /// </summary>
    private async Task SendRegistrationCodeAsync(
        string email, string username, string code, CancellationToken cancellationToken)
    {
        var body =
$@"Hola, {username}:

Tu código para confirmar el correo de tu cuenta de SYNEVIA es:

    {code}

El código caduca en 15 minutos y solo se puede usar una vez.
Si no solicitaste esta cuenta, puedes ignorar este mensaje.

SYNEVIA";
        await _email.SendAsync(
            EmailMessage.Create(email, "Confirma tu cuenta de SYNEVIA", body),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The body tells the user the current password keeps working, since nothing changes until
    /// ResetPasswordAsync succeeds.
    /// </summary>
    private async Task SendPasswordResetCodeAsync(
        string email, string displayName, string code, CancellationToken cancellationToken)
    {
        var body =
$@"Hola, {displayName}:

Recibimos una solicitud para restablecer la contraseña de tu cuenta de SYNEVIA.
Tu código es:

    {code}

El código caduca en 15 minutos. Si no solicitaste el cambio, ignora este mensaje:
tu contraseña actual seguirá funcionando.

SYNEVIA";
        await _email.SendAsync(
            EmailMessage.Create(email, "Restablece tu contraseña de SYNEVIA", body),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task SendEmailVerificationCodeAsync(
        string email, string displayName, string code, CancellationToken cancellationToken)
    {
        var body =
$@"Hola, {displayName}:

Solicitud para vincular este correo a tu cuenta de SYNEVIA.
Tu código de verificación es:

    {code}

El código caduca en 15 minutos. Si no solicitaste la vinculación, ignora este mensaje.

SYNEVIA";
        await _email.SendAsync(
            EmailMessage.Create(email, "Verifica tu correo en SYNEVIA", body),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The exception text is passed through to the caller, so whatever detail the mail sender puts
    /// in its message reaches the user.
    /// </summary>
    private static string DescribeEmailFailure(Exception ex)
        => "No se pudo enviar el correo. Revisa la configuración SMTP. Detalle: " + ex.Message;

    /// <summary>
    /// GetInt32 draws uniformly from 0 to 999,999, and "D6" pads with zeros. For example, 4217
    /// becomes "004217", so every code matches CodeRegex.
    /// </summary>
    private static string GenerateCode()
        => System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>
    /// Protect and Verify must receive the same string for a given row. "N" formats the GUID as 32
    /// hex digits without hyphens. The prefixes keep registration contexts apart from token
    /// contexts.
    /// </summary>
    private static string PendingContext(Guid id) => "registration:" + id.ToString("N");
    private static string TokenContext(Guid id) => "token:" + id.ToString("N");

    /// <summary>
    /// Returns true and counts the send when allowed. Otherwise it returns false with the whole
    /// seconds left in the window. For example, a key with five sends since t=0, asked again at t=6
    /// min, gets 900 − 360 = 540 seconds.
    /// </summary>
    private bool TryBeginSend(string key, out int retryAfterSeconds)
    {
        retryAfterSeconds = 0;
        lock (_sendGate)
        {
            var now = DateTimeOffset.UtcNow;
            // A missing key, or a window older than 15 minutes, starts a new window with a count
            // of 1. At exactly 15 minutes the old window still applies.
            if (!_sendWindows.TryGetValue(key, out var window) || now - window.WindowStart > SendWindow)
            {
                _sendWindows[key] = (1, now);
                return true;
            }
            if (window.Count >= MaxSendsPerWindow)
            {
                // The remaining time is truncated to whole seconds. Math.Max keeps the value at
                // least 1, so a caller never receives 0 while still blocked.
                retryAfterSeconds = Math.Max(
                    1, (int)(SendWindow - (now - window.WindowStart)).TotalSeconds);
                return false;
            }
            // The count rises while the original start time is kept, which is what makes the
            // window fixed rather than sliding.
            _sendWindows[key] = (window.Count + 1, window.WindowStart);
            return true;
        }
    }

    /// <summary>
    /// Shared by the INSERT and UPDATE in RegisterAsync. The expiry is derived from the same "now"
    /// as created_at, so the two always differ by exactly CodeLifetime.
    /// </summary>
    private static void AddPendingParameters(
        SqliteCommand command, Guid id, string username, string displayName, string email,
        string passwordHash, string codeHash, DateTimeOffset now, string? remoteAddress)
    {
        command.Parameters.AddWithValue("$id", id.ToString());
        command.Parameters.AddWithValue("$username", username);
        command.Parameters.AddWithValue("$displayName", displayName);
        command.Parameters.AddWithValue("$email", email);
        command.Parameters.AddWithValue("$passwordHash", passwordHash);
        command.Parameters.AddWithValue("$codeHash", codeHash);
        command.Parameters.AddWithValue("$createdAt", now.Fmt());
        command.Parameters.AddWithValue("$expiresAt", (now + CodeLifetime).Fmt());
        command.Parameters.AddWithValue("$remote", remoteAddress ?? (object)DBNull.Value);
    }

    /// <summary>
    /// The match ignores case. LIMIT 1 returns a single row, and RegisterAsync keeps one row per
    /// email by reusing its id.
    /// </summary>
    private static PendingRegistration? FindPendingByEmail(SqliteConnection connection, string email)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT * FROM pending_registrations
WHERE email = $email COLLATE NOCASE
LIMIT 1";
        command.Parameters.AddWithValue("$email", email);
        using var reader = command.ExecuteReader();
        return reader.Read() ? MapPending(reader) : null;
    }

    /// <summary>
    /// The username match ignores case, so names that differ only in case count as the same pending
    /// name in RegisterAsync.
    /// </summary>
    private static PendingRegistration? FindPendingByUsername(SqliteConnection connection, string username)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT * FROM pending_registrations
WHERE username = $username COLLATE NOCASE
LIMIT 1";
        command.Parameters.AddWithValue("$username", username);
        using var reader = command.ExecuteReader();
        return reader.Read() ? MapPending(reader) : null;
    }

    /// <summary>
    /// Columns are read by name, so the column order from SELECT * does not matter. The id is
    /// stored as GUID text and parsed back here.
    /// </summary>
    private static PendingRegistration MapPending(SqliteDataReader reader)
        => new(
            Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            reader.GetString(reader.GetOrdinal("username")),
            reader.GetString(reader.GetOrdinal("display_name")),
            reader.GetString(reader.GetOrdinal("email")),
            reader.GetString(reader.GetOrdinal("password_hash")),
            reader.GetString(reader.GetOrdinal("code_hash")),
            reader.GetDateTimeOffset("expires_at"),
            reader.GetInt32(reader.GetOrdinal("attempts")));

    /// <summary>
    /// Consumed tokens are skipped, and ordering by created_at DESC picks the newest remaining
    /// token for that purpose.
    /// </summary>
    private static AuthToken? FindToken(SqliteConnection connection, Guid userId, string purpose)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT * FROM auth_tokens
WHERE user_id = $userId AND purpose = $purpose AND consumed_at IS NULL
ORDER BY created_at DESC
LIMIT 1";
        command.Parameters.AddWithValue("$userId", userId.ToString());
        command.Parameters.AddWithValue("$purpose", purpose);
        using var reader = command.ExecuteReader();
        return reader.Read() ? MapToken(reader) : null;
    }

    private static AuthToken MapToken(SqliteDataReader reader)
        => new(
            Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            Guid.Parse(reader.GetString(reader.GetOrdinal("user_id"))),
            reader.GetString(reader.GetOrdinal("purpose")),
            reader.GetString(reader.GetOrdinal("email")),
            reader.GetString(reader.GetOrdinal("code_hash")),
            reader.GetDateTimeOffset("expires_at"),
            reader.GetInt32(reader.GetOrdinal("attempts")));

    /// <summary>
    /// Runs outside any transaction. It is used wherever a pending row can no longer lead to an
    /// account.
    /// </summary>
    private static void DeletePending(SqliteConnection connection, Guid id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM pending_registrations WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        command.ExecuteNonQuery();
    }

    private static void DeleteToken(SqliteConnection connection, Guid id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM auth_tokens WHERE id = $id";
        command.Parameters.AddWithValue("$id", id.ToString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Holds only the columns that verification needs. created_at, last_sent_at and remote_address
    /// are not mapped.
    /// </summary>
    private sealed record PendingRegistration(
        Guid Id, string Username, string DisplayName, string Email,
        string PasswordHash, string CodeHash, DateTimeOffset ExpiresAt, int Attempts);

    /// <summary>
    /// The token's address comes from the Email field, which is what ConfirmEmailLinkAsync passes
    /// to SetVerifiedEmailAsync.
    /// </summary>
    private sealed record AuthToken(
        Guid Id, Guid UserId, string Purpose, string Email,
        string CodeHash, DateTimeOffset ExpiresAt, int Attempts);
}
