/*
 * Records serialized as the JSON bodies of the Iris Bot endpoints: the status with the last start
 * result nested inside, the start and stop replies, a log chunk, and the panel-session request and
 * reply. They only carry values, and the handlers that fill them set the status codes and limits.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>Estado de Iris Bot visto desde la app. Con Configured=false el bot todavía no tiene carpeta.
/// Sections son las secciones del panel del bot habilitadas para esta cuenta, en el orden del encabezado
/// de servicios.</summary>
internal sealed record ApiV1IrisBotStatus(
    bool Configured,
    bool Online,
    bool Starting,
    string Progress,
    ApiV1IrisBotLastResult? LastResult,
    bool Control,
    IReadOnlyList<string> Sections);

/// <summary>
/// Left null in the status when the runner's LastResult is null, and otherwise Success and Message
/// are copied from it.
/// </summary>
internal sealed record ApiV1IrisBotLastResult(bool Success, string Message);

/// <summary>Respuesta de arranque asíncrono (202). Started=true siempre; AlreadyRunning=true cuando
/// ya había un arranque en curso.</summary>
internal sealed record ApiV1IrisBotStartResponse(bool Started, bool AlreadyRunning);

/// <summary>
/// AskedStop carries the runner's stop result unchanged.
/// </summary>
internal sealed record ApiV1IrisBotStopResponse(bool AskedStop);

/// <summary>Trozo de log: Text desde la posición pedida y Position para la próxima consulta. Con Reset=true
/// la app vacía su copia.</summary>
internal sealed record ApiV1IrisBotLogResponse(string Text, long Position, bool Reset);

/// <summary>Section pide que la entrada salte directo a esa pestaña del panel del bot. Omitido = la entrada
/// al panel. Una sección que la cuenta no tiene habilitada responde 403 irisbot_section_forbidden.</summary>
internal sealed record ApiV1IrisBotPanelRequest(string? Section);

/// <summary>Url: entrada /iris-bot-entrar con el ticket y el destino. ExpiresInSeconds: vida del ticket,
/// que es de un solo uso — si hay que reintentar, pedir otro panel-session.</summary>
internal sealed record ApiV1IrisBotPanelResponse(string Url, int ExpiresInSeconds);
