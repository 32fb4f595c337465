/*
 * Maps account-related HTTP routes onto the web app and hands the real work to AccountAuthService
 * for registration, email linking and password reset, and to SettingsService for per-user
 * preferences. There are two sets of routes. The /api/v1 routes report failures by throwing
 * ApiV1Exception or by writing through ApiV1Errors. The /api/registro routes write their own small
 * JSON bodies, either an error message or ok with a message. A single limiter held by this object
 * counts requests per bucket name and client address. The preference and email-link routes
 * authenticate the session first, while the registration and password routes need no session.
 */
using System;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using SyneVia.Core.Models;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// The limiter's counts live in this instance, so they last only as long as the object that mapped
/// the routes.
/// </summary>
internal sealed class ApiV1AccountEndpoints
{
    private readonly SettingsService _settings;
    private readonly SessionService _sessions;
    /// <summary>
    /// Null means email-based accounts are unavailable; ReadWebAsync and the Accounts property both
    /// turn that into a 503 instead of calling the service.
    /// </summary>
    private readonly AccountAuthService? _accounts;
    /// <summary>
    /// Keys are strings that combine a bucket and an address, so different endpoints never draw
    /// from each other's allowance unless they use the same bucket name.
    /// </summary>
    private readonly ApiV1RateLimiter _rateLimiter = new();

    public ApiV1AccountEndpoints(SettingsService settings, SessionService sessions, AccountAuthService accounts)
    {
        _settings = settings;
        _sessions = sessions;
        _accounts = accounts;
    }

    /// <summary>
    /// Each route is bound to an instance method, so all of them share this object's settings,
    /// sessions and limiter.
    /// </summary>
    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/preferences", GetPreferencesAsync);
        app.MapPut("/api/v1/preferences", PutPreferencesAsync);
        app.MapPost("/api/v1/auth/email", BeginEmailLinkAsync);
        app.MapPost("/api/v1/auth/email/confirm", ConfirmEmailLinkAsync);
        app.MapPost("/api/v1/auth/password/forgot", ForgotPasswordAsync);
        app.MapPost("/api/v1/auth/password/reset", ResetPasswordAsync);
        app.MapPost("/api/v1/auth/register/email", RegisterWithEmailAsync);
        app.MapPost("/api/v1/auth/register/resend", ResendRegistrationAsync);
        app.MapPost("/api/v1/auth/register/verify", VerifyRegistrationAsync);

        app.MapPost("/api/registro", WebRegisterAsync);
        app.MapPost("/api/registro/reenviar", WebResendAsync);
        app.MapPost("/api/registro/confirmar", WebVerifyAsync);
    }

    /// <summary>
    /// One request shape serves all three /api/registro routes, and each route reads only the
    /// fields it needs. AcceptTerms defaults to null, so a body that leaves it out fails the terms
    /// check in WebRegisterAsync.
    /// </summary>
    internal sealed record WebRegisterRequest(
        string? Username,
        string? Email,
        string? Password,
        string? FirstName,
        string? LastName,
        string? Code,
        bool? AcceptTerms = null);

    /// <summary>
    /// The checks run in a fixed order: rate limit, then service availability, then body parsing. A
    /// null return always means an error response has already been written, so callers just return.
    /// All three web routes share the "web.register" bucket with a limit of 5 per minute. For
    /// example, three registrations and two resends from one address use up the whole minute. A
    /// JSON body of literally null yields a 400 and a null return, and any exception thrown while
    /// reading the body, including cancellation through RequestAborted, becomes a 400.
    /// </summary>
    private async Task<WebRegisterRequest?> ReadWebAsync(HttpContext context)
    {
        int retryAfter;
        if (!_rateLimiter.TryAcquire($"web.register|{LanHttp.GetRemoteAddress(context)}",
                5, TimeSpan.FromMinutes(1), out retryAfter))
        {
            await WebErrorAsync(context, StatusCodes.Status429TooManyRequests, "Demasiados intentos. Espera un minuto.");
            return null;
        }

        if (_accounts == null)
        {
            await WebErrorAsync(context, StatusCodes.Status503ServiceUnavailable,
                "Este servidor no tiene el correo configurado para crear cuentas.");
            return null;
        }

        try
        {
            var request = await context.Request.ReadFromJsonAsync<WebRegisterRequest>(context.RequestAborted).ConfigureAwait(false);
            if (request == null)
            {
                await WebErrorAsync(context, StatusCodes.Status400BadRequest, "La solicitud está vacía.");
            }
            return request;
        }
        catch (Exception)
        {
            await WebErrorAsync(context, StatusCodes.Status400BadRequest, "La solicitud no es válida.");
            return null;
        }
    }

    /// <summary>
    /// The status is set before the body is written, because it cannot change once the response has
    /// started. The body has the form {"error": message}.
    /// </summary>
    private static Task WebErrorAsync(HttpContext context, int status, string message)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(new { error = message });
    }

    /// <summary>
    /// A failure that carries RetryAfterSeconds maps to 429 and any other failure maps to 400.
    /// Success keeps the default status and returns ok with the given message. The retry-after
    /// value itself is not sent on this path.
    /// </summary>
    private static Task WebResultAsync(HttpContext context, AuthOperationResult result, string okMessage)
    {
        if (!result.Success)
        {
            return WebErrorAsync(context,
                result.RetryAfterSeconds.HasValue ? StatusCodes.Status429TooManyRequests : StatusCodes.Status400BadRequest,
                result.Error ?? "No se pudo completar la solicitud.");
        }

        return context.Response.WriteAsJsonAsync(new { ok = true, message = okMessage });
    }

    private async Task WebRegisterAsync(HttpContext context)
    {
        WebRegisterRequest? body = await ReadWebAsync(context);
        if (body == null)
        {
            return;
        }

        // El usuario acepta los términos al registrarse: se comprueba explícitamente.
        if (body.AcceptTerms != true)
        {
            await WebErrorAsync(context, StatusCodes.Status400BadRequest,
                "Para crear la cuenta debes aceptar los términos y condiciones.");
            return;
        }

        // Null names become empty strings, and the 64-character limit is checked after trimming,
        // so surrounding spaces do not count toward it.
        string firstName = body.FirstName?.Trim() ?? string.Empty;
        string lastName = body.LastName?.Trim() ?? string.Empty;
        if (firstName.Length > 64 || lastName.Length > 64)
        {
            await WebErrorAsync(context, StatusCodes.Status400BadRequest,
                "El nombre y los apellidos no pueden superar 64 caracteres.");
            return;
        }

        // The null-forgiving operator relies on ReadWebAsync having already returned null when
        // _accounts is null. The display name is joined and then trimmed. For example, "Ana" with
        // an empty last name gives "Ana", and two empty names give an empty string.
        AuthOperationResult result = await _accounts!.RegisterAsync(
            body.Username ?? string.Empty,
            $"{firstName} {lastName}".Trim(),
            body.Email ?? string.Empty,
            body.Password ?? string.Empty,
            LanHttp.GetRemoteAddress(context), context.RequestAborted).ConfigureAwait(false);
        await WebResultAsync(context, result, "Te enviamos un código de 6 dígitos a tu correo.");
    }

    private async Task WebResendAsync(HttpContext context)
    {
        WebRegisterRequest? body = await ReadWebAsync(context);
        if (body == null)
        {
            return;
        }

        // Only Email is read from the shared request shape, and any other fields in the body are
        // ignored.
        AuthOperationResult result = await _accounts!.ResendRegistrationAsync(
            body.Email ?? string.Empty, LanHttp.GetRemoteAddress(context), context.RequestAborted).ConfigureAwait(false);
        await WebResultAsync(context, result, "Te enviamos un código nuevo.");
    }

    private async Task WebVerifyAsync(HttpContext context)
    {
        WebRegisterRequest? body = await ReadWebAsync(context);
        if (body == null)
        {
            return;
        }

        // Every failure is reported as 400 here, whatever its cause. Nothing in the result apart
        // from Success and Error reaches the client.
        AuthResult result = await _accounts!.VerifyRegistrationAsync(
            body.Email ?? string.Empty, body.Code ?? string.Empty,
            LanHttp.GetRemoteAddress(context), requireApproval: true).ConfigureAwait(false);
        if (!result.Success)
        {
            await WebErrorAsync(context, StatusCodes.Status400BadRequest,
                result.Error ?? "No se pudo confirmar el código.");
            return;
        }

        await context.Response.WriteAsJsonAsync(new
        {
            ok = true,
            message = "Correo confirmado. Podrás entrar cuando el administrador apruebe tu cuenta."
        });
    }

    /// <summary>
    /// The rate-limit check comes before reading the body or touching Accounts. A server without
    /// account support therefore still uses up a slot before the 503 is thrown.
    /// </summary>
    private async Task RegisterWithEmailAsync(HttpContext context)
    {
        if (!await TryAcquireAsync(context, "auth.register.email"))
        {
            return;
        }

        ApiV1RegisterEmailRequest request = ApiV1Json.ReadJson<ApiV1RegisterEmailRequest>(context);
        // El alta envía nombre y apellidos por separado.
        string firstName = request.FirstName?.Trim() ?? string.Empty;
        string lastName = request.LastName?.Trim() ?? string.Empty;
        if (firstName.Length > 64 || lastName.Length > 64)
        {
            // Validation failures are thrown rather than written here, so this method produces no
            // response body of its own for them.
            throw new ApiV1Exception(400, "validation_error",
                "El nombre y los apellidos no pueden superar 64 caracteres.");
        }
        string displayName = $"{firstName} {lastName}".Trim();

        AuthOperationResult result = await Accounts.RegisterAsync(
            request.Username ?? string.Empty,
            displayName,
            request.Email ?? string.Empty,
            request.Password ?? string.Empty,
            LanHttp.GetRemoteAddress(context), context.RequestAborted).ConfigureAwait(false);
        // 202: queda pendiente de confirmación y de aprobación del admin.
        await WriteResultAsync(context, result, StatusCodes.Status202Accepted).ConfigureAwait(false);
    }

    // Reenviar el código sin crear un registro nuevo.
    private async Task ResendRegistrationAsync(HttpContext context)
    {
        if (!await TryAcquireAsync(context, "auth.register.resend"))
        {
            return;
        }

        // The forgot-password request type is reused because Email is the only field needed.
        ApiV1PasswordForgotRequest request = ApiV1Json.ReadJson<ApiV1PasswordForgotRequest>(context);
        AuthOperationResult result = await Accounts.ResendRegistrationAsync(
            request.Email ?? string.Empty, LanHttp.GetRemoteAddress(context), context.RequestAborted).ConfigureAwait(false);
        await WriteResultAsync(context, result, StatusCodes.Status202Accepted).ConfigureAwait(false);
    }

    // Confirma el código de verificación del correo. El usuario queda en 'pending'
    // hasta que el propietario apruebe su cuenta: no se emite sesión todavía.
    private async Task VerifyRegistrationAsync(HttpContext context)
    {
        if (!await TryAcquireAsync(context, "auth.register.verify"))
        {
            return;
        }

        ApiV1RegisterVerifyRequest request = ApiV1Json.ReadJson<ApiV1RegisterVerifyRequest>(context);
        AuthResult result = await Accounts.VerifyRegistrationAsync(
            request.Email ?? string.Empty, request.Code ?? string.Empty,
            LanHttp.GetRemoteAddress(context), requireApproval: true).ConfigureAwait(false);
        if (!result.Success)
        {
            // The service's error code passes through when it has one, and "validation_error" is
            // the fallback. The status is always 400.
            throw new ApiV1Exception(400, result.Code ?? "validation_error",
                result.Error ?? "No se pudo confirmar el código.");
        }

        // Sin sesión: mientras esté pendiente de aprobación no puede entrar.
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status202Accepted,
            new ApiV1RegisterPendingResponse("pending", "Correo confirmado. El propietario del servidor debe aprobar tu cuenta antes de que puedas entrar."));
    }

    private async Task GetPreferencesAsync(HttpContext context)
    {
        // Authentication must succeed before any preference is read. The response is built by Read
        // from stored values.
        ApiV1Principal principal = await ApiV1Auth.RequireAsync(context, _sessions, false).ConfigureAwait(false);
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, Read(principal.User.Id));
    }

    private async Task PutPreferencesAsync(HttpContext context)
    {
        ApiV1Principal principal = await ApiV1Auth.RequireAsync(context, _sessions, false).ConfigureAwait(false);
        ApiV1PreferencesRequest request = ApiV1Json.ReadJson<ApiV1PreferencesRequest>(context);
        Guid userId = principal.User.Id;
        // A field that is null in the request leaves that preference unchanged, while a non-null
        // UploadFileTypes, even an empty one, is applied. The setters run one after another. If a
        // later one throws ArgumentException, the earlier setters have already been called and
        // nothing here undoes them. For example, a valid volume of 50 combined with invalid upload
        // types sets the volume and then returns 400.
        try
        {
            int? volume = request.PlayerVolume;
            if (volume.HasValue)
            {
                _settings.SetPlayerVolume(userId, volume.GetValueOrDefault());
            }

            bool? muted = request.PlayerMuted;
            if (muted.HasValue)
            {
                _settings.SetPlayerMuted(userId, muted.GetValueOrDefault());
            }

            if (request.UploadFileTypes != null)
            {
                UserPreferences.SetUploadFileTypes(_settings, userId, request.UploadFileTypes);
            }

            bool? valnenoVoice = request.ValnenoVoice;
            if (valnenoVoice.HasValue)
                UserPreferences.SetValnenoVoice(_settings, userId, valnenoVoice.GetValueOrDefault());
        }
        catch (ArgumentException ex)
        {
            throw new ApiV1Exception(400, "validation_error", ex.Message);
        }

        // The response re-reads storage, so it shows what the getters return after the update
        // rather than echoing the request.
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, Read(userId));
    }

    private ApiV1PreferencesDto Read(Guid userId)
    {
        // The values are passed in constructor order: volume, muted, upload file types, then the
        // ValnenoVoice flag.
        return new ApiV1PreferencesDto(
            _settings.GetPlayerVolume(userId),
            _settings.GetPlayerMuted(userId),
            UserPreferences.GetUploadFileTypes(_settings, userId),
            UserPreferences.GetValnenoVoice(_settings, userId));
    }

    private async Task BeginEmailLinkAsync(HttpContext context)
    {
        // Authentication comes before the rate-limit check, so the limiter is reached only once
        // RequireAsync has returned a principal.
        var principal = await ApiV1Auth.RequireAsync(context, _sessions, false).ConfigureAwait(false);
        if (!await TryAcquireAsync(context, "auth.email"))
            return;
        var body = ApiV1Json.ReadJson<ApiV1EmailLinkRequest>(context);
        // The current password travels with the new address, and the service decides whether it is
        // accepted.
        var result = await Accounts.BeginEmailLinkAsync(
            principal.User.Id,
            body.Email ?? string.Empty,
            body.CurrentPassword ?? string.Empty,
            LanHttp.GetRemoteAddress(context),
            context.RequestAborted).ConfigureAwait(false);
        await WriteResultAsync(context, result, StatusCodes.Status202Accepted).ConfigureAwait(false);
    }

    private async Task ConfirmEmailLinkAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireAsync(context, _sessions, false).ConfigureAwait(false);
        if (!await TryAcquireAsync(context, "auth.email.confirm"))
            return;
        var body = ApiV1Json.ReadJson<ApiV1EmailConfirmRequest>(context);
        var result = await Accounts.ConfirmEmailLinkAsync(
            principal.User.Id,
            body.Code ?? string.Empty,
            LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
        // A successful confirmation answers 204 with no body.
        await WriteResultAsync(context, result, StatusCodes.Status204NoContent).ConfigureAwait(false);
    }

    private async Task ForgotPasswordAsync(HttpContext context)
    {
        // No session is required here, so the per-address limit is the only gate before the
        // service is called.
        if (!await TryAcquireAsync(context, "auth.password.forgot"))
            return;
        var body = ApiV1Json.ReadJson<ApiV1PasswordForgotRequest>(context);
        var result = await Accounts.RequestPasswordResetAsync(
            body.Email ?? string.Empty,
            LanHttp.GetRemoteAddress(context),
            context.RequestAborted).ConfigureAwait(false);
        await WriteResultAsync(context, result, StatusCodes.Status202Accepted).ConfigureAwait(false);
    }

    private async Task ResetPasswordAsync(HttpContext context)
    {
        if (!await TryAcquireAsync(context, "auth.password.reset"))
            return;
        var body = ApiV1Json.ReadJson<ApiV1PasswordResetRequest>(context);
        var result = await Accounts.ResetPasswordAsync(
            body.Email ?? string.Empty,
            body.Code ?? string.Empty,
            body.NewPassword ?? string.Empty,
            LanHttp.GetRemoteAddress(context)).ConfigureAwait(false);
        // Success returns 204. Failures follow the same 429-or-400 split as every other route that
        // uses WriteResultAsync.
        await WriteResultAsync(context, result, StatusCodes.Status204NoContent).ConfigureAwait(false);
    }

    /// <summary>
    /// Throwing a 503 ApiV1Exception lets each v1 handler use the service without its own null
    /// check. Handlers reach this only after their rate-limit check.
    /// </summary>
    private AccountAuthService Accounts
    {
        get
        {
            AccountAuthService? service = _accounts;
            if (service == null)
                throw new ApiV1Exception(503, "not_available", "Las cuentas por correo no están disponibles en este servidor.");

            return service;
        }
    }

    /// <summary>
    /// Success sets only the status code and writes no body. A failure with RetryAfterSeconds is
    /// written directly as a 429; for example, 30 seconds with a null Code gives code
    /// "rate_limited" and a retry-after of 30. Any other failure is thrown as a 400 ApiV1Exception.
    /// </summary>
    private static async Task WriteResultAsync(HttpContext context, AuthOperationResult result, int successStatus)
    {
        if (result.Success)
        {
            context.Response.StatusCode = successStatus;
            return;
        }

        if (result.RetryAfterSeconds.HasValue)
        {
            await ApiV1Errors.WriteAsync(
                context,
                StatusCodes.Status429TooManyRequests,
                result.Code ?? "rate_limited",
                result.Error ?? "Demasiados intentos. Intenta de nuevo más tarde.",
                retryAfterSeconds: result.RetryAfterSeconds.Value).ConfigureAwait(false);
            return;
        }

        throw new ApiV1Exception(400,
            result.Code ?? "validation_error",
            result.Error ?? "No se pudo completar la operación.");
    }

    private async Task<bool> TryAcquireAsync(HttpContext context, string bucket)
    {
        // The key combines the bucket and the remote address, so each endpoint counts each client
        // separately.
        string key = $"{bucket}|{LanHttp.GetRemoteAddress(context)}";
        if (_rateLimiter.TryAcquire(key, EmailRateLimitPerMinute, TimeSpan.FromMinutes(1), out int retryAfter))
            return true;

        // The retry-after value written to the client is the one the limiter supplied through its
        // out parameter.
        await ApiV1Errors.WriteAsync(
            context,
            StatusCodes.Status429TooManyRequests,
            "rate_limited",
            "Demasiadas solicitudes. Intenta de nuevo más tarde.",
            retryAfterSeconds: retryAfter).ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// This limit is used only by TryAcquireAsync. ReadWebAsync passes its own literal 5, so
    /// changing this constant does not affect the /api/registro routes.
    /// </summary>
    private const int EmailRateLimitPerMinute = 5;
}
