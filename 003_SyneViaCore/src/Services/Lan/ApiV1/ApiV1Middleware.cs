/*
 * Lets browser pages on local-network origins make cross-origin calls to paths under /api/v1/, and
 * defines the request and response records for music, playlists, likes and plays. HandleAsync
 * passes every other path straight to the next middleware. For API paths it adds CORS headers only
 * when the allowInternet callback returns true and the Origin host qualifies. It also answers
 * qualifying OPTIONS preflights itself with 204.
 */
using System.Net;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed class ApiV1Middleware(Func<bool>? allowInternet = null)
{
	/// <summary>
	/// With no callback this always returns false, so no CORS headers are ever added.
	/// </summary>
	private readonly Func<bool> _allowInternet = allowInternet ?? (() => false);

	public void Use(WebApplication app)
		=> app.Use(HandleAsync);

	private async Task HandleAsync(HttpContext context, Func<Task> next)
	{
		string path = context.Request.Path.Value ?? "";
		// The check ignores case, and the trailing slash is required, so "/api/v1" alone passes
		// through untouched.
		if (!path.StartsWith("/api/v1/", StringComparison.OrdinalIgnoreCase))
		{
			await next();
			return;
		}

		HttpRequest request = context.Request;
		IHeaderDictionary headers = request.Headers;

		if (_allowInternet())
		{
			if (headers.TryGetValue("Origin", out StringValues originValues))
			{
				string origin = originValues.ToString().Trim();
				if (!string.IsNullOrEmpty(origin) && Uri.TryCreate(origin, UriKind.Absolute, out Uri? originUri))
				{
					string host = originUri.Host;
					bool isPrivate = IPAddress.TryParse(host, out IPAddress? ip) && LanHttp.IsPrivateAddress(ip);
					bool isLocalDomain = host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
					bool isSingleLabel = host.Length > 0 && host.IndexOf('.') < 0 && !IPAddress.TryParse(host, out _);

					if (isPrivate || isLocalDomain || isSingleLabel)
					{
						// Echoes the exact request origin instead of "*".
						context.Response.Headers.AccessControlAllowOrigin = origin;
						context.Response.Headers.AccessControlAllowMethods = "GET, POST, PUT, PATCH, DELETE, OPTIONS";
						context.Response.Headers.AccessControlAllowHeaders = "Content-Type, X-API-Key, Authorization";

						// A preflight from an accepted origin ends here without calling next, and
						// the 86400-second max age lets the browser cache it for one day.
						if (request.Method.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
						{
							context.Response.StatusCode = StatusCodes.Status204NoContent;
							context.Response.Headers.AccessControlMaxAge = "86400";
							return;
						}
					}
				}
			}
		}

		// Requests from non-qualifying origins, including their OPTIONS requests, still reach the
		// API, just without CORS headers.
		try
		{
			await ApiV1Json.BufferBodyAsync(context);
			await next();
		}
		catch (ApiV1Exception exception)
		{
			await ApiV1Errors.WriteExceptionAsync(context, exception);
		}
	}
}

internal sealed record ApiV1TrackDto(ApiV1FileItem File, string Title, string Artist, string Album, long DurationMs, bool Liked);
internal sealed record ApiV1PlaylistDto(Guid Id, string Name, IReadOnlyList<string> Paths, DateTime UpdatedAt);
internal sealed record ApiV1MusicResponse(IReadOnlyList<ApiV1TrackDto> Tracks, IReadOnlyList<ApiV1PlaylistDto> Playlists, IReadOnlyList<string> Recent, IReadOnlyList<string> Top);
/// <summary>
/// Liked is nullable, so a request may omit it.
/// </summary>
internal sealed record ApiV1LikeRequest(string Path, bool? Liked);
internal sealed record ApiV1PlayRequest(string Path);
internal sealed record ApiV1PlaylistRequest(string Name, IReadOnlyList<string> Paths);
internal sealed record ApiV1PlaylistTracksRequest(IReadOnlyList<string> Paths);
