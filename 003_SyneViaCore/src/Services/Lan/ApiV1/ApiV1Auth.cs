/*
 * Turns a request's Authorization bearer token into a principal of session and user, cached in the
 * request's Items so later checks in the same request skip validation. RequireAsync parses and
 * validates the token and enforces the password-change gate unless told not to. RequireFilesAsync
 * builds on it and also demands a completed profile. Failures become ApiV1Exception: 401 for
 * missing, malformed or expired tokens, 403 for either gate.
 */
using System;
using System.Threading.Tasks;
using SyneVia.Core.Models;
using SyneVia.Core.Services;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1Principal(
    LanSession Session,
    User User);

internal static class ApiV1Auth
{
    private const string ItemKey = "iris.api.v1.principal";

    /// <summary>
    /// Returns null when nothing was cached or the stored item is another type.
    /// </summary>
    public static ApiV1Principal? TryGet(HttpContext context)
    {
        return context.Items.TryGetValue(ItemKey, out object? value)
            ? value as ApiV1Principal
            : null;
    }

    public static async Task<ApiV1Principal> RequireAsync(HttpContext context, SessionService sessions, bool allowPasswordChange = false)
    {
        ApiV1Principal? cached = TryGet(context);
        if (cached is not null)
        {
            // Rechecked on cache hits, since a principal cached by a call allowing password change
            // must not pass a stricter later call.
            if (!allowPasswordChange && cached.User.MustChangePassword)
                throw PasswordChangeRequired();
            return cached;
        }

        string header = context.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header) || !header.StartsWith(ApiV1Constants.BearerPrefix, StringComparison.OrdinalIgnoreCase))
            throw Unauthorized();

        string token = header[ApiV1Constants.BearerPrefix.Length..].Trim();
        // Rejects oversized tokens and empty ones left after trimming, such as "Bearer   ".
        if (token.Length is > 512 or 0)
            throw Unauthorized();

        (LanSession session, User user)? validated = sessions.ValidateAccessToken(token);
        if (validated is null)
        {
            // The expiry check runs only after validation fails, so an expired token gets its own
            // error code.
            if (sessions.IsExpiredAccessToken(token))
                throw Expired();
            throw Unauthorized();
        }

        cached = new ApiV1Principal(validated.Value.session, validated.Value.user);
        // Cached before the password check, so a 403 still leaves the principal for later calls in
        // this request.
        context.Items[ItemKey] = cached;
        if (!allowPasswordChange && cached.User.MustChangePassword)
            throw PasswordChangeRequired();

        await Task.CompletedTask;
        return cached;
    }

    private static ApiV1Exception Unauthorized()
        => new(401, "authentication_required", "El token Bearer no es valido o no fue enviado.");

    private static ApiV1Exception Expired()
        => new(401, "access_token_expired", "El token de acceso expiro. Renueva la sesion con el refresh token.");

    private static ApiV1Exception PasswordChangeRequired()
        => new(403, "password_change_required", "Debes cambiar la contrasena inicial antes de usar el almacenamiento.");

    public static async Task<ApiV1Principal> RequireFilesAsync(HttpContext context, SessionService sessions)
    {
        ApiV1Principal principal = await RequireAsync(context, sessions).ConfigureAwait(false);
        if (!principal.User.ProfileCompleted)
            throw new ApiV1Exception(403, "profile_required", "Completa tu perfil antes de acceder a los archivos.");
        return principal;
    }
}
