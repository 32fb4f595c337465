/*
 * Delivers the Windows client over HTTP, either as a bundled installer executable or as a zip
 * built from the files that ClientInstall.ReadFileList names. Map registers four GET routes. The
 * manifest, package and public download routes are limited per remote address, and the info route
 * is not. Every zip request goes through GetPackageAsync. It names a cache file from the version
 * and the list file's write time, and reuses the cached PackageInfo while that file exists.
 * Otherwise it builds, hashes and caches the zip, one request at a time. The manifest publishes
 * the length and lowercase hex SHA-256 of the same file that the package route streams.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using SyneVia.Core.Configuration;
using SyneVia.Core.Installation;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>
/// Endpoints globales para que los clientes de Windows obtengan el paquete del núcleo.
/// </summary>
internal sealed class ApiV1ClientUpdateEndpoints
{
    /// <summary>Ruta del paquete global que alimenta la auto-actualización del Hub.</summary>
    public const string PackagePath = "/api/v1/app/windows/package";

    /// <summary>Instalador del cliente para PC, relativo al directorio del núcleo.</summary>
    public const string InstallerRelativePath = "instaladores/SYNEVIA-para-PC.exe";

    private readonly string _directory;
    private readonly string _cacheDirectory;
    /// <summary>
    /// One limiter serves all limited routes, and each key is prefixed with a bucket, so every
    /// route counts separately for each address.
    /// </summary>
    private readonly ApiV1RateLimiter _rateLimiter = new();
    /// <summary>
    /// Lets only one request build or hash at a time, so concurrent requests never write the same
    /// temporary file or rebuild twice.
    /// </summary>
    private readonly SemaphoreSlim _buildGate = new(1, 1);
    /// <summary>
    /// Read without the gate on the fast path and replaced only while the gate is held.
    /// </summary>
    private PackageInfo? _package;

    public ApiV1ClientUpdateEndpoints(string? directory = null, string? cacheDirectory = null)
    {
        _directory = directory ?? AppContext.BaseDirectory;
        // The default cache lives under the system temp folder, so it can vanish at any time, and
        // GetPackageAsync then rebuilds it.
        _cacheDirectory = cacheDirectory ?? Path.Combine(
            Path.GetTempPath(),
            "SYNEVIA",
            "cliente-paquete");
    }

    public void Map(WebApplication app)
    {
        app.MapGet("/api/v1/app/windows", ManifestAsync);
        app.MapGet(PackagePath, PackageAsync);
        // Página pública de descarga.
        app.MapGet("/descargar/windows", WebPackageAsync);
        app.MapGet("/descargar/windows/info", WebInfoAsync);
    }

    /// <summary>El instalador (.exe) empaquetado en este núcleo, o null si no hay.</summary>
    private FileInfo? GetInstaller()
    {
        // The constant uses forward slashes, which are converted to the platform separator here; a
        // zero-length file counts as no installer.
        var installer = new FileInfo(Path.Combine(_directory, InstallerRelativePath.Replace('/', Path.DirectorySeparatorChar)));
        return installer.Exists && installer.Length > 0 ? installer : null;
    }

    /// <summary>Qué versión y qué tamaño tiene la descarga pública (para la página web).</summary>
    private async Task WebInfoAsync(HttpContext context)
    {
        // Marked no-store so the page always reflects whether an installer or zip is available
        // now.
        context.Response.Headers.CacheControl = "no-store";
        var installer = GetInstaller();
        if (installer is not null)
        {
            await context.Response.WriteAsJsonAsync(new
            {
                available = true,
                kind = "installer",
                version = IrisVersion.Number,
                sizeBytes = installer.Length
            });
            return;
        }
        // Without an installer this may build and hash the zip on an info request; with no package
        // it reports available false, a null version and size 0.
        var package = await GetPackageAsync(context.RequestAborted);
        await context.Response.WriteAsJsonAsync(new
        {
            available = package is not null,
            kind = "zip",
            version = package is null ? null : IrisVersion.Number,
            sizeBytes = package?.Length ?? 0
        });
    }

    /// <summary>
    /// Descarga pública del cliente para Windows desde una página web del núcleo.
    /// No exige licencia y queda protegida contra descargas abusivas.
    /// </summary>
    private async Task WebPackageAsync(HttpContext context)
    {
        // Allows 10 downloads per minute per address in its own bucket, separate from the API
        // buckets.
        if (!_rateLimiter.TryAcquire($"web.windows|{LanHttp.GetRemoteAddress(context)}", 10, TimeSpan.FromMinutes(1), out var retryAfter))
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            await context.Response.WriteAsync("Demasiadas descargas seguidas. Espera un minuto.");
            return;
        }
        // Si el núcleo trae el instalador, se entrega ese.
        var installer = GetInstaller();
        if (installer is not null)
        {
            // An installer is served in preference to the zip even when a file list exists.
            await Results.File(
                    installer.FullName,
                    "application/vnd.microsoft.portable-executable",
                    $"SYNEVIA-para-PC-{IrisVersion.Number}.exe")
                .ExecuteAsync(context);
            return;
        }
        // Si no, el paquete zip con los archivos del cliente.
        var package = await GetPackageAsync(context.RequestAborted);
        if (package is null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.WriteAsync("Este núcleo no trae SYNEVIA para PC.");
            return;
        }
        await Results.File(package.Path, "application/zip", $"SYNEVIA-para-PC-{IrisVersion.Number}.zip")
            .ExecuteAsync(context);
    }

    private async Task ManifestAsync(HttpContext context)
    {
        // Manifest requests allow 30 per minute per address, against 10 for the package itself.
        if (!await TryAcquireAsync(context, "app.windows", 30)) return;
        var package = await GetPackageAsync(context.RequestAborted);
        if (package is null)
        {
            await ApiV1Errors.WriteAsync(context, StatusCodes.Status404NotFound, "not_found", "Este núcleo no trae SYNEVIA para PC.");
            return;
        }
        // The download path is the relative route handled by PackageAsync.
        await ApiV1Json.WriteJsonAsync(context, StatusCodes.Status200OK, new ApiV1WindowsClientRelease(
            "windows",
            IrisVersion.Number,
            package.Length,
            package.Sha256,
            PackagePath));
    }

    private async Task PackageAsync(HttpContext context)
    {
        // This route always serves the zip and never the installer.
        if (!await TryAcquireAsync(context, "app.windows.package", 10)) return;
        var package = await GetPackageAsync(context.RequestAborted);
        if (package is null)
        {
            await ApiV1Errors.WriteAsync(context, StatusCodes.Status404NotFound, "not_found", "Este núcleo no trae SYNEVIA para PC.");
            return;
        }
        // The content length is taken from the opened stream, so the header matches the bytes
        // copied; FileShare.Read lets other requests read the file at the same time.
        await using var stream = new FileStream(
            package.Path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            256 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        context.Response.StatusCode = StatusCodes.Status200OK;
        context.Response.ContentType = "application/zip";
        context.Response.ContentLength = stream.Length;
        context.Response.Headers.CacheControl = "no-store";
        await stream.CopyToAsync(context.Response.Body, context.RequestAborted);
    }

    internal async Task<PackageInfo?> GetPackageAsync(CancellationToken cancellationToken)
    {
        // A null list means this core has no client to offer, and every caller turns that into a
        // 404 or an unavailable response.
        var files = ClientInstall.ReadFileList(_directory);
        if (files is null)
            return null;
        // The name changes when the version changes or the list file is rewritten; editing a
        // client file alone leaves the name, and so the cached zip, unchanged.
        var sourceUtc = new FileInfo(Path.Combine(_directory, ClientInstall.FileListName)).LastWriteTimeUtc;
        var fileName = $"SyneVia-Cliente-{IrisVersion.Number}-{sourceUtc.Ticks:x}.zip";
        var target = Path.Combine(_cacheDirectory, fileName);
        var memory = _package;
        // Lock-free fast path: the file must still exist, because the cache folder can be cleared
        // underneath.
        if (memory is not null && memory.Path == target && File.Exists(target))
            return memory;

        await _buildGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again after waiting, because another request may have finished the same
            // build meanwhile.
            memory = _package;
            if (memory is not null && memory.Path == target && File.Exists(target))
                return memory;
            // If the zip already exists but memory does not match, as after a restart, it is only
            // rehashed and not rebuilt.
            if (!File.Exists(target))
            {
                // A single missing listed file returns null rather than a partial zip.
                if (files.Any(file => !File.Exists(Path.Combine(_directory, file))))
                    return null;
                Directory.CreateDirectory(_cacheDirectory);
                // Removes older cached zips; the target does not exist yet here, and .tmp files do
                // not match the pattern.
                foreach (var old in Directory.EnumerateFiles(_cacheDirectory, "SyneVia-Cliente-*.zip"))
                {
                    try { File.Delete(old); } catch { /* se reintentará al próximo cambio */ }
                }
                // The zip is written under a temporary name and then moved, so the target path
                // only ever holds a finished file.
                var temp = target + ".tmp";
                // The token can only stop the task before it starts; once Build runs it finishes
                // or throws.
                await Task.Run(() => Build(files, temp), cancellationToken).ConfigureAwait(false);
                File.Move(temp, target, overwrite: true);
            }
            await using var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read, 256 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false)).ToLowerInvariant();
            _package = new PackageInfo(target, new FileInfo(target).Length, hash);
            return _package;
        }
        finally
        {
            // Released on every exit, including null returns, cancellation and build failures.
            _buildGate.Release();
        }
    }



    /// <summary>
    /// Entry names are the listed relative paths exactly as given.
    /// </summary>
    private void Build(IReadOnlyList<string> files, string zipPath)
    {
        try
        {
            using var output = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
            using var archive = new ZipArchive(output, ZipArchiveMode.Create);
            foreach (var file in files)
                archive.CreateEntryFromFile(Path.Combine(_directory, file), file, CompressionLevel.Fastest);
        }
        catch
        {
            // No publicar nunca un paquete a medias.
            try { File.Delete(zipPath); } catch { /* sin marca de éxito: se repetirá */ }
            // Rethrows after deleting the partial file, so GetPackageAsync never moves it into
            // place.
            throw;
        }
    }

    /// <summary>
    /// Returns false after writing a 429 with the retry delay, and callers must return at once.
    /// </summary>
    private async Task<bool> TryAcquireAsync(HttpContext context, string bucket, int limit)
    {
        var key = bucket + "|" + LanHttp.GetRemoteAddress(context);
        if (_rateLimiter.TryAcquire(key, limit, TimeSpan.FromMinutes(1), out var retryAfter))
            return true;
        await ApiV1Errors.WriteAsync(context, StatusCodes.Status429TooManyRequests, "rate_limited", "Demasiadas solicitudes. Intenta de nuevo mas tarde.", null, retryAfter);
        return false;
    }

    /// <summary>
    /// Holds the path, the size in bytes and the lowercase hex SHA-256.
    /// </summary>
    internal sealed record PackageInfo(string Path, long Length, string Sha256);
}

/// <summary>
/// The manifest body, built from the version number and the cached package details.
/// </summary>
internal sealed record ApiV1WindowsClientRelease(
    string Platform,
    string Version,
    long SizeBytes,
    string Sha256,
    string DownloadPath);
