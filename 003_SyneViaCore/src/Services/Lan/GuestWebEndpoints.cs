/*
 * Serves the guest pages for shared links. GET /s/{token} shows the file card. For password links,
 * POST /s/{token} checks the password and streams the file, while GET /s/{token}/download streams
 * links that have no password. Every handler first resolves the token, and a null result becomes a
 * 404 page or a redirect. The file is streamed through SendFileAsync, and pages are built by Body
 * inside the WritePageAsync template.
 */
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SyneVia.Core.Services.Lan;

internal sealed class GuestWebEndpoints
{
    private readonly GuestLinkService _links;
    public GuestWebEndpoints(GuestLinkService links) => _links = links;

    public void Map(WebApplication app)
    {
        app.MapGet("/s/{token}", PageAsync);
        // The password form posts back to the page URL, so the password travels in the body, not
        // the query string.
        app.MapPost("/s/{token}", PasswordDownloadAsync);
        app.MapGet("/s/{token}/download", DownloadAsync);
    }

    private async Task PageAsync(HttpContext context)
    {
        var link = _links.Resolve(context.Request.RouteValues["token"]?.ToString());
        if (link == null)
        {
            await WritePageAsync(context, StatusCodes.Status404NotFound, "Enlace no disponible",
                "<p class=\"muted\">Este enlace caducó o fue retirado por quien lo compartió.</p>");
            return;
        }
        await WritePageAsync(context, StatusCodes.Status200OK, link.Name, Body(link, null));
    }

    private async Task DownloadAsync(HttpContext context)
    {
        var link = _links.Resolve(context.Request.RouteValues["token"]?.ToString());
        // Protected links are sent back to their page, so the file can be reached only through the
        // POST password check.
        if (link == null || link.HasPassword)
        {
            // An unknown token redirects to the site root, and a protected link redirects to its
            // own page.
            context.Response.Redirect(link == null ? "/" : $"/s/{link.Token}");
            return;
        }
        await SendFileAsync(context, link);
    }

    private async Task PasswordDownloadAsync(HttpContext context)
    {
        var link = _links.Resolve(context.Request.RouteValues["token"]?.ToString());
        if (link == null)
        {
            await WritePageAsync(context, StatusCodes.Status404NotFound, "Enlace no disponible",
                "<p class=\"muted\">Este enlace caducó o fue retirado por quien lo compartió.</p>");
            return;
        }

        // A body that is not a form yields a null password; CheckPassword decides the outcome for
        // that case.
        var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync(context.RequestAborted) : null;
        var result = _links.CheckPassword(link, form?["password"].ToString());
        if (result == GuestPasswordResult.Ok)
        {
            await SendFileAsync(context, link);
            return;
        }

        // Every result other than Ok or Locked shows the wrong-password text, and both re-render
        // the form with 403.
        var error = result == GuestPasswordResult.Locked
            ? "Demasiados intentos. Espera unos minutos y vuelve a probar."
            : "La contraseña no es correcta.";
        await WritePageAsync(context, StatusCodes.Status403Forbidden, link.Name, Body(link, error));
    }

    private async Task SendFileAsync(HttpContext context, GuestLink link)
    {
        string fullPath;
        try
        {
            // Any exception from ResolveFile and a missing file both lead to the same 404 page.
            fullPath = _links.ResolveFile(link);
            if (!File.Exists(fullPath)) throw new FileNotFoundException();
        }
        catch (Exception)
        {
            await WritePageAsync(context, StatusCodes.Status404NotFound, "Archivo no disponible",
                "<p class=\"muted\">El archivo ya no está en el servidor.</p>");
            return;
        }

        // Una petición por rangos suele ser una reanudación: solo se registra la
        // descarga cuando no trae cabecera Range, para no duplicar el aviso.
        if (!context.Request.Headers.ContainsKey("Range"))
            _links.RegisterDownload(link, LanHttp.GetRemoteAddress(context));

        context.Response.Headers.CacheControl = "no-store";
        // Range processing lets clients resume with partial responses, and the download name and
        // MIME type both come from link.Name.
        await Results.File(fullPath, FileClassifier.GetMimeType(link.Name), link.Name, enableRangeProcessing: true)
            .ExecuteAsync(context);
    }

    private static string Body(GuestLink link, string? error)
    {
        var name = WebUtility.HtmlEncode(link.Name);
        var size = FormatBytes(link.Size);
        // The es-ES pattern renders, for example, "5 de marzo, 14:30".
        var expires = link.ExpiresAt.ToLocalTime().ToString("d 'de' MMMM, HH:mm", new System.Globalization.CultureInfo("es-ES"));
        var meta = $"<p class=\"muted\">{size} · disponible hasta el {WebUtility.HtmlEncode(expires)}</p>";

        // Links with no password get a plain anchor to the download route; protected links get the
        // POST form instead.
        if (!link.HasPassword)
            return $"<div class=\"file\">{Icon()}<div><h1>{name}</h1>{meta}</div></div>\n<a class=\"button\" href=\"/s/{link.Token}/download\">Descargar</a>";

        // The error text is HTML-encoded like the file name, and it is left out when there is no
        // error.
        var message = error == null ? string.Empty : "<p class=\"error\">" + WebUtility.HtmlEncode(error) + "</p>";
        return $"<div class=\"file\">{Icon()}<div><h1>{name}</h1>{meta}</div></div>\n" +
               $"<form method=\"post\" action=\"/s/{link.Token}\">\n" +
               $"  <label for=\"password\">Este archivo está protegido con contraseña</label>\n" +
               $"  <input id=\"password\" name=\"password\" type=\"password\" autocomplete=\"off\" required autofocus>\n" +
               $"  {message}\n" +
               $"  <button class=\"button\" type=\"submit\">Descargar</button>\n" +
               $"</form>";
    }

    private static string Icon() => "<div class=\"icon\"><svg viewBox=\"0 0 24 24\" width=\"26\" height=\"26\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8z\"/><path d=\"M14 3v5h5\"/><path d=\"M12 12v6\"/><path d=\"m9 15 3 3 3-3\"/></svg></div>";

    /// <summary>
    /// Sets the status, HTML content type and no-store, then wraps the body in a fixed page. Only
    /// the title is encoded here, so callers must pass a body that is already safe HTML.
    /// </summary>
    private static async Task WritePageAsync(HttpContext context, int status, string title, string body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-store";
        // With a $$ raw string, single braces in the CSS stay literal and only {{...}}
        // interpolates.
        await context.Response.WriteAsync($$"""
<!DOCTYPE html>
<html lang="es">
<head>
<meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<meta name="robots" content="noindex">
<title>{{WebUtility.HtmlEncode(title)}} · SYNEVIA</title>
<style>
  :root { color-scheme: light dark; --bg:#f4f3fb; --card:#fff; --text:#1c1b29; --muted:#6b6a80;
          --accent:#6c5ce7; --accent-text:#fff; --line:#e6e4f2; --error:#c0392b; }
  @media (prefers-color-scheme: dark) {
    :root { --bg:#111018; --card:#1b1a26; --text:#ecebf5; --muted:#a3a1b8; --line:#2c2a3b; --error:#ff7a6b; }
  }
  * { box-sizing: border-box; }
  body { margin:0; min-height:100vh; display:flex; align-items:center; justify-content:center;
         background:var(--bg); color:var(--text); padding:24px;
         font-family:"Segoe UI", Roboto, system-ui, sans-serif; }
  main { width:100%; max-width:440px; background:var(--card); border:1px solid var(--line);
         border-radius:24px; padding:28px; box-shadow:0 12px 40px rgba(40,30,90,.10); }
  .brand { font-size:12px; letter-spacing:.14em; font-weight:700; color:var(--accent); margin-bottom:20px; }
  .file { display:flex; gap:16px; align-items:center; margin-bottom:22px; }
  .icon { flex:none; width:56px; height:56px; border-radius:18px; display:flex; align-items:center;
          justify-content:center; background:color-mix(in srgb, var(--accent) 14%, transparent); color:var(--accent); }
  h1 { font-size:18px; margin:0 0 4px; word-break:break-word; }
  .muted { color:var(--muted); margin:0; font-size:14px; }
  label { display:block; font-size:14px; color:var(--muted); margin-bottom:8px; }
  input { width:100%; padding:13px 14px; border-radius:14px; border:1px solid var(--line);
          background:transparent; color:var(--text); font-size:15px; margin-bottom:14px; }
  input:focus { outline:2px solid var(--accent); border-color:transparent; }
  .error { color:var(--error); font-size:14px; margin:-4px 0 14px; }
  .button { display:block; width:100%; text-align:center; text-decoration:none; border:0; cursor:pointer;
            background:var(--accent); color:var(--accent-text); font-size:15px; font-weight:600;
            padding:14px; border-radius:16px; }
  .button:hover { filter:brightness(1.08); }
  footer { margin-top:18px; font-size:12px; color:var(--muted); text-align:center; }
</style>
</head>
<body>
<main>
  <div class="brand">SYNEVIA</div>
  {{body}}
  <footer>Enlace compartido en la red local</footer>
</main>
</body>
</html>
""");
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024, stopping at TB, and clamps negatives to 0.
    /// Example: 1,572,864 becomes 1536 KB, then 1.5, giving "1,5 MB" in es-ES format.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = Math.Max(0, bytes);
        var unit = 0;
        // The unit cap means very large sizes stay in TB; 2 PB prints as "2048 TB".
        while (value >= 1024d && unit < units.Length - 1) { value /= 1024d; unit++; }
        return string.Create(new System.Globalization.CultureInfo("es-ES"), $"{value:0.#} {units[unit]}");
    }
}
