/*
 * Assembles the LAN web host and exposes its state. The constructor creates shared helpers (cookie
 * authentication, plus upload and transfer-limit services when none are supplied), builds the
 * endpoint groups and resolves a certificate store. It then hands LanHost a callback that
 * registers the API middleware before mapping routes. Status properties read from the host, while
 * HttpsPort falls back to settings when the host is stopped. One LanTlsState instance is shared by
 * the host and the API endpoints, so both see the same TLS material.
 */
using System.Text.Json;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Services.Lan;
using SyneVia.Core.Services.Lan.ApiV1;
using SyneVia.Core.Services.IrisBot;

namespace SyneVia.Core.Services;

/// <summary>
/// Composes the LAN host with its web and `/api/v1` endpoints and exposes the
/// listener's status, addresses, TLS fingerprint and pairing code.
/// </summary>
public sealed class LanServer : IAsyncDisposable
{
    public const string SessionCookie = "iris_lan_session";

    private readonly LanHost _host;
    private readonly SettingsService _settings;
    /// <summary>
    /// Computed once from the paths at construction and embedded in every pairing code.
    /// </summary>
    private readonly Guid _serverId;

    /// <summary>
    /// Live snapshot of the running listener's TLS material, shared with the host and
    /// the API endpoints.
    /// </summary>
    private readonly LanTlsState _tlsState = new();

    public LanServer(
        FileService files,
        UserService users,
        SessionService sessions,
        SettingsService settings,
        ActivityService activity,
        IrisPaths paths,
        UserRequestService requests,
        IThumbnailProvider? thumbnails = null,
        UploadSessionService? uploads = null,
        InvitationService? invitations = null,
        SyneVia.Core.Platform.ICertificateFileStore? certificateStore = null,
        string? androidReleaseDirectory = null,
        IFileMetadataReader? metadata = null,
        TransferLimitService? transferLimits = null,
        AccountAuthService? accounts = null,
        Func<IReadOnlyList<NetworkAdapterInfo>>? networkAdapters = null,
        IrisBotService? irisBot = null)
    {
        _settings = settings;
        _serverId = LanIdentity.ComputeServerId(paths);
        // A supplied upload service is used as given; otherwise one is built over the file
        // service's database.
        uploads ??= new UploadSessionService(files.Database, paths, users, files, activity);
        // One authentication instance is shared by the legacy endpoints, the IrisBot web endpoints
        // and the host, so all of them see the same session cookies.
        var authentication = new LanCookieAuth(sessions);
        // Resolved before the endpoint groups because the legacy endpoints and the API both take
        // it and must share the same instance.
        transferLimits ??= new TransferLimitService(files.Database, activity);
        var endpoints = new LegacyWebEndpoints(
            files, users, sessions, settings, activity, paths, requests, thumbnails,
            authentication, metadata, transferLimits, irisBot);
        // IrisBot groups exist only when the service is supplied; the null-conditional Map calls
        // below skip them otherwise.
        var irisBotWeb = irisBot is null
            ? null
            : new IrisBotWebEndpoints(irisBot, authentication, sessions, users);
        var irisBotApi = irisBot is null
            ? null
            : new ApiV1IrisBotEndpoints(irisBot, sessions);
        var guestLinks = new GuestWebEndpoints(
            new GuestLinkService(files.Database, files, users, activity));
        // Receives the same _tlsState object as the host, which is how the API reports the running
        // listener's certificate.
        var apiV1 = new ApiV1Endpoints(
            settings,
            paths,
            _tlsState,
            files,
            users,
            sessions,
            activity,
            uploads,
            thumbnails,
            invitations,
            androidReleaseDirectory,
            metadata,
            transferLimits,
            accounts,
            networkAdapters);
        // An explicit store always wins; otherwise the platform store is resolved
        // before the host is constructed so a failure surfaces before any listener exists.
        certificateStore ??= CreateCertificateStore(paths);
        // The last argument is a delegate, so the internet-access setting is read whenever the
        // host asks, not once at construction.
        _host = new LanHost(
            paths,
            activity,
            sessions,
            authentication,
            _tlsState,
            app =>
            {
                // Use is called before any Map, so the API's pipeline step is registered ahead of
                // every endpoint group.
                apiV1.Use(app);
                endpoints.Map(app);
                guestLinks.Map(app);
                irisBotWeb?.Map(app);
                irisBotApi?.Map(app);
                apiV1.Map(app);
            },
            certificateStore,
            uploads,
            () => settings.AllowInternetAccess);
    }

    /// <summary>
    /// Resolves the certificate store. Inside a test process an in-memory store is used;
    /// otherwise only Windows is supported and the Windows store is loaded from the
    /// application assembly.
    /// </summary>
    private static SyneVia.Core.Platform.ICertificateFileStore CreateCertificateStore(IrisPaths paths)
    {
        // Loads the Windows store by name through reflection; a missing type or missing string
        // constructor falls through to the exception at the end.
        ICertificateFileStore CreateWindowsCertificateStore(string certDir)
        {
            try
            {
                // Load the Windows-specific store from the App assembly without
                // introducing a Core->App project reference (which would create
                // a cyclic dependency).
                var appAssembly = System.Reflection.Assembly.Load("SyneVia.App");
                var type = appAssembly.GetType("SyneVia.App.Platform.Windows.WindowsCertificateStore");
                if (type is not null)
                {
                    var ctor = type.GetConstructor(new[] { typeof(string) });
                    if (ctor is not null)
                    {
                        // The cast runs inside the try, so an object of the wrong type is also
                        // reported as a LanTlsException.
                        return (ICertificateFileStore)ctor.Invoke(new object?[] { certDir })!;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure to load the assembly or build the store is wrapped, so callers see
                // one exception type for a store that cannot be loaded.
                throw new LanTlsException(
                    "No se pudo cargar el almacén de certificados de Windows. No se iniciará la LAN.",
                    ex);
            }

            throw new LanTlsException(
                "No se encontró el almacén de certificados de Windows. No se iniciará la LAN.",
                null);
        }

        // An entry assembly whose name contains "Test", in any case, counts as a test process.
        bool IsTestEnvironment()
        {
            // Test runners (xUnit/etc.) execute inside a process whose entry assembly
            // identifies them; the in-memory store is only substituted there.
            if (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name?.Contains("Test", StringComparison.OrdinalIgnoreCase) == true)
            {
                return true;
            }

            // Otherwise any loaded assembly whose name contains "Test" is enough.
            return AppDomain.CurrentDomain.GetAssemblies().Any(assembly =>
                assembly.GetName().Name?.Contains("Test", StringComparison.OrdinalIgnoreCase) == true);
        }

        var certDir = paths.GetCertificateDirectory();
        // The test check runs before the platform check, so test processes get the in-memory store
        // on any operating system.
        if (IsTestEnvironment())
        {
            return new SimpleCertificateStore(certDir);
        }

        // Production on non-Windows is not a supported configuration.
        if (!SyneVia.Core.Platform.PlatformFactory.Paths.IsWindows)
        {
            // The check reads PlatformFactory.Paths rather than the paths argument; a non-Windows
            // result throws before any reflection is tried.
            throw new PlatformNotSupportedException(
                "SYNEVIA solo soporta Windows. No se puede crear el almacén de certificados TLS en esta plataforma.");
        }

        return CreateWindowsCertificateStore(certDir);
    }

    public bool IsRunning => _host.IsRunning;
    public int Port => _host.Port;
    public string IpAddress => _host.IpAddress;
    public string Url => _host.Url;
    public bool TlsEnabled => _host.TlsEnabled;
    /// <summary>
    /// Built from HttpsPort, so a stopped server shows the configured port rather than a bound one.
    /// </summary>
    public string HttpsUrl => $"https://{IpAddress}:{HttpsPort}";

    public int HttpsPort
    {
        get
        {
            // While stopped, the host has no bound HTTPS port, so the configured value is shown.
            if (!_host.IsRunning)
            {
                return _settings.ServerHttpsPort;
            }

            return _host.HttpsPort;
        }
    }

    /// <summary>
    /// Exposes a fingerprint that the administrator can compare during client calibration.
    /// </summary>
    public string? TlsFingerprintSha256 => _host.TlsFingerprintSha256;

    /// <summary>
    /// Publishes a pairing code while the listener is running with TLS and a known fingerprint;
    /// otherwise returns null.
    /// </summary>
    public string? PairingCode
    {
        get
        {
            var fingerprint = _host.TlsFingerprintSha256;
            // All three conditions are required; a running host without TLS or without a
            // fingerprint publishes no code.
            if (!_host.IsRunning || !_host.TlsEnabled || string.IsNullOrWhiteSpace(fingerprint))
            {
                return null;
            }

            // The code carries the HTTPS address, server id, current server name and fingerprint,
            // so renaming the server changes the code.
            return LanPairingPayload.Create(HttpsUrl, _serverId, _settings.ServerName, fingerprint);
        }
    }

    public ServerStatus GetStatus() => _host.GetStatus();

    public Task StartAsync(int port, CancellationToken cancellationToken = default)
    {
        // The HTTP port comes from the caller, while the HTTPS port is read from settings at the
        // moment of starting.
        return _host.StartAsync(port, _settings.ServerHttpsPort, cancellationToken);
    }

    public Task StopAsync() => _host.StopAsync();
    public ValueTask DisposeAsync() => _host.DisposeAsync();
}
