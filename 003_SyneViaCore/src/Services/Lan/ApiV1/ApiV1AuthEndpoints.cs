/*
 * Serves the version-1 account endpoints of the LAN API: registration, login, token refresh,
 * logout, profile, password, avatar, and listing or revoking sessions. Each handler reads a JSON
 * body or the caller's Bearer identity and checks input locally. It then hands the real work to
 * the user, session, invitation and activity services and rebuilds the response from a fresh read
 * of the stored user. Failures are thrown as ApiV1Exception with an HTTP status, a machine code
 * and a Spanish message. Rate-limit refusals are written directly, after which the handler just
 * returns. Besides the injected services, the only state kept here is the rate limiter shared by
 * all handlers.
 */
using SyneVia.Core.Models;
using SyneVia.Core.Services.Lan.ApiV1;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed class ApiV1AuthEndpoints
{
    private readonly SettingsService _settings;
    private readonly UserService _users;
    private readonly SessionService _sessions;
    private readonly ActivityService _activity;
    /// <summary>
    /// When null, an invitation code can never succeed: RegisterAsync answers 403
    /// invitation_invalid for any code.
    /// </summary>
    private readonly InvitationService? _invitations;
    /// <summary>
    /// When null, TransferPolicy reports a limit of 0.
    /// </summary>
    private readonly TransferLimitService? _transferLimits;
    /// <summary>
    /// One limiter per instance, keyed in TryAcquireAsync by bucket name and client address.
    /// </summary>
    private readonly ApiV1RateLimiter _rateLimiter = new();

    public ApiV1AuthEndpoints(
        SettingsService settings,
        UserService users,
        SessionService sessions,
        ActivityService activity,
        InvitationService? invitations = null,
        TransferLimitService? transferLimits = null)
    {
        _settings = settings;
        _users = users;
        _sessions = sessions;
        _activity = activity;
        _invitations = invitations;
        _transferLimits = transferLimits;
    }

    /// <summary>
    /// Wires twelve routes to the handlers below; the two avatar routes sit outside the /auth
    /// prefix.
    /// </summary>
    public void Map(WebApplication app)
    {
        app.MapPost("/api/v1/auth/register", RegisterAsync);
        app.MapPost("/api/v1/auth/login", LoginAsync);
        app.MapPost("/api/v1/auth/refresh", RefreshAsync);
        app.MapPost("/api/v1/auth/logout", LogoutAsync);
        app.MapGet("/api/v1/auth/me", MeAsync);
        app.MapPut("/api/v1/auth/profile", ProfileAsync);
        app.MapPost("/api/v1/auth/password", PasswordAsync);
        app.MapPut("/api/v1/avatar", PutAvatarAsync);
        app.MapDelete("/api/v1/avatar", DeleteAvatarAsync);
        app.MapGet("/api/v1/auth/sessions", SessionsAsync);
        app.MapDelete("/api/v1/auth/sessions/{id}", DeleteSessionAsync);
        app.MapDelete("/api/v1/auth/sessions", DeleteAllSessionsAsync);
    }

    private async Task RegisterAsync(HttpContext context)
    {
        // At most 5 registrations per client address per one-minute window; on refusal the 429 is
        // already written, so the handler only returns.
        if (!await TryAcquireAsync(context, "auth.register", ApiV1Constants.RegisterRateLimitPerMinute)) return;
        var request = ApiV1Json.ReadJson<ApiV1RegisterRequest>(context);
        // Missing fields become empty strings, so the validators below reject them with their own
        // messages instead of failing on null.
        var username = request.Username?.Trim() ?? string.Empty;
        var password = request.Password ?? string.Empty;
        var firstName = request.FirstName?.Trim() ?? string.Empty;
        var lastName = request.LastName?.Trim() ?? string.Empty;
        try
        {
            UserService.ValidateUsername(username);
            // Validation errors from UserService become 400 validation_error, passing the
            // service's message through.
            UserService.ValidatePassword(password, username, _settings.ServerName);
        }
        catch (ArgumentException ex)
        {
            throw new ApiV1Exception(400, "validation_error", ex.Message);
        }

        // At registration the names may be empty, but after trimming each is capped at 64
        // characters.
        if (firstName.Length > 64 || lastName.Length > 64)
        {
            throw new ApiV1Exception(400, "validation_error",
                "El nombre y los apellidos no pueden superar 64 caracteres.");
        }

        if (string.IsNullOrWhiteSpace(request.Email))
        {
            throw new ApiV1Exception(400, "validation_error",
                "El correo electrónico es obligatorio.");
        }
        // The trimmed length is checked before parsing; IsValid hands back the parsed address in
        // email, and that value is what later calls use, not the raw field.
        if (request.Email.Trim().Length > 254
            || !Security.EmailAddress.IsValid(request.Email, out var email))
        {
            throw new ApiV1Exception(400, "validation_error",
                "El correo electrónico no es válido.");
        }

        // The device is checked on both routes, even though only the invitation route creates a
        // session here.
        var device = RequireDevice(request.Device);
        var remote = LanHttp.GetRemoteAddress(context);

        // Ruta INVITADO: con código de invitación, la cuenta queda activa al
        // instante y devuelve sesión (mismo contrato que el login).
        if (!string.IsNullOrWhiteSpace(request.InviteCode))
        {
            if (_invitations is null)
                throw new ApiV1Exception(403, "invitation_invalid",
                    "La invitación no es válida, ha caducado o ya se ha utilizado.");

            // The invitation service creates the account and reports failure through AuthResult
            // instead of throwing; InvitationException turns that result into the HTTP error.
            var auth = await _invitations.RegisterAsync(
                request.InviteCode, username, password, email, firstName, lastName, remote)
                .ConfigureAwait(false);
            if (!auth.Success || auth.User is null)
                throw InvitationException(auth);

            // The session is created after the account exists; reaching the device limit here
            // gives 409 device_limit_reached.
            var created = CreateAndroidSession(auth.User.Id, device, remote);
            // Re-reads the stored user so the response shows current data, falling back to the
            // object the service returned.
            var registered = _users.GetById(auth.User.Id) ?? auth.User;
            await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status201Created,
                new ApiV1AuthResponse(
                    "Bearer",
                    created.AccessToken,
                    created.AccessExpiresAt.UtcDateTime,
                    created.RefreshToken,
                    created.RefreshExpiresAt.UtcDateTime,
                    ApiV1Mapping.MapUser(registered, _users.GetUsedBytes(registered.Id)),
                    ApiV1Mapping.MapServer(_settings))).ConfigureAwait(false);
            return;
        }

        // Ruta SOLICITUD: registro abierto. Cuenta pendiente de aprobación por
        // el propietario.
        if (_users.GetByUsername(username) is not null)
        {
            // Username is checked before email, so a request that clashes on both gets
            // username_taken.
            throw new ApiV1Exception(409, "username_taken", "Ese nombre de usuario ya está en uso.");
        }
        if (_users.GetByEmail(email) is not null)
        {
            throw new ApiV1Exception(409, "email_taken", "Ya existe una cuenta con ese correo.");
        }

        User user;
        try
        {
            // Open sign-up creates a User-role account with status "pending" and autoApproved
            // false; no session is issued, and the client gets 202 with status "pending".
            user = await _users.CreateUserAsync(
                username,
                string.Empty,
                password,
                UserRole.User,
                null,
                remote,
                email,
                firstName,
                lastName,
                status: "pending",
                autoApproved: false).ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            throw new ApiV1Exception(400, "validation_error", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            // A conflict raised during creation becomes 409 already_exists rather than the
            // specific username or email codes.
            throw new ApiV1Exception(409, "already_exists", ex.Message);
        }

        _activity.Log(user.Id, "auth.register_pending",
            "Solicitud de acceso Android pendiente de aprobación.", remote);
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status202Accepted,
            new ApiV1RegisterPendingResponse(
                "pending",
                "Solicitud enviada. El propietario del servidor debe aprobar tu cuenta."))
            .ConfigureAwait(false);
    }

    private static ApiV1Exception InvitationException(AuthResult auth)
    {
        // username_taken, email_taken or already_exists give 409; validation_error gives 400; any
        // other code, including null, gives 403. A null code is sent as invitation_invalid with
        // the generic message.
        var status = auth.Code switch
        {
            "username_taken" or "email_taken" or "already_exists" => StatusCodes.Status409Conflict,
            "validation_error" => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status403Forbidden,
        };
        return new ApiV1Exception(status,
            auth.Code ?? "invitation_invalid",
            auth.Error ?? "La invitación no es válida, ha caducado o ya se ha utilizado.");
    }

    private async Task LoginAsync(HttpContext context)
    {
        // 10 logins per address per minute; for example, the eleventh attempt from one address
        // within the window gets 429 with the limiter's retry-after.
        if (!await TryAcquireAsync(context, "auth.login", ApiV1Constants.LoginRateLimitPerMinute)) return;
        var request = ApiV1Json.ReadJson<ApiV1LoginRequest>(context);
        var username = request.Username?.Trim() ?? string.Empty;
        var password = request.Password ?? string.Empty;
        // A 65-character username or a 257-character password is rejected with 400 before
        // AuthenticateAsync is called.
        if (username.Length is 0 or > 64 || password.Length is 0 or > 256)
        {
            throw new ApiV1Exception(400, "validation_error", "Introduce usuario y contrasena validos.");
        }
        var device = request.Device;
        // Same rule as RequireDevice: a non-blank id of at most 128 characters after trimming.
        if (device is null || string.IsNullOrWhiteSpace(device.Id) || device.Id.Trim().Length > 128)
        {
            throw new ApiV1Exception(400, "validation_error",
                "El identificador del dispositivo es obligatorio.",
                new[] { "device.id debe ser un identificador estable del dispositivo." });
        }

        var remote = LanHttp.GetRemoteAddress(context);
        var auth = await _users.AuthenticateAsync(username, password, remote).ConfigureAwait(false);
        if (!auth.Success)
        {
            // rate_limited maps to 429 and forwards RetryAfterSeconds; account_pending or
            // account_blocked map to 403; anything else maps to 401, with invalid_credentials when
            // the code is null.
            var status = auth.Code switch
            {
                "rate_limited" => StatusCodes.Status429TooManyRequests,
                "account_pending" or "account_blocked" => StatusCodes.Status403Forbidden,
                _ => StatusCodes.Status401Unauthorized,
            };
            throw new ApiV1Exception(status, auth.Code ?? "invalid_credentials",
                auth.Error ?? "Usuario o contrasena incorrectos.", retryAfterSeconds: auth.RetryAfterSeconds);
        }

        CreatedDeviceSession created;
        try
        {
            // After Success, auth.User is taken as non-null. Blank fields get defaults: name
            // "Dispositivo Android", platform "android", and an empty app version.
            created = _sessions.CreateDeviceSession(auth.User!.Id, remote, new DeviceSessionInfo
            {
                Id = device.Id.Trim(),
                Name = device.Name?.Trim() ?? "Dispositivo Android",
                Platform = string.IsNullOrWhiteSpace(device.Platform) ? "android" : device.Platform.Trim(),
                AppVersion = device.AppVersion?.Trim() ?? string.Empty
            });
        }
        catch (DeviceLimitException ex)
        {
            // The activeSessions count from the exception is sent as error details alongside 409
            // device_limit_reached.
            throw new ApiV1Exception(StatusCodes.Status409Conflict, "device_limit_reached",
                "Se alcanzo el limite de sesiones Android activas.", new { activeSessions = ex.ActiveSessions });
        }

        var user = _users.GetById(auth.User.Id) ?? auth.User;
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1AuthResponse(
            "Bearer",
            created.AccessToken,
            created.AccessExpiresAt.UtcDateTime,
            created.RefreshToken,
            created.RefreshExpiresAt.UtcDateTime,
            ApiV1Mapping.MapUser(user, _users.GetUsedBytes(user.Id)),
            ApiV1Mapping.MapServer(_settings))).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a new normalized DTO: trimmed id, name defaulting to "Dispositivo Android", platform
    /// "android" when blank, and an empty app version when missing. The input object is left as it
    /// was.
    /// </summary>
    private static ApiV1DeviceDto RequireDevice(ApiV1DeviceDto? device)
    {
        if (device is null || string.IsNullOrWhiteSpace(device.Id) || device.Id.Trim().Length > 128)
        {
            throw new ApiV1Exception(400, "validation_error",
                "El identificador del dispositivo es obligatorio.",
                new[] { "device.id debe ser un identificador estable del dispositivo." });
        }
        return new ApiV1DeviceDto(
            device.Id.Trim(),
            device.Name?.Trim() ?? "Dispositivo Android",
            string.IsNullOrWhiteSpace(device.Platform) ? "android" : device.Platform.Trim(),
            device.AppVersion?.Trim() ?? string.Empty);
    }

    /// <summary>
    /// Expects a device already normalized by RequireDevice and applies the same 409
    /// device_limit_reached translation as LoginAsync.
    /// </summary>
    private CreatedDeviceSession CreateAndroidSession(Guid userId, ApiV1DeviceDto device, string remote)
    {
        try
        {
            return _sessions.CreateDeviceSession(userId, remote, new DeviceSessionInfo
            {
                Id = device.Id,
                Name = device.Name,
                Platform = device.Platform,
                AppVersion = device.AppVersion
            });
        }
        catch (DeviceLimitException ex)
        {
            throw new ApiV1Exception(StatusCodes.Status409Conflict, "device_limit_reached",
                "Se alcanzo el limite de sesiones Android activas.", new { activeSessions = ex.ActiveSessions });
        }
    }

    private async Task RefreshAsync(HttpContext context)
    {
        // 30 refreshes per address per minute.
        if (!await TryAcquireAsync(context, "auth.refresh", ApiV1Constants.RefreshRateLimitPerMinute)) return;
        var request = ApiV1Json.ReadJson<ApiV1RefreshRequest>(context);
        if (string.IsNullOrWhiteSpace(request.RefreshToken))
        {
            throw new ApiV1Exception(400, "validation_error", "El refreshToken es obligatorio.");
        }
        var remote = LanHttp.GetRemoteAddress(context);
        // Reuse is tested first so the client gets refresh_reuse_detected, distinct from the
        // generic refresh_invalid.
        var refreshed = _sessions.Refresh(request.RefreshToken, remote);
        if (refreshed.Status == RefreshStatus.ReuseDetected)
        {
            throw new ApiV1Exception(StatusCodes.Status401Unauthorized, "refresh_reuse_detected",
                "El refresh token ya fue utilizado. La sesion fue revocada.");
        }
        // Any non-success status or missing part gives 401; past this guard, the nullable expiry
        // values can be read with .Value.
        if (refreshed.Status != RefreshStatus.Ok || refreshed.User is null || refreshed.Session is null
            || refreshed.AccessToken is null || refreshed.RefreshToken is null
            || refreshed.AccessExpiresAt is null || refreshed.RefreshExpiresAt is null)
        {
            throw new ApiV1Exception(StatusCodes.Status401Unauthorized, "refresh_invalid",
                "El refresh token no es valido o expiro.");
        }
        var user = _users.GetById(refreshed.User.Id) ?? refreshed.User;
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1AuthResponse(
            "Bearer",
            refreshed.AccessToken,
            refreshed.AccessExpiresAt.Value.UtcDateTime,
            refreshed.RefreshToken,
            refreshed.RefreshExpiresAt.Value.UtcDateTime,
            ApiV1Mapping.MapUser(user, _users.GetUsedBytes(user.Id)),
            ApiV1Mapping.MapServer(_settings))).ConfigureAwait(false);
    }

    private async Task LogoutAsync(HttpContext context)
    {
        // Logout needs no authentication and always ends in 204. A valid Bearer token revokes its
        // session and is logged, while a missing or invalid token is ignored rather than rejected.
        var principal = TryValidateBearer(context);
        if (principal is not null)
        {
            _sessions.Revoke(principal.Session.Id);
            _activity.Log(principal.User.Id, "auth.logout", "Cierre de sesion Android.",
                LanHttp.GetRemoteAddress(context));
        }
        // The body is optional, and its refresh token is revoked independently, so a client whose
        // access token has expired can still end its session with the refresh token alone.
        var request = ApiV1Json.ReadOptionalJson<ApiV1LogoutRequest>(context);
        if (!string.IsNullOrWhiteSpace(request?.RefreshToken))
        {
            _sessions.RevokeByRefreshToken(request.RefreshToken!);
        }
        // Only the status is set; no body is written.
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Uses a limit of 0 when no transfer-limit service was supplied; the options always come from
    /// the static TransferLimitService.Options.
    /// </summary>
    private ApiV1TransferPolicyDto TransferPolicy(Guid userId)
        => new(_transferLimits?.GetLimit(userId) ?? 0, TransferLimitService.Options);

    private async Task MeAsync(HttpContext context)
    {
        // The response marks the caller's own session as current.
        var principal = await ApiV1Auth.RequireAsync(context, _sessions, true).ConfigureAwait(false);
        var user = _users.GetById(principal.User.Id) ?? principal.User;
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1MeResponse(
            ApiV1Mapping.MapUser(user, _users.GetUsedBytes(user.Id)),
            ApiV1Mapping.MapServer(_settings),
            ApiV1Mapping.MapSession(principal.Session, true),
            TransferPolicy(user.Id))).ConfigureAwait(false);
    }

    private async Task ProfileAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireAsync(context, _sessions, true).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1ProfileRequest>(context);
        var username = request.Username?.Trim() ?? string.Empty;
        var firstName = request.FirstName?.Trim() ?? string.Empty;
        var lastName = request.LastName?.Trim() ?? string.Empty;
        // Unlike registration, both names are required here: empty or over 64 characters after
        // trimming gives 400. The trimmed username is left for the service to validate.
        if (firstName.Length is 0 or > 64 || lastName.Length is 0 or > 64)
        {
            throw new ApiV1Exception(400, "validation_error",
                "El nombre y los apellidos son obligatorios y no pueden superar 64 caracteres.");
        }
        try
        {
            await _users.UpdateOwnProfileAsync(principal.User.Id, username, firstName, lastName,
                    LanHttp.GetRemoteAddress(context),
                    request.Bio,
                    request.ProfileColor)
                .ConfigureAwait(false);
        }
        catch (ArgumentException ex)
        {
            throw new ApiV1Exception(400, "validation_error", ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            // A conflict from the update is reported as username_taken.
            throw new ApiV1Exception(409, "username_taken", ex.Message);
        }
        // Rebuilt from the stored user so the response reflects the saved changes.
        var user = _users.GetById(principal.User.Id) ?? principal.User;
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1MeResponse(
            ApiV1Mapping.MapUser(user, _users.GetUsedBytes(user.Id)),
            ApiV1Mapping.MapServer(_settings),
            ApiV1Mapping.MapSession(principal.Session, true),
            TransferPolicy(user.Id))).ConfigureAwait(false);
    }

    private async Task PutAvatarAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireAsync(context, _sessions).ConfigureAwait(false);
        // The declared length is checked first; when it is absent the comparison with null is
        // false, and only the read loop enforces the size.
        if (context.Request.ContentLength > UserService.MaxAvatarBytes)
        {
            throw new ApiV1Exception(StatusCodes.Status413PayloadTooLarge, "payload_too_large",
                "La foto de perfil no puede superar los 5 MB.");
        }
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await context.Request.Body.ReadAsync(chunk, context.RequestAborted)
                   .ConfigureAwait(false)) > 0)
        {
            // Checked before each write. With 5,200,000 bytes buffered, an 81,920-byte read would
            // reach 5,281,920 and is refused, so the buffer never exceeds the limit.
            if (buffer.Length + read > UserService.MaxAvatarBytes)
            {
                throw new ApiV1Exception(StatusCodes.Status413PayloadTooLarge, "payload_too_large",
                    "La foto de perfil no puede superar los 5 MB.");
            }
            buffer.Write(chunk, 0, read);
        }
        // GetBuffer's array can be longer than the data written, so the span is cut to Length.
        var extension = AvatarExtension(buffer.GetBuffer().AsSpan(0, (int)buffer.Length));
        if (extension is null)
        {
            throw new ApiV1Exception(400, "invalid_image",
                "El archivo no es una imagen JPEG, PNG o WebP valida.");
        }
        // A random GUID keeps concurrent uploads apart, and the extension comes from the detected
        // content, not from anything the client sent.
        var temp = Path.Combine(
            Path.GetTempPath(),
            $"iris-avatar-{Guid.NewGuid():N}{extension}");
        try
        {
            await File.WriteAllBytesAsync(temp, buffer.ToArray(), context.RequestAborted)
                .ConfigureAwait(false);
            // The temp file is deleted in finally right after this call, so SetAvatar must be done
            // with the file before it returns. Only InvalidOperationException becomes 400; other
            // exceptions propagate after cleanup.
            _users.SetAvatar(principal.User.Id, temp);
        }
        catch (InvalidOperationException ex)
        {
            throw new ApiV1Exception(400, "invalid_image", ex.Message);
        }
        finally
        {
            // Deletion errors are swallowed so a cleanup failure cannot replace the result or the
            // original exception.
            try { File.Delete(temp); } catch { /* restos de /tmp */ }
        }
        _activity.Log(principal.User.Id, "account.avatar", "Cambio su foto de perfil desde la app.",
            LanHttp.GetRemoteAddress(context));
        await WriteMeAsync(context, principal).ConfigureAwait(false);
    }

    private async Task DeleteAvatarAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireAsync(context, _sessions).ConfigureAwait(false);
        // Passing null clears the avatar.
        _users.SetAvatar(principal.User.Id, null);
        _activity.Log(principal.User.Id, "account.avatar", "Quito su foto de perfil desde la app.",
            LanHttp.GetRemoteAddress(context));
        await WriteMeAsync(context, principal).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared by both avatar handlers; it gives the same payload as MeAsync, with the caller's
    /// session marked as current.
    /// </summary>
    private async Task WriteMeAsync(HttpContext context, ApiV1Principal principal)
    {
        var user = _users.GetById(principal.User.Id) ?? principal.User;
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1MeResponse(
            ApiV1Mapping.MapUser(user, _users.GetUsedBytes(user.Id)),
            ApiV1Mapping.MapServer(_settings),
            ApiV1Mapping.MapSession(principal.Session, true),
            TransferPolicy(user.Id))).ConfigureAwait(false);
    }

    /// <summary>Detecta el tipo real por magic bytes: JPEG, PNG o WebP.</summary>
    internal static string? AvatarExtension(ReadOnlySpan<byte> data)
    {
        // JPEG is recognised by its first three bytes; input shorter than three bytes cannot
        // match.
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return ".jpg";
        // PNG requires the full eight-byte signature to match exactly.
        if (data.Length >= 8 && data[..8].SequenceEqual(new byte[]
                { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
            return ".png";
        // WebP needs "RIFF" in bytes 0 to 3 and "WEBP" in bytes 8 to 11; bytes 4 to 7 are not
        // inspected. Anything else, including empty input, yields null.
        if (data.Length >= 12
            && data[..4].SequenceEqual("RIFF"u8)
            && data[8..12].SequenceEqual("WEBP"u8))
            return ".webp";
        return null;
    }

    private async Task PasswordAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireAsync(context, _sessions, true).ConfigureAwait(false);
        var request = ApiV1Json.ReadJson<ApiV1PasswordRequest>(context);
        var currentPassword = request.CurrentPassword ?? string.Empty;
        var newPassword = request.NewPassword ?? string.Empty;
        // Only the presence of the current password is checked here. The new password goes to
        // ChangePasswordAsync as received, even if empty, together with the caller's session id.
        if (currentPassword.Length == 0)
        {
            throw new ApiV1Exception(400, "validation_error", "La contrasena actual es obligatoria.");
        }
        try
        {
            await _users.ChangePasswordAsync(principal.User.Id, currentPassword, newPassword,
                    LanHttp.GetRemoteAddress(context),
                    principal.Session.Id)
                .ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            // Any InvalidOperationException from the change becomes 400 invalid_password with the
            // service's message.
            throw new ApiV1Exception(400, "invalid_password", ex.Message);
        }
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK,
            new ApiV1OkResponse(true, false));
    }

    private async Task SessionsAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireAsync(context, _sessions).ConfigureAwait(false);
        // Flags as current the session whose id equals the caller's.
        var sessions = _sessions.GetAndroidSessions(principal.User.Id)
            .Select(session => ApiV1Mapping.MapSession(session, session.Id == principal.Session.Id))
            .ToList();
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK,
            new ApiV1SessionsResponse(sessions)).ConfigureAwait(false);
    }

    private async Task DeleteSessionAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireAsync(context, _sessions).ConfigureAwait(false);
        // An unparsable id and a session that is missing or owned by someone else give the same
        // 404, because RevokeAndroidSession is scoped to the caller's user id.
        if (!Guid.TryParse(context.Request.RouteValues["id"]?.ToString(), out var sessionId)
            || !_sessions.RevokeAndroidSession(principal.User.Id, sessionId))
        {
            throw new ApiV1Exception(StatusCodes.Status404NotFound, "not_found",
                "La sesion no existe o no pertenece al usuario.");
        }
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        await Task.CompletedTask;
    }

    private async Task DeleteAllSessionsAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireAsync(context, _sessions).ConfigureAwait(false);
        // Revokes every other session of the user and keeps the calling one, so this client stays
        // signed in.
        _sessions.RevokeOtherAndroidSessions(principal.User.Id, principal.Session.Id);
        context.Response.StatusCode = StatusCodes.Status204NoContent;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Non-throwing identity lookup used by logout: it reuses a principal already attached to the
    /// context, otherwise it parses the Authorization header itself.
    /// </summary>
    private ApiV1Principal? TryValidateBearer(HttpContext context)
    {
        var existing = ApiV1Auth.TryGet(context);
        if (existing is not null) return existing;

        var header = context.Request.Headers.Authorization.ToString();
        // The scheme match ignores case, so "bearer abc" is accepted.
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith(ApiV1Constants.BearerPrefix, StringComparison.OrdinalIgnoreCase))
            return null;
        var token = header[ApiV1Constants.BearerPrefix.Length..].Trim();
        // After trimming, the token must be 1 to 512 characters; anything else returns null
        // without touching the session store.
        if (token.Length is 0 or > 512) return null;
        var result = _sessions.ValidateAccessToken(token);
        return result is null ? null : new ApiV1Principal(result.Value.Session, result.Value.User);
    }

    private async Task<bool> TryAcquireAsync(HttpContext context, string bucket, int limit)
    {
        // The key is bucket, "|" and client address, so login and refresh from the same address
        // are counted separately.
        var key = bucket + "|" + LanHttp.GetRemoteAddress(context);
        if (_rateLimiter.TryAcquire(key, limit, TimeSpan.FromMinutes(1), out var retryAfter))
            return true;
        // Writes 429 rate_limited with the limiter's retry-after and returns false so the calling
        // handler stops.
        await ApiV1Errors.WriteAsync(context, StatusCodes.Status429TooManyRequests, "rate_limited",
            "Demasiadas solicitudes. Intenta de nuevo mas tarde.", retryAfterSeconds: retryAfter)
            .ConfigureAwait(false);
        return false;
    }
}
