/*
 * Publishes the bot's loopback web panel under /iris-bot through a reverse proxy, and adds a small
 * JSON API for panel status, start/stop and reading the startup log. Map registers every route,
 * and each handler authenticates the request again through LanCookieAuth. It then requires an
 * active user who is not forced to change password and who holds bot services. EnterAsync turns a
 * single-use ticket into a LAN session cookie and redirects into the panel. HandleAsync then
 * forwards each panel request with identity headers added, and copies the response back with
 * redirects rewritten and its own CSP and no-store.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using SyneVia.Core.Services.IrisBot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Options;

namespace SyneVia.Core.Services.Lan;

/// <summary>
/// Endpoints del proxy de Iris Bot: <c>/iris-bot/*</c> se reenvía al panel web del bot (en loopback),
/// autenticado con la cookie LAN y los servicios habilitados del usuario.
/// <c>/api/iris-bot/*</c> es la API liviana por encima: estado del panel, encendido/apagado y registro en vivo.
/// </summary>
internal sealed class IrisBotWebEndpoints
{
	/// <summary>Prefijo bajo el que se publica el panel. Las redirecciones del panel se reescriben para quedar debajo.</summary>
	private const string Prefix = "/iris-bot";

	/// <summary>Política del panel publicado: estilos y scripts en línea permitidos, imágenes data: y todo lo demás del mismo origen.</summary>
	private const string PanelCsp =
		"default-src 'self'; img-src 'self' data:; media-src 'self'; style-src 'self' 'unsafe-inline'; "
		+ "script-src 'self' 'unsafe-inline'; connect-src 'self'; object-src 'none'; frame-ancestors 'none'; "
		+ "base-uri 'self'; form-action 'self'";

	/// <summary>Encabezados de un solo salto (no se reenvían al panel del bot).</summary>
	private static readonly HashSet<string> HopByHop = new(StringComparer.OrdinalIgnoreCase)
	{
		"Connection", "Keep-Alive", "Proxy-Connection", "Transfer-Encoding", "Upgrade",
		"TE", "Trailer", "Host", "Accept-Encoding"
	};

	/// <summary>Cliente contra el panel del bot en loopback: no sigue redirects (se reescriben hacia /iris-bot), sin cookies ni proxy del sistema.</summary>
	private static readonly HttpClient Client = new(new SocketsHttpHandler
	{
		AllowAutoRedirect = false,
		UseCookies = false,
		UseProxy = false,
		AutomaticDecompression = DecompressionMethods.None,
		ConnectTimeout = TimeSpan.FromSeconds(3)
	})
	{
		// One static client serves every proxied request, so loopback connections are pooled. The
		// 3-second connect limit makes a stopped bot fall quickly into the 503 page in HandleAsync
		// instead of waiting out this overall timeout.
		Timeout = TimeSpan.FromSeconds(60)
	};
	/// <summary>
	/// This path sits beside Prefix, not under it, so the catch-all route /iris-bot/{**rest} does
	/// not capture it.
	/// </summary>
	public const string EnterPath = "/iris-bot-entrar";

	private readonly IrisBotService _bot;
	private readonly LanCookieAuth _auth;
	private readonly SessionService _sessions;
	private readonly UserService _users;

	public IrisBotWebEndpoints(IrisBotService bot, LanCookieAuth auth, SessionService sessions, UserService users)
	{
		_bot = bot;
		_auth = auth;
		_sessions = sessions;
		_users = users;
	}

	/// <summary>Registra el proxy del panel, la entrada por ticket y la API liviana
	/// (estado, encendido/apagado a pedido y registro en vivo). Cada pedido se autentica de cero.</summary>
	public void Map(WebApplication app)
	{
		// The catch-all is optional, so a bare /iris-bot also reaches HandleAsync, which redirects
		// it to /iris-bot/. Map accepts every HTTP method, so POSTs from the panel are proxied
		// too.
		app.Map(Prefix + "/{**rest}", HandleAsync);
		app.MapGet(EnterPath, EnterAsync);

		// Estado del panel (para el botón de encendido y el aviso de «despertando»).
		app.MapGet("/api/iris-bot/estado", async (HttpContext context) =>
		{
			// Status is a GET, so it needs only the cookie and no CSRF header.
			var auth = _auth.Authenticate(context);
			if (auth is null || auth.User.MustChangePassword)
			{
				return Results.Json(new { error = "Sesion no valida o expirada." }, statusCode: 401);
			}

			// An inactive user is treated the same as one with no bot services.
			var services = auth.User.IsActive ? _bot.GetServices(auth.User.Id) : null;
			if (services is null)
			{
				return Results.Json(new { error = "Tu cuenta no tiene acceso a Iris Bot." }, statusCode: 403);
			}

			var runner = _bot.Runner;
			// Online is probed live on every call, and the probe is cancelled if the browser
			// disconnects.
			var online = await _bot.IsPanelOnlineAsync(context.RequestAborted).ConfigureAwait(false);
			var lastResult = runner.LastResult;
			return Results.Json(new
			{
				configured = _bot.BotDirectory is not null,
				online,
				starting = runner.IsStarting,
				progress = runner.Progress,
				// Lo último que pasó al intentar prender el bot (null hasta el primer intento).
				lastResult = lastResult is null ? null : new
				{
					ok = lastResult.Success,
					message = lastResult.Message
				},
				canControl = services.Value.HasFlag(IrisBotServices.Control),
				services = IrisBotService.ServicesHeaderValue(services.Value)
			});
		});

		// Encender y apagar exige el permiso de control del bot.
		app.MapPost("/api/iris-bot/iniciar", (HttpContext context) =>
		{
			var auth = RequireControl(context);
			if (auth is null) return Denied(context);
			// Only a start that actually begins is logged; a false result is reported to the
			// client as alreadyStarting.
			var started = _bot.Runner.BeginStart(auth.User.Username + " desde la web");
			if (started)
			{
				_bot.Activity.Log(auth.User.Id, "irisbot.config", "Encendido de Iris Bot pedido desde la web.",
					LanHttp.GetRemoteAddress(context));
			}

			// The 202 means the start was only requested. The client follows progress through
			// estado and registro.
			return Results.Json(new { starting = true, alreadyStarting = !started },
				statusCode: 202);
		});
		app.MapPost("/api/iris-bot/detener", async (HttpContext context) =>
		{
			var auth = RequireControl(context);
			if (auth is null) return Denied(context);
			// Stopping is refused with 409 while a start is in progress, so the two runner
			// operations never overlap from this API.
			if (_bot.Runner.IsStarting)
				return Results.Json(new { error = "Iris Bot se está encendiendo: esperá a que termine." },
					statusCode: 409);
			// The request is logged before StopAsync runs, so the attempt is recorded even when
			// stopped comes back false.
			_bot.Activity.Log(auth.User.Id, "irisbot.config", "Apagado de Iris Bot pedido desde la web.",
				LanHttp.GetRemoteAddress(context));
			var stopped = await _bot.Runner.StopAsync(auth.User.Username + " desde la web").ConfigureAwait(false);
			return Results.Json(new { stopped });
		});

		// El registro del arranque en vivo, leído por tramos desde la última posición.
		app.MapGet("/api/iris-bot/registro", (HttpContext context, long? desde) =>
		{
			var auth = _auth.Authenticate(context);
			// The log is a GET, so it skips CSRF. It still requires the same control permission as
			// start and stop.
			if (auth is null || auth.User.MustChangePassword || !auth.User.IsActive ||
			    !_bot.CanControl(auth.User.Id))
			{
				return Denied(context);
			}

			// A missing desde is passed as -1. Each call is capped at 64 * 1024 = 65,536, and the
			// client sends posicion back as desde on the next call.
			var chunk = _bot.Runner.ReadLog(desde ?? -1, 64 * 1024);
			return Results.Json(new
			{
				texto = chunk.Text,
				posicion = chunk.Position,
				reiniciado = chunk.Reset
			});
		});
	}

	/// <summary>Canjea el ticket de un solo uso que emitió la app, vuelve a validar usuario activo,
	/// servicios y sección pedida, deja una sesión LAN si hace falta y redirige al panel del bot.</summary>
	private async Task EnterAsync(HttpContext context)
	{
		// These headers keep the ticket-bearing URL out of caches and out of the Referer sent to
		// the redirect target.
		context.Response.Headers.CacheControl = "no-store";
		context.Response.Headers["Referrer-Policy"] = "no-referrer";

		// The ticket is redeemed before any other check. A missing query value casts to null.
		var userId = _bot.RedeemPanelTicket((string?)context.Request.Query["ticket"]);
		var user = userId is null ? null : _users.GetById(userId.Value);
		// Sin ticket válido o sin usuario activo: hay que volver a la app.
		if (user is null || !user.IsActive || user.MustChangePassword)
		{
			await WritePageAsync(context, StatusCodes.Status403Forbidden,
				"El acceso venció", "Volvé a la app y abrí Iris Bot de nuevo.");
			return;
		}

		var services = _bot.GetServices(user.Id);
		// The redirect target is derived from destino with its slashes trimmed. SectionAllowed
		// checks that same target, so the user lands only on the section that was approved.
		var target = IrisBotService.PanelPathFor(context.Request.Query["destino"].ToString().Trim('/'));

		if (services is null || !IrisBotService.SectionAllowed(target.Trim('/'), services.Value))
		{
			await WritePageAsync(context, StatusCodes.Status403Forbidden,
				"Sin acceso a Iris Bot",
				"Tu cuenta no tiene permiso para usar esta parte de Iris Bot. Pedile acceso al administrador de IRIS.");
			return;
		}

		var auth = _auth.Authenticate(context);
		// An existing cookie is reused only when it belongs to the ticket's user. Otherwise a new
		// session is created and its cookie replaces the old one.
		if (auth is null || auth.User.Id != user.Id)
		{
			var session = _sessions.CreateLanSession(user.Id,
				LanHttp.GetRemoteAddress(context),
				null);
			LanCookieAuth.AppendCookie(
				context,
				session.Token);
		}

		// Example: a target of /chat redirects to /iris-bot/chat.
		context.Response.Redirect(Prefix + target);
	}

	/// <summary>
	/// Returns null on any failure, including a missing or mismatched CSRF header. Denied then
	/// decides between 401 and 403.
	/// </summary>
	private LanAuth? RequireControl(HttpContext context)
	{
		var auth = _auth.RequireCsrf(context);
		return auth is not null && !auth.User.MustChangePassword && auth.User.IsActive &&
		       _bot.CanControl(auth.User.Id)
			? auth
			: null;
	}

	/// <summary>
	/// Authenticate ignores CSRF, so a valid cookie with a bad CSRF header gets 403, not 401. The
	/// second Authenticate call is served from HttpContext.Items.
	/// </summary>
	private IResult Denied(HttpContext context)
		=> _auth.Authenticate(context) is null
			? Results.Json(new { error = "Sesion no valida o expirada." }, statusCode: 401)
			: Results.Json(new { error = "Tu cuenta no tiene permiso para controlar Iris Bot." }, statusCode: 403);

	private async Task HandleAsync(HttpContext context, string? rest)
	{
		// A bare /iris-bot is redirected to /iris-bot/ with its query string kept, so the panel's
		// relative links resolve under the prefix.
		if (string.Equals(context.Request.Path.Value, Prefix, StringComparison.OrdinalIgnoreCase))
		{
			context.Response.Redirect(Prefix + "/" + context.Request.QueryString.Value);
			return;
		}

		var auth = _auth.Authenticate(context);
		if (auth is null || auth.User.MustChangePassword)
		{
			// Browser navigation is sent to the home page; other methods get only a bodiless 401.
			if (HttpMethods.IsGet(context.Request.Method))
			{
				context.Response.Redirect("/");
			}
			else
			{
				context.Response.StatusCode = StatusCodes.Status401Unauthorized;
			}

			return;
		}

		var services = auth.User.IsActive ? _bot.GetServices(auth.User.Id) : null;
		if (services is null)
		{
			await WritePageAsync(context,
				StatusCodes.Status403Forbidden,
				"Sin acceso a Iris Bot",
				"Tu cuenta no tiene permiso para usar el panel de Iris Bot. Pedile acceso al administrador de IRIS.");
			return;
		}

		// The proxied role is always Operator. The user's services travel in the identity headers,
		// and a null result is treated as a bot that is not ready.
		var headers = _bot.BuildIdentityHeaders(auth.User.Username, auth.User.DisplayName, IrisBotRole.Operator, Prefix, services.Value);
		if (headers is null)
		{
			await WritePageAsync(context,
				StatusCodes.Status503ServiceUnavailable,
				"Iris Bot no está listo",
				"Iris Bot todavía no está configurado en IRIS Núcleo o nunca se inició. Se enciende desde IRIS Núcleo o, con el permiso «Control del bot», desde la sección Iris Bot de SYNEVIA.");
			return;
		}

		// The leading slash makes the path absolute against PanelUri. Example: rest "chat/x" with
		// query "?a=1" becomes /chat/x?a=1 on the panel's host and port.
		var target = new Uri(_bot.PanelUri, "/" + (rest ?? string.Empty).TrimStart('/', '\\') + context.Request.QueryString.Value);
		using var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), target);

		// A body is attached only when one is declared. Bodiless requests therefore have no
		// Content, and content-only headers are dropped at the null-conditional below.
		if ((context.Request.ContentLength ?? 0) > 0 || context.Request.Headers.ContainsKey("Transfer-Encoding"))
		{
			request.Content = new StreamContent(context.Request.Body);
		}

		foreach (var (key, values) in context.Request.Headers)
		{
			// Client-sent X-Iris-* and X-Forwarded-* headers are dropped, so only the identity
			// headers added after this loop reach the panel under those names. Accept-Encoding is
			// not forwarded, and bodies are passed through without decompression.
			if (HopByHop.Contains(key) ||
			    key.StartsWith("X-Iris-", StringComparison.OrdinalIgnoreCase) ||
			    key.StartsWith("X-Forwarded-", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			// Example: "iris_lan_session=abc; theme=dark" is forwarded as "theme=dark". If nothing
			// remains, no Cookie header is sent.
			if (key.Equals("Cookie", StringComparison.OrdinalIgnoreCase))
			{
				// La cookie de LAN no es del bot; el resto se reenvía tal cual.
				var otherCookies = string.Join("; ",
					context.Request.Cookies.Where(c => c.Key != LanCookieAuth.CookieName)
						.Select(c => $"{c.Key}={c.Value}"));
				if (otherCookies.Length > 0)
				{
					request.Headers.TryAddWithoutValidation("Cookie", otherCookies);
				}

				continue;
			}

			// Headers that HttpRequestMessage rejects, such as Content-Type, are retried as
			// content headers.
			if (!request.Headers.TryAddWithoutValidation(key, values.ToArray()))
			{
				request.Content?.Headers.TryAddWithoutValidation(key, values.ToArray());
			}
		}

		foreach (var (key, value) in headers)
		{
			request.Headers.TryAddWithoutValidation(key, value);
		}

		HttpResponseMessage response;
		try
		{
			// ResponseHeadersRead returns as soon as headers arrive, so the body can be streamed
			// below instead of buffered.
			response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
		{
			// If the browser itself went away, nothing is written back.
			if (context.RequestAborted.IsCancellationRequested)
			{
				return;
			}

			await WritePageAsync(context,
				StatusCodes.Status503ServiceUnavailable,
				"Iris Bot está apagado",
				"El panel de Iris Bot no responde. Se enciende desde IRIS Núcleo o, con el permiso «Control del bot», desde la sección Iris Bot de SYNEVIA.");
			return;
		}

		using (response)
		{
			// Status and headers must be set before the body copy starts the response.
			context.Response.StatusCode = (int)response.StatusCode;
			CopyHeaders(response.Headers, context.Response);
			CopyHeaders(response.Content.Headers, context.Response);

			if (response.Headers.Location is { } location)
			{
				// Location is rewritten after the bulk copy, so it overrides the panel's own
				// value.
				context.Response.Headers.Location = RewriteLocation(location);
			}

			// The panel's own CSP is filtered out in CopyHeaders and replaced here, and caching is
			// always disabled.
			context.Response.Headers["Content-Security-Policy"] = PanelCsp;
			context.Response.Headers["Cache-Control"] = "no-store";

			await using var body = await response.Content.ReadAsStreamAsync(context.RequestAborted);
			await body.CopyToAsync(context.Response.Body, context.RequestAborted);
		}
	}

	/// <summary>
	/// Each assignment replaces any earlier value, so a content header with the same name as a
	/// response header wins. Hop-by-hop headers such as Transfer-Encoding are left for Kestrel to
	/// frame.
	/// </summary>
	private static void CopyHeaders(HttpHeaders headers, HttpResponse target)
	{
		foreach (var (key, values) in headers)
		{
			if (!HopByHop.Contains(key) && !key.Equals("Content-Security-Policy", StringComparison.OrdinalIgnoreCase))
			{
				target.Headers[key] = values.ToArray();
			}
		}
	}

	/// <summary>Deja las redirecciones del panel del bot dentro de /iris-bot. Una URL absoluta de
	/// loopback conserva su path; cualquier otra absoluta vuelve a la raíz del panel publicado.</summary>
	private string? RewriteLocation(Uri location)
	{
		var raw = location.IsAbsoluteUri
			? location.IsLoopback ? location.PathAndQuery : Prefix + "/"
			: location.OriginalString;
		// A relative Location without a leading slash, such as "login", is passed through
		// unchanged and resolves against the current panel path.
		if (!raw.StartsWith('/'))
		{
			return raw;
		}

		// Paths already under the prefix are not prefixed twice.
		return raw.StartsWith(Prefix + "/", StringComparison.Ordinal) || raw == Prefix
			? raw
			: Prefix + raw;
	}

	/// <summary>
	/// The title and message are HTML-encoded. This must run before the response has started, since
	/// it sets the status and content type.
	/// </summary>
	private static async Task WritePageAsync(HttpContext context, int status, string title, string message)
	{
		context.Response.StatusCode = status;
		context.Response.ContentType = "text/html; charset=utf-8";

		var page =
			$$"""
			<!DOCTYPE html>
			<html lang="es"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
			<title>{{WebUtility.HtmlEncode(title)}} · IRIS</title>
			<style>
			  body{margin:0;min-height:100vh;display:grid;place-items:center;background:#0b0c10;color:#e8eaf2;
			       font-family:"Segoe UI",system-ui,sans-serif}
			  .card{max-width:440px;padding:32px;border:1px solid #252a36;border-radius:14px;background:#13151c;text-align:center}
			  h1{font-size:20px;margin:0 0 10px;background:linear-gradient(90deg,#8b5cf6,#ec4899);
			     -webkit-background-clip:text;background-clip:text;color:transparent}
			  p{color:#94a3b8;line-height:1.5;margin:0 0 20px}
			  a{display:inline-block;padding:10px 18px;border-radius:10px;color:#fff;text-decoration:none;
			    background:linear-gradient(90deg,#8b5cf6,#ec4899)}
			</style></head>
			<body><div class="card"><h1>{{WebUtility.HtmlEncode(title)}}</h1>
			<p>{{WebUtility.HtmlEncode(message)}}</p><a href="/">Volver a SYNEVIA</a></div></body></html>
			""";

		await context.Response.WriteAsync(page, Encoding.UTF8);
	}
}
