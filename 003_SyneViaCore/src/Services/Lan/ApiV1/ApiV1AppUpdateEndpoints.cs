/*
 * Serves an Android app from a local directory over four GET routes: two API routes return a JSON
 * release manifest and the raw APK, and two public routes return a short availability summary and
 * a named download. Every route reloads and validates the manifest file on each request through
 * LoadReleases, and the first entry it returns (highest version code) is treated as the current
 * release. The two API routes and the public download draw on one shared limiter, keyed by route
 * and client address. The manifest route reuses a cached SHA-256 of the APK and recomputes it when
 * the file's path, size or write time changes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1AndroidRelease(int VersionCode, string VersionName, string Priority, string Date, string Notes);
internal sealed record ApiV1AndroidApk(int VersionCode, long SizeBytes, string Sha256, string DownloadPath);
internal sealed record ApiV1AndroidReleasesResponse(string Platform, ApiV1AndroidRelease Latest, IReadOnlyList<ApiV1AndroidRelease> Releases, ApiV1AndroidApk? Apk);

/// <summary>Publica la app Android que distribuye este servidor.</summary>
internal sealed class ApiV1AppUpdateEndpoints
{
    public const string ManifestFileName = "releases.json";
    public const string ApkFileName = "SyneVia-Android.apk";
    private static readonly string[] Priorities = ["critical", "fix", "optional"];
    /// <summary>
    /// Property names bind regardless of case, so "versionCode" and "VersionCode" both work, but
    /// values such as the priority are compared as written.
    /// </summary>
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };
    private readonly string _directory;
    private readonly ApiV1RateLimiter _rateLimiter = new();
    private readonly object _hashGate = new();
    /// <summary>
    /// Stays null until the first hash is computed, and keeps the file's path, size and write time
    /// so a replaced file can be told apart from the cached one.
    /// </summary>
    private (string Path, long Length, DateTime Modified, string Hash)? _apkHash;

    public ApiV1AppUpdateEndpoints(string directory)
    {
        // A null directory falls back to an "android" folder next to the application binaries.
        _directory = directory ?? Path.Combine(AppContext.BaseDirectory, "android");
    }

    public void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/v1/app/android", ManifestAsync);
        app.MapGet("/api/v1/app/android/apk", ApkAsync);
        app.MapGet("/descargar/android", WebApkAsync);
        app.MapGet("/descargar/android/info", WebInfoAsync);
    }

    // Info publica minima para la pagina web, sin exponer otros endpoints de la API.
    private async Task WebInfoAsync(Microsoft.AspNetCore.Http.HttpContext context)
    {
        var releases = LoadReleases();
        var apkPath = Path.Combine(_directory, ApkFileName);
        // Counts as available only when the manifest validates and the APK exists, so an APK
        // without a valid manifest reports false, with a null version and size 0.
        var available = releases is not null && File.Exists(apkPath);
        context.Response.Headers.CacheControl = "no-store";
        await context.Response.WriteAsJsonAsync(new
        {
            available,
            version = available ? releases![0].VersionName : null,
            sizeBytes = available ? new FileInfo(apkPath).Length : 0L,
        });
    }

    private async Task WebApkAsync(Microsoft.AspNetCore.Http.HttpContext context)
    {
        // The separate "web.apk" prefix means public downloads never use up the "app.apk"
        // allowance of the same address, and vice versa.
        var bucket = "web.apk|" + LanHttp.GetRemoteAddress(context);
        if (!_rateLimiter.TryAcquire(bucket, 10, TimeSpan.FromMinutes(1), out var retryAfter))
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            await context.Response.WriteAsync("Demasiadas descargas seguidas. Espera un minuto.");
            return;
        }

        var apkPath = Path.Combine(_directory, ApkFileName);
        var releases = LoadReleases();
        if (releases is null || !File.Exists(apkPath))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync("Este servidor no incluye la app de Android.");
            return;
        }

        // For example, a latest VersionName of "1.4.2" gives the file name
        // "SyneVia-1.4.2.apk".
        var downloadName = "SyneVia-" + releases[0].VersionName + ".apk";
        // Range processing lets a browser resume an interrupted download, which the API route's
        // manual copy does not offer.
        await Microsoft.AspNetCore.Http.Results.File(
                apkPath, "application/vnd.android.package-archive", downloadName, enableRangeProcessing: true)
            .ExecuteAsync(context);
    }

    private async Task ManifestAsync(Microsoft.AspNetCore.Http.HttpContext context)
    {
        if (!await TryAcquireAsync(context, "app.manifest", 30)) return;

        var releases = LoadReleases();
        if (releases is null)
        {
            await ApiV1Errors.WriteAsync(context, StatusCodes.Status404NotFound, "not_found", "Este servidor no tiene informacion de versiones de la app Android.");
            return;
        }

        // LoadReleases returns entries newest-first, so index 0 holds the highest version code.
        var latest = releases[0];
        var apkPath = Path.Combine(_directory, ApkFileName);
        ApiV1AndroidApk? apk = null;
        if (File.Exists(apkPath))
        {
            var info = new FileInfo(apkPath);
            // The APK's VersionCode is copied from the manifest's latest entry and is not read
            // from the file itself.
            apk = new ApiV1AndroidApk(latest.VersionCode, info.Length, await HashAsync(info, context.RequestAborted), "/api/v1/app/android/apk");
        }

        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1AndroidReleasesResponse("android", latest, releases, apk));
    }

    private async Task ApkAsync(Microsoft.AspNetCore.Http.HttpContext context)
    {
        if (!await TryAcquireAsync(context, "app.apk", 10)) return;

        var apkPath = Path.Combine(_directory, ApkFileName);
        // Requiring a valid manifest as well means an APK on its own is never served.
        if (LoadReleases() is null || !File.Exists(apkPath))
        {
            await ApiV1Errors.WriteAsync(context, StatusCodes.Status404NotFound, "not_found", "Este servidor no incluye la APK de la app Android.");
            return;
        }

        // Opened for sequential asynchronous reads with a 256 KiB buffer, so the length is known
        // before any bytes are sent and can go into Content-Length.
        await using var stream = new FileStream(apkPath, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "application/vnd.android.package-archive";
        context.Response.ContentLength = stream.Length;
        context.Response.Headers.CacheControl = "no-store";
        await stream.CopyToAsync(context.Response.Body, context.RequestAborted);
    }

    internal IReadOnlyList<ApiV1AndroidRelease>? LoadReleases()
    {
        var path = Path.Combine(_directory, ManifestFileName);
        if (!File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            var file = JsonSerializer.Deserialize<ReleaseFile>(stream, ReadOptions);
            // A missing, null or empty releases array is treated the same as having no manifest
            // file.
            if (file?.Releases is not { Count: > 0 }) return null;
            var versionCodes = new HashSet<int>();
            var result = new List<ApiV1AndroidRelease>();
            foreach (var entry in file.Releases)
            {
                // One bad entry rejects the whole manifest. This covers a missing or non-positive
                // code (a missing code reads as 0), a repeated code, a blank name, or a priority
                // that is not exactly one of the three lowercase values; the ordinal comparison
                // rejects "Fix".
                if (entry.VersionCode <= 0 || !versionCodes.Add(entry.VersionCode) || string.IsNullOrWhiteSpace(entry.VersionName) || entry.Priority is null || !Priorities.Contains(entry.Priority)) return null;
                result.Add(new ApiV1AndroidRelease(entry.VersionCode, entry.VersionName.Trim(), entry.Priority, entry.Date?.Trim() ?? string.Empty, entry.Notes?.Trim() ?? string.Empty));
            }
            // For example, codes 3, 7, 5 come out as 7, 5, 3.
            return result.OrderByDescending(release => release.VersionCode).ToList();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // Malformed JSON and read or permission errors all count as "no manifest"; any other
            // exception reaches the caller.
            return null;
        }
    }

    // El hash se calcula una vez y se reutiliza hasta que el archivo cambie.
    private async Task<string> HashAsync(FileInfo info, CancellationToken cancellationToken)
    {
        // C# does not allow await inside a lock, so the lock is taken twice: once to check the
        // cache and once to store the result, with the hashing done in between.
        lock (_hashGate)
        {
            if (_apkHash is { } cached && cached.Path == info.FullName && cached.Length == info.Length && cached.Modified == info.LastWriteTimeUtc) return cached.Hash;
        }
        string hash;
        await using (var stream = info.OpenRead())
            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
        lock (_hashGate)
        {
            // Only the latest file's hash is kept; computing a hash for another file replaces it.
            _apkHash = (info.FullName, info.Length, info.LastWriteTimeUtc, hash);
        }
        return hash;
    }

    private async Task<bool> TryAcquireAsync(Microsoft.AspNetCore.Http.HttpContext context, string bucket, int limit)
    {
        // For example, "app.manifest|" plus the client address, so each route keeps its own count
        // for each address.
        var key = bucket + "|" + LanHttp.GetRemoteAddress(context);
        if (_rateLimiter.TryAcquire(key, limit, TimeSpan.FromMinutes(1), out var retryAfter)) return true;
        await ApiV1Errors.WriteAsync(context, StatusCodes.Status429TooManyRequests, "rate_limited", "Demasiadas solicitudes. Intenta de nuevo mas tarde.", retryAfterSeconds: retryAfter);
        return false;
    }

    /// <summary>
    /// Holds the manifest file's JSON shape before validation turns it into ApiV1AndroidRelease
    /// records.
    /// </summary>
    private sealed class ReleaseFile
    {
        public List<ReleaseEntry>? Releases { get; set; }
    }

    private sealed class ReleaseEntry
    {
        public int VersionCode { get; set; }
        public string? VersionName { get; set; }
        public string? Priority { get; set; }
        public string? Date { get; set; }
        public string? Notes { get; set; }
    }
}
