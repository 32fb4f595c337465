/*
 * Checks whether a folder can hold the storage, creates its basic layout, makes it the active
 * storage root and reports usage figures. The normal order is Validate, then Prepare, then
 * ActivateStorage, with each later step calling the earlier one and stopping on its failure. The
 * active root lives in IrisPaths and is persisted through SettingsService so
 * ReloadStorageFromSettings can restore it. GetStats mixes drive figures, the user count and a
 * single aggregate query over the files table.
 */
using Microsoft.Data.Sqlite;

using SyneVia.Core.Data;
using SyneVia.Core.Models;

namespace SyneVia.Core.Services;

public sealed class StorageService
{
    private readonly SettingsService _settings;
    private readonly IrisPaths _paths;
    private readonly Database _database;
    private readonly UserService _users;

    public StorageService(SettingsService settings, IrisPaths paths, Database database, UserService users)
    {
        _settings = settings;
        _paths = paths;
        _database = database;
        _users = users;
    }

    /// <summary>
    /// Never throws: every problem, including an invalid path string, ends up as IsValid false with
    /// an Error message on the returned object.
    /// </summary>
    public StorageValidation Validate(string directory)
    {
        var validation = new StorageValidation { Path = directory ?? string.Empty };
        try
        {
            if (string.IsNullOrWhiteSpace(directory))
                return Fail(validation, "Selecciona una carpeta.");
            // Relative paths are resolved against the process's current directory, and the
            // resolved path replaces the input in the result.
            var fullPath = System.IO.Path.GetFullPath(directory.Trim());
            validation.Path = fullPath;
            validation.Exists = Directory.Exists(fullPath);
            if (File.Exists(fullPath))
                return Fail(validation, "La ruta seleccionada es un archivo, no una carpeta.");
            var pathToInspect = fullPath;
            // The target need not exist yet, so the nearest existing ancestor is used for drive
            // and write checks; for a path where only its grandparent exists, the probe is written
            // into that grandparent.
            while (!Directory.Exists(pathToInspect))
            {
                var parent = System.IO.Path.GetDirectoryName(pathToInspect);
                if (string.IsNullOrWhiteSpace(parent) || parent == pathToInspect)
                    return Fail(validation, "No se puede acceder a la ruta seleccionada.");
                pathToInspect = parent;
            }
            try
            {
                // Drive figures are optional: if the drive cannot be queried they are simply left
                // unset and validation continues.
                var drive = new DriveInfo(System.IO.Path.GetPathRoot(pathToInspect)!);
                validation.FreeBytes = drive.AvailableFreeSpace;
                validation.TotalBytes = drive.TotalSize;
            }
            catch { }
            // A uniquely named probe file shows real write permission and is deleted right away.
            var probe = System.IO.Path.Combine(pathToInspect, $".iris-write-test-{Guid.NewGuid():N}.tmp");
            try
            {
                File.WriteAllText(probe, "iris");
                File.Delete(probe);
                validation.IsWritable = true;
            }
            catch (Exception exception)
            {
                return Fail(validation, "La carpeta no permite escritura: " + exception.Message);
            }
            // The system-attribute check applies only when the target folder already exists.
            if (validation.Exists && File.GetAttributes(fullPath).HasFlag(FileAttributes.System))
                return Fail(validation, "No se puede usar una carpeta del sistema.");
            validation.IsValid = true;
            return validation;
        }
        catch (Exception exception) { return Fail(validation, exception.Message); }
    }

    /// <summary>
    /// A folder counts as initialised only when both the storage marker file and the users
    /// subfolder are present.
    /// </summary>
    public bool IsStorageRootInitialized(string directory)
    {
        if (!Directory.Exists(directory)) return false;
        return File.Exists(System.IO.Path.Combine(directory, ".synevia.json"))
            && Directory.Exists(System.IO.Path.Combine(directory, "users"));
    }

    public StorageValidation Prepare(string directory)
    {
        var validation = Validate(directory);
        if (!validation.IsValid) return validation;
        try
        {
            // Creates any missing ancestors along with the folder itself.
            Directory.CreateDirectory(validation.Path);
            Directory.CreateDirectory(System.IO.Path.Combine(validation.Path, "users"));
            validation.Exists = true;
            validation.IsWritable = true;
            validation.IsValid = true;
            return validation;
        }
        catch (Exception exception) { return Fail(validation, exception.Message); }
    }

    /// <summary>
    /// Throws InvalidOperationException when Prepare fails. Paths are switched before settings are
    /// written, so a failure while setting or building the layout leaves the saved setting
    /// unchanged.
    /// </summary>
    public void ActivateStorage(string directory, bool createLayout = true)
    {
        var validation = Prepare(directory);
        if (!validation.IsValid) throw new InvalidOperationException(validation.Error ?? "La ubicacion no es valida.");
        _paths.SetStorageRoot(validation.Path);
        if (createLayout) _paths.EnsureStorageRoot();
        _settings.StorageRoot = validation.Path;
        _settings.Set(SettingsService.KeyInternalDataDirectory, _paths.DataDirectory);
    }

    public void ReloadStorageFromSettings()
    {
        var root = _settings.StorageRoot;
        // An empty saved root leaves the current IrisPaths state untouched.
        if (!string.IsNullOrWhiteSpace(root)) _paths.SetStorageRoot(root);
    }

    public StorageStats GetStats()
    {
        // Without an active storage root, a default StorageStats is returned and the database is
        // not queried.
        if (!_paths.HasStorage) return new StorageStats();
        var stats = new StorageStats { StorageRoot = _paths.StorageRoot };
        try
        {
            var drive = new DriveInfo(System.IO.Path.GetPathRoot(_paths.StorageRoot)!);
            stats.DriveName = drive.Name;
            stats.TotalBytes = drive.TotalSize;
            stats.FreeBytes = drive.AvailableFreeSpace;
        }
        catch { }
        stats.Users = _users.CountUsers();
        using var db = _database.Open();
        using var command = db.CreateCommand();
        // Total bytes and file count include rows marked deleted, while the per-category counts
        // exclude them and trash sums only their sizes. With no rows every COALESCE yields 0, so
        // exactly one row is returned.
        command.CommandText = """
SELECT COALESCE(SUM(size), 0) AS bytes,
       COUNT(*) AS files,
       COALESCE(SUM(CASE WHEN category = 'Photos' AND deleted_at IS NULL THEN 1 ELSE 0 END), 0) AS photos,
       COALESCE(SUM(CASE WHEN category = 'Videos' AND deleted_at IS NULL THEN 1 ELSE 0 END), 0) AS videos,
       COALESCE(SUM(CASE WHEN category = 'Documents' AND deleted_at IS NULL THEN 1 ELSE 0 END), 0) AS documents,
       COALESCE(SUM(CASE WHEN category = 'Audio' AND deleted_at IS NULL THEN 1 ELSE 0 END), 0) AS audio,
       COALESCE(SUM(CASE WHEN category = 'Archives' AND deleted_at IS NULL THEN 1 ELSE 0 END), 0) AS archives,
       COALESCE(SUM(CASE WHEN category = 'Other' AND deleted_at IS NULL THEN 1 ELSE 0 END), 0) AS others,
       COALESCE(SUM(CASE WHEN deleted_at IS NOT NULL THEN size ELSE 0 END), 0) AS trash
FROM files
""";
        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            stats.UsedByIrisBytes = reader.GetInt64(0);
            // Counts above the Int32 range would throw OverflowException here.
            stats.Files = Convert.ToInt32(reader.GetInt64(1));
            stats.Photos = Convert.ToInt32(reader.GetInt64(2));
            stats.Videos = Convert.ToInt32(reader.GetInt64(3));
            stats.Documents = Convert.ToInt32(reader.GetInt64(4));
            stats.Audio = Convert.ToInt32(reader.GetInt64(5));
            stats.Archives = Convert.ToInt32(reader.GetInt64(6));
            stats.Others = Convert.ToInt32(reader.GetInt64(7));
            stats.TrashBytes = reader.GetInt64(8);
        }
        return stats;
    }

    /// <summary>
    /// Walks all subfolders on a thread-pool thread, checking cancellation before each file; files
    /// whose length cannot be read are skipped, and a missing folder gives 0.
    /// </summary>
    public Task<long> CalculateDirectorySizeAsync(string directory, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        if (!Directory.Exists(directory)) return 0L;
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { total += new FileInfo(file).Length; } catch { }
        }
        return total;
    }, cancellationToken);

    public void EnsureUserDirectories(Guid userId) { _paths.EnsureUserDirectories(userId); }

    /// <summary>
    /// Modifies and returns the same object so callers can return it in one statement.
    /// </summary>
    private static StorageValidation Fail(StorageValidation validation, string message)
    {
        validation.IsValid = false;
        validation.Error = message;
        return validation;
    }
}
