/*
 * Resolves the LAN session cookie into a session and its user, and caches a successful result in
 * HttpContext.Items so later checks in the same request skip SessionService. State-changing
 * callers use RequireCsrf, which also matches a header token against the session and checks
 * Origin. Static helpers write and delete the HttpOnly cookie.
 */
using SyneVia.Core.Models;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan;

/// <summary>Resultado de autenticar un pedido LAN por cookie HttpOnly: la sesión y su usuario.
/// El navegador manda la cookie automáticamente en cada pedido al mismo origen; el CSRF se valida
/// con el header que repite el token de la sesión.</summary>
internal sealed record LanAuth(LanSession Session, User User);

internal sealed class LanCookieAuth
{
	public const string CookieName = "iris_lan_session";

	/// <summary>Clave de <c>HttpContext.Items</c> donde se guarda la autenticación ya resuelta del pedido.</summary>
	private const string AuthItemKey = "iris.lan.auth";

	private readonly SessionService _sessions;

	public LanCookieAuth(SessionService sessions) => _sessions = sessions;

	public LanAuth? Authenticate(HttpContext context)
	{
		// Memoizado por pedido: la cookie se valida una sola vez.
		if (context.Items.TryGetValue(AuthItemKey, out var cached) && cached is LanAuth cachedAuth)
		{
			return cachedAuth;
		}

		var token = context.Request.Cookies[CookieName];
		var redeemed = _sessions.ValidateLanToken(token);
		if (redeemed is null)
		{
			return null;
		}

		// Item1 of the validated pair is the session and Item2 is its user.
		var auth = new LanAuth(redeemed.Value.Item1, redeemed.Value.Item2);
		context.Items[AuthItemKey] = auth;
		return auth;
	}

	/// <summary>Autentica y además exige el header CSRF; devuelve null si falta o no coincide.</summary>
	public LanAuth? RequireCsrf(HttpContext context)
	{
		var auth = Authenticate(context);
		if (auth is null)
		{
			return null;
		}

		return ValidateCsrf(context, auth.Session) ? auth : null;
	}

	/// <summary>Indica si el pedido queda bloqueado hasta cambiar la clave temporal. Las rutas de
	/// login, me, logout y password quedan exentas.</summary>
	public bool RequiresPasswordChange(HttpContext context)
	{
		var path = context.Request.Path.Value ?? string.Empty;
		// Exemptions are exact, case-insensitive matches, so a path such as /api/me/ is not
		// exempt.
		if (path.Equals("/api/login", StringComparison.OrdinalIgnoreCase)
		    || path.Equals("/api/me", StringComparison.OrdinalIgnoreCase)
		    || path.Equals("/api/logout", StringComparison.OrdinalIgnoreCase)
		    || path.Equals("/api/password", StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}

		var auth = Authenticate(context);
		return auth is not null && auth.User.MustChangePassword;
	}

	public static bool ValidateCsrf(HttpContext context, LanSession session)
	{
		if (!context.Request.Headers.TryGetValue("X-Iris-CSRF", out var header))
		{
			return false;
		}

		// An absent session token, or several header values joined into one string, fails this
		// ordinal comparison.
		if (!string.Equals(header.ToString(), session.CsrfToken, StringComparison.Ordinal))
		{
			return false;
		}

		// Si el navegador manda Origin, debe coincidir con este host; si no lo manda,
		// alcanza con el token CSRF.
		if (context.Request.Headers.TryGetValue("Origin", out var origin)
		    && !string.IsNullOrWhiteSpace(origin))
		{
			var expected = $"{context.Request.Scheme}://{context.Request.Host}";
			if (!string.Equals(origin.ToString(), expected, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}

		return true;
	}

	public static void AppendCookie(HttpContext context, string token)
	{
		// Secure follows the current request, so plain-HTTP LAN access still receives the cookie.
		// Strict SameSite keeps it off cross-site requests.
		context.Response.Cookies.Append(CookieName, token, new CookieOptions
		{
			HttpOnly = true,
			SameSite = SameSiteMode.Strict,
			Secure = context.Request.IsHttps,
			Path = "/",
			IsEssential = true,
			MaxAge = TimeSpan.FromHours(12)
		});
	}

	/// <summary>Borra la cookie de sesión LAN (logout).</summary>
	public static void DeleteCookie(HttpContext context)
	{
		context.Response.Cookies.Delete(CookieName);
	}
}
