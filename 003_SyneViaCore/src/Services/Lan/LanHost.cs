/*
 * Runs the storage server as an in-process Kestrel host on two ports: HTTP for the web pages and
 * /api, and HTTPS only for /api/v1. StartAsync validates the ports, loads the persistent TLS
 * certificate and builds the app with one gatekeeping middleware placed ahead of the endpoints
 * supplied by the caller. It publishes the running app, ports and fingerprint under _stateGate
 * only after Kestrel has bound both ports. StopAsync swaps that state out under the same lock,
 * stops the host with a time limit and disposes the certificate last. LanTlsState is marked active
 * after a successful start and inactive after any failure or stop.
 */
using System.Security.Authentication;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Services.Lan.ApiV1;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SyneVia.Core.Services.Lan;

/// <summary>
/// Host Kestrel embebido. El remoto escucha HTTP y HTTPS simultaneamente
/// mientras la aplicacion esta abierta.
/// </summary>
internal sealed class LanHost : IAsyncDisposable
{
    /// <summary>
    /// 50 GiB (53,687,091,200 bytes). It is used both as Kestrel's request body limit and as the
    /// multipart limit, so neither limit cuts off a large upload before the other.
    /// </summary>
    private const long MaxUploadBody = 50L * 1024 * 1024 * 1024;
    private readonly IrisPaths _paths;
    private readonly ActivityService _activity;
    private readonly SessionService _sessions;
    private readonly LanCookieAuth _auth;
    private readonly LanTlsState _tlsState;
    private readonly Action<WebApplication> _mapEndpoints;
    private readonly UploadSessionService? _uploads;
    private readonly ICertificateFileStore _certificateStore;
    /// <summary>
    /// Evaluated on every request, so the internet setting can change while the host keeps running.
    /// </summary>
    private readonly Func<bool> _allowInternet;
    private WebApplication? _app;
    private LanTlsCertificate? _tlsCertificate;
    /// <summary>
    /// Guards _app, _tlsCertificate, both ports and the fingerprint. Every public getter reads them
    /// under this lock.
    /// </summary>
    private readonly object _stateGate = new();
    private int _port;
    private int _httpsPort;
    private string? _fingerprintSha256;

    public LanHost(
        IrisPaths paths,
        ActivityService activity,
        SessionService sessions,
        LanCookieAuth auth,
        LanTlsState tlsState,
        Action<WebApplication> mapEndpoints,
        ICertificateFileStore certificateStore,
        UploadSessionService? uploads = null,
        Func<bool>? allowInternet = null)
    {
        _paths = paths;
        _activity = activity;
        _sessions = sessions;
        _auth = auth;
        _tlsState = tlsState;
        _mapEndpoints = mapEndpoints;
        _uploads = uploads;
        _certificateStore = certificateStore
            ?? throw new ArgumentNullException(nameof(certificateStore));
        // Por defecto el remoto solo atiende LAN + Tailscale. El embebedor
        // (SYNEVIA Pro) puede abrirlo a Internet por su propia puerta.
        _allowInternet = allowInternet ?? (() => false);
    }

    public bool IsRunning { get { lock (_stateGate) return _app is not null; } }
    public int Port { get { lock (_stateGate) return _port; } }
    public string IpAddress => LanHttp.GetLanIpAddress() ?? "127.0.0.1";
    public string Url => $"http://{IpAddress}:{Port}";
    public string HttpsUrl => $"https://{IpAddress}:{HttpsPort}";
    public int HttpsPort { get { lock (_stateGate) return _httpsPort; } }
    /// <summary>
    /// True only while a started host holds a certificate. StopAsync clears both.
    /// </summary>
    public bool TlsEnabled { get { lock (_stateGate) return _app is not null && _tlsCertificate is not null; } }
    public string? TlsFingerprintSha256 { get { lock (_stateGate) return _fingerprintSha256; } }

    public ServerStatus GetStatus()
    {
        lock (_stateGate)
        {
            // The snapshot is taken under the lock, so IsRunning and Port are read together.
            return new ServerStatus
            {
                IsRunning = _app is not null,
                IpAddress = IpAddress,
                Port = _port,
                ActiveSessions = _sessions.GetActiveSessions().Count
            };
        }
    }

    public async Task StartAsync(int port, int httpsPort, CancellationToken cancellationToken = default)
    {
        // Ports below 1024 are refused, and the two ports must differ because both listeners bind
        // on every interface.
        if (port is < 1024 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(port), "El puerto debe estar entre 1024 y 65535.");
        if (httpsPort is < 1024 or > 65535)
            throw new ArgumentOutOfRangeException(nameof(httpsPort), "El puerto HTTPS debe estar entre 1024 y 65535.");
        if (httpsPort == port)
            throw new ArgumentException("El puerto HTTPS debe ser distinto del puerto HTTP.", nameof(httpsPort));

        // If the host is already running, a second start does nothing and the requested ports are
        // ignored. The lock is released before the slow build, so publishing happens later under a
        // second lock.
        lock (_stateGate)
        {
            if (_app is not null)
                return;
        }

        WebApplication? app = null;
        LanTlsCertificate? tlsCertificate = null;
        try
        {
            // Identidad TLS persistente: se carga o se crea aqui,
            // UNA vez, antes de Kestrel.
            var (certificate, fingerprintSha256) = _certificateStore.LoadOrCreate();
            tlsCertificate = new LanTlsCertificate(certificate, fingerprintSha256);
            // Captured in a local so the Kestrel callback uses this exact certificate instance.
            var startedCertificate = tlsCertificate.Certificate;
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = "SyneVia.Lan",
                ContentRootPath = _paths.DataDirectory
            });
            // Removes the default log providers; events are recorded through ActivityService
            // instead.
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(options =>
            {
                // Listens for plain HTTP on every interface. Which clients are actually served is
                // decided per request by the middleware below.
                options.ListenAnyIP(port);
                options.ListenAnyIP(httpsPort, listenOptions =>
                {
                    listenOptions.UseHttps(httpsOptions =>
                    {
                        httpsOptions.ServerCertificate = startedCertificate;
                        httpsOptions.SslProtocols = GetTlsProtocols();
                    });
                });
                options.Limits.MaxRequestBodySize = MaxUploadBody;
                options.AddServerHeader = false;
                options.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(2);
            });

            builder.Services.Configure<FormOptions>(options =>
            {
                options.MultipartBodyLengthLimit = MaxUploadBody;
                // Each non-file form field is capped at 1 MiB, while file parts follow
                // MaxUploadBody.
                options.ValueLengthLimit = 1024 * 1024;
                options.MultipartHeadersLengthLimit = 64 * 1024;
                options.MultipartHeadersCountLimit = 64;
            });

            app = builder.Build();
            // A single gate for every request. Each check writes its own response and returns
            // without calling next().
            app.Use(async (context, next) =>
            {
                var isApiV1 = context.Request.Path.StartsWithSegments("/api/v1");
                var isHttps = context.Request.IsHttps;

                // Resuelve el origen real antes de cualquier otra decision: el rechazo,
                // los logs y la middleware Pro leen RemoteIpAddress y deben ver al cliente.
                var viaForwardedProxy = LanHttp.ApplyLocalProxyHeaders(context);

                var remote = LanHttp.GetRemoteAddress(context);
                // A rejected client gets a 403 before any security header is added. The body is
                // JSON for /api/v1 and plain text otherwise.
                if (!LanHttp.IsAllowedClient(context.Connection.RemoteIpAddress,
                        context.Connection.LocalIpAddress, _allowInternet()))
                {
                    _activity.Log(null, "lan.blocked",
                        $"Conexion rechazada desde {remote}" + (viaForwardedProxy ? " (por la entrada HTTPS publica)" : "") + ".", remote, "INFO");
                    if (isApiV1)
                    {
                        await ApiV1Errors.WriteAsync(context, 403, "forbidden",
                            "La API v1 solo acepta conexiones de la red local.");
                    }
                    else
                    {
                        context.Response.StatusCode = StatusCodes.Status403Forbidden;
                        await context.Response.WriteAsync("SYNEVIA solo acepta conexiones de la red local.");
                    }
                    return;
                }

                // Applied to every allowed response, including the 404 and 403 bodies written
                // below.
                context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                context.Response.Headers["X-Frame-Options"] = "DENY";
                context.Response.Headers["Referrer-Policy"] = "no-referrer";
                context.Response.Headers["Content-Security-Policy"] =
                    "default-src 'self'; img-src 'self' data:; media-src 'self'; " +
                    "style-src 'self' 'unsafe-inline'; script-src 'self'; connect-src 'self'; " +
                    "object-src 'none'; frame-ancestors 'none'; base-uri 'self'; form-action 'self'";
                // The /api prefix also matches /api/v1, so both API families are marked
                // uncacheable.
                if (context.Request.Path.StartsWithSegments("/api"))
                    context.Response.Headers["Cache-Control"] = "no-store";

                // isHttps was read before ApplyLocalProxyHeaders could rewrite the scheme, so it
                // reflects the listener the request arrived on.
                if (isHttps && !isApiV1)
                {
                    // Solo /api/v1 habla por HTTPS. Los assets web van a la puerta HTTP.
                    context.Response.StatusCode = 404;
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    await context.Response.WriteAsync("No encontrado.");
                    return;
                }

                // The forced first password change blocks only the /api routes outside /api/v1.
                // Non-API paths and /api/v1 still pass.
                if (!isApiV1 && context.Request.Path.StartsWithSegments("/api") &&
                    _auth.RequiresPasswordChange(context))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.WriteAsync(
                        "{\"error\":\"Debes cambiar la contraseña inicial antes de usar el almacenamiento.\",\"mustChangePassword\":true}");
                    return;
                }

                // Endpoint exceptions become an error response in the format of each API family.
                // The exception itself is not passed to the v1 writer.
                try
                {
                    await next();
                }
                catch (Exception ex)
                {
                    if (isApiV1)
                        await ApiV1Errors.WriteUnhandledAsync(context);
                    else
                        await ApiResults.WriteErrorAsync(context, ex);
                }
            });
            // Endpoints are mapped after the middleware, so every one of them runs behind it.
            _mapEndpoints(app);
            // Binding either port can fail here; the catch block then tears the app down.
            await app.StartAsync(cancellationToken).ConfigureAwait(false);

            // Bindings OK: cedemos la propiedad del certificado al host.
            var fingerprint = tlsCertificate.FingerprintSha256;
            // State is published only after both ports are bound, so IsRunning never reports a
            // host that failed to bind.
            lock (_stateGate)
            {
                _app = app;
                _port = port;
                _httpsPort = httpsPort;
                _tlsCertificate = tlsCertificate;
                _fingerprintSha256 = fingerprint;
            }
            // The host fields now own the certificate. Clearing the local keeps the catch block
            // from disposing a certificate that is in use.
            tlsCertificate = null;
            _tlsState.SetActive(fingerprint);

            // Housekeeping runs once the host is live: expired sessions and upload sessions are
            // purged, then Recover is called on uploads.
            _sessions.CleanupExpired();
            _uploads?.CleanupExpired();
            _uploads?.Recover();
            _activity.Log(null, "lan.start", $"Servidor LAN iniciado en HTTP {port} y HTTPS {httpsPort}.", IpAddress, "INFO");
        }
        catch (Exception ex)
        {
            // Any failure, including one during the housekeeping after start, rolls the state back
            // and is rethrown wrapped, naming both ports.
            tlsCertificate?.Dispose();
            if (app is not null)
            {
                // Stop and dispose errors are swallowed so that the original exception is the one
                // reported.
                try { await app.StopAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
                try { await app.DisposeAsync().ConfigureAwait(false); } catch { }
            }

            lock (_stateGate)
            {
                if (ReferenceEquals(_app, app))
                {
                    _tlsState.SetInactive();
                    _app = null;
                    _tlsCertificate?.Dispose();
                    _tlsCertificate = null;
                    _fingerprintSha256 = null;
                }
            }

            throw new InvalidOperationException(
                $"No se pudo iniciar el servidor LAN (HTTP {port} / HTTPS {httpsPort}). " +
                "Comprueba que ambos puertos esten libres y que el certificado TLS sea valido. " +
                $"Detalle: {ex.Message}", ex);
        }
    }

    public async Task StopAsync()
    {
        WebApplication? current;
        LanTlsCertificate? certificate;
        lock (_stateGate)
        {
            // The fields are cleared under the lock first. Getters then see the host as stopped,
            // and only one concurrent caller receives the app to shut down.
            current = _app;
            _app = null;
            certificate = _tlsCertificate;
            _tlsCertificate = null;
            _fingerprintSha256 = null;
        }

        // Sin LAN no existe parte HTTPS publico.
        _tlsState.SetInactive();
        // Nothing was running: any held certificate is released, and no stop is logged.
        if (current is null)
        {
            certificate?.Dispose();
            return;
        }

        // Un sync remoto grande puede seguir trabajando en un hilo de fondo; el vaciado
        // no lo espera (evita cuelgues al apagar), pero el apagado del host si. Tambien
        // se pone limite: un server socket pendiente no puede congelar la app.
        Exception? stopError = null;
        try
        {
            // Graceful shutdown gets at most 5 seconds. A timeout or other error is kept and
            // rethrown only after disposal and logging.
            using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await current.StopAsync(stopCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            stopError = ex;
        }
        // Disposal runs whether or not the stop succeeded.
        await current.DisposeAsync().ConfigureAwait(false);

        // Recien aqui ya no se atiende ninguna conexion y el certificado queda sin uso.
        certificate?.Dispose();

        _activity.Log(null, "lan.stop", "Servidor LAN detenido.", null, "INFO");
        if (stopError is not null)
            throw stopError;
    }

    private static SslProtocols GetTlsProtocols()
    {
        // On platforms other than Windows this check is false, so only TLS 1.2 is offered there.
        // TLS 1.3 is added from Windows build 22000.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            return SslProtocols.Tls12;

        return SslProtocols.Tls12 | SslProtocols.Tls13;
    }

    /// <summary>
    /// Disposing runs StopAsync, so disposing an already stopped host only marks TLS inactive.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
