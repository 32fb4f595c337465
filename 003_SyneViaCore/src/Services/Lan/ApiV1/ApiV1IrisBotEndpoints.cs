/*
 * Maps the Iris Bot routes and answers each request after authenticating the caller and resolving
 * its enabled services. Start, stop and log also require the Control flag. Handlers read and drive
 * state held by IrisBotService and its Runner, such as start progress, the last result and the
 * log, and reply with the ApiV1IrisBot records through ApiV1Json. Refusals are thrown as
 * ApiV1Exception with a status and a code.
 */
using SyneVia.Core.Services.IrisBot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>Contratos de Iris Bot (`/api/v1/iris-bot/*`): estado, encendido/apagado del bot, log y vista
/// embebida autenticada.</summary>
internal sealed class ApiV1IrisBotEndpoints
{
    private readonly IrisBotService _bot;
    private readonly SessionService _sessions;
    public ApiV1IrisBotEndpoints(IrisBotService bot, SessionService sessions) { _bot = bot; _sessions = sessions; }

    /// <summary>
    /// Status and panel-session need only access, while start, stop and log also need the Control
    /// flag because their handlers go through RequireControlAsync.
    /// </summary>
    public void Map(WebApplication app)
    {
        // El cuerpo opcional se inspecciona a mano en PanelSessionAsync.
        app.MapGet("/api/v1/iris-bot", StatusAsync);
        app.MapPost("/api/v1/iris-bot/start", StartAsync);
        app.MapPost("/api/v1/iris-bot/stop", StopAsync);
        app.MapGet("/api/v1/iris-bot/log", LogAsync);
        app.MapPost("/api/v1/iris-bot/panel-session", PanelSessionAsync);
    }

    /// <summary>Autentica y resuelve el acceso a Iris Bot. 403 si la cuenta está inactiva o no tiene ningún
    /// acceso.</summary>
    private async Task<(ApiV1Principal Principal, IrisBotServices Services)> RequireAccessAsync(HttpContext context)
    {
        var principal = await ApiV1Auth.RequireAsync(context, _sessions, false).ConfigureAwait(false);
        // An inactive account becomes null without querying the service, so it gets the same 403
        // as an account with no access.
        var resolved = principal.User.IsActive ? _bot.GetServices(principal.User.Id) : null;
        if (resolved is null)
        {
            throw new ApiV1Exception(403, "irisbot_forbidden", "Tu cuenta no tiene acceso a Iris Bot.");
        }
        return (principal, resolved.Value);
    }

    /// <summary>Como <see cref="RequireAccessAsync"/>, pero además exige el permiso de control.</summary>
    private async Task<ApiV1Principal> RequireControlAsync(HttpContext context)
    {
        var (principal, services) = await RequireAccessAsync(context).ConfigureAwait(false);
        // IrisBotServices is tested as a flags value, so any combination that includes Control
        // passes, whatever other sections it also holds.
        if (!services.HasFlag(IrisBotServices.Control))
        {
            throw new ApiV1Exception(403, "irisbot_control_forbidden", "Tu cuenta no tiene permiso para controlar Iris Bot.");
        }
        return principal;
    }

    /// <summary>Estado del bot. Resolver el estado es solo lectura: el sondeo no arranca nada.</summary>
    private async Task StatusAsync(HttpContext context)
    {
        var (_, services) = await RequireAccessAsync(context).ConfigureAwait(false);
        var runner = _bot.Runner;
        var online = await _bot.IsPanelOnlineAsync(context.RequestAborted).ConfigureAwait(false);
        var last = runner.LastResult;
        // The header string is split to build Sections, dropping empty pieces and trimming spaces,
        // so "a, b," gives ["a", "b"] and an empty string gives an empty list.
        var servicesValue = IrisBotService.ServicesHeaderValue(services);
        await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1IrisBotStatus(
            Configured: _bot.BotDirectory is not null,
            Online: online,
            Starting: runner.IsStarting,
            Progress: runner.Progress,
            LastResult: last is null ? null : new ApiV1IrisBotLastResult(last.Success, last.Message),
            Control: services.HasFlag(IrisBotServices.Control),
            // Solo las secciones que la cuenta tiene habilitadas, en el mismo orden del encabezado.
            Sections: servicesValue.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))).ConfigureAwait(false);
    }

    /// <summary>Enciende el bot (arranque asíncrono: el progreso se sigue por /iris-bot y el log por /iris-bot/log).</summary>
    private async Task StartAsync(HttpContext context)
    {
        var principal = await RequireControlAsync(context).ConfigureAwait(false);
        // This check runs after the permission check, so a caller without Control gets 403 before
        // learning whether the bot is configured.
        if (_bot.BotDirectory is null)
        {
            throw new ApiV1Exception(409, "irisbot_not_configured", "Iris Bot todavía no está configurado en IRIS Núcleo.");
        }
        // When BeginStart returns false, the reply is still 202 with Started=true and
        // AlreadyRunning=true, and no activity entry is written, so a repeated request adds no
        // duplicate entry.
        var started = _bot.Runner.BeginStart(principal.User.Username + " desde la app");
        if (started)
        {
            _bot.Activity.Log(principal.User.Id, "irisbot.config", "Encendido de Iris Bot pedido desde la app.",
                LanHttp.GetRemoteAddress(context));
        }
        await ApiV1Json.WriteJsonAsync(context, 202, new ApiV1IrisBotStartResponse(Started: true, AlreadyRunning: !started)).ConfigureAwait(false);
    }

    /// <summary>Apaga el bot. Mientras se está encendiendo no se puede (409).</summary>
    private async Task StopAsync(HttpContext context)
    {
        var principal = await RequireControlAsync(context).ConfigureAwait(false);
        // A stop is refused with 409 while a start is in progress, so the client must poll status
        // until Starting turns false.
        if (_bot.Runner.IsStarting)
        {
            throw new ApiV1Exception(409, "irisbot_starting", "Iris Bot se está encendiendo: esperá a que termine.");
        }
        // The activity entry is written before the stop is attempted, so it is recorded even if
        // the stop is then cancelled or throws.
        _bot.Activity.Log(principal.User.Id, "irisbot.config", "Apagado de Iris Bot pedido desde la app.",
            LanHttp.GetRemoteAddress(context));
        var askedStop = await _bot.Runner.StopAsync(principal.User.Username + " desde la app", context.RequestAborted).ConfigureAwait(false);
        await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1IrisBotStopResponse(askedStop)).ConfigureAwait(false);
    }

    /// <summary>Trozo del log desde la posición pedida. Sin "from" válido se pide desde -1; con Reset=true
    /// la app tiene que vaciar su copia.</summary>
    private async Task LogAsync(HttpContext context)
    {
        // Reading the log needs Control, not just access, and the returned principal is discarded
        // because only the check matters here.
        await RequireControlAsync(context).ConfigureAwait(false);
        var fromRaw = (string?)context.Request.Query["from"];
        // A missing or non-numeric from, such as from=abc, becomes -1, while from=1200 is passed
        // on as 1200.
        var from = long.TryParse(fromRaw, out var parsed) ? parsed : -1L;
        // 64 KiB por consulta.
        var chunk = _bot.Runner.ReadLog(from, 64 * 1024);
        await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1IrisBotLogResponse(chunk.Text, chunk.Position, chunk.Reset)).ConfigureAwait(false);
    }

    /// <summary>Ticket de un uso para embeber el panel del bot como WebView autenticado: la app abre
    /// /iris-bot-entrar con el ticket y el <c>destino</c> (ver <see cref="IrisBotService.PanelPathFor"/>).
    /// Sin cuerpo pide la entrada al panel; con Section pide esa pestaña. El ticket dura 60 segundos.</summary>
    private async Task PanelSessionAsync(HttpContext context)
    {
        var (principal, services) = await RequireAccessAsync(context).ConfigureAwait(false);
        // Without a body, Section is null, which still goes through SectionAllowed and makes
        // PanelPathFor pick the panel entry.
        var request = HasBody(context)
            ? ApiV1Json.ReadJson<ApiV1IrisBotPanelRequest>(context)
            : new ApiV1IrisBotPanelRequest(null);
        if (!IrisBotService.SectionAllowed(request.Section, services))
        {
            throw new ApiV1Exception(403, "irisbot_section_forbidden", "Tu cuenta no tiene habilitada esa sección de Iris Bot.");
        }
        var ticket = _bot.CreatePanelTicket(principal.User.Id);
        var path = IrisBotService.PanelPathFor(request.Section);
        // Both values go through Uri.EscapeDataString so characters such as & or = in the ticket
        // or path cannot break the query string.
        var entry = $"{IrisBotWebEndpoints.EnterPath}?ticket={Uri.EscapeDataString(ticket)}&destino={Uri.EscapeDataString(path)}";
        await ApiV1Json.WriteJsonAsync(context, 200, new ApiV1IrisBotPanelResponse(entry, ExpiresInSeconds: 60)).ConfigureAwait(false);
    }

    /// <summary>¿La solicitud trae cuerpo JSON? (para no exigirlo en un endpoint cuyo cuerpo es opcional). Mira
    /// Content-Length o Transfer-Encoding.</summary>
    private static bool HasBody(HttpContext context)
        => (context.Request.ContentLength ?? 0) > 0
           || context.Request.Headers.TransferEncoding.Count > 0;
}
