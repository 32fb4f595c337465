/*
 * Checks the core server for a newer Windows release of this program, downloads and verifies its
 * package, and swaps it in for the installed copy with the help of a second process. CheckAsync
 * returns an announcement only when its version parses and is higher than the running one and its
 * size, hash length and path pass basic checks. DownloadAsync streams the package to a zip under
 * the install root, checks its length and SHA-256, and extracts it into a fresh App.nuevo-*
 * staging folder. RunUpdateAsync chains these, starts the staged executable with this process id
 * and quits. The staged process then runs ApplyFromStaging, which moves the installed folder
 * aside, copies staging in and relaunches, and StartupMaintenance in the relaunched copy sweeps
 * the leftovers.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using SyneVia.Client.Api;
using SyneVia.Core.Installation;

namespace SyneVia.Client.Services;

/// <summary>La versión vigente del programa, tal como la anuncia el núcleo (<c>GET /api/v1/app/windows</c>).</summary>
public sealed record ClientRelease(
    string Platform,
    string Version,
    long SizeBytes,
    string Sha256,
    string DownloadPath);

/// <summary>
/// La actualización del propio programa, hecha a través del núcleo: la PC habla siempre a la misma
/// dirección, que es también por donde se publica. No se actualiza sola: quien llama avisa y el
/// usuario confirma.
/// </summary>
public static partial class ClientUpdater
{
    /// <summary>
    /// Se actualiza dentro de su propio directorio, así que solo aplica a la copia instalada.
    /// </summary>
    public static bool CanSelfUpdate => ClientInstall.IsInstalledCopy(AppContext.BaseDirectory);

    /// <summary>¿Hay una versión más nueva que esta? Null si no (o si no puede saberlo).</summary>
    public static async Task<ClientRelease?> CheckAsync(IrisApi api, CancellationToken ct = default)
    {
        ClientRelease release;
        try
        {
            // Only a 404 counts as nothing published; any other failure of the request propagates
            // to the caller.
            release = await api.SendAsync<ClientRelease>(HttpMethod.Get, "/api/v1/app/windows", null, ct);
        }
        catch (IrisApiException ex) when (ex.Status == 404)
        {
            return null; // Núcleo sin paquete publicado: no molestes.
        }

        // System.Version compares numerically, so an announced 1.10.0 beats a running 1.9.0 (10 >
        // 9), where a string comparison would not. An unparseable version on either side, or an
        // equal or lower one, yields null.
        if (!Version.TryParse(release.Version, out var remote)
            || !Version.TryParse(IrisApi.AppVersion, out var current)
            || remote <= current)
        {
            return null;
        }

        // Un dato absurdo del anuncio no debe poder bajar ni ejecutar nada.
        if (release.SizeBytes <= 0 || release.Sha256.Length != 64
            || !release.DownloadPath.StartsWith("/api/v1/", StringComparison.Ordinal))
        {
            // A Sha256 whose length is not 64 cannot be the hex form of a 32-byte SHA-256 digest,
            // so it is rejected here instead of only failing after the whole download.
            return null;
        }

        return release;
    }

    /// <summary>
    /// Baja el instalador del núcleo y lo despliega en <c>App.nuevo-…</c>, listo para que
    /// <see cref="StartApply"/> lo aplique. Devuelve la carpeta de staging.
    /// </summary>
    public static async Task<string> DownloadAsync(
        IrisApi api, ClientRelease release, IProgress<double>? progress, CancellationToken ct = default)
    {
        // Self-update rewrites the install's own directory, so a copy that
        // ClientInstall.IsInstalledCopy does not recognise refuses before touching the disk.
        if (!CanSelfUpdate)
        {
            throw new InvalidOperationException(
                "Este SYNEVIA para PC se actualiza junto con IRIS Núcleo.");
        }

        var root = ClientInstall.Root;
        Directory.CreateDirectory(root);
        // One fixed zip name: FileMode.Create below overwrites any earlier leftover, and
        // StartupMaintenance also deletes it.
        var zip = Path.Combine(root, "actualizacion.zip");

        // ResponseHeadersRead lets the body be written to disk as it arrives instead of being
        // buffered in memory first. The file, stream and response are disposed in reverse order
        // once the loop ends.
        using (var response = await api.SendRawAsync(
            () => new HttpRequestMessage(HttpMethod.Get, release.DownloadPath), ct,
            completion: HttpCompletionOption.ResponseHeadersRead))
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var target = new FileStream(
            zip, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024, FileOptions.Asynchronous))
        {
            var buffer = new byte[256 * 1024];
            long total = 0;
            // The pattern reads and tests in one expression; ReadAsync returns 0 only at the end
            // of the stream.
            while (await source.ReadAsync(buffer, ct) is var read && read > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                total += read;
                // The running total is checked after every write, so a body larger than announced
                // is stopped within one 256 KB buffer of the limit instead of filling the disk.
                if (total > release.SizeBytes)
                {
                    throw new InvalidDataException("La actualización que mandó el núcleo es más grande de lo anunciado.");
                }
                // Progress is a fraction of the announced size: 64 MB received of an announced 128
                // MB reports 0.5. CheckAsync only returns releases with SizeBytes above zero, so
                // for those the divisor is positive.
                progress?.Report((double)total / release.SizeBytes);
            }
        }

        // From here on the zip is deleted whatever happens, after success or after a failed check
        // or extraction; only the staging folder can survive.
        try
        {
            await using (var file = File.OpenRead(zip))
            {
                // A short body ends the loop without an error, so the final length is compared
                // here; an oversized body was already rejected during the download.
                if (file.Length != release.SizeBytes)
                {
                    throw new InvalidDataException("La actualización llegó incompleta. Vuelve a intentarlo.");
                }
                // Convert.ToHexString produces uppercase hex, hence the case-insensitive
                // comparison with the announced digest.
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
                if (!string.Equals(hash, release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // Nada se ejecuta si el paquete no es exactamente el que el núcleo dice publicar.
                    throw new InvalidDataException("La actualización llegó dañada (su huella no coincide). Vuelve a intentarlo.");
                }
            }

            // A random suffix of 8 hex characters gives each attempt its own folder matching the
            // App.nuevo-* pattern that StartupMaintenance sweeps.
            var staging = Path.Combine(root, ClientInstall.StagingPrefix + Guid.NewGuid().ToString("N")[..8]);
            try
            {
                // Extraction runs on the thread pool, off the calling thread; the token can only
                // stop it from starting, not in the middle of extracting.
                await Task.Run(() => Extract(zip, staging), ct);
                // StartApply launches this executable from the staging folder, so a package
                // without it is discarded.
                if (!File.Exists(Path.Combine(staging, ClientInstall.ExecutableName)))
                {
                    throw new InvalidDataException("La actualización no trae SYNEVIA para PC.");
                }
            }
            catch
            {
                // Any failure removes the partly extracted folder before rethrowing, so no
                // incomplete copy is left to be applied.
                TryDeleteDirectory(staging);
                throw;
            }

            return staging;
        }
        finally
        {
            TryDeleteFile(zip);
        }
    }

    /// <summary>
    /// Aplica la versión anunciada: la baja (<see cref="DownloadAsync"/>), arranca la copia nueva como
    /// actualizador y sale, porque el actualizador necesita que este proceso haya terminado de verdad
    /// para sustituir la carpeta. Si hay transferencias en curso, antes pide confirmación.
    /// </summary>
    public static async Task RunUpdateAsync(
        ClientSession session, ClientRelease release, Action<string> status, Window? owner = null)
    {
        // Confirmation is asked only while transfers are active; declining returns before anything
        // is downloaded.
        if (session.Transfers.ActiveCount > 0
            && !Ui.Confirm(
                "Hay transferencias en curso: se cortan al actualizar (las subidas siguen la próxima vez que las reintentes). ¿Actualizar igual?",
                owner))
        {
            return;
        }

        status($"Bajando la versión {release.Version}…");
        // Progress<T> captures the synchronization context current when it is created and invokes
        // status through it; {value:P0} shows 0.5 as a whole percentage, 50.
        var progress = new Progress<double>(value => status($"Bajando la versión {release.Version}… {value:P0}"));
        // Exceptions from DownloadAsync (refused self-update, wrong size or hash, bad package)
        // propagate to the caller, and nothing is started unless a staging folder came back.
        var staging = await DownloadAsync(session.Api, release, progress);

        status("Abriendo la versión nueva…");
        // The new copy starts before this process quits; it receives this process id and waits for
        // it to exit before moving the installed folder.
        StartApply(staging);
        ((App)Application.Current).Quit();
    }

    // ------------------------------------------------------------------
    //  Aplicar la descarga. El cambio de carpeta lo hace la copia nueva
    //  (--aplicar-actualizacion): el ejecutable que se está sustituyendo
    //  no puede borrarse a sí mismo ni su propio directorio.
    // ------------------------------------------------------------------

    /// <summary>
    /// Arranca el proceso de la copia nueva para que termine la actualización.
    /// </summary>
    public static void StartApply(string staging)
    {
        // The --aplicar-actualizacion <pid> pair is exactly what ApplyFromStaging looks for. The
        // working directory is the staging folder, so the new process's current directory does not
        // lie inside the folder it will move.
        var exe = Path.Combine(staging, ClientInstall.ExecutableName);
        var startInfo = new ProcessStartInfo(exe,
            $"{ClientInstall.ApplyUpdateFlag} {Environment.ProcessId}")
        {
            UseShellExecute = false,
            WorkingDirectory = staging,
        };
        // Disposing the returned Process only releases the handle; the child process keeps
        // running.
        Process.Start(startInfo)?.Dispose();
    }

    private static void Extract(string zip, string staging)
    {
        Directory.CreateDirectory(staging);
        // The trailing separator makes the prefix test exact: without it, a sibling folder such as
        // App.nuevo-ab12cd34x would also pass for App.nuevo-ab12cd34.
        var root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            // Entry names are resolved to full paths, so a name like ../x resolves outside staging
            // and then fails the prefix check below.
            var destination = Path.GetFullPath(Path.Combine(staging,
                entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("La actualización trae una ruta no permitida.");
            }

            // Folder entries have an empty Name because their FullName ends in '/'. File entries
            // get their parent folder created first, since a zip need not list its folders as
            // entries.
            if (entry.Name.Length == 0) // Entrada de carpeta
            {
                Directory.CreateDirectory(destination);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // With overwrite, a repeated entry name replaces the file written earlier instead
                // of throwing.
                entry.ExtractToFile(destination, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Punto de entrada del proceso staging: aparta la copia instalada, pone la nueva en su sitio y
    /// arranca la versión nueva. Devuelve el código de salida (la app no se abre desde aquí).
    /// </summary>
    public static int ApplyFromStaging(string[] args)
    {
        // BaseDirectory ends with a separator; trimming it gives the folder path that
        // IsStagingCopy is asked about.
        var staging = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (!ClientInstall.IsStagingCopy(staging))
        {
            return 1; // No es una copia de staging.
        }

        var index = Array.FindIndex(args,
            a => string.Equals(a, ClientInstall.ApplyUpdateFlag, StringComparison.OrdinalIgnoreCase));
        // Without a valid pid argument it goes on at once; with one it waits up to 90 s for the
        // old process and continues even if that process has not exited.
        if (index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out var pid))
        {
            WaitForExit(pid, TimeSpan.FromSeconds(90));
        }

        var appDir = ClientInstall.AppDirectory;
        // The installed folder is moved aside rather than deleted, so it can be moved back if
        // copying fails.
        var backup = Path.Combine(ClientInstall.Root, ClientInstall.PreviousPrefix + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            if (Directory.Exists(appDir))
            {
                MoveWithRetry(appDir, backup);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo actualizar SYNEVIA para PC: algún archivo sigue en uso.\n\n" + ex.Message,
                "SYNEVIA para PC", MessageBoxButton.OK, MessageBoxImage.Warning);
            // The installed copy is relaunched without --actualizado, so its StartupMaintenance
            // makes a single sweep without waiting.
            Launch(ClientInstall.Executable, string.Empty);
            return 1;
        }

        try
        {
            // Staging is copied rather than moved, because this process is running from it; it is
            // later removed as an App.nuevo-* leftover.
            CopyDirectory(staging, appDir);
        }
        catch (Exception ex)
        {
            // Rollback: the partial copy is removed and the moved-aside folder is moved back. A
            // failure there is swallowed so the message and the relaunch still happen.
            TryDeleteDirectory(appDir);
            try { MoveWithRetry(backup, appDir); } catch { }
            MessageBox.Show(
                "No se pudo actualizar SYNEVIA para PC. Sigue la versión anterior.\n\n" + ex.Message,
                "SYNEVIA para PC", MessageBoxButton.OK, MessageBoxImage.Warning);
            Launch(ClientInstall.Executable, string.Empty);
            return 1;
        }

        // The relaunched copy gets this process id so it can wait for this staging process to exit
        // before deleting its folder.
        Launch(ClientInstall.Executable, $"{ClientInstall.UpdatedFlag} {Environment.ProcessId}");
        return 0;
    }

    /// <summary>
    /// Limpieza y mantenimiento en cada arranque de la copia instalada: deja el registro y el inicio
    /// apuntando a la versión vigente y barre los restos de actualizaciones.
    /// </summary>
    public static void StartupMaintenance(string[] args)
    {
        // Only the installed copy updates the uninstall entry and autostart and sweeps leftovers;
        // other copies return at once.
        if (!CanSelfUpdate)
        {
            return;
        }

        try
        {
            ClientInstall.RegisterUninstall(IrisApi.AppVersion);
            ClientInstall.RefreshAutostart(ClientInstall.Executable);
        }
        catch
        {
            // Cosmético: nada de esto debe impedir abrir el programa.
        }

        int? updaterPid = null;
        var index = Array.FindIndex(args,
            a => string.Equals(a, ClientInstall.UpdatedFlag, StringComparison.OrdinalIgnoreCase));
        if (index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1], out var pid))
        {
            updaterPid = pid;
        }

        // Fire and forget: the sweep runs on the thread pool so the waits and sleeps below do not
        // delay startup.
        _ = Task.Run(() =>
        {
            if (updaterPid is { } pid)
            {
                WaitForExit(pid, TimeSpan.FromSeconds(60));
            }

            var root = ClientInstall.Root;
            // After an update, the exiting staging process may still hold its folder, so up to six
            // passes are made 5 s apart, which adds at most 25 s of sleeping after the 60 s wait.
            // A normal start makes one pass.
            var attempts = updaterPid is null ? 1 : 6;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                // The leftover list is enumerated again on each pass, so folders deleted on an
                // earlier pass are not counted again.
                var leftovers = Directory.Exists(root)
                    ? Directory.EnumerateDirectories(root, ClientInstall.PreviousPrefix + "*")
                        .Concat(Directory.EnumerateDirectories(root, ClientInstall.StagingPrefix + "*")).ToList()
                    : [];
                foreach (var dir in leftovers)
                {
                    TryDeleteDirectory(dir);
                }

                TryDeleteFile(Path.Combine(root, "actualizacion.zip"));
                TryDeleteFile(Path.Combine(root, "SyneVia.exe")); // Ejecutable suelto de versiones viejas

                // Stops as soon as every folder found on this pass is gone, or after the last
                // attempt.
                if (leftovers.All(dir => !Directory.Exists(dir)) || attempt + 1 == attempts)
                {
                    break; // Las que sigan en pie se intentarán en el próximo arranque
                }

                Thread.Sleep(5000);
            }
        });
    }

    /// <summary>
    /// Waits at most the given timeout. GetProcessById throws when no process has that id, which is
    /// handled as already exited.
    /// </summary>
    private static void WaitForExit(int pid, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit(timeout);
        }
        catch (Exception)
        {
            // Ya cerró (o no hay forma de saberlo): seguimos.
        }
    }

    /// <summary>
    /// A missing executable or a failure to start is ignored silently; the return code of
    /// ApplyFromStaging does not depend on it.
    /// </summary>
    private static void Launch(string executable, string arguments)
    {
        try
        {
            if (File.Exists(executable))
            {
                var startInfo = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(executable),
                };
                Process.Start(startInfo)?.Dispose();
            }
        }
        catch (Exception)
        {
            // Si no arranca, no hay nada más que hacer aquí.
        }
    }

    /// <summary>
    /// A folder that is briefly locked (an antivirus scan, Explorer) is tried again for a few
    /// seconds; the last failure reaches the caller.
    /// </summary>
    private static void MoveWithRetry(string source, string destination)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Move(source, destination);
                return;
            }
            catch (IOException) when (attempt < 10)
            {
                Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException) when (attempt < 10)
            {
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Every subfolder is created before any file is copied, so the relative layout is reproduced,
    /// empty folders included; files are copied with overwrite.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, dir)));
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), overwrite: true);
        }
    }

    /// <summary>
    /// Best-effort delete: an exception is swallowed so that cleanup never hides the original error
    /// and never stops a sweep.
    /// </summary>
    internal static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception) { /* se borrará la próxima vez */ }
    }

    /// <summary>
    /// Best-effort delete, like TryDeleteDirectory: a file still in use stays for the next startup
    /// sweep.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { /* se borrará la próxima vez */ }
    }
}
