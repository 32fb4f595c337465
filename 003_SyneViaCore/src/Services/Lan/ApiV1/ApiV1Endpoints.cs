/*
 * Builds the version 1 API from the shared storage, user and session services and wires it into
 * the web application. The constructor creates one endpoint group per feature and hands some of
 * them the same services, and `Use` installs the API middleware. `Map` registers three
 * server-level GET routes and then asks each group to add its own routes. The three server routes
 * run the same order of checks: rate limit first, then a refusal of query strings and bodies, then
 * the JSON reply. The wake-target route checks the caller's session before any of these.
 */
using SyneVia.Core.Configuration;
using SyneVia.Core.Services.Valneno;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed class ApiV1Endpoints
{
    /// <summary>
    /// Per-minute limit for the wake-target route, counted separately for each client address.
    /// </summary>
    private const int WakeTargetRateLimitPerMinute = 30;
    private readonly SettingsService _settings;
    private readonly LanTlsState _tlsState;
    private readonly Guid _serverId;
    private readonly ApiV1AuthEndpoints _auth;
    private readonly ApiV1FileEndpoints _files;
    private readonly ApiV1OperationEndpoints _operations;
    private readonly ApiV1UploadEndpoints _uploads;
    private readonly ApiV1AppUpdateEndpoints _appUpdates;
    private readonly ApiV1ShareEndpoints _shares;
    private readonly ApiV1LibraryEndpoints _library;
    private readonly ApiV1MusicEndpoints _music;
    private readonly ApiV1ValnenoEndpoints _valneno;
    private readonly ApiV1AccountEndpoints _account;
    private readonly SessionService _sessions;
    private readonly Func<WakeTarget?> _wakeTarget;
    /// <summary>
    /// One limiter serves all three server routes; the bucket name inside each key keeps their
    /// counts apart.
    /// </summary>
    private readonly ApiV1RateLimiter _rateLimiter = new();
    private readonly ApiV1ClientUpdateEndpoints _clientUpdates = new(null, null);

    public ApiV1Endpoints(
        SettingsService settings,
        IrisPaths paths,
        LanTlsState tlsState,
        FileService files,
        UserService users,
        SessionService sessions,
        ActivityService activity,
        UploadSessionService uploads,
        IThumbnailProvider thumbnails,
        InvitationService? invitations = null,
        string? androidReleaseDirectory = null,
        IFileMetadataReader? metadata = null,
        TransferLimitService? transferLimits = null,
        AccountAuthService? accounts = null,
        Func<IReadOnlyList<NetworkAdapterInfo>>? networkAdapters = null)
    {
        // When no limiter is passed in, one is built here and given to both the auth and upload
        // groups, so both work against the same limits.
        transferLimits ??= new TransferLimitService(files.Database, activity);
        _settings = settings;
        _sessions = sessions;
        // Chosen once: with no adapter source it reads the machine's adapters, otherwise it
        // resolves from the supplied delegate on every call.
        _wakeTarget = networkAdapters is null
            ? WakeTargetResolver.ResolveFromSystem
            : () => WakeTargetResolver.Resolve(networkAdapters());
        _tlsState = tlsState;
        // Computed once from the storage paths, so server info reports the same id for as long as
        // this instance lives.
        _serverId = LanIdentity.ComputeServerId(paths);
        _auth = new ApiV1AuthEndpoints(settings, users, sessions, activity, invitations, transferLimits);
        _files = new ApiV1FileEndpoints(files, users, sessions, activity, paths, thumbnails, metadata);
        _operations = new ApiV1OperationEndpoints(files, sessions, thumbnails);
        _uploads = new ApiV1UploadEndpoints(files, sessions, uploads, thumbnails, transferLimits);
        _appUpdates = new ApiV1AppUpdateEndpoints(androidReleaseDirectory);
        // The file group built above is passed to the share, library and music groups, so `_files`
        // must be assigned before these lines.
        _shares = new ApiV1ShareEndpoints(new ShareService(files.Database, users, files, activity), users, files, sessions, _files);
        _library = new ApiV1LibraryEndpoints(new LibraryService(files.Database, files, activity), new GuestLinkService(files.Database, files, users, activity), files, sessions, settings, _files);
        _music = new ApiV1MusicEndpoints(new MusicService(files.Database, files, activity), sessions, _files);
        // One Valneno service instance is shared by its endpoint group and by the story service.
        var valneno = new ValnenoService(files.Database, settings);
        _valneno = new ApiV1ValnenoEndpoints(valneno, new ValnenoStoryService(files.Database, valneno), files, sessions);
        _account = new ApiV1AccountEndpoints(settings, sessions, accounts);
    }

    /// <summary>
    /// The internet-access setting is passed as a delegate, so the middleware can read the current
    /// value rather than a copy taken at startup.
    /// </summary>
    public void Use(WebApplication app)
        => new ApiV1Middleware(() => _settings.AllowInternetAccess).Use(app);

    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/health", HealthAsync);
        app.MapGet("/api/v1/server/info", ServerInfoAsync);
        app.MapGet("/api/v1/server/wake-target", WakeTargetAsync);
        _auth.Map(app);
        _files.Map(app);
        _operations.Map(app);
        _uploads.Map(app);
        _appUpdates.Map(app);
        _clientUpdates.Map(app);
        _shares.Map(app);
        _library.Map(app);
        _music.Map(app);
        _valneno.Map(app);
        _account.Map(app);
    }

    private async Task HealthAsync(HttpContext context)
    {
        // The rate check comes before validation, so rejected malformed requests still count
        // toward the 120-per-minute health bucket.
        if (!await TryAcquireAsync(context, "health", ApiV1Constants.HealthRateLimitPerMinute)) return;
        if (await RejectUnexpectedRequestAsync(context)) return;

        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK,
            new ApiV1HealthResponse("ok", ApiV1Constants.ApiVersion, DateTime.UtcNow));
    }

    private async Task ServerInfoAsync(HttpContext context)
    {
        if (!await TryAcquireAsync(context, "server.info", ApiV1Constants.ServerInfoRateLimitPerMinute)) return;
        if (await RejectUnexpectedRequestAsync(context)) return;

        // Trimmed, replaced by a default name when empty, and cut to 128 characters; a
        // 200-character name is sent as its first 128.
        var serverName = _settings.ServerName.Trim();
        if (serverName.Length == 0) serverName = "SYNEVIA";
        if (serverName.Length > 128) serverName = serverName[..128];

        // One snapshot supplies both the TLS flag and the thumbprint, so they agree; the
        // thumbprint is sent only when TLS is enabled.
        var tls = _tlsState.Snapshot();
        // The same static array is sent on every call; the limits below are fixed values and are
        // not read from settings.
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK,
            new ApiV1ServerInfoResponse(
                serverName,
                _serverId,
                ApiV1Constants.ApiVersion,
                IrisBootstrap.CurrentVersion,
                IrisBootstrap.CurrentVersion,
                "online",
                new ApiV1TlsInfo(tls.Enabled, tls.Enabled ? tls.Fingerprint : null),
                BaseCapabilities,
                new ApiV1Limits(
                    ApiV1Constants.MaxJsonBodyBytes,
                    ApiV1Constants.MaxJsonDepth,
                    ApiV1Constants.MaxUrlLength,
                    ApiV1Constants.HealthRateLimitPerMinute,
                    ApiV1Constants.ServerInfoRateLimitPerMinute,
                    UploadSessionService.MaxUploadBytes,
                    UploadSessionService.PreferredChunkBytes,
                    UploadSessionService.MaxChunkBytes),
                DateTime.UtcNow));
    }

    /// <summary>
    /// Returns the wired adapter's MAC/IP of this server so a client can send a
    /// Wake-on-LAN packet.
    /// </summary>
    private async Task WakeTargetAsync(HttpContext context)
    {
        // Unlike health and info, this route requires a session, though read access is enough, and
        // the check runs before the rate limiter.
        await ApiV1Auth.RequireAsync(context, _sessions, false).ConfigureAwait(false);
        if (!await TryAcquireAsync(context, "server.wake_target", WakeTargetRateLimitPerMinute)) return;
        if (await RejectUnexpectedRequestAsync(context)) return;

        var target = _wakeTarget();
        // Thrown as an `ApiV1Exception` carrying a 503 status and the `wake_target_unavailable`
        // code, which `ApiV1Errors.WriteExceptionAsync` can write as the standard error envelope.
        if (target is null)
            throw new ApiV1Exception(StatusCodes.Status503ServiceUnavailable, "wake_target_unavailable",
                "El servidor no tiene un Ethernet con cable conectado para encenderlo a distancia.");

        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK,
            new ApiV1WakeTargetResponse(target.MacAddress, target.IpAddress, target.SubnetMask, target.Broadcast));
    }

    private async Task<bool> TryAcquireAsync(HttpContext context, string bucket, int limit)
    {
        var key = $"{bucket}|{LanHttp.GetRemoteAddress(context)}";
        if (_rateLimiter.TryAcquire(key, limit, TimeSpan.FromMinutes(1), out var retryAfter))
            return true;

        await ApiV1Errors.WriteAsync(
            context,
            StatusCodes.Status429TooManyRequests,
            "rate_limited",
            "Demasiadas solicitudes. Intenta de nuevo mas tarde.",
            retryAfterSeconds: retryAfter);
        return false;
    }

    /// <summary>
    /// Returns true once it has already written a 400. The query string is checked first, so a
    /// request with both a query and a body reports only the query.
    /// </summary>
    private static async Task<bool> RejectUnexpectedRequestAsync(HttpContext context)
    {
        if (context.Request.Query.Count > 0)
        {
            await ApiV1Errors.WriteAsync(
                context,
                StatusCodes.Status400BadRequest,
                "validation_error",
                "La ruta no admite parametros de consulta.",
                new[] { "Elimina los parametros de consulta de la URL." });
            return true;
        }

        if (ApiV1Json.HasBody(context))
        {
            await ApiV1Errors.WriteAsync(
                context,
                StatusCodes.Status400BadRequest,
                "validation_error",
                "Las solicitudes GET no admiten cuerpo.");
            return true;
        }

        return false;
    }

    /// <summary>
    /// The list of feature names that server info reports to clients.
    /// </summary>
    private static readonly string[] BaseCapabilities =
    [
        "server.health",
        "server.info",
        "auth.register",
        "auth.login",
        "auth.refresh",
        "auth.logout",
        "auth.password",
        "auth.sessions",
        "files.read",
        "files.download",
        "files.thumbnail",
        "files.write",
        "files.copy",
        "files.trash",
        "files.upload",
        "files.resumable",
        "app.android.updates",
        "account.avatar",
        "account.preferences",
        "account.email",
        "auth.password_reset",
        "valneno.state",
        "valneno.stories",
        "server.wake_target"
    ];
}
