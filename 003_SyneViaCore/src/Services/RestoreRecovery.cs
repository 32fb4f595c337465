/*
 * Before SQLite is opened, finds a restore journal in the data directory's "restore" folder,
 * validates every path, hash and phase in it, and then either finishes or reverses the interrupted
 * restore. RecoverIfNeeded loads the journal through RestoreJournalStore, checks that it belongs
 * to the given directory, and passes it to RecoverJournal. RecoverJournal chooses between cleanup,
 * completion and rollback from the phase and the SHA-256 of the installed database. Rollback puts
 * storage files back from verified rollback copies and the database back from the pre-restore
 * copy, using RestoreFileSystem for path checks, hashing and copy-then-rename replacement.
 * Outcomes are appended to recovery.log, and any failure returns a Failed result so the caller
 * keeps the database closed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SyneVia.Core.Data;
using SyneVia.Core.Installation;

namespace SyneVia.Core.Services;

/// <summary>
/// Resultado del arranque tras comprobar si quedó una restauración incompleta.
/// </summary>
public sealed class RestoreRecoveryResult
{
    /// <summary>
    /// A false Success means startup must not open the database. Needed is true whenever a journal
    /// file was found, including when recovery failed.
    /// </summary>
    public bool Success { get; set; }
    public bool Needed { get; set; }
    /// <summary>
    /// Completed and RolledBack are both false when only staged files were cleaned up (phase
    /// StagingPrepared).
    /// </summary>
    public bool Completed { get; set; }
    public bool RolledBack { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// Returned when there is no data directory or no journal file, so nothing was interrupted.
    /// </summary>
    public static RestoreRecoveryResult NotNeeded() => new() { Success = true };
    public static RestoreRecoveryResult Recovered(bool completed, bool rolledBack)
        => new() { Success = true, Needed = true, Completed = completed, RolledBack = rolledBack };
    public static RestoreRecoveryResult Failed(string error)
        => new() { Success = false, Needed = true, Error = error };
}

public static class RestoreRecovery
{
    /// <summary>
    /// Debe ejecutarse antes de abrir SQLite. Completa rollbacks idempotentes y
    /// bloquea el arranque si una restauración ambigua mezclaría el estado.
    /// </summary>
    public static RestoreRecoveryResult RecoverIfNeeded(string dataDirectory)
    {
        // A blank or missing directory cannot hold a journal, so it counts as success rather than
        // failure.
        if (string.IsNullOrWhiteSpace(dataDirectory) || !Directory.Exists(dataDirectory))
            return RestoreRecoveryResult.NotNeeded();

        RestoreJournal? journal;
        try
        {
            // Load returns null when journal.json is absent and throws on unreadable content or a
            // JSON null.
            journal = RestoreJournalStore.Load(dataDirectory);
        }
        catch (Exception ex)
        {
            // A journal that exists but can't be read blocks startup instead of being ignored,
            // because a restore may be half applied.
            RestoreJournalStore.WriteLog(dataDirectory, $"No se pudo leer el diario de restauración: {ex}");
            return RestoreRecoveryResult.Failed(
                "Existe un diario de restauración que no se puede leer. SYNEVIA no abrirá la base de datos hasta repararlo o restaurar una copia. " + ex.Message);
        }

        if (journal == null)
            return RestoreRecoveryResult.NotNeeded();

        // Both paths are made absolute and stripped of trailing separators before a
        // case-insensitive compare, so "C:\Data\" and "c:\data" match. A journal copied from
        // another installation is refused, not applied.
        var expectedDirectory = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var journalDirectory = string.IsNullOrWhiteSpace(journal.DataDirectory)
            ? null
            : Path.GetFullPath(journal.DataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!string.Equals(expectedDirectory, journalDirectory, StringComparison.OrdinalIgnoreCase))
        {
            RestoreJournalStore.WriteLog(dataDirectory,
                $"El diario apunta a otro directorio de datos: '{journal.DataDirectory}'.");
            return RestoreRecoveryResult.Failed(
                "El diario de restauración pertenece a otra instalación. No se abrirá la base de datos.");
        }

        try
        {
            // RecoverJournal throws on any inconsistency, and the catch below turns that into a
            // Failed result with the journal left in place for the next start.
            var result = RecoverJournal(journal);
            RestoreJournalStore.WriteLog(dataDirectory,
                result.Completed
                    ? $"Restauración {journal.OperationId} finalizada correctamente."
                    : $"Restauración {journal.OperationId} revertida correctamente.");
            return result;
        }
        catch (Exception ex)
        {
            RestoreJournalStore.WriteLog(dataDirectory,
                $"FALLÓ la recuperación de la restauración {journal.OperationId}: {ex}");
            return RestoreRecoveryResult.Failed(
                "SYNEVIA no pudo revertir una restauración interrumpida. No se abrirá la base de datos para evitar dejar " +
                "datos mezclados. " + ex.Message);
        }
    }

    /// <summary>
    /// Decides by phase: StagingPrepared means nothing was applied, so only temporary files are
    /// removed. Committed, or ApplyingDatabase with the installed database already hashing to
    /// RestoredDatabaseSha256, is finished forward. Any other phase rolls files and database back.
    /// Validation runs first, so no file is touched when the journal is inconsistent.
    /// </summary>
    internal static RestoreRecoveryResult RecoverJournal(RestoreJournal journal)
    {
        ValidateJournal(journal);

        if (journal.Phase == RestorePhase.StagingPrepared)
        {
            Cleanup(journal);
            return RestoreRecoveryResult.Recovered(completed: false, rolledBack: false);
        }

        // TryHashFile yields null for a missing or unreadable database, and HashEquals treats null
        // as a mismatch, so a missing database never counts as restored.
        var actualHash = RestoreFileSystem.TryHashFile(journal.DatabasePath);
        var databaseIsRestored = RestoreFileSystem.HashEquals(actualHash, journal.RestoredDatabaseSha256);

        if (journal.Phase == RestorePhase.Committed ||
            (journal.Phase == RestorePhase.ApplyingDatabase && databaseIsRestored))
        {
            // Only reachable in phase Committed, where a database that does not match the restored
            // hash can't be finished or safely guessed at.
            if (!databaseIsRestored)
                throw new InvalidDataException("El diario marca la restauración como completada, pero la base de datos instalada no coincide.");

            Cleanup(journal);
            RefreshInstallationMarker(journal.DataDirectory);
            return RestoreRecoveryResult.Recovered(completed: true, rolledBack: false);
        }

        // Files are reverted first; the database is copied back only if it no longer hashes to
        // OriginalDatabaseSha256, so a second run after a partial rollback skips a database
        // already back in place.
        RollbackFiles(journal);
        if (!RestoreFileSystem.HashEquals(RestoreFileSystem.TryHashFile(journal.DatabasePath), journal.OriginalDatabaseSha256))
            RestoreDatabase(journal);

        // The journal is deleted only after both rollback steps succeed; if either throws, the
        // journal survives and the next start retries the same rollback.
        Cleanup(journal);
        RefreshInstallationMarker(journal.DataDirectory);
        return RestoreRecoveryResult.Recovered(completed: false, rolledBack: true);
    }

    /// <summary>
    /// Checks every journal field before any file changes; each problem throws, which
    /// RecoverIfNeeded reports as Failed.
    /// </summary>
    private static void ValidateJournal(RestoreJournal journal)
    {
        // Only journal version 1 is understood.
        if (journal.Version != 1)
            throw new InvalidDataException($"Versión de diario de restauración no soportada: {journal.Version}.");
        // Rejects phase numbers outside the enum's declared members, since the JSON converter can
        // still yield them from numeric values.
        if (!Enum.IsDefined(journal.Phase))
            throw new InvalidDataException($"Fase de restauración desconocida: {(int)journal.Phase}.");
        if (string.IsNullOrWhiteSpace(journal.DataDirectory) || string.IsNullOrWhiteSpace(journal.DatabasePath) ||
            string.IsNullOrWhiteSpace(journal.OriginalDatabaseSha256) || string.IsNullOrWhiteSpace(journal.RestoredDatabaseSha256) ||
            string.IsNullOrWhiteSpace(journal.PreRestoreDatabasePath) || string.IsNullOrWhiteSpace(journal.PreRestoreDatabaseSha256) ||
            string.IsNullOrWhiteSpace(journal.StagingDirectory) || string.IsNullOrWhiteSpace(journal.RollbackDirectory))
        {
            throw new InvalidDataException("El diario de restauración está incompleto.");
        }

        // Sha256Hex returns null unless the value is exactly 64 hex characters.
        if (RestoreFileSystem.Sha256Hex(journal.OriginalDatabaseSha256) == null ||
            RestoreFileSystem.Sha256Hex(journal.RestoredDatabaseSha256) == null ||
            RestoreFileSystem.Sha256Hex(journal.PreRestoreDatabaseSha256) == null)
        {
            throw new InvalidDataException("El diario contiene hashes de base de datos no válidos.");
        }

        var dataDirectory = Path.GetFullPath(journal.DataDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var restoreRoot = Path.GetFullPath(RestoreJournalStore.GetDirectory(journal.DataDirectory))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The restore folder is derived from the data directory; this checks that it still
        // resolves inside it.
        if (!RestoreFileSystem.IsUnder(dataDirectory, restoreRoot))
            throw new InvalidDataException("La carpeta del diario no pertenece al directorio de datos.");

        // The database must be exactly <data>/iris.db, compared case-insensitively.
        var expectedDatabase = Path.Combine(dataDirectory, "iris.db");
        if (!string.Equals(Path.GetFullPath(journal.DatabasePath), expectedDatabase, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("El diario apunta a una base de datos ajena al directorio de datos.");

        // IsUnder needs a separator after the parent, so "C:\data2\x" is not under "C:\data" and
        // the parent itself does not count.
        if (!RestoreFileSystem.IsUnder(dataDirectory, journal.PreRestoreDatabasePath))
            throw new InvalidDataException("La copia previa de la base de datos no pertenece al directorio de datos.");
        if (!string.IsNullOrWhiteSpace(journal.SafetyBackupPath) && !RestoreFileSystem.IsUnder(dataDirectory, journal.SafetyBackupPath))
            throw new InvalidDataException("La copia previa de seguridad no pertenece al directorio de datos.");

        var stagingRoot = Path.GetFullPath(journal.StagingDirectory);
        if (!RestoreFileSystem.IsUnder(dataDirectory, stagingRoot))
            throw new InvalidDataException("La carpeta temporal de restauración no pertenece al directorio de datos.");

        var rollbackRoot = Path.GetFullPath(journal.RollbackDirectory);
        // Rollback copies must sit inside the restore folder, not merely the data directory.
        if (!RestoreFileSystem.IsUnder(restoreRoot, rollbackRoot))
            throw new InvalidDataException("La carpeta de reversión no pertenece al diario de restauración.");

        if (journal.IncludesFiles && string.IsNullOrWhiteSpace(journal.StorageRoot))
            throw new InvalidDataException("El diario contiene archivos, pero no una raíz de almacenamiento.");

        // The storage drive must be present before any rollback phase; StagingPrepared is exempt
        // because it only deletes temporary files and ignores failures.
        if (journal.Files.Count > 0 && journal.Phase != RestorePhase.StagingPrepared && !Directory.Exists(journal.StorageRoot))
            throw new DirectoryNotFoundException("No está disponible la unidad de almacenamiento necesaria para revertir los archivos restaurados.");

        // Case-insensitive, so "a/B.txt" and "A/b.txt" are caught as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in journal.Files)
        {
            if (!paths.Add(entry.RelativePath))
                throw new InvalidDataException($"Ruta duplicada en el diario: '{entry.RelativePath}'.");

            // The target is rebuilt from the relative path and must match the recorded TargetPath,
            // so an altered TargetPath can't point writes elsewhere.
            var normalizedPath = RestoreFileSystem.ValidateStorageRelativePath(entry.RelativePath);
            var expectedTarget = RestoreFileSystem.ResolveStorageTarget(journal.StorageRoot, normalizedPath);
            if (!string.Equals(expectedTarget, Path.GetFullPath(entry.TargetPath), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"La ruta de destino del diario no es válida: '{entry.RelativePath}'.");

            if (entry.Size < 0)
                throw new InvalidDataException($"El tamaño del diario no es válido: '{entry.RelativePath}'.");
            if (RestoreFileSystem.Sha256Hex(entry.ExpectedSha256) == null)
                throw new InvalidDataException($"El hash esperado del diario no es válido: '{entry.RelativePath}'.");

            if (string.IsNullOrWhiteSpace(entry.TempPath))
                throw new InvalidDataException($"Falta la ruta temporal del diario: '{entry.RelativePath}'.");

            // A temp path must lie under the storage root and start with its target plus
            // ".iris-restore-", e.g. "<root>/photos/a.jpg.iris-restore-...", so deleting it later
            // can only remove that file's temp.
            var tempPath = Path.GetFullPath(entry.TempPath);
            if (!RestoreFileSystem.IsUnder(journal.StorageRoot, tempPath) ||
                !tempPath.StartsWith(expectedTarget + ".iris-restore-", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"La ruta temporal del diario no es válida: '{entry.RelativePath}'.");
            }

            // Files that existed before the restore need an original hash. In Rollback,
            // RollbackComplete and ApplyingDatabase the rollback copy must exist and hash-match
            // now, so recovery stops before changing anything instead of failing halfway; in other
            // phases a recorded rollback path is only checked for location.
            if (journal.Phase != RestorePhase.StagingPrepared && entry.Existed)
            {
                if (string.IsNullOrWhiteSpace(entry.OriginalSha256) || RestoreFileSystem.Sha256Hex(entry.OriginalSha256) == null)
                    throw new InvalidDataException($"Falta el hash original del diario: '{entry.RelativePath}'.");

                var needsRollback = journal.Phase is RestorePhase.Rollback or RestorePhase.RollbackComplete or RestorePhase.ApplyingDatabase;
                if (needsRollback)
                {
                    if (string.IsNullOrWhiteSpace(entry.RollbackPath) ||
                        !RestoreFileSystem.IsUnder(journal.RollbackDirectory, entry.RollbackPath))
                    {
                        throw new InvalidDataException($"Falta la copia de reversión de '{entry.RelativePath}'.");
                    }
                    if (!File.Exists(entry.RollbackPath))
                        throw new FileNotFoundException($"Falta la copia de reversión de '{entry.RelativePath}'.", entry.RollbackPath);
                    if (!RestoreFileSystem.HashEquals(RestoreFileSystem.HashFile(entry.RollbackPath), entry.OriginalSha256))
                        throw new InvalidDataException($"La copia de reversión de '{entry.RelativePath}' no supera la verificación de integridad.");
                }
                else if (!string.IsNullOrWhiteSpace(entry.RollbackPath) &&
                         !RestoreFileSystem.IsUnder(journal.RollbackDirectory, entry.RollbackPath))
                {
                    throw new InvalidDataException($"La copia de reversión del diario no es válida: '{entry.RelativePath}'.");
                }
            }
        }
    }

    /// <summary>
    /// For each file: validate the path, refuse linked parent folders, drop the leftover restore
    /// temp, then either put the original back from its rollback copy or delete a file the restore
    /// created. Each step checks current state, so a rerun after a crash repeats harmlessly.
    /// </summary>
    private static void RollbackFiles(RestoreJournal journal)
    {
        if (journal.Files.Count == 0)
            return;

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(journal.StorageRoot));
        if (!Directory.Exists(root))
            throw new DirectoryNotFoundException("No está disponible la unidad de almacenamiento necesaria para revertir los archivos restaurados.");

        foreach (var entry in journal.Files)
        {
            var relativePath = RestoreFileSystem.ValidateStorageRelativePath(entry.RelativePath);
            var targetPath = RestoreFileSystem.ResolveStorageTarget(root, relativePath);
            // Refuses when an existing parent folder is a reparse point, so a link can't redirect
            // the write outside the storage root.
            RestoreFileSystem.EnsureNoReparsePoints(root, relativePath);

            // Errors are ignored here; the temp file is never read back.
            RestoreFileSystem.DeleteTempFile(entry.TempPath);

            // A folder now sitting at the target path can't be turned back into a file.
            if (Directory.Exists(targetPath))
                throw new IOException($"La ruta de reversión '{entry.RelativePath}' es una carpeta; no se puede restaurar el archivo.");

            if (entry.Existed)
            {
                if (string.IsNullOrWhiteSpace(entry.RollbackPath) ||
                    !RestoreFileSystem.IsUnder(journal.RollbackDirectory, entry.RollbackPath))
                {
                    throw new InvalidDataException($"Falta la copia de reversión de '{entry.RelativePath}'.");
                }

                var sourcePath = entry.RollbackPath;
                if (!File.Exists(sourcePath))
                    throw new FileNotFoundException($"Falta la copia de reversión de '{entry.RelativePath}'.", sourcePath);
                // Rechecked right before use, since the copy could have changed after validation.
                if (!RestoreFileSystem.HashEquals(RestoreFileSystem.HashFile(sourcePath), entry.OriginalSha256))
                    throw new InvalidDataException($"La copia de reversión de '{entry.RelativePath}' cambió durante la recuperación.");

                // The original is copied to a sibling "<target>.iris-recovery.tmp", verified, then
                // renamed over the target, so the target is replaced by a complete verified file
                // rather than written in place.
                var recoveryTempPath = targetPath + ".iris-recovery.tmp";
                // Removes a stale recovery temp left by an earlier interrupted attempt.
                RestoreFileSystem.DeleteTempFile(recoveryTempPath);
                RestoreFileSystem.CopyFileDurable(sourcePath, recoveryTempPath);
                if (!RestoreFileSystem.HashEquals(RestoreFileSystem.HashFile(recoveryTempPath), entry.OriginalSha256))
                    throw new InvalidDataException($"La copia temporal de reversión de '{entry.RelativePath}' no coincide.");

                RestoreFileSystem.ReplaceFile(recoveryTempPath, targetPath);
            }
            else if (File.Exists(targetPath))
            {
                // The file did not exist before the restore, so the restored file is removed;
                // DeleteFile clears ReadOnly first.
                RestoreFileSystem.DeleteFile(targetPath);
            }
        }
    }

    /// <summary>
    /// Checks the pre-restore copy against PreRestoreDatabaseSha256, installs it, then requires the
    /// installed file to hash to OriginalDatabaseSha256; a mismatch throws and leaves the journal
    /// for another attempt.
    /// </summary>
    private static void RestoreDatabase(RestoreJournal journal)
    {
        var sourcePath = journal.PreRestoreDatabasePath;
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException(
                "No existe la copia de la base de datos anterior necesaria para revertir.", sourcePath);
        }

        if (!RestoreFileSystem.HashEquals(RestoreFileSystem.HashFile(sourcePath), journal.PreRestoreDatabaseSha256))
            throw new InvalidDataException("La copia de la base de datos anterior no supera la verificación de integridad.");

        RestoreFileSystem.ReplaceDatabase(sourcePath, journal.DatabasePath);
        if (!RestoreFileSystem.HashEquals(RestoreFileSystem.HashFile(journal.DatabasePath), journal.OriginalDatabaseSha256))
            throw new InvalidDataException("La base de datos revertida no coincide con la original.");
    }

    /// <summary>
    /// Deletes per-file temps, then the journal, then the rollback and staging folders. Journal
    /// deletion is what marks recovery as finished and its errors propagate; folder deletion comes
    /// after it, so rollback copies are never removed while a journal still refers to them.
    /// </summary>
    private static void Cleanup(RestoreJournal journal)
    {
        foreach (var entry in journal.Files)
            RestoreFileSystem.DeleteTempFile(entry.TempPath);

        RestoreJournalStore.Delete(journal.DataDirectory);

        try
        {
            if (Directory.Exists(journal.RollbackDirectory))
                Directory.Delete(journal.RollbackDirectory, recursive: true);
        }
        catch
        {
            // El diario ya no existe y los archivos temporales tienen prefijos propios.
        }

        try
        {
            if (Directory.Exists(journal.StagingDirectory))
                Directory.Delete(journal.StagingDirectory, recursive: true);
        }
        catch
        {
            // Un sidecar bloqueado no debe impedir el arranque seguro.
        }
    }

    /// <summary>
    /// Reloads the installation marker and saves it back through Update with its existing version;
    /// a missing marker stays missing and any error is swallowed so recovery still counts as done.
    /// </summary>
    private static void RefreshInstallationMarker(string dataDirectory)
    {
        try
        {
            var marker = InstallationMarker.Load(dataDirectory);
            if (marker == null)
                return;

            var updated = InstallationMarker.Update(marker, dataDirectory, marker.Version);
            updated.Save(dataDirectory);
        }
        catch
        {
            // Mantiene estricto el arranque: el marcador se reescribirá y validará en el siguiente ciclo.
        }
    }
}

/// <summary>
/// Serialización atómica del diario y registro de recuperación.
/// </summary>
internal static class RestoreJournalStore
{
    /// <summary>
    /// Journal and log live in &lt;data&gt;/restore/journal.json and
    /// &lt;data&gt;/restore/recovery.log.
    /// </summary>
    private const string DirectoryName = "restore";
    private const string JournalFileName = "journal.json";
    private const string LogFileName = "recovery.log";

    /// <summary>
    /// Enums are written as names; property names are matched case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string GetDirectory(string dataDirectory) => Path.Combine(Path.GetFullPath(dataDirectory), DirectoryName);

    public static string GetJournalPath(string dataDirectory) => Path.Combine(GetDirectory(dataDirectory), JournalFileName);

    /// <summary>
    /// Returns null only when the file is absent. A JSON null throws InvalidDataException, and
    /// malformed JSON lets the serializer's exception through.
    /// </summary>
    public static RestoreJournal? Load(string dataDirectory)
    {
        var path = GetJournalPath(dataDirectory);
        if (!File.Exists(path))
            return null;

        var journal = JsonSerializer.Deserialize<RestoreJournal>(File.ReadAllText(path), JsonOptions);
        return journal ?? throw new InvalidDataException("El diario de restauración está vacío.");
    }

    /// <summary>
    /// Writes to journal.json.tmp with write-through and a disk flush, then renames over
    /// journal.json, so a reader finds either the old or the new journal, never a partial one.
    /// </summary>
    public static void Save(string dataDirectory, RestoreJournal journal)
    {
        Directory.CreateDirectory(GetDirectory(dataDirectory));
        var path = GetJournalPath(dataDirectory);
        var tempPath = path + ".tmp";
        var json = JsonSerializer.Serialize(journal, JsonOptions);

        using (var stream = new FileStream(
            tempPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 64 * 1024,
            FileOptions.WriteThrough))
        using (var writer = new StreamWriter(stream))
        {
            writer.Write(json);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        File.Move(tempPath, path, overwrite: true);
    }

    public static void Delete(string dataDirectory)
    {
        var path = GetJournalPath(dataDirectory);
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Prefixes each line with a UTC timestamp in round-trip ("O") format; any error is swallowed.
    /// </summary>
    public static void WriteLog(string dataDirectory, string message)
    {
        try
        {
            var directory = GetDirectory(dataDirectory);
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, LogFileName), $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // El registro nunca debe impedir recuperar el estado.
        }
    }
}

/// <summary>
/// Operaciones de archivo usadas en la restauración. Mantiene la comprobación de rutas
/// y la sustitución fuera del flujo ASP.NET para que sean fáciles de probar.
/// </summary>
internal static class RestoreFileSystem
{
    /// <summary>
    /// Reads in 1 MiB chunks and shares read/write so a file held open elsewhere can still be
    /// hashed; the result is 64 lowercase hex characters.
    /// </summary>
    public static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            hash.AppendData(buffer, 0, read);
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Null for a missing file or any read error, letting callers treat both as "does not match".
    /// </summary>
    public static string? TryHashFile(string path)
    {
        try { return File.Exists(path) ? HashFile(path) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Blank or null on either side is a mismatch; the case-insensitive compare lets uppercase
    /// journal hashes match lowercase HashFile output.
    /// </summary>
    public static bool HashEquals(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts 0-9, a-f and A-F, returning the value lowercased; 63 characters or any other
    /// character gives null.
    /// </summary>
    public static string? Sha256Hex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length != 64)
            return null;
        foreach (var character in value)
        {
            if (!Uri.IsHexDigit(character))
                return null;
        }
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// The parent gets one trailing separator before the prefix test, e.g. parent "C:\data" accepts
    /// "C:\data\x" but not "C:\data" or "C:\database\x".
    /// </summary>
    public static bool IsUnder(string parent, string candidate)
    {
        var parentPrefix = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(candidate).StartsWith(parentPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts only forward-slash paths without a leading slash, colon, empty, "." or ".."
    /// segments, trailing spaces or dots, wildcard or control characters, internal ".iris-" names
    /// or Windows device names. After these checks the rebuilt return value equals the input.
    /// </summary>
    public static string ValidateStorageRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidDataException("El respaldo contiene una ruta de archivo vacía.");
        if (relativePath.Contains('\\'))
            throw new InvalidDataException($"El respaldo contiene una ruta con separador no permitido: '{relativePath}'.");
        if (relativePath.StartsWith('/') || relativePath.StartsWith('\\'))
            throw new InvalidDataException($"El respaldo contiene una ruta absoluta: '{relativePath}'.");
        if (relativePath.Contains(':'))
            throw new InvalidDataException($"El respaldo contiene una ruta con flujo alternativo: '{relativePath}'.");

        var parts = relativePath.Split('/');
        foreach (var part in parts)
        {
            if (part.Length == 0 || part == "." || part == "..")
                throw new InvalidDataException($"El respaldo contiene una ruta no permitida: '{relativePath}'.");
            if (part.EndsWith(' ') || part.EndsWith('.'))
                throw new InvalidDataException($"El respaldo contiene un nombre que Windows normalizaría: '{relativePath}'.");
            if (part.IndexOfAny(['"', '<', '>', '|', '?', '*']) >= 0 || part.Any(character => character < ' '))
                throw new InvalidDataException($"El respaldo contiene un nombre no válido: '{relativePath}'.");
            // Names starting with ".iris-" belong to the program's own internal files and may not
            // be written by a backup.
            if (part.StartsWith(".iris-", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(part, ".synevia.json", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"El respaldo intenta modificar un archivo interno: '{relativePath}'.");
            }

            // The base name is the text before the first dot, so "con.txt" and "nul.tar.gz" are
            // rejected; "COM1" to "COM9" and "LPT1" to "LPT9" fail, while "COM0" and "COM10" pass.
            var baseName = part.Split('.')[0];
            if (baseName.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
                baseName.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
                baseName.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
                baseName.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
                baseName.Equals("CONIN$", StringComparison.OrdinalIgnoreCase) ||
                baseName.Equals("CONOUT$", StringComparison.OrdinalIgnoreCase) ||
                (baseName.Length == 4 &&
                 (baseName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                  baseName.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                 baseName[3] is >= '1' and <= '9'))
            {
                throw new InvalidDataException($"El respaldo contiene un nombre reservado por Windows: '{relativePath}'.");
            }
        }

        return string.Join('/', parts);
    }

    /// <summary>
    /// Joins and fully resolves the path, then rejects anything that ends up outside the root even
    /// after normalization.
    /// </summary>
    public static string ResolveStorageTarget(string storageRoot, string normalizedRelativePath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(storageRoot));
        var osRelativePath = normalizedRelativePath.Replace('/', Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(Path.Combine(root, osRelativePath));
        if (!IsUnder(root, target))
            throw new InvalidDataException("El respaldo contiene una ruta fuera del almacenamiento.");
        return target;
    }

    /// <summary>
    /// Walks only the parent folders of the target from the root down; it stops at the first folder
    /// that doesn't exist yet, since any below it will be newly created, and throws if a file
    /// stands where a folder is expected.
    /// </summary>
    public static void EnsureNoReparsePoints(string storageRoot, string normalizedRelativePath)
    {
        var directory = Path.GetDirectoryName(normalizedRelativePath.Replace('/', Path.DirectorySeparatorChar));
        var current = Path.GetFullPath(storageRoot);
        if (string.IsNullOrWhiteSpace(directory))
            return;

        foreach (var part in directory.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            if (File.Exists(current))
                throw new IOException($"La ruta de destino contiene un archivo intermedio: '{normalizedRelativePath}'.");
            if (!Directory.Exists(current))
                break; // A partir de aquí no hay reparse points existentes que revisar.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException($"La ruta de destino atraviesa un enlace no permitido: '{normalizedRelativePath}'.");
        }
    }

    /// <summary>
    /// Creates the parent, refuses an existing folder at the target, and clears ReadOnly on an
    /// existing file so the overwriting move is not refused.
    /// </summary>
    public static void ReplaceFile(string source, string target)
    {
        var parent = Path.GetDirectoryName(target);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);
        if (Directory.Exists(target))
            throw new IOException($"No se puede reemplazar la carpeta '{target}' por un archivo.");

        if (File.Exists(target))
        {
            var attributes = File.GetAttributes(target);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(target, attributes & ~FileAttributes.ReadOnly);
        }

        File.Move(source, target, overwrite: true);
    }

    /// <summary>
    /// FileMode.Create truncates any existing destination; the disk flush puts the data on disk
    /// before the caller renames or verifies it.
    /// </summary>
    public static void CopyFileDurable(string source, string destination)
    {
        var parent = Path.GetDirectoryName(destination);
        if (!string.IsNullOrWhiteSpace(parent))
            Directory.CreateDirectory(parent);

        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan);
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            output.Write(buffer, 0, read);
        output.Flush(flushToDisk: true);
    }

    /// <summary>
    /// No-op for a missing file; ReadOnly is cleared because File.Delete would otherwise refuse it.
    /// </summary>
    public static void DeleteFile(string path)
    {
        if (!File.Exists(path))
            return;

        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        File.Delete(path);
    }

    /// <summary>
    /// Errors are ignored; temp files are never relied on.
    /// </summary>
    public static void DeleteTempFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        try { DeleteFile(path); } catch { /* No es fuente de verdad. */ }
    }

    /// <summary>
    /// Opening with FileShare.None only succeeds when no other handle has the database open; that
    /// IOException is reported as another instance holding it. Sidecars are removed after this
    /// check.
    /// </summary>
    public static void PrepareDatabaseWrite(string databasePath)
    {
        Database.ClearPools();
        if (File.Exists(databasePath))
        {
            try
            {
                using var exclusive = new FileStream(databasePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException(
                    "La base de datos está abierta por otro proceso. Cierra cualquier otra instancia de SYNEVIA antes de restaurar.", ex);
            }
        }

        DeleteSidecars(databasePath);
    }

    /// <summary>
    /// Removes SQLite's -wal and -shm files so a replaced database is not opened together with
    /// journal data from the previous one; a failure becomes an IOException telling the user to
    /// close other instances.
    /// </summary>
    public static void DeleteSidecars(string databasePath)
    {
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var sidecar = databasePath + suffix;
            if (File.Exists(sidecar))
            {
                try { DeleteFile(sidecar); }
                catch (Exception ex)
                {
                    throw new IOException(
                        $"No se pudo liberar el archivo auxiliar '{Path.GetFileName(sidecar)}'. Cierra cualquier otra instancia de SYNEVIA antes de restaurar.", ex);
                }
            }
        }
    }

    /// <summary>
    /// Copies the source to a uniquely named temp beside the database, renames it over the database
    /// and deletes sidecars again. The finally removes the temp if the rename never happened; after
    /// a successful rename it finds nothing to delete.
    /// </summary>
    public static void ReplaceDatabase(string source, string databasePath)
    {
        PrepareDatabaseWrite(databasePath);
        var tempTarget = databasePath + $".iris-restore-{Guid.NewGuid():N}.tmp";

        try
        {
            CopyFileDurable(source, tempTarget);
            ReplaceFile(tempTarget, databasePath);
            DeleteSidecars(databasePath);
        }
        finally
        {
            DeleteTempFile(tempTarget);
        }
    }
}
