/*
 * Reads and writes accounts in the users table: lookups by id, username or e-mail, listings and
 * usage figures, sign-in with the Argon2id hashes of PasswordHasher, account creation (CLI, open
 * Android sign-up and queued admin requests), password and profile changes, the verified e-mail
 * and the avatar file. Username and password rules live here (ValidateUsername, ValidatePassword)
 * so every flow applies the same ones. Every method opens its own connection.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;

namespace SyneVia.Core.Services;

/// <summary>
/// Keeps account rows in SQLite and maps them to User objects: lookups go through QuerySingle,
/// which binds a single $value parameter and maps the first row with ReadUser, while most writes go
/// through Execute; the password change instead runs two statements in one transaction. The
/// creation paths validate input, check for a taken username or e-mail, then call Insert, which
/// turns a SQLite constraint error into InvalidOperationException, so a clash that slips past the
/// check surfaces in the same way. Hashing and verification run through Task.Run. Failed sign-ins
/// are counted only in memory, in one dictionary guarded by one lock, so the counts are lost when
/// the instance is rebuilt.
/// </summary>
public sealed class UserService
{
    /// <summary>Quota given to limited accounts created without one: 10 GiB.</summary>
    public const long DefaultQuotaBytes = 10L * 1024 * 1024 * 1024;
    /// <summary>
    /// Upper size limit for SetAvatar, 5 × 1024 × 1024 = 5,242,880 bytes; the check there uses
    /// '&gt;', so a file of exactly this size is accepted.
    /// </summary>
    public const long MaxAvatarBytes = 5L * 1024 * 1024;

    /// <summary>Failed sign-ins allowed per address and username inside one window.</summary>
    private const int MaxFailedLogins = 10;
    /// <summary>
    /// The window starts at the first failure and later failures do not move it, so a lockout ends
    /// 15 minutes after the first wrong password, not the last.
    /// </summary>
    private static readonly TimeSpan FailedLoginWindow = TimeSpan.FromMinutes(15);
    /// <summary>
    /// The first class matches one character and {2,31} matches the rest, which gives the 3 to 32
    /// range: 'a.b' passes, while '.ab' (bad first character) and 'ab' (too short) fail. '@' is not
    /// allowed, which AuthenticateAsync relies on when it falls back to an e-mail lookup.
    /// </summary>
    private static readonly Regex UsernameRegex = new("^[A-Za-z0-9][A-Za-z0-9._-]{2,31}$", RegexOptions.Compiled);
    /// <summary>
    /// Only the full six-digit form is accepted: '#1a2B3c' passes, while '#abc' and 'abcdef' fail.
    /// </summary>
    private static readonly Regex ColorRegex = new("^#[0-9A-Fa-f]{6}$", RegexOptions.Compiled);

    private readonly Database _database;
    private readonly SettingsService _settings;
    private readonly ActivityService _activity;
    private readonly IrisPaths _paths;
    /// <summary>
    /// Serialises every read and write of _failedLogins, because Dictionary is not thread-safe and
    /// sign-ins can run at the same time.
    /// </summary>
    private readonly object _loginGate = new();
    /// <summary>
    /// Keyed by remote address, '|' and the trimmed name, holding the failure count and the start
    /// of its window. Case-insensitive keys let 'Alice' and 'alice' share one counter. An entry is
    /// removed on a successful sign-in, or when RetryAfter finds it expired.
    /// </summary>
    private readonly Dictionary<string, (int Count, DateTimeOffset Window)> _failedLogins =
        new(StringComparer.OrdinalIgnoreCase);

    public UserService(Database database, SettingsService settings, ActivityService activity, IrisPaths paths)
    {
        _database = database;
        _settings = settings;
        _activity = activity;
        _paths = paths;
    }

    /// <summary>3 to 32 characters: letters, digits, '.', '_' or '-', starting with a letter or digit.</summary>
    public static void ValidateUsername(string username)
    {
        // Blank input gets its own message here; the regex would reject it too, but only with the
        // format message.
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("El nombre de usuario es obligatorio.");
        if (!UsernameRegex.IsMatch(username))
            throw new ArgumentException(
                "El nombre de usuario debe tener entre 3 y 32 caracteres: letras, números, '.', '_' o '-'.");
    }

    /// <summary>
    /// ChangePasswordAsync catches the ArgumentException that comes out of here and rethrows it as
    /// InvalidOperationException.
    /// </summary>
    public static void ValidatePassword(string password, string? username, string? serverName)
        => PasswordPolicy.Validate(password, username, serverName);

    /// <summary>
    /// The id is matched as Guid.ToString() text, the same form that Insert writes.
    /// </summary>
    public User? GetById(Guid id)
        => QuerySingle("SELECT * FROM users WHERE id = $value LIMIT 1", id.ToString());

    /// <summary>
    /// A blank name returns null without a query. Input is trimmed and compared with NOCASE, so '
    /// Alice' finds the row 'alice'.
    /// </summary>
    public User? GetByUsername(string username)
        => string.IsNullOrWhiteSpace(username)
            ? null
            : QuerySingle("SELECT * FROM users WHERE username = $value COLLATE NOCASE LIMIT 1", username.Trim());

    /// <summary>
    /// Same rules as GetByUsername: blank input returns null, and the trimmed address is compared
    /// without regard to case.
    /// </summary>
    public User? GetByEmail(string email)
        => string.IsNullOrWhiteSpace(email)
            ? null
            : QuerySingle("SELECT * FROM users WHERE email = $value COLLATE NOCASE LIMIT 1", email.Trim());

    public List<User> GetUsers()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Sorted case-insensitively, so 'bob' and 'Bob' sit together instead of uppercase names
        // coming first.
        command.CommandText = "SELECT * FROM users ORDER BY username COLLATE NOCASE";
        using var reader = command.ExecuteReader();
        var users = new List<User>();
        while (reader.Read()) users.Add(ReadUser(reader));
        return users;
    }

    public int CountUsers()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM users";
        // COUNT(*) comes back as a 64-bit integer, so it is narrowed to int here.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>Every account with its used bytes, live file count and latest activity time.</summary>
    public List<UserSummary> GetUserSummaries()
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // used_bytes counts every file row, while file_count skips rows with deleted_at set. An
        // account whose only files are in the trash therefore shows file_count 0 with used_bytes
        // above 0. MAX over no activity rows gives NULL, which is read below as a null time.
        command.CommandText = """
            SELECT u.*,
                   (SELECT COALESCE(SUM(f.size), 0) FROM files f WHERE f.user_id = u.id) AS used_bytes,
                   (SELECT COUNT(*) FROM files f WHERE f.user_id = u.id AND f.deleted_at IS NULL) AS file_count,
                   (SELECT MAX(a.created_at) FROM activity a WHERE a.user_id = u.id) AS last_activity_at
            FROM users u
            ORDER BY u.username COLLATE NOCASE
            """;
        using var reader = command.ExecuteReader();
        var result = new List<UserSummary>();
        while (reader.Read())
        {
            result.Add(new UserSummary(
                ReadUser(reader),
                reader.GetInt64("used_bytes"),
                Convert.ToInt32(reader.GetInt64("file_count")),
                reader.GetNullableDateTimeOffset("last_activity_at")));
        }
        return result;
    }

    /// <summary>
    /// Bytes the account occupies on disk: every file row, including those in the trash, since
    /// trashed files still take space until purged.
    /// </summary>
    public long GetUsedBytes(Guid userId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // COALESCE turns the NULL that SUM gives for an account with no files into 0, so
        // Convert.ToInt64 never receives DBNull.
        command.CommandText = "SELECT COALESCE(SUM(size), 0) FROM files WHERE user_id = $id";
        command.Parameters.AddWithValue("$id", userId.ToString());
        return Convert.ToInt64(command.ExecuteScalar());
    }

    public void EnsureUserDirectories(Guid userId) => _paths.EnsureUserDirectories(userId);

    public Task UpdateLastLoginAsync(Guid userId, DateTimeOffset at)
    {
        // The write runs synchronously; the method only returns a completed Task.
        Execute("UPDATE users SET last_login_at = $at WHERE id = $id",
            ("$at", at.Fmt()), ("$id", userId.ToString()));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Checks a username (or e-mail) and password. Failure codes: invalid_credentials,
    /// account_pending, account_blocked and rate_limited (after MaxFailedLogins wrong passwords
    /// from one address for one name within FailedLoginWindow). Success stamps last_login_at.
    /// </summary>
    public async Task<AuthResult> AuthenticateAsync(string username, string password, string? remoteAddress)
    {
        // Trimming happens before the key is built, so ' alice' and 'alice' share one failure
        // counter.
        username = (username ?? string.Empty).Trim();
        // With a null address the key becomes '|' plus the name, so every request without an
        // address shares one counter per name.
        var key = (remoteAddress ?? string.Empty) + "|" + username;
        // The lockout is checked before any database lookup or hashing, so a locked key costs
        // neither.
        var retry = RetryAfter(key);
        if (retry > 0)
            return AuthResult.Fail("Demasiados intentos. Espera unos minutos.", "rate_limited", retry);

        // The e-mail lookup runs only when no username matched and the input contains '@', which a
        // valid username cannot contain.
        var user = GetByUsername(username) ?? (username.Contains('@') ? GetByEmail(username) : null);
        // A missing user short-circuits the check, so Verify runs only for an existing account.
        var valid = user is not null
            && await Task.Run(() => PasswordHasher.Verify(password ?? string.Empty, user.PasswordHash)).ConfigureAwait(false);
        if (!valid)
        {
            // Unknown names count as failures too, so repeated guesses at names also hit the
            // limit.
            RegisterFailure(key);
            return AuthResult.Fail("Usuario o contraseña incorrectos.", "invalid_credentials");
        }

        // The counter is cleared as soon as the password is right, even when the status checks
        // below then refuse the sign-in.
        lock (_loginGate) _failedLogins.Remove(key);
        // Status is checked only after the password, so it does not reveal which accounts exist.
        if (user!.IsPending)
            return AuthResult.Fail("Tu cuenta está pendiente de aprobación por el administrador.", "account_pending");
        // An account with is_active off gets the same account_blocked code as a blocked one.
        if (user.IsBlocked || !user.IsActive)
            return AuthResult.Fail("Esta cuenta está bloqueada.", "account_blocked");

        var now = DateTimeOffset.UtcNow;
        // The in-memory user gets the same timestamp that was written, so the row is not read
        // again.
        await UpdateLastLoginAsync(user.Id, now).ConfigureAwait(false);
        user.LastLoginAt = now;
        return AuthResult.Ok(user);
    }

    /// <summary>
    /// Creates an account from a plain password. A null or non-positive quota gets
    /// DefaultQuotaBytes; a blank display name falls back to the names, then the username.
    /// autoApproved accounts count as having a completed profile; others confirm it later.
    /// Throws ArgumentException for invalid input and InvalidOperationException when the username
    /// or e-mail is taken.
    /// </summary>
    public async Task<User> CreateUserAsync(
        string username, string displayName, string password, UserRole role, long? quotaBytes,
        string? remoteAddress, string? email = null, string? firstName = null, string? lastName = null,
        string status = "active", bool autoApproved = true)
    {
        username = (username ?? string.Empty).Trim();
        ValidateUsername(username);
        // The password is checked against the trimmed username and the current server name, before
        // any lookup.
        ValidatePassword(password, username, _settings.ServerName);
        // Only these three values pass; anything else, including different casing, is rejected.
        if (status is not ("active" or "pending" or "blocked"))
            throw new ArgumentException("El estado de la cuenta no es válido.");
        string? normalizedEmail = null;
        // The e-mail is optional: a blank one leaves normalizedEmail null. Otherwise the
        // normalised form from IsValid is used both for the uniqueness check and for storage.
        if (!string.IsNullOrWhiteSpace(email) && !EmailAddress.IsValid(email, out normalizedEmail))
            throw new ArgumentException("El correo electrónico no es válido.");
        // Unlike UpdateOwnProfileAsync, empty names are allowed here, and long ones are cut to 64
        // characters instead of being rejected.
        firstName = Limit(firstName?.Trim() ?? string.Empty, 64);
        lastName = Limit(lastName?.Trim() ?? string.Empty, 64);
        displayName = MakeDisplayName(displayName, firstName, lastName, username);

        // These checks give a specific message; a clash that appears between the check and the
        // insert still comes back from Insert as InvalidOperationException.
        if (GetByUsername(username) is not null)
            throw new InvalidOperationException("Ese nombre de usuario ya está en uso.");
        if (normalizedEmail is not null && GetByEmail(normalizedEmail) is not null)
            throw new InvalidOperationException("Ya existe una cuenta con ese correo.");

        // Hashing happens only after every check has passed, so rejected input never pays its
        // cost.
        var hash = await Task.Run(() => PasswordHasher.Hash(password)).ConfigureAwait(false);
        var id = Guid.NewGuid();
        var now = DateTimeOffset.UtcNow;
        // 'is > 0' sends null, 0 and -5 to DefaultQuotaBytes, while 2 GiB is kept. Verification is
        // required only when an e-mail was given and the setting is on. profile_completed_at is
        // set to now only for autoApproved accounts.
        Insert(id, username, displayName, hash, role, quotaBytes is > 0 ? quotaBytes.Value : DefaultQuotaBytes,
            false, false, status, now, normalizedEmail,
            normalizedEmail is not null && _settings.EmailVerificationEnabled,
            firstName, lastName, autoApproved ? now : null);

        // Folders are created only when storage is configured; the account row exists either way.
        if (_paths.HasStorage) EnsureUserDirectories(id);
        _activity.Log(id, "user.create",
            $"Cuenta '{username}' creada ({(role == UserRole.Admin ? "admin" : "user")}, {status}).", remoteAddress,
            component: "users", operation: "create");
        // The account is read back so the caller gets the row exactly as stored.
        return GetById(id) ?? throw new InvalidOperationException("No se pudo cargar la cuenta recién creada.");
    }

    /// <summary>
    /// Worker side of a queued admin request: the account takes the request id and the stored
    /// Argon2id hash, and must change that initial password on first use. Throws
    /// UnauthorizedAccessException when the admin is no longer active and InvalidOperationException
    /// when the username is taken.
    /// </summary>
    public Task<User> CreateUserByAdminFromRequestAsync(
        Guid adminId, Guid requestId, string username, string displayName, string passwordHash,
        UserRole role, long quotaBytes, bool quotaUnlimited, string? remoteAddress, string? correlationId)
    {
        var admin = GetById(adminId);
        // The admin must exist, hold the admin role and be active; any other case is refused
        // before the request is looked at.
        if (admin is null || !admin.IsAdmin || !admin.IsActive)
            throw new UnauthorizedAccessException("Solo un administrador activo puede crear cuentas.");
        username = (username ?? string.Empty).Trim();
        ValidateUsername(username);
        // The hash is accepted as given; the only check is its '$argon2id$' prefix, so a plain
        // password or another algorithm is rejected.
        if (string.IsNullOrWhiteSpace(passwordHash) || !passwordHash.StartsWith("$argon2id$", StringComparison.Ordinal))
            throw new ArgumentException("La credencial de la solicitud no es válida.");
        if (GetByUsername(username) is not null)
            throw new InvalidOperationException("Ya existe un usuario con ese nombre.");

        var now = DateTimeOffset.UtcNow;
        // The request id becomes the account id. An unlimited quota is stored as 0; otherwise the
        // same default rule as CreateUserAsync applies. must_change_password is set, and no e-mail
        // or names are stored.
        Insert(requestId, username, MakeDisplayName(displayName, string.Empty, string.Empty, username),
            passwordHash, role, quotaUnlimited ? 0 : (quotaBytes > 0 ? quotaBytes : DefaultQuotaBytes),
            quotaUnlimited, true, "active", now, null, false, string.Empty, string.Empty, now);

        if (_paths.HasStorage) EnsureUserDirectories(requestId);
        _activity.Log(admin.Id, "user.create", $"Cuenta '{username}' creada por '{admin.Username}'.", remoteAddress,
            component: "users", operation: "create", correlationId: correlationId);
        // All the work is synchronous, so the result is wrapped with Task.FromResult.
        return Task.FromResult(GetById(requestId)
            ?? throw new InvalidOperationException("No se pudo cargar la cuenta recién creada."));
    }

    /// <summary>
    /// Replaces the password after checking the current one (InvalidOperationException when wrong,
    /// unchanged or when the new one breaks the rules). Clears
    /// must_change_password and ends every session of the user except keepSessionId.
    /// </summary>
    public async Task ChangePasswordAsync(
        Guid userId, string currentPassword, string newPassword, string? remoteAddress, Guid? keepSessionId = null)
    {
        var user = GetById(userId) ?? throw new InvalidOperationException("La cuenta no existe.");
        // The current password is verified before anything else, so a wrong one is rejected before
        // the new one's rules are applied.
        if (!await Task.Run(() => PasswordHasher.Verify(currentPassword ?? string.Empty, user.PasswordHash)).ConfigureAwait(false))
            throw new InvalidOperationException("La contraseña actual no es correcta.");
        // The comparison is ordinal, so a new password that differs only in letter case counts as
        // different.
        if (string.Equals(currentPassword, newPassword, StringComparison.Ordinal))
            throw new InvalidOperationException("La nueva contraseña debe ser distinta de la actual.");
        // Rules errors are rethrown as InvalidOperationException, so callers handle every refusal
        // of this method as one exception type.
        try { ValidatePassword(newPassword, user.Username, _settings.ServerName); }
        catch (ArgumentException ex) { throw new InvalidOperationException(ex.Message, ex); }
        // Hashing finishes before the connection opens, which keeps the transaction short.
        var hash = await Task.Run(() => PasswordHasher.Hash(newPassword)).ConfigureAwait(false);

        // The password update and the session deletion commit together; if either statement
        // throws, the transaction is disposed without Commit and both are rolled back.
        using (var connection = _database.Open())
        using (var transaction = connection.BeginTransaction())
        {
            using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = "UPDATE users SET password_hash = $hash, must_change_password = 0 WHERE id = $id";
                update.Parameters.AddWithValue("$hash", hash);
                update.Parameters.AddWithValue("$id", userId.ToString());
                update.ExecuteNonQuery();
            }
            using (var sessions = connection.CreateCommand())
            {
                sessions.Transaction = transaction;
                sessions.CommandText = "DELETE FROM sessions WHERE user_id = $id AND id <> $keep";
                sessions.Parameters.AddWithValue("$id", userId.ToString());
                // Without keepSessionId the bound value is an empty string, so every session whose
                // id is not empty is deleted.
                sessions.Parameters.AddWithValue("$keep", keepSessionId?.ToString() ?? string.Empty);
                sessions.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        // Logged only after the commit, so a rolled-back change leaves no entry.
        _activity.Log(userId, "account.password", "Contraseña cambiada.", remoteAddress);
    }

    /// <summary>
    /// Saves the user's own username, names, bio and colour and marks the profile as completed.
    /// A null bio or colour keeps the stored value. Throws ArgumentException for invalid values and
    /// InvalidOperationException when the username belongs to someone else.
    /// </summary>
    public Task UpdateOwnProfileAsync(
        Guid userId, string username, string firstName, string lastName, string? remoteAddress,
        string? bio = null, string? profileColor = null)
    {
        var user = GetById(userId) ?? throw new InvalidOperationException("La cuenta no existe.");
        username = (username ?? string.Empty).Trim();
        ValidateUsername(username);
        firstName = (firstName ?? string.Empty).Trim();
        lastName = (lastName ?? string.Empty).Trim();
        // Unlike account creation, both names are required here and must be 1 to 64 characters
        // after trimming; longer ones are rejected rather than cut.
        if (firstName.Length is 0 or > 64 || lastName.Length is 0 or > 64)
            throw new ArgumentException("El nombre y los apellidos son obligatorios y no pueden superar 64 caracteres.");
        // A null bio keeps the stored one, while an empty string clears it.
        bio = bio?.Trim() ?? user.Bio;
        if (bio.Length > 500)
            throw new ArgumentException("La biografía no puede superar 500 caracteres.");
        // An empty colour is allowed and skips the format check, which clears the colour.
        profileColor = profileColor?.Trim() ?? user.ProfileColor;
        if (profileColor.Length > 0 && !ColorRegex.IsMatch(profileColor))
            throw new ArgumentException("El color de perfil debe tener el formato #RRGGBB.");
        var owner = GetByUsername(username);
        // The user's own row is found when the name stays the same or only changes case, so that
        // case is not treated as taken.
        if (owner is not null && owner.Id != userId)
            throw new InvalidOperationException("Ese nombre de usuario ya está en uso.");

        try
        {
            // The display name is rebuilt from the names ('A' and 'B' give 'A B'), replacing any
            // earlier one. COALESCE keeps the first completion time on later edits.
            Execute("""
                UPDATE users
                SET username = $username, first_name = $first, last_name = $last, display_name = $display,
                    bio = $bio, profile_color = $color,
                    profile_completed_at = COALESCE(profile_completed_at, $now)
                WHERE id = $id
                """,
                ("$username", username), ("$first", firstName), ("$last", lastName),
                ("$display", Limit($"{firstName} {lastName}", 64)), ("$bio", bio), ("$color", profileColor),
                ("$now", DateTimeOffset.UtcNow.Fmt()), ("$id", userId.ToString()));
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // Code 19 is SQLite's constraint error; here it means another account took the name
            // after the check above.
            throw new InvalidOperationException("Ese nombre de usuario ya está en uso.");
        }

        _activity.Log(userId, "account.profile", "Perfil actualizado.", remoteAddress);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stores a proven address as the account's verified e-mail. Throws InvalidOperationException
    /// when another account already uses it.
    /// </summary>
    public Task SetVerifiedEmailAsync(Guid userId, string email, string? remoteAddress)
    {
        // The address is validated and normalised first, and the normalised form is used for the
        // owner check and for storage.
        if (!EmailAddress.IsValid(email, out var normalized))
            throw new ArgumentException("El correo electrónico no es válido.");
        var owner = GetByEmail(normalized);
        if (owner is not null && owner.Id != userId)
            throw new InvalidOperationException("Ya existe una cuenta con ese correo.");
        try
        {
            // Storing the address also clears email_verification_required, so the
            // pending-verification flag set at creation is lifted here.
            Execute("""
                UPDATE users SET email = $email, email_verified_at = $now, email_verification_required = 0
                WHERE id = $id
                """,
                ("$email", normalized), ("$now", DateTimeOffset.UtcNow.Fmt()), ("$id", userId.ToString()));
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            throw new InvalidOperationException("Ya existe una cuenta con ese correo.");
        }

        // Only the masked address goes into the activity log.
        _activity.Log(userId, "auth.email_verified",
            $"Correo '{EmailAddress.Mask(normalized)}' verificado y vinculado.", remoteAddress);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies a JPEG, PNG or WebP file (at most 5 MiB) into the avatars folder as the user's
    /// picture, or removes the picture when sourcePath is null. The caller may delete the source
    /// afterwards. Invalid files throw InvalidOperationException.
    /// </summary>
    public void SetAvatar(Guid userId, string? sourcePath)
    {
        // The current row is loaded first so that the previous avatar file is known for the
        // clean-up at the end.
        var user = GetById(userId) ?? throw new InvalidOperationException("La cuenta no existe.");
        string? fileName = null;
        if (sourcePath is not null)
        {
            var info = new FileInfo(sourcePath);
            var extension = info.Extension.ToLowerInvariant();
            // Exists is tested first; FileInfo.Length throws for a missing file, so the order of
            // these conditions matters.
            if (!info.Exists || info.Length == 0)
                throw new InvalidOperationException("No se encontró la imagen.");
            if (info.Length > MaxAvatarBytes)
                throw new InvalidOperationException("La foto de perfil no puede superar los 5 MB.");
            if (extension is not (".jpg" or ".jpeg" or ".png" or ".webp"))
                throw new InvalidOperationException("La foto de perfil debe ser JPEG, PNG o WebP.");
            Directory.CreateDirectory(_paths.AvatarsDirectory);
            // The name is the user id in 'N' form (32 hex digits, no hyphens) plus the lowercased
            // extension, so each user has at most one file per extension and a new '.png' replaces
            // the old '.png'.
            fileName = $"{userId:N}{extension}";
            // The file is copied, not moved, which lets the caller delete the source afterwards.
            File.Copy(sourcePath, Path.Combine(_paths.AvatarsDirectory, fileName), overwrite: true);
        }

        // A null file name is written as DBNull, which clears the picture.
        Execute("UPDATE users SET avatar_file = $file WHERE id = $id",
            ("$file", (object?)fileName ?? DBNull.Value), ("$id", userId.ToString()));

        // The previous picture is removed unless the new one overwrote the same file.
        if (!string.IsNullOrWhiteSpace(user.AvatarFile)
            && !string.Equals(Path.GetFileName(user.AvatarFile), fileName, StringComparison.OrdinalIgnoreCase))
        {
            // Example: an old '.jpg' replaced by a '.png' has its file deleted, while a new '.png'
            // over an old '.png' keeps the file it just overwrote. IOException is ignored, so the
            // stored change stands even if the old file stays on disk.
            try { File.Delete(_paths.GetAvatarPath(user.AvatarFile)); } catch (IOException) { }
        }
    }

    /// <summary>Maps a users row read with SELECT * (or u.* plus extra columns).</summary>
    private static User ReadUser(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString("id")),
        Username = reader.GetString("username"),
        DisplayName = reader.GetString("display_name"),
        PasswordHash = reader.GetString("password_hash"),
        Role = reader.GetString("role").Equals("admin", StringComparison.OrdinalIgnoreCase)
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

    /// <summary>
    /// Only the first row is mapped; callers add LIMIT 1 to their SQL.
    /// </summary>
    private User? QuerySingle(string sql, string value)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$value", value);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadUser(reader) : null;
    }

    /// <summary>
    /// Each call opens its own connection and runs one statement. Callers bind nulls as
    /// DBNull.Value, as the e-mail, avatar and profile-completion values show.
    /// </summary>
    private void Execute(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        command.ExecuteNonQuery();
    }

    /// <summary>A constraint violation (taken username or e-mail) becomes InvalidOperationException.</summary>
    private void Insert(
        Guid id, string username, string displayName, string passwordHash, UserRole role, long quotaBytes,
        bool quotaUnlimited, bool mustChangePassword, string status, DateTimeOffset now, string? email,
        bool emailVerificationRequired, string firstName, string lastName, DateTimeOffset? profileCompletedAt)
    {
        // is_active = 1, upload_suspended = 0 and email_verified_at = NULL are fixed in the SQL,
        // so every new account starts active, with uploads allowed and its e-mail unverified.
        try
        {
            Execute("""
                INSERT INTO users(id, username, display_name, password_hash, role, is_active, quota_bytes,
                    quota_unlimited, upload_suspended, must_change_password, created_at, email,
                    email_verified_at, email_verification_required, first_name, last_name, status,
                    profile_completed_at)
                VALUES ($id, $username, $display, $hash, $role, 1, $quota, $unlimited, 0, $mustChange,
                    $createdAt, $email, NULL, $verificationRequired, $first, $last, $status, $profileCompleted)
                """,
                ("$id", id.ToString()), ("$username", username), ("$display", displayName), ("$hash", passwordHash),
                ("$role", role == UserRole.Admin ? "admin" : "user"), ("$quota", quotaBytes),
                ("$unlimited", quotaUnlimited ? 1 : 0), ("$mustChange", mustChangePassword ? 1 : 0),
                ("$createdAt", now.Fmt()), ("$email", (object?)email ?? DBNull.Value),
                ("$verificationRequired", emailVerificationRequired ? 1 : 0), ("$first", firstName),
                ("$last", lastName), ("$status", status),
                ("$profileCompleted", (object?)profileCompletedAt?.Fmt() ?? DBNull.Value));
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            // Code 19 does not say which column clashed, so the message names both the username
            // and the e-mail.
            throw new InvalidOperationException("Ese usuario o correo ya está en uso.");
        }
    }

    private static string MakeDisplayName(string? displayName, string firstName, string lastName, string username)
    {
        // Example: a display name of ' ' with first 'A' and an empty last name gives 'A'; if both
        // names are empty as well, the username is used.
        var name = displayName?.Trim() ?? string.Empty;
        if (name.Length == 0) name = $"{firstName} {lastName}".Trim();
        if (name.Length == 0) name = username;
        return Limit(name, 64);
    }

    /// <summary>
    /// Keeps the first max characters: a 70-character value becomes 64, and shorter values are
    /// returned unchanged.
    /// </summary>
    private static string Limit(string value, int max) => value.Length <= max ? value : value[..max];

    /// <summary>Seconds left while the key is over the failure limit, otherwise 0.</summary>
    private int RetryAfter(string key)
    {
        // Expired entries are removed here, when their key is next checked.
        lock (_loginGate)
        {
            if (!_failedLogins.TryGetValue(key, out var entry)) return 0;
            var elapsed = DateTimeOffset.UtcNow - entry.Window;
            if (elapsed > FailedLoginWindow)
            {
                _failedLogins.Remove(key);
                return 0;
            }
            // Example: the tenth failure at t and a check at t+5 minutes gives (15 − 5) × 60 = 600
            // seconds. The int cast drops fractions, so Math.Max keeps the answer at 1 or more
            // while still locked.
            return entry.Count >= MaxFailedLogins ? Math.Max(1, (int)(FailedLoginWindow - elapsed).TotalSeconds) : 0;
        }
    }

    private void RegisterFailure(string key)
    {
        lock (_loginGate)
        {
            var now = DateTimeOffset.UtcNow;
            // Within the window the count goes up and the start time stays; otherwise the count
            // restarts at (1, now). Locked keys return before reaching here, so the count stops at
            // MaxFailedLogins.
            _failedLogins[key] = _failedLogins.TryGetValue(key, out var entry) && now - entry.Window <= FailedLoginWindow
                ? (entry.Count + 1, entry.Window)
                : (1, now);
        }
    }
}
