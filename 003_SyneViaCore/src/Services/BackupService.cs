/*
 * Creates, verifies, prunes and restores backup bundles. A bundle is a zip holding manifest.json,
 * an online SQLite copy of iris.db and, optionally, the storage files under files/, each listed in
 * the manifest with size and SHA-256. Every bundle is verified after writing and recorded in the
 * backups table. A restore stops the LAN through the caller's callback, seals the WriteGate, keeps
 * copies of the live database and of every file it will overwrite, stages everything under
 * <data>/restore with a journal (see RestoreRecovery), then applies files and database. A failure
 * while applying rolls back at once; if that also fails the journal is left for the next start.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SyneVia.Core.Configuration;
using SyneVia.Core.Data;
using SyneVia.Core.Installation;
using SyneVia.Core.Models;

namespace SyneVia.Core.Services;

public sealed class BackupService
{
    private const string ManifestEntry = "manifest.json";
    private const string DatabaseEntry = "iris.db";
    private const string FilesPrefix = "files/";
    private const string AutomaticPrefix = "SYNEVIA-auto-";
    private const string ManualPrefix = "SYNEVIA-backup-";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly Database _database;
    private readonly IrisPaths _paths;
    private readonly SettingsService _settings;
    private readonly ActivityService _activity;
    private readonly WriteGate _writeGate;
    private int _running;

    public BackupService(Database database, IrisPaths paths, SettingsService settings, ActivityService activity, WriteGate writeGate)
    {
        _database = database;
        _paths = paths;
        _settings = settings;
        _activity = activity;
        _writeGate = writeGate;
    }

    /// <summary>True while a backup or a restore is in progress; only one runs at a time.</summary>
    public bool IsRunning => Volatile.Read(ref _running) != 0;

    /// <summary>
    /// Writes a bundle into <paramref name="destinationDirectory"/> and returns its path. An empty
    /// or null <paramref name="fileTypes"/> includes every stored file.
    /// </summary>
    public async Task<string> CreateAsync(string destinationDirectory, bool includeFiles, bool automatic = false,
        IProgress<ProgressReport>? progress = null, CancellationToken cancellationToken = default,
        IReadOnlySet<string>? fileTypes = null)
    {
        if (string.IsNullOrWhiteSpace(destinationDirectory))
            throw new ArgumentException("La carpeta de destino de la copia es obligatoria.", nameof(destinationDirectory));
        if (Interlocked.Exchange(ref _running, 1) != 0)
            throw new InvalidOperationException("Ya hay una copia de seguridad o una restauración en curso.");
        try
        {
            return await Task.Run(() =>
            {
                Directory.CreateDirectory(destinationDirectory);
                var path = UniquePath(destinationDirectory, automatic ? AutomaticPrefix : ManualPrefix);
                var files = includeFiles ? ListStorageFiles(fileTypes) : [];
                try
                {
                    WriteBundle(path, includeFiles, automatic, files, progress, cancellationToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Record(path, includeFiles, BackupStatus.Failed, null);
                    _activity.Log(null, "backup.failed", $"No se pudo crear la copia {path}: {ex.Message}", level: "ERROR", component: "backup");
                    throw;
                }
                var verification = Verify(path);
                Record(path, includeFiles, verification.IsValid ? BackupStatus.Verified : BackupStatus.Damaged, verification.Sha256);
                _activity.Log(null, automatic ? "backup.auto" : "backup.created",
                    $"Copia {(verification.IsValid ? "verificada" : "DAÑADA")}: {path} ({verification.FileCount} archivos).",
                    level: verification.IsValid ? "INFO" : "ERROR", component: "backup");
                if (!verification.IsValid)
                    throw new InvalidDataException("La copia creada no supera la verificación: " + string.Join(" ", verification.Errors.Take(3)));
                return path;
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>
    /// Keeps the newest <paramref name="retention"/> automatic bundles (always at least one) in the
    /// folder and deletes the rest, together with their rows.
    /// </summary>
    public void CleanupAutomaticBackups(string destinationDirectory, int retention)
    {
        if (string.IsNullOrWhiteSpace(destinationDirectory) || !Directory.Exists(destinationDirectory))
            return;
        // Names carry a sortable UTC stamp, so ordinal order is creation order.
        var stale = Directory.GetFiles(destinationDirectory, AutomaticPrefix + "*.zip")
            .OrderDescending(StringComparer.OrdinalIgnoreCase)
            .Skip(Math.Max(1, retention))
            .ToList();
        using var connection = _database.Open();
        foreach (var path in stale)
        {
            File.Delete(path);
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM backups WHERE file_path = $path";
            command.Parameters.AddWithValue("$path", Path.GetFullPath(path));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>Reads the whole bundle and checks every payload against its manifest.</summary>
    public BackupVerification Verify(string zipPath)
    {
        var result = new BackupVerification();
        try
        {
            result.Sha256 = RestoreFileSystem.HashFile(zipPath);
            using var zip = ZipFile.OpenRead(zipPath);
            var manifest = ReadManifest(zip);
            result.CreatedAt = manifest.CreatedAt;
            result.IncludesFiles = manifest.IncludesFiles;
            result.FileCount = manifest.Files.Count;
            result.TotalBytes = manifest.DatabaseSize + manifest.Files.Sum(file => file.Size);
            CheckEntry(zip, DatabaseEntry, manifest.DatabaseSize, manifest.DatabaseSha256, result.Errors);
            foreach (var file in manifest.Files)
                CheckEntry(zip, FilesPrefix + file.Path, file.Size, file.Sha256, result.Errors);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            result.Errors.Add(ex.Message);
        }
        result.IsValid = result.Errors.Count == 0;
        return result;
    }

    /// <summary>
    /// Restores a bundle over the live data. <paramref name="stopServer"/> runs before the gate is
    /// sealed; cancellation is honoured until files start being replaced.
    /// </summary>
    public async Task<RestoreResult> RestoreAsync(string zipPath, IProgress<ProgressReport>? progress = null,
        CancellationToken cancellationToken = default, Func<CancellationToken, Task>? stopServer = null)
    {
        if (Interlocked.Exchange(ref _running, 1) != 0)
            return new RestoreResult { Error = "Ya hay una copia de seguridad o una restauración en curso." };
        try
        {
            var verification = await Task.Run(() => Verify(zipPath)).ConfigureAwait(false);
            if (!verification.IsValid)
                return new RestoreResult { Error = "La copia no es válida: " + string.Join(" ", verification.Errors.Take(3)) };
            if (File.Exists(RestoreJournalStore.GetJournalPath(_database.DataDirectory)))
                return new RestoreResult { Error = "Hay una restauración anterior pendiente de recuperar. Reinicia SYNEVIA antes de restaurar otra copia." };
            if (cancellationToken.IsCancellationRequested)
                return new RestoreResult { Cancelled = true };

            if (stopServer is not null)
                await stopServer(cancellationToken).ConfigureAwait(false);
            try
            {
                await _writeGate.SealAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                _writeGate.Open();
                return new RestoreResult { Cancelled = true };
            }

            var result = await Task.Run(() => RestoreSealed(zipPath, progress, cancellationToken)).ConfigureAwait(false);
            // Only a restore that changed nothing, or was fully rolled back, reopens writes.
            if (!result.Success && !result.RequiresRecovery)
                _writeGate.Open();
            return result;
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    private RestoreResult RestoreSealed(string zipPath, IProgress<ProgressReport>? progress, CancellationToken cancellationToken)
    {
        var result = new RestoreResult();
        var dataDirectory = _database.DataDirectory;
        var operationId = Guid.NewGuid().ToString("N");
        var restoreRoot = RestoreJournalStore.GetDirectory(dataDirectory);
        RestoreJournal? journal = null;
        var applying = false;
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var manifest = ReadManifest(zip);
            var files = manifest.Files;
            if (files.Count > 0 && !_paths.HasStorage)
                throw new InvalidOperationException("La copia contiene archivos, pero no hay una carpeta de almacenamiento disponible.");
            var storageRoot = files.Count > 0 ? Path.GetFullPath(_paths.StorageRoot) : string.Empty;
            var targets = files.Select(file => RestoreFileSystem.ResolveStorageTarget(storageRoot,
                RestoreFileSystem.ValidateStorageRelativePath(file.Path))).ToList();
            if (targets.Distinct(StringComparer.OrdinalIgnoreCase).Count() != targets.Count)
                throw new InvalidDataException("La copia contiene rutas de archivo repetidas.");

            // Copies of the live state, kept after the restore for the administrator.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var preDatabase = Path.Combine(_paths.BackupsDirectory, $"pre-restore-{stamp}-{operationId[..8]}.db");
            _database.BackupTo(preDatabase);
            var preDatabaseHash = RestoreFileSystem.HashFile(preDatabase);
            result.PreRestoreDatabaseBackup = preDatabase;
            if (files.Count > 0)
            {
                var existing = files.Where((_, i) => File.Exists(targets[i])).Select(file => file.Path).ToList();
                var safety = Path.Combine(_paths.BackupsDirectory, $"pre-restore-{stamp}-{operationId[..8]}.zip");
                WriteBundle(safety, true, false, existing, null, CancellationToken.None);
                result.PreRestoreFullBackup = safety;
                result.PreRestoreFullBackupSha256 = RestoreFileSystem.HashFile(safety);
            }

            var staging = Path.Combine(restoreRoot, "staging-" + operationId);
            var stagedDatabase = Path.Combine(staging, DatabaseEntry);
            Directory.CreateDirectory(staging);
            zip.GetEntry(DatabaseEntry)!.ExtractToFile(stagedDatabase);
            var restoredHash = RestoreFileSystem.HashFile(stagedDatabase);
            if (!RestoreFileSystem.HashEquals(restoredHash, manifest.DatabaseSha256))
                throw new InvalidDataException("La base de datos de la copia cambió durante la restauración.");

            journal = new RestoreJournal
            {
                OperationId = operationId,
                DataDirectory = dataDirectory,
                DatabasePath = _database.DatabasePath,
                // The live file is replaced by its own online copy on rollback, so both hashes match.
                OriginalDatabaseSha256 = preDatabaseHash,
                PreRestoreDatabasePath = preDatabase,
                PreRestoreDatabaseSha256 = preDatabaseHash,
                RestoredDatabaseSha256 = restoredHash,
                Phase = RestorePhase.StagingPrepared,
                IncludesFiles = files.Count > 0,
                SafetyBackupPath = result.PreRestoreFullBackup,
                SafetyBackupSha256 = result.PreRestoreFullBackupSha256,
                StorageRoot = storageRoot,
                StagingDirectory = staging,
                RollbackDirectory = Path.Combine(restoreRoot, "rollback-" + operationId),
                Files = files.Select((file, i) => new RestoreFileJournalEntry
                {
                    RelativePath = file.Path,
                    TargetPath = targets[i],
                    TempPath = targets[i] + ".iris-restore-" + operationId,
                    ExpectedSha256 = file.Sha256,
                    Size = file.Size
                }).ToList()
            };
            RestoreJournalStore.Save(dataDirectory, journal);

            // Staging: every new file next to its target, every overwritten file copied aside.
            var tracker = new ProgressTracker(progress, files.Sum(file => file.Size));
            foreach (var entry in journal.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RestoreFileSystem.EnsureNoReparsePoints(storageRoot, entry.RelativePath);
                if (Directory.Exists(entry.TargetPath))
                    throw new IOException($"Ya existe una carpeta donde la copia tiene el archivo '{entry.RelativePath}'.");
                entry.Existed = File.Exists(entry.TargetPath);
                if (entry.Existed)
                {
                    entry.RollbackPath = RestoreFileSystem.ResolveStorageTarget(journal.RollbackDirectory, entry.RelativePath);
                    RestoreFileSystem.CopyFileDurable(entry.TargetPath, entry.RollbackPath);
                    entry.OriginalSha256 = RestoreFileSystem.HashFile(entry.RollbackPath);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(entry.TempPath)!);
                zip.GetEntry(FilesPrefix + entry.RelativePath)!.ExtractToFile(entry.TempPath, overwrite: true);
                if (!RestoreFileSystem.HashEquals(RestoreFileSystem.HashFile(entry.TempPath), entry.ExpectedSha256))
                    throw new InvalidDataException($"El archivo '{entry.RelativePath}' de la copia no supera la verificación.");
                tracker.Add(entry.Size, entry.RelativePath);
            }
            cancellationToken.ThrowIfCancellationRequested();

            applying = true;
            journal.Phase = RestorePhase.ApplyingFiles;
            RestoreJournalStore.Save(dataDirectory, journal);
            foreach (var entry in journal.Files)
                RestoreFileSystem.ReplaceFile(entry.TempPath, entry.TargetPath);

            journal.Phase = RestorePhase.ApplyingDatabase;
            RestoreJournalStore.Save(dataDirectory, journal);
            RestoreFileSystem.ReplaceDatabase(stagedDatabase, _database.DatabasePath);
            if (!RestoreFileSystem.HashEquals(RestoreFileSystem.HashFile(_database.DatabasePath), restoredHash))
                throw new InvalidDataException("La base de datos restaurada no coincide con la copia.");

            journal.Phase = RestorePhase.Committed;
            RestoreJournalStore.Save(dataDirectory, journal);
            FinishCommitted(journal);
            RestoreJournalStore.WriteLog(dataDirectory, $"Restauración {operationId} aplicada desde {zipPath}.");
            try { _activity.Log(null, "backup.restored", $"Copia restaurada desde {zipPath}.", component: "backup"); }
            catch { }
            result.Success = true;
            result.FilesRestored = journal.Files.Count > 0;
            result.RequiresRestart = true;
            return result;
        }
        catch (Exception ex)
        {
            result.Cancelled = ex is OperationCanceledException && !applying;
            result.Error = result.Cancelled ? null : ex.Message;
            if (journal is null)
            {
                TryDeleteDirectory(Path.Combine(restoreRoot, "staging-" + operationId));
                return result;
            }
            try
            {
                // Staged-only journals are just cleaned up; applied ones are rolled back.
                if (applying)
                {
                    journal.Phase = RestorePhase.Rollback;
                    RestoreJournalStore.Save(dataDirectory, journal);
                }
                RestoreRecovery.RecoverJournal(journal);
                RestoreJournalStore.WriteLog(dataDirectory, $"Restauración {operationId} revertida: {ex.Message}");
            }
            catch (Exception rollbackError)
            {
                RestoreJournalStore.WriteLog(dataDirectory, $"FALLÓ la reversión de la restauración {operationId}: {rollbackError}");
                result.Error = (result.Error ?? "Restauración cancelada.") + " La reversión no terminó: " + rollbackError.Message;
                result.RequiresRecovery = true;
                result.RequiresRestart = true;
            }
            return result;
        }
    }

    /// <summary>Same ending as a startup recovery of a committed journal.</summary>
    private static void FinishCommitted(RestoreJournal journal)
    {
        RestoreJournalStore.Delete(journal.DataDirectory);
        TryDeleteDirectory(journal.RollbackDirectory);
        TryDeleteDirectory(journal.StagingDirectory);
        try
        {
            if (InstallationMarker.Load(journal.DataDirectory) is { } marker)
                InstallationMarker.Update(marker, journal.DataDirectory, marker.Version).Save(journal.DataDirectory);
        }
        catch { }
    }

    private void WriteBundle(string zipPath, bool includesFiles, bool automatic, IReadOnlyList<string> relativeFiles,
        IProgress<ProgressReport>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
        var partial = zipPath + ".partial";
        var snapshot = Path.Combine(_paths.TempDirectory, $"backup-{Guid.NewGuid():N}.db");
        try
        {
            _database.BackupTo(snapshot);
            var manifest = new BackupManifest
            {
                CreatedAt = DateTimeOffset.UtcNow,
                AppVersion = IrisBootstrap.CurrentVersion,
                ServerName = _settings.ServerName,
                IncludesFiles = includesFiles,
                Automatic = automatic,
                DatabaseSize = new FileInfo(snapshot).Length
            };
            var root = includesFiles && relativeFiles.Count > 0 ? _paths.StorageRoot : string.Empty;
            var tracker = new ProgressTracker(progress,
                manifest.DatabaseSize + relativeFiles.Sum(relative => SafeLength(Path.Combine(root, relative))));
            using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                manifest.DatabaseSha256 = AddEntry(zip, DatabaseEntry, snapshot, CompressionLevel.Optimal, out _);
                tracker.Add(manifest.DatabaseSize, DatabaseEntry);
                foreach (var relative in relativeFiles)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = RestoreFileSystem.ResolveStorageTarget(root, relative);
                    // A file deleted since it was listed is simply left out.
                    if (!File.Exists(source))
                        continue;
                    var hash = AddEntry(zip, FilesPrefix + relative, source, CompressionLevel.Fastest, out var size);
                    manifest.Files.Add(new BackupManifestFile(relative, size, hash));
                    tracker.Add(size, relative);
                }
                using var writer = zip.CreateEntry(ManifestEntry, CompressionLevel.Optimal).Open();
                JsonSerializer.Serialize(writer, manifest, Json);
            }
            File.Move(partial, zipPath, overwrite: true);
        }
        finally
        {
            try { File.Delete(partial); } catch { }
            try { File.Delete(snapshot); } catch { }
        }
    }

    /// <summary>Copies a file into the zip while hashing exactly the bytes written.</summary>
    private static string AddEntry(ZipArchive zip, string name, string source, CompressionLevel level, out long size)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, FileOptions.SequentialScan);
        using var output = zip.CreateEntry(name, level).Open();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        size = 0;
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, read);
            hash.AppendData(buffer, 0, read);
            size += read;
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static void CheckEntry(ZipArchive zip, string name, long size, string sha256, List<string> errors)
    {
        var entry = zip.GetEntry(name);
        if (entry is null)
        {
            errors.Add($"Falta '{name}' en la copia.");
            return;
        }
        using var stream = entry.Open();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        long total = 0;
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            total += read;
        }
        if (total != size || !RestoreFileSystem.HashEquals(Convert.ToHexString(hash.GetHashAndReset()), sha256))
            errors.Add($"'{name}' está dañado en la copia.");
    }

    private static BackupManifest ReadManifest(ZipArchive zip)
    {
        var entry = zip.GetEntry(ManifestEntry) ?? throw new InvalidDataException("El archivo no es una copia de SYNEVIA (falta manifest.json).");
        using var stream = entry.Open();
        var manifest = JsonSerializer.Deserialize<BackupManifest>(stream, Json)
            ?? throw new InvalidDataException("El manifiesto de la copia está vacío.");
        if (manifest.Version != 1)
            throw new InvalidDataException($"Versión de copia no soportada: {manifest.Version}.");
        if (RestoreFileSystem.Sha256Hex(manifest.DatabaseSha256) is null || manifest.Files.Any(file => RestoreFileSystem.Sha256Hex(file.Sha256) is null))
            throw new InvalidDataException("El manifiesto de la copia contiene hashes no válidos.");
        return manifest;
    }

    /// <summary>
    /// Storage files as forward-slash paths; internal files and names a restore would refuse are
    /// skipped, as are linked folders.
    /// </summary>
    private List<string> ListStorageFiles(IReadOnlySet<string>? fileTypes)
    {
        if (!_paths.HasStorage)
            return [];
        var root = Path.GetFullPath(_paths.StorageRoot);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var result = new List<string>();
        foreach (var path in Directory.EnumerateFiles(root, "*", options))
        {
            if (fileTypes is { Count: > 0 } && !FileTypeFilter.Matches(path, fileTypes))
                continue;
            var relative = Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');
            try { result.Add(RestoreFileSystem.ValidateStorageRelativePath(relative)); }
            catch (InvalidDataException) { }
        }
        return result;
    }

    private void Record(string path, bool includesFiles, string status, string? sha256)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO backups(id, file_path, created_at, size_bytes, includes_files, status, sha256)
VALUES ($id, $path, $createdAt, $size, $includesFiles, $status, $sha256)";
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
        command.Parameters.AddWithValue("$path", Path.GetFullPath(path));
        command.Parameters.AddWithValue("$createdAt", DateTimeOffset.UtcNow.Fmt());
        command.Parameters.AddWithValue("$size", SafeLength(path));
        command.Parameters.AddWithValue("$includesFiles", includesFiles ? 1 : 0);
        command.Parameters.AddWithValue("$status", status);
        command.Parameters.AddWithValue("$sha256", sha256 ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    private static string UniquePath(string directory, string prefix)
    {
        var baseName = prefix + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var path = Path.Combine(directory, baseName + ".zip");
        for (var i = 2; File.Exists(path); i++)
            path = Path.Combine(directory, $"{baseName}-{i}.zip");
        return path;
    }

    private static long SafeLength(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return 0; }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch { }
    }

    private sealed class ProgressTracker(IProgress<ProgressReport>? progress, long totalBytes)
    {
        private readonly DateTimeOffset _started = DateTimeOffset.UtcNow;
        private long _done;

        public void Add(long bytes, string item)
        {
            _done += bytes;
            var seconds = (DateTimeOffset.UtcNow - _started).TotalSeconds;
            progress?.Report(new ProgressReport
            {
                BytesTransferred = _done,
                TotalBytes = totalBytes,
                CurrentItem = item,
                BytesPerSecond = seconds > 0 ? _done / seconds : 0
            });
        }
    }

    private sealed class BackupManifest
    {
        public int Version { get; set; } = 1;
        public DateTimeOffset CreatedAt { get; set; }
        public string AppVersion { get; set; } = string.Empty;
        public string ServerName { get; set; } = string.Empty;
        public bool IncludesFiles { get; set; }
        public bool Automatic { get; set; }
        public long DatabaseSize { get; set; }
        public string DatabaseSha256 { get; set; } = string.Empty;
        public List<BackupManifestFile> Files { get; set; } = new();
    }

    private sealed record BackupManifestFile(string Path, long Size, string Sha256);
}
