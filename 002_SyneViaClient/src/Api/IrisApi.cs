/*
 * Wraps HttpClient for the storage server's JSON API and accepts a TLS connection only when the
 * certificate's SHA-256 matches a saved pin. GetAsync and both SendAsync overloads go through
 * SendRawAsync. SendRawAsync adds the bearer access token and turns transport and HTTP failures
 * into IrisApiException. After one expired-token 401 it calls RefreshCoreAsync and rebuilds the
 * request. Login and refresh store their tokens through Accept, and RefreshTokenChanged hands the
 * owner the refresh token to persist, where null means none. SessionLost fires when the server
 * rejects the session.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SyneVia.Core.Configuration;

namespace SyneVia.Client.Api;

/// <summary>
/// Status is 0 when no connection was made. Code comes from the server's error body, or is
/// "http_&lt;status&gt;", "offline" or "empty".
/// </summary>
public sealed class IrisApiException : Exception
{
    public IrisApiException(int status, string code, string message, int? retryAfterSeconds = null)
        : base(message)
    {
        Status = status; Code = code; RetryAfterSeconds = retryAfterSeconds;
    }
    public int Status { get; }
    public string Code { get; }
    public int? RetryAfterSeconds { get; }
}

/// <summary>
/// Cliente HTTP/JSON agnóstico de WPF hacia el núcleo de SYNEVIA.
///
/// Renueva el token de acceso cuando el núcleo responde 401 <c>access_token_expired</c>, con un
/// candado para que varias peticiones concurrentes no usen el mismo refresh token dos veces.
/// </summary>
public sealed class IrisApi : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, used for request bodies,
    /// responses and error bodies alike.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private string? _accessToken;

    public IrisApi(Uri baseUrl, string? pinnedFingerprint)
    {
        BaseUrl = baseUrl;
        // The callback ignores chain and host-name errors. It accepts a certificate only when the
        // hex SHA-256 of its raw bytes equals this pin. A null pin, from a missing or malformed
        // fingerprint, rejects every connection.
        string? pin = NormalizeFingerprint(pinnedFingerprint);

        // El núcleo usa un certificado local autofirmado, por eso no podemos confiar en la CA raíz del sistema:
        // validamos contra la huella que guardaron al vincular.
        SocketsHttpHandler handler = new()
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 8,
            SslOptions =
            {
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                    certificate != null
                    && pin != null
                    && string.Equals(Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())), pin, StringComparison.OrdinalIgnoreCase)
            }
        };

        // With no client-side time limit, long transfers end only through the cancellation token.
        // Pooled connections are replaced every five minutes, so new connections are validated
        // again.
        _http = new HttpClient(handler) { BaseAddress = baseUrl, Timeout = Timeout.InfiniteTimeSpan };
    }

    public Uri BaseUrl { get; }
    public string? RefreshToken { get; private set; }
    public UserDto? User { get; private set; }

    public event Action<string?>? RefreshTokenChanged;
    public event Action? SessionLost;

    /// <summary>
    /// Strips colons, dashes and spaces and keeps only exactly 64 hex digits, the length of a
    /// SHA-256 hex string. For example, 32 pairs like "ab:cd:…" become 64 uppercase characters,
    /// while 63 digits or any non-hex character give null.
    /// </summary>
    public static string? NormalizeFingerprint(string? fingerprint)
    {
        string normalized = (fingerprint ?? string.Empty).Replace(":", "").Replace("-", "").Replace(" ", "").Trim();
        return normalized.Length == 64 && normalized.All(Uri.IsHexDigit) ? normalized.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Built on every read. Reading it loads ClientSettings.Current if needed, so login sends the
    /// persisted device id.
    /// </summary>
    public static DeviceDto Device =>
        new(ClientSettings.Current.DeviceId, Environment.MachineName + " (PC)", "windows", AppVersion);

    public static string AppVersion =>
        SyneVia.Core.Configuration.IrisVersion.Number;

    // Servidor y sesión

    public async Task<ServerInfo> GetServerInfoAsync(CancellationToken ct = default)
        => await SendAsync<ServerInfo>(HttpMethod.Get, "/api/v1/server/info", null, ct, authenticated: false);

    public async Task<AuthResponse> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        AuthResponse response = await SendAsync<AuthResponse>(
            HttpMethod.Post, "/api/v1/auth/login", new LoginRequest(username, password, Device), ct, authenticated: false);
        Accept(response);
        return response;
    }

    /// <summary>Renueva el token guardado y confirma que la sesión sigue viva.</summary>
    public async Task<bool> ResumeAsync(string refreshToken, CancellationToken ct = default)
    {
        // Set without raising RefreshTokenChanged; the event fires when the refresh succeeds and
        // Accept stores the token the server returns.
        RefreshToken = refreshToken;
        if (!await RefreshCoreAsync(ct)) return false;

        MeResponse me = await GetMeAsync(ct);
        User = me.User;
        return true;
    }

    public async Task LogoutAsync()
    {
        // Server-side logout is best effort: any failure is swallowed and local tokens are cleared
        // anyway.
        try
        {
            string? token = RefreshToken;
            if (token != null)
                (await SendRawAsync(() => CreateJson(HttpMethod.Post, "/api/v1/auth/logout",
                    new RefreshRequest(RefreshToken ?? token)), CancellationToken.None)).Dispose();
        }
        catch
        {
            // Da igual: cerramos la sesión local de todos modos.
        }

        _accessToken = null;
        RefreshToken = null;
        RefreshTokenChanged?.Invoke(null);
    }

    private void Accept(AuthResponse auth)
    {
        _accessToken = auth.AccessToken;
        RefreshToken = auth.RefreshToken;
        User = auth.User;
        RefreshTokenChanged?.Invoke(RefreshToken);
    }

    private async Task<bool> RefreshCoreAsync(CancellationToken ct)
    {
        string? token = RefreshToken;
        if (token == null) return false;

        // The token was captured before waiting. Example: two requests get 401 together. The first
        // refreshes and Accept stores a new token string. The second sees a different reference,
        // returns true and retries with the new access token rather than resending the used
        // refresh token.
        await _refreshGate.WaitAsync(ct);
        try
        {
            // Otra petición ya renovó mientras esperábamos: basta con lo que tenemos.
            if (!ReferenceEquals(token, RefreshToken) && RefreshToken != null) return true;

            // Sent unauthenticated, so SendRawAsync never refreshes recursively. Only 400, 401 and
            // 403 end the session below. Other failures, such as offline status 0 or a 5xx, reach
            // the caller with tokens kept, after finally releases the gate.
            AuthResponse response = await SendAsync<AuthResponse>(
                HttpMethod.Post, "/api/v1/auth/refresh", new RefreshRequest(token), ct, authenticated: false);
            Accept(response);
            return true;
        }
        catch (IrisApiException e) when (e.Status is 400 or 401 or 403)
        {
            // La sesión ya no vale: hay que entrar otra vez.
            _accessToken = null;
            RefreshToken = null;
            RefreshTokenChanged?.Invoke(null);
            SessionLost?.Invoke();
            return false;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public async Task<MeResponse> GetMeAsync(CancellationToken ct = default)
    {
        MeResponse me = await SendAsync<MeResponse>(HttpMethod.Get, "/api/v1/auth/me", null, ct);
        User = me.User;
        return me;
    }

    // Llamadas genéricas

    public Task<T> GetAsync<T>(string path, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Get, path, null, ct);

    public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body,
        CancellationToken ct, bool authenticated = true)
    {
        using HttpResponseMessage response = await SendRawAsync(() => CreateJson(method, path, body), ct,
            authenticated, HttpCompletionOption.ResponseContentRead);
        T? value = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
        return value ?? throw new IrisApiException((int)response.StatusCode, "empty", "El servidor no respondió nada.");
    }

    public async Task SendAsync(HttpMethod method, string path, object? body,
        CancellationToken ct, bool authenticated = true)
    {
        using HttpResponseMessage response = await SendRawAsync(() => CreateJson(method, path, body), ct,
            authenticated, HttpCompletionOption.ResponseContentRead);
    }

    /// <summary>
    /// Para cargas y descargas: el mensaje se reconstruye entero si hay que renovar el token,
    /// porque un <c>Content</c> en streaming no se puede reutilizar.
    /// </summary>
    public async Task<HttpResponseMessage> SendRawAsync(Func<HttpRequestMessage> create,
        CancellationToken ct, bool authenticated = true,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        // Allows at most two sends: the first, and one more only after a successful refresh.
        int attempt = 0;
        while (true)
        {
            using HttpRequestMessage request = create();
            if (authenticated && _accessToken is { } token)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, completion, ct);
            }
            catch (HttpRequestException e)
            {
                // Connection and TLS failures, including a fingerprint mismatch in the validation
                // callback, become status 0 with code "offline".
                throw new IrisApiException(0, "offline",
                    "No se pudo conectar con el núcleo de IRIS. ¿Está encendido y en la misma red? (" + e.Message + ")");
            }

            // The caller owns a successful response and must dispose it; with ResponseHeadersRead
            // its body streams from the open connection.
            if (response.IsSuccessStatusCode) return response;

            IrisApiException error = await ReadErrorAsync(response, ct);
            response.Dispose();

            // Token caducado a mitad de trabajo: renovamos y lo intentamos otra vez UNA vez.
            bool retryable = authenticated && attempt == 0 && error.Status == 401
                && (error.Code == "access_token_expired" || _accessToken == null);
            // Retries only an authenticated first attempt whose 401 says access_token_expired or
            // was sent with no access token. create() runs again so content is rebuilt.
            bool refreshTried = retryable && RefreshToken != null;
            if (retryable && await RefreshCoreAsync(ct))
            {
                attempt++;
                continue;
            }

            // Reached when no refresh happened, it failed, or the retry was refused again.
            if (authenticated && error.Status == 401 && !refreshTried) SessionLost?.Invoke();
            throw error;
        }
    }

    private HttpRequestMessage CreateJson(HttpMethod method, string path, object? body)
    {
        HttpRequestMessage request = new(method, path);
        if (body != null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        return request;
    }

    /// <summary>
    /// Escapes a value for a URL path or query; null becomes empty, and "a b/c" becomes
    /// "a%20b%2Fc".
    /// </summary>
    public static string Escape(string? value) => Uri.EscapeDataString(value ?? string.Empty);

    private static async Task<IrisApiException> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        int status = (int)response.StatusCode;
        // Only the relative Retry-After form counts, truncated to whole seconds. A
        // RetryAfterSeconds in the error body wins over the header.
        int? retry = response.Headers.RetryAfter?.Delta is { } delta ? (int)delta.TotalSeconds : null;
        try
        {
            // The envelope is used only when its error text isn't blank. Otherwise, or when the
            // body isn't JSON, a message chosen by status is used, with a code like "http_500".
            ErrorEnvelope? envelope = await response.Content.ReadFromJsonAsync<ErrorEnvelope>(JsonOptions, ct);
            if (envelope != null && !string.IsNullOrWhiteSpace(envelope.Error))
                return new IrisApiException(status, envelope.Code, envelope.Error!, envelope.RetryAfterSeconds ?? retry);
        }
        catch
        {
            // El cuerpo no era JSON: nos quedamos con un mensaje genérico.
        }

        string message = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "La sesión caducó. Vuelve a entrar.",
            System.Net.HttpStatusCode.Forbidden => "No tienes permiso para esto.",
            System.Net.HttpStatusCode.NotFound => "No se encontró.",
            _ => $"El servidor respondió {status}."
        };
        return new IrisApiException(status, "http_" + status, message, retry);
    }

    public void Dispose() => _http.Dispose();
}
