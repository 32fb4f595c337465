/*
 * Copies user files from the current storage root to an empty new location. Each file is hashed
 * while it is written and again after. Only when every copy matches are IrisPaths and
 * SettingsService pointed at the new root. A one-slot SemaphoreSlim lets a single migration run at
 * a time, and IsRunning reflects it. A failure inside the try, including cancellation, deletes the
 * copied files and the directories created, and the source is never deleted. Success or failure is
 * returned as a MigrationResult and logged through ActivityService.
 */
using SyneVia.Core.Models;

namespace SyneVia.Core.Services;

/// <summary>
/// Filled by MigrateAsync. On failure, Success is false and Error holds the message. The roots
/// become full paths once validation reaches that step, and BytesCopied sums source file lengths.
/// </summary>
public sealed class MigrationResult
{
    public bool Success { get; set; }
    public string SourceRoot { get; set; } = string.Empty;
    public string DestinationRoot { get; set; } = string.Empty;
    public long BytesCopied { get; set; }
    public int FilesCopied { get; set; }
    public string? Error { get; set; }
    public bool SourcePreserved { get; set; } = true;
    public bool Verified { get; set; }
}

public sealed class MigrationService
{
    private readonly IrisPaths _paths;
    private readonly SettingsService _settings;
    private readonly ActivityService _activity;
    private readonly StorageService _storage;
    private readonly SemaphoreSlim _gate = new(1, 1);
    public bool IsRunning { get; private set; }
    public MigrationService(IrisPaths paths, SettingsService settings, ActivityService activity, StorageService storage)
    { _paths = paths; _settings = settings; _activity = activity; _storage = storage; }

    /// <summary>Copia los archivos de los usuarios (incluidos los de usuarios eliminados)
    /// a la nueva ubicación, los verifica por hash y solo entonces cambia el
    /// almacenamiento. El origen nunca se elimina. Si la copia falla el apuntador anterior
    /// sigue siendo la fuente de verdad y se borra lo copiado al destino.</summary>
    public async Task<MigrationResult> MigrateAsync(string sourceRoot, string destinationRoot,
        IProgress<ProgressReport>? progress = null, CancellationToken cancellationToken = default)
    {
        // A zero timeout makes a busy gate fail at once. That throw comes before the try, so the
        // finally never releases a slot this call didn't take.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            throw new InvalidOperationException("Ya hay una migracion en curso.");
        IsRunning = true;
        var result = new MigrationResult { SourceRoot = sourceRoot, DestinationRoot = destinationRoot };
        var copiedFiles = new List<string>();
        var createdDirectories = new List<string>();
        try
        {
            if (string.IsNullOrWhiteSpace(sourceRoot) || !Directory.Exists(sourceRoot))
                throw new InvalidOperationException("La ubicacion de almacenamiento actual no existe.");
            if (string.IsNullOrWhiteSpace(destinationRoot))
                throw new InvalidOperationException("Selecciona una ubicacion de destino.");
            // Roots are made absolute and lose any trailing separator, so the comparisons below
            // see one form of each path.
            var source = Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar);
            var destination = Path.GetFullPath(destinationRoot).TrimEnd(Path.DirectorySeparatorChar);
            result.SourceRoot = source; result.DestinationRoot = destination;
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La ubicacion nueva debe ser diferente a la actual.");
            // Nesting in either direction is refused, since walking the source would otherwise
            // include the destination, or the reverse.
            if (IsSubPath(source, destination))
                throw new InvalidOperationException("La ubicacion nueva no puede estar dentro de la actual.");
            if (IsSubPath(destination, source))
                throw new InvalidOperationException("La ubicacion nueva no puede contener a la actual.");

            var validation = _storage.Validate(destination);
            if (!validation.IsValid) throw new InvalidOperationException(validation.Error ?? "La ubicacion nueva no es valida.");
            // A destination that already holds anything is refused.
            if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
                throw new InvalidOperationException("La carpeta de destino debe estar vacia para evitar mezclar datos.");
            Directory.CreateDirectory(destination);
            // The destination is recorded even if it already existed, so the rollback removes it
            // when it ends up empty.
            createdDirectories.Add(destination);

            // Inaccessible entries throw instead of being skipped, so an unreadable file aborts
            // the whole migration. System files and reparse points are skipped.
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
            };
            var source_files = new List<string>();
            // Only the users and _deleted_users folders are copied, and files whose names start
            // with ".iris-" are left out.
            foreach (var directoryName in new[] { "users", "_deleted_users" })
            {
                var directory = Path.Combine(source, directoryName);
                if (!Directory.Exists(directory)) continue;
                foreach (var file in Directory.EnumerateFiles(directory, "*", options))
                    if (!Path.GetFileName(file).StartsWith(".iris-", StringComparison.OrdinalIgnoreCase))
                        source_files.Add(file);
            }

            var totalBytes = source_files.Sum(f => new FileInfo(f).Length);
            // The destination needs the data plus a 32 MiB margin, so 10 GiB of files needs 10 GiB
            // plus 32 MiB free. A FreeBytes of zero or less skips the check.
            if (validation.FreeBytes > 0 && validation.FreeBytes < totalBytes + (32L * 1024 * 1024))
                throw new InvalidOperationException($"Espacio insuficiente en el destino. Se necesitan {FormatBytes(totalBytes)} y hay {FormatBytes(validation.FreeBytes)} libres.");

            long copied = 0;
            var started = DateTimeOffset.UtcNow;
            foreach (var file in source_files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The forward-slash form is used in messages and progress, and the target is
                // rebuilt with the platform separator.
                var relative = Path.GetRelativePath(source, file).Replace('\\', '/');
                var target = Path.Combine(destination, relative.Replace('/', Path.DirectorySeparatorChar));
                // Checks that the resolved target still lies under the destination before anything
                // is written.
                if (!IsInsideRoot(destination, target)) throw new UnauthorizedAccessException("Ruta de migracion no permitida.");
                var parent = Path.GetDirectoryName(target)!;
                // Only directories this loop creates are recorded, so the rollback never removes a
                // folder that was already there.
                if (!Directory.Exists(parent))
                {
                    for (var missing = parent; !Directory.Exists(missing) && missing.Length > destination.Length; missing = Path.GetDirectoryName(missing)!)
                        createdDirectories.Add(missing);
                    Directory.CreateDirectory(parent);
                }
                copiedFiles.Add(target);
                var sourceHash = await CopyAndHashAsync(file, target, cancellationToken).ConfigureAwait(false);
                // The target is read back from disk and hashed on its own, so the check compares
                // what is stored against what was read.
                var targetHash = await HashFileAsync(target, cancellationToken).ConfigureAwait(false);
                if (!string.Equals(sourceHash, targetHash, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"La verificacion de integridad fallo para '{relative}'.");
                // Timestamps are copied best-effort, and a failure here doesn't stop the
                // migration.
                try { File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(file)); File.SetCreationTimeUtc(target, File.GetCreationTimeUtc(file)); } catch { }
                copied += new FileInfo(file).Length;
                var seconds = (DateTimeOffset.UtcNow - started).TotalSeconds;
                // Speed is the average in bytes per second since the loop started, and zero before
                // any time has passed.
                progress?.Report(new ProgressReport { BytesTransferred = copied, TotalBytes = totalBytes, CurrentItem = relative, BytesPerSecond = seconds > 0 ? copied / seconds : 0 });
            }
            // El apuntador solo cambia despues de que toda la verificacion termino.
            _paths.SetStorageRoot(destination);
            _paths.EnsureStorageRoot();
            _settings.StorageRoot = destination;
            _settings.Set("storage.last_migration_utc", DateTimeOffset.UtcNow.ToString("O"));
            result.Success = true; result.Verified = true; result.BytesCopied = copied; result.FilesCopied = copiedFiles.Count;
            _activity.Log(null, "storage.migrate", $"Almacenamiento migrado de '{source}' a '{destination}'. Se conserva el origen.");
            return result;
        }
        catch (Exception ex)
        {
            // Cancellation gets a fixed message, and other failures keep their exception message.
            result.Success = false; result.Error = ex is OperationCanceledException ? "Migracion cancelada." : ex.Message;
            // Copied files are deleted first. Then created directories are tried longest path
            // first, so children go before their parents. Only directories left empty are removed,
            // and each deletion error is ignored.
            foreach (var file in copiedFiles) { try { if (File.Exists(file)) File.Delete(file); } catch { } }
            foreach (var dir in createdDirectories.OrderByDescending(x => x.Length)) { try { if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { } }
            // The log uses the arguments as passed, because the failure may come before the
            // normalized paths exist.
            _activity.Log(null, "storage.migrate_failed", $"Fallo al migrar de '{sourceRoot}' a '{destinationRoot}': {result.Error}");
            return result;
        }
        finally { IsRunning = false; _gate.Release(); }
    }

    /// <summary>
    /// Writes and hashes the same 1 MiB buffer in one pass and returns lowercase hex SHA-256.
    /// CreateNew makes an existing target throw instead of being overwritten.
    /// </summary>
    private static async Task<string> CopyAndHashAsync(string source, string destination, CancellationToken cancellationToken)
    {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            hasher.AppendData(buffer, 0, read);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the same lowercase hex form as CopyAndHashAsync, so the two strings compare
    /// directly.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024]; int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false)) > 0) hasher.AppendData(buffer, 0, read);
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// A separator is appended to both sides, so "/data/iris2" isn't taken as inside "/data/iris",
    /// while "/data/iris/x" is. Case is ignored.
    /// </summary>
    private static bool IsSubPath(string parent, string candidate)
        => (candidate.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any exception while resolving the path counts as outside the root.
    /// </summary>
    private static bool IsInsideRoot(string root, string candidate)
    {
        try { return Path.GetFullPath(candidate).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit is TB. For example, 1536 gives
    /// "1.5 KB", and negative input shows as "0 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        var units = new[] { "B", "KB", "MB", "GB", "TB" }; double value = Math.Max(0, bytes); int index = 0;
        while (value >= 1024 && index < units.Length - 1) { value /= 1024; index++; }
        return $"{value:0.#} {units[index]}";
    }
}
