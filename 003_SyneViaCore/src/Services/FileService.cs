/*
 * Manages each user's stored files on disk together with a SQLite catalog of file rows and a table
 * of trash entries. Folders exist only on disk and are merged into listings when read, while files
 * come from the catalog with paging, filters and sorting. Operations that change disk or catalog
 * take a lease from the write gate, resolve paths under the user's files root, change the disk
 * first and then bring the catalog, the library and music services and the activity log in line.
 * Uploads and copies reserve bytes in an in-memory per-user table guarded by a lock, re-check the
 * quota against the bytes actually written and release the reservation at the end. The trash keeps
 * each item in its own container and marks its rows deleted, with restore, purge and expiry, and a
 * reconcile pass indexes files found on disk and drops rows whose files vanished.
 */
using System.Security.Cryptography;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

/// <summary>
/// Quota reservations and the file lock live in this instance, so uploads and copies see each
/// other's reservations only when they run through the same FileService.
/// </summary>
public sealed class FileService
{
    private readonly Database _database;
    private readonly SettingsService _settings;
    private readonly IrisPaths _paths;
    private readonly ActivityService _activity;
    private readonly UserService _users;
    private readonly WriteGate _writeGate;
    /// <summary>
    /// Guards every check-then-update of _reservedBytes together with the used-bytes lookup, so two
    /// reservations made at once through this instance each count the other's bytes.
    /// </summary>
    private readonly object _quotaGate = new();
    /// <summary>
    /// Bytes held by in-flight uploads and copies, per user, added to catalog usage in every quota
    /// check; a user with nothing reserved has no key, because ReleaseQuota removes entries that
    /// fall to zero or below.
    /// </summary>
    private readonly Dictionary<Guid, long> _reservedBytes = new();
    /// <summary>
    /// Makes choosing a free file name and moving the file onto it a single step, so two uploads to
    /// the same name through this instance don't pick the same target.
    /// </summary>
    private readonly object _fileGate = new();

    public FileService(
        Database database, SettingsService settings, IrisPaths paths, ActivityService activity, UserService users,
        WriteGate? writeGate = null)
    {
        _database = database;
        _settings = settings;
        _paths = paths;
        _activity = activity;
        _users = users;
        // Without a gate from the caller a private one is created, which then only orders writes
        // made through this instance.
        _writeGate = writeGate ?? new WriteGate();
    }

    public Database Database => _database;
    public WriteGate WriteGate => _writeGate;

    /// <summary>
    /// The user's directories are created if needed before the root is returned, so callers can
    /// combine or enumerate paths under it straight away.
    /// </summary>
    public string GetUserFilesRoot(Guid userId)
    {
        _paths.EnsureUserDirectories(userId);
        return _paths.GetUserFilesRoot(userId);
    }

    /// <summary>
    /// Same as the files root: directories are ensured first, so trash moves can create their
    /// containers directly under the returned path.
    /// </summary>
    public string GetUserTrashRoot(Guid userId)
    {
        _paths.EnsureUserDirectories(userId);
        return _paths.GetUserTrashRoot(userId);
    }

    /// <summary>
    /// Returns one page of a folder, or, when a search text or category is given, one page of
    /// matching files from the user's whole catalog with the folder path ignored. Folder pages mix
    /// two sources: subfolders come from disk and are all included on every page, while files are
    /// direct-child catalog rows paged by skip and take.
    /// </summary>
    public Task<DirectoryListing> ListAsync(
        Guid userId, string? relativePath = null, FileCategory? category = null,
        string? search = null, int skip = 0, int take = 200, string sort = "name", bool descending = false,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var user = RequireUser(userId);
        var filesRoot = GetUserFilesRoot(user.Id);
        // A negative skip becomes 0 and take is forced into 1 to 500: take 0 becomes 1 and take
        // 1000 becomes 500.
        skip = Math.Max(0, skip);
        take = Math.Clamp(take, 1, 500);

        // Either filter switches to the catalog-wide search, so with a filter the folder is never
        // resolved and a missing folder raises nothing.
        if (!string.IsNullOrWhiteSpace(search) || category.HasValue)
        {
            return Task.FromResult(ListFiltered(user, category, search, skip, take, sort, descending));
        }

        var folder = PathGuard.NormalizeRelative(relativePath);
        var directory = PathGuard.ResolveUnder(filesRoot, folder);
        // A path that resolves but is not an existing folder fails here instead of giving an empty
        // page.
        if (!Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException("La carpeta no existe.");
        }

        var currentRelative = PathGuard.ToRelative(filesRoot, directory);
        // The root has an empty prefix and any other folder gets a trailing slash, so "docs"
        // matches "docs/a.txt" but not "docs2/a.txt".
        var prefix = currentRelative.Length == 0 ? string.Empty : currentRelative + "/";
        // The prefix is LIKE-escaped so underscores or percent signs in folder names only match
        // themselves.
        var pattern = EscapeLike(prefix) + "%";
        // Only these four fixed column names can reach the SQL text built below; any other sort
        // value sorts by name.
        var orderColumn = sort switch
        {
            "date" => "modified_at",
            "size" => "size",
            "type" => "category",
            _ => "name"
        };
        var direction = descending ? "DESC" : "ASC";

        using var connection = _database.Open();

        // recuento exacto de filas sueltas (solo nivel actual)
        using (var countCommand = connection.CreateCommand())
        {
            // The LIKE keeps rows in the folder's subtree and the instr test keeps only direct
            // children. SQLite's substr counts from 1, so start is the prefix length plus one: for
            // "docs/" start is 6, "docs/a.txt" leaves "a.txt" and is counted, while
            // "docs/sub/b.txt" leaves "sub/b.txt", which holds a slash, and is not.
            countCommand.CommandText =
                """
                SELECT COUNT(*) FROM files
                WHERE user_id = $userId AND deleted_at IS NULL
                  AND relative_path LIKE $pattern ESCAPE '\'
                  AND instr(substr(relative_path, $start), '/') = 0
                """;
            countCommand.Parameters.AddWithValue("$userId", user.Id.ToString());
            countCommand.Parameters.AddWithValue("$pattern", pattern);
            countCommand.Parameters.AddWithValue("$start", prefix.Length + 1);
            // This counts every direct-child file of the folder, not only those on the requested
            // page.
            var totalFiles = Convert.ToInt32(countCommand.ExecuteScalar());

            var result = new DirectoryListing { CurrentPath = currentRelative, Skip = skip, Take = take };

            // carpetas reales del disco al inicio de la lista
            foreach (var directoryPath in Directory.EnumerateDirectories(directory))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var directoryInfo = new DirectoryInfo(directoryPath);
                // Reparse points such as symbolic links, and the service's own ".iris-" folders,
                // are left out of the listing.
                if ((directoryInfo.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    directoryInfo.Name.StartsWith(".iris-", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Folders have no catalog row, so the entry is built from the directory itself
                // with size 0 and the fixed inode/directory type.
                result.Items.Add(new StorageItem
                {
                    Name = directoryInfo.Name,
                    RelativePath = PathGuard.ToRelative(filesRoot, directoryInfo.FullName),
                    IsDirectory = true,
                    Category = FileCategory.Other,
                    MimeType = "inode/directory",
                    ModifiedAt = new DateTimeOffset(directoryInfo.LastWriteTimeUtc, TimeSpan.Zero),
                    Size = 0
                });
            }

            using (var command = connection.CreateCommand())
            {
                // Same filter as the count, ordered by the chosen column and then by path and id,
                // so rows with equal sort values keep one order from page to page; LIMIT and
                // OFFSET apply only to files, which follow the folders already in the list.
                command.CommandText =
                    $"""
                    SELECT * FROM files
                    WHERE user_id = $userId AND deleted_at IS NULL
                      AND relative_path LIKE $pattern ESCAPE '\'
                      AND instr(substr(relative_path, $start), '/') = 0
                    ORDER BY {orderColumn} {direction}, relative_path {direction}, id
                    LIMIT $take OFFSET $skip
                    """;
                command.Parameters.AddWithValue("$userId", user.Id.ToString());
                command.Parameters.AddWithValue("$pattern", pattern);
                command.Parameters.AddWithValue("$start", prefix.Length + 1);
                command.Parameters.AddWithValue("$take", take);
                command.Parameters.AddWithValue("$skip", skip);

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    result.Items.Add(Map(reader));
                }
            }

            // The total adds the folders found on disk: with 3 folders and 120 files it is 123,
            // while each page shows all 3 folders plus at most take files.
            result.TotalCount = totalFiles + result.Items.Count(x => x.IsDirectory);
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Runs the same count-then-page pattern as the folder listing over all live rows of the user,
    /// with the category and name filters appended to one WHERE text that both queries share.
    /// </summary>
    private DirectoryListing ListFiltered(
        User user, FileCategory? category, string? search, int skip, int take, string sort, bool descending)
    {
        var orderColumn = sort switch
        {
            "date" => "modified_at",
            "size" => "size",
            "type" => "category",
            _ => "name"
        };
        var direction = descending ? "DESC" : "ASC";

        // ORDER BY siempre es estable; en empate se usa ruta y luego id.
        var where = "user_id = $userId AND deleted_at IS NULL";
        // Conditions are appended only for filters actually given, and AddFilterParameters binds
        // exactly those parameters using the same null and whitespace tests; the two must stay in
        // step or a query runs with an unbound parameter.
        if (category.HasValue)
        {
            where += " AND category = $category";
        }
        // The search matches anywhere in the file name, not in the folder path; SQLite's LIKE
        // ignores case for ASCII letters by default.
        if (!string.IsNullOrWhiteSpace(search))
        {
            where += " AND name LIKE $search ESCAPE '\\'";
        }

        using var connection = _database.Open();

        using (var countCommand = connection.CreateCommand())
        {
            // Count and page share the same WHERE text, so TotalCount describes exactly the set
            // being paged.
            countCommand.CommandText = "SELECT COUNT(*) FROM files WHERE " + where;
            AddFilterParameters(countCommand, user.Id, category, search);
            var totalCount = Convert.ToInt32(countCommand.ExecuteScalar());

            // CurrentPath is left unset because the results can come from any folder.
            var result = new DirectoryListing { Skip = skip, Take = take, TotalCount = totalCount };

            using var command = connection.CreateCommand();
            command.CommandText =
                $"""
                SELECT * FROM files
                WHERE {where}
                ORDER BY {orderColumn} {direction}, relative_path {direction}, id
                LIMIT $take OFFSET $skip
                """;
            AddFilterParameters(command, user.Id, category, search);
            command.Parameters.AddWithValue("$take", take);
            command.Parameters.AddWithValue("$skip", skip);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                result.Items.Add(Map(reader));
            }

            return result;
        }
    }

    /// <summary>
    /// Binds the user id always and the category and search only when the WHERE text uses them. The
    /// search is trimmed, LIKE-escaped and wrapped in percent signs: "  50%_off " becomes
    /// "%50\%\_off%".
    /// </summary>
    private static void AddFilterParameters(
        SqliteCommand command, Guid userId, FileCategory? category, string? search)
    {
        command.Parameters.AddWithValue("$userId", userId.ToString());
        if (category.HasValue)
        {
            command.Parameters.AddWithValue("$category", category.Value.ToString());
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            command.Parameters.AddWithValue("$search", "%" + EscapeLike(search.Trim()) + "%");
        }
    }

    /// <summary>
    /// Looks up one item in three steps: an existing folder on disk first, then a live catalog row,
    /// and last a file present only on disk, which is catalogued before being returned. An empty
    /// path, the root, gives null. A path that is none of these ends in the FileNotFoundException
    /// that FileInfo.Length raises for a missing file.
    /// </summary>
    public Task<StorageItem?> GetItemAsync(Guid userId, string relativePath)
    {
        var user = RequireUser(userId);
        var filesRoot = GetUserFilesRoot(user.Id);
        var normalized = PathGuard.NormalizeRelative(relativePath);
        if (normalized.Length == 0)
        {
            return Task.FromResult<StorageItem?>(null);
        }

        var path = PathGuard.ResolveUnder(filesRoot, normalized);
        // Folders are tested first because they never have catalog rows.
        if (Directory.Exists(path))
        {
            var directory = new DirectoryInfo(path);
            return Task.FromResult<StorageItem?>(new StorageItem
            {
                Name = directory.Name,
                RelativePath = normalized,
                IsDirectory = true,
                Category = FileCategory.Other,
                MimeType = "inode/directory",
                ModifiedAt = new DateTimeOffset(directory.LastWriteTimeUtc, TimeSpan.Zero)
            });
        }

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT * FROM files WHERE user_id = $userId AND relative_path = $path AND deleted_at IS NULL LIMIT 1";
        command.Parameters.AddWithValue("$userId", user.Id.ToString());
        command.Parameters.AddWithValue("$path", normalized);
        using var reader = command.ExecuteReader();
        if (reader.Read())
        {
            return Task.FromResult<StorageItem?>(Map(reader));
        }

        // si el archivo existe en disco pero no esta registrado, se indexa al vuelo
        var diskFile = new FileInfo(path);
        var item = new StorageItem
        {
            Name = diskFile.Name,
            RelativePath = normalized,
            Size = diskFile.Length,
            Category = FileClassifier.Classify(diskFile.Name),
            MimeType = FileClassifier.GetMimeType(diskFile.Name),
            ModifiedAt = new DateTimeOffset(diskFile.LastWriteTimeUtc, TimeSpan.Zero)
        };

        // The write lease is taken only when a row is actually inserted, not for plain lookups.
        using (_writeGate.BeginWrite("registrar un archivo detectado"))
        {
            // No hash is computed for files indexed this way, so the row's sha256 stays null; the
            // upsert keeps an existing hash when given null.
            InsertFileRecord(user.Id, item, hash: null);
        }
        return Task.FromResult<StorageItem?>(item);
    }

    /// <summary>
    /// Creates a folder on disk only; no catalog row is written because folder listings read
    /// subfolders from disk. The name is sanitized with "Nueva carpeta" as default and refused if
    /// any file or folder already has it.
    /// </summary>
    public Task<StorageItem> CreateFolderAsync(Guid userId, string parentRelative, string name, string? remote = null)
    {
        using var writeLease = _writeGate.BeginWrite("crear una carpeta");
        var user = RequireUser(userId);
        var filesRoot = GetUserFilesRoot(user.Id);
        var parentPath = PathGuard.ResolveUnder(filesRoot, PathGuard.NormalizeRelative(parentRelative));
        if (!Directory.Exists(parentPath))
        {
            throw new DirectoryNotFoundException("La carpeta contenedora no existe.");
        }

        var safeName = PathGuard.SanitizeFileName(name, "Nueva carpeta");
        var target = Path.Combine(parentPath, safeName);
        // The path is checked again because the sanitized name is joined only after the parent was
        // resolved.
        PathGuard.EnsureUnder(filesRoot, target);
        if (File.Exists(target) || Directory.Exists(target))
        {
            throw new StorageConflictException("Ya existe un archivo o carpeta con ese nombre.");
        }

        Directory.CreateDirectory(target);
        var relative = PathGuard.ToRelative(filesRoot, target);
        _activity.Log(user.Id, "folder.create", relative, remote);
        return Task.FromResult(new StorageItem
        {
            Name = safeName,
            RelativePath = relative,
            IsDirectory = true,
            Category = FileCategory.Other,
            MimeType = "inode/directory",
            ModifiedAt = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Renames an item within its own parent folder, then rewrites catalog paths, moves library and
    /// music references and logs the change; the root can't be renamed.
    /// </summary>
    public Task RenameAsync(Guid userId, string relativePath, string newName, string? remote = null)
    {
        using var writeLease = _writeGate.BeginWrite("renombrar un archivo o carpeta");
        var user = RequireUser(userId);
        var filesRoot = GetUserFilesRoot(user.Id);
        var normalized = PathGuard.NormalizeRelative(relativePath);
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("No se puede renombrar la raiz del almacenamiento.");
        }

        var source = PathGuard.ResolveUnder(filesRoot, normalized);
        var parent = Path.GetDirectoryName(source);
        if (parent is null)
        {
            throw new InvalidOperationException("Ruta no valida.");
        }

        var safeName = PathGuard.SanitizeFileName(newName, "Archivo");
        var target = Path.Combine(parent, safeName);
        PathGuard.EnsureUnder(filesRoot, target);
        // The comparison ignores case, so a change only in letter case, such as "a.txt" to
        // "A.txt", returns without doing anything.
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }
        // Files and folders share one namespace here: a name held by a folder blocks a file of
        // that name, and the reverse.
        if (File.Exists(target) || Directory.Exists(target))
        {
            throw new StorageConflictException("Ya existe un archivo o carpeta con ese nombre.");
        }

        // Whether the source is a folder decides both the move call and whether UpdatePathPrefix
        // also rewrites every path below it.
        var isDirectory = Directory.Exists(source);
        if (isDirectory)
        {
            Directory.Move(source, target);
        }
        else
        {
            File.Move(source, target);
        }

        var newRelative = PathGuard.ToRelative(filesRoot, target);
        // The catalog is touched only after the disk move succeeded, so a failed move leaves every
        // row on its old path.
        UpdatePathPrefix(user.Id, normalized, newRelative, isDirectory);
        MoveStoredPaths(user.Id, normalized, newRelative);
        _activity.Log(user.Id, "file.rename", $"{normalized} -> {newRelative}", remote);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Moves a file or folder into another existing folder under the same name, with the same
    /// disk-then-catalog order as RenameAsync.
    /// </summary>
    public Task MoveAsync(Guid userId, string relativePath, string destinationFolder, string? remote = null)
    {
        using var writeLease = _writeGate.BeginWrite("mover un archivo o carpeta");
        var user = RequireUser(userId);
        var filesRoot = GetUserFilesRoot(user.Id);
        var normalized = PathGuard.NormalizeRelative(relativePath);
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("No se puede mover la raiz del almacenamiento.");
        }

        var source = PathGuard.ResolveUnder(filesRoot, normalized);
        var destination = PathGuard.NormalizeRelative(destinationFolder);
        var destinationPath = PathGuard.ResolveUnder(filesRoot, destination);
        if (!Directory.Exists(destinationPath))
        {
            throw new DirectoryNotFoundException("La carpeta de destino no existe.");
        }

        var isDirectory = Directory.Exists(source);
        if (isDirectory)
        {
            // Both paths get a trailing separator before the prefix test, so a sibling with a
            // longer name is not taken for a child: for source "root/docs", destination
            // "root/docs2" becomes "root/docs2/", which doesn't start with "root/docs/". The test
            // rejects the folder itself and any folder inside it as destination.
            var sourceRoot = source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var destinationFull = Path.GetFullPath(destinationPath).TrimEnd(Path.DirectorySeparatorChar) +
                                  Path.DirectorySeparatorChar;
            if (destinationFull.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(source.TrimEnd(Path.DirectorySeparatorChar), destinationPath.TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("No se puede mover una carpeta dentro de si misma.");
            }
        }

        // Moving an item into the folder that already holds it lands on its own path and is
        // reported as a conflict.
        var targetPath = Path.Combine(destinationPath, Path.GetFileName(source));
        PathGuard.EnsureUnder(filesRoot, targetPath);
        if (File.Exists(targetPath) || Directory.Exists(targetPath))
        {
            throw new StorageConflictException("Ya existe un elemento con ese nombre en el destino.");
        }

        if (isDirectory)
        {
            Directory.Move(source, targetPath);
        }
        else
        {
            File.Move(source, targetPath);
        }

        var newRelative = PathGuard.ToRelative(filesRoot, targetPath);
        UpdatePathPrefix(user.Id, normalized, newRelative, isDirectory);
        MoveStoredPaths(user.Id, normalized, newRelative);
        _activity.Log(user.Id, "file.move", $"{normalized} -> {newRelative}", remote);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies a file or a whole folder tree into an existing folder under the same name. The total
    /// size is reserved against the quota before any byte is written, each file is hashed while
    /// copied, and all new catalog rows are inserted in one transaction at the end. Any failure
    /// removes the partial copy and its rows, and the reservation is released in every case.
    /// </summary>
    public async Task<StorageItem> CopyAsync(
        Guid userId, string relativePath, string destinationFolder, string? remote = null,
        CancellationToken cancellationToken = default)
    {
        using var writeLease = _writeGate.BeginWrite("copiar un archivo o carpeta");
        var user = RequireUser(userId);
        var filesRoot = GetUserFilesRoot(user.Id);
        var normalized = PathGuard.NormalizeRelative(relativePath);
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("No se puede copiar la raiz del almacenamiento.");
        }

        var source = PathGuard.ResolveUnder(filesRoot, normalized);
        var destinationRelative = PathGuard.NormalizeRelative(destinationFolder);
        var destinationPath = PathGuard.ResolveUnder(filesRoot, destinationRelative);
        if (!Directory.Exists(destinationPath))
        {
            throw new DirectoryNotFoundException("La carpeta de destino no existe.");
        }

        var isDirectory = Directory.Exists(source);
        // Same containment check as in MoveAsync, applied only to folders.
        if (isDirectory)
        {
            var sourceRoot = source.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var destinationFull = Path.GetFullPath(destinationPath).TrimEnd(Path.DirectorySeparatorChar) +
                                  Path.DirectorySeparatorChar;
            if (destinationFull.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(source.TrimEnd(Path.DirectorySeparatorChar), destinationPath.TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("No se puede copiar una carpeta dentro de si misma.");
            }
        }

        var destinationName = Path.GetFileName(source);
        var destination = Path.Combine(destinationPath, destinationName);
        PathGuard.EnsureUnder(filesRoot, destination);
        // Copies never overwrite or pick a new name: an existing name at the destination stops the
        // copy before any quota is reserved.
        if (File.Exists(destination) || Directory.Exists(destination))
        {
            throw new StorageConflictException("Ya existe un elemento con ese nombre en el destino.");
        }

        long totalBytes;
        List<(string SourcePath, string RelativeDestination)> files;
        List<string> directories;
        // A folder is walked up front so the byte total, the file list and the folder list are all
        // known before reserving.
        if (isDirectory)
        {
            (totalBytes, files, directories) = EnumerateCopyTree(source, cancellationToken);
        }
        else
        {
            totalBytes = new FileInfo(source).Length;
            files = [(source, destinationName)];
            directories = [];
        }
        // Reserving can throw QuotaExceededException or UploadSuspendedException; it happens
        // before the try, so nothing on disk needs undoing then.
        var reservation = ReserveQuota(user.Id, totalBytes);
        var destinationRelativePath = PathGuard.ToRelative(filesRoot, destination);
        try
        {
            if (isDirectory)
            {
                // Folder entries use "/" and are turned into the platform separator; parents come
                // before their children in the list.
                Directory.CreateDirectory(destination);
                foreach (var relativeDirectory in directories)
                {
                    Directory.CreateDirectory(Path.Combine(destination,
                        relativeDirectory.Replace('/', Path.DirectorySeparatorChar)));
                }
            }

            var records = new List<(StorageItem Item, string Sha256, FileOrigin? Origin)>(files.Count);
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var targetFile = isDirectory
                    ? Path.Combine(destination, file.RelativeDestination.Replace('/', Path.DirectorySeparatorChar))
                    : destination;
                // The target is opened with CreateNew inside CopyAndHashAsync, so an existing file
                // makes the copy fail with an IOException rather than be overwritten.
                var hash = await CopyAndHashAsync(file.SourcePath, targetFile, cancellationToken)
                    .ConfigureAwait(false);
                var info = new FileInfo(targetFile);
                // The origin records where the copy came from: copying folder "docs" that holds
                // "a/b.txt" gives "docs/a/b.txt".
                var origin = isDirectory ? normalized + "/" + file.RelativeDestination : normalized;
                records.Add((new StorageItem
                {
                    Name = info.Name,
                    RelativePath = PathGuard.ToRelative(filesRoot, targetFile),
                    Size = info.Length,
                    Category = FileClassifier.Classify(info.Name),
                    MimeType = FileClassifier.GetMimeType(info.Name),
                    Sha256 = hash,
                    ModifiedAt = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)
                }, hash, new FileOrigin { Source = "copy", OriginalPath = origin }));
            }

            // Re-checks the reserved total against current usage and other reservations of the
            // user now that the bytes are on disk; the caller's reservation then equals that
            // total.
            EnsureQuotaAfter(user.Id, totalBytes, ref reservation);
            InsertFileRecords(user.Id, records);
            _activity.Log(user.Id, "file.copy", $"{normalized} -> {destinationRelativePath}", remote);
            // The result is read back through GetItemAsync, which for a folder copy returns the
            // folder built from disk.
            return await GetItemAsync(user.Id, destinationRelativePath).ConfigureAwait(false) ??
                   throw new FileNotFoundException("No se encontro el elemento copiado.");
        }
        catch
        {
            // Cleanup is best effort: a failed delete is ignored so the original exception still
            // surfaces.
            try
            {
                if (isDirectory)
                {
                    if (Directory.Exists(destination)) Directory.Delete(destination, true);
                }
                else if (File.Exists(destination)) File.Delete(destination);
            }
            catch
            {
            }
            // Rows are removed by the destination path, which covers any inserted before the
            // failure.
            DeleteFileRecords(user.Id, destinationRelativePath, isDirectory);
            throw;
        }
        finally
        {
            // reservation holds what EnsureQuotaAfter last set, or the first reservation if it
            // never ran, so exactly the bytes still held by this call are released.
            ReleaseQuota(user.Id, reservation);
        }
    }

    /// <summary>
    /// Walks a folder depth-first with an explicit stack, collecting each file with its
    /// "/"-separated path relative to the folder, each subfolder path, and the summed file length.
    /// For a folder holding "x.txt" and "sub/y.txt", files gets "x.txt" and "sub/y.txt",
    /// directories gets "sub". Any reparse point anywhere in the tree aborts the copy before
    /// anything is written.
    /// </summary>
    private static (long TotalBytes, List<(string SourcePath, string RelativeDestination)> Files, List<string> Directories)
        EnumerateCopyTree(string source, CancellationToken cancellationToken)
    {
        var files = new List<(string SourcePath, string RelativeDestination)>();
        var directories = new List<string>();
        var stack = new Stack<(string Path, string Relative)>();
        stack.Push((source, string.Empty));
        long total = 0;

        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (path, relative) = stack.Pop();
            foreach (var entry in Directory.EnumerateFileSystemEntries(path))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException(
                        "No se pueden copiar enlaces simbolicos ni puntos de reanalisis.");
                }

                var name = Path.GetFileName(entry);
                var next = relative.Length == 0 ? name : relative + "/" + name;
                // A folder is recorded when first seen, before its own contents are popped, which
                // keeps every parent ahead of its children in the list.
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    directories.Add(next);
                    stack.Push((entry, next));
                    continue;
                }

                total += new FileInfo(entry).Length;
                files.Add((entry, next));
            }
        }
        return (total, files, directories);
    }

    /// <summary>
    /// Streams the source into a new file in 1 MiB chunks, feeding the same bytes to an incremental
    /// SHA-256, and returns the digest as 64 lowercase hex characters. The output is opened with
    /// CreateNew and no sharing, so an existing target makes it throw and no one else can open the
    /// file while it is being written.
    /// </summary>
    private static async Task<string> CopyAndHashAsync(
        string sourcePath, string destinationPath, CancellationToken cancellationToken)
    {
        const int BufferSize = 1024 * 1024;
        await using var input = new FileStream(
            sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await using var output = new FileStream(
            destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[BufferSize];
        int read;
        while ((read = await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            hasher.AppendData(buffer, 0, read);
        }
        // Flushing before returning makes write errors surface here, inside the caller's try
        // block.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// Rewrites catalog paths after a rename or move, in one transaction. For a file only the row
    /// with the exact old path changes; for a folder that row and every row below it are read first
    /// and then updated one by one. Example: old "docs", new "archive/docs", row "docs/a/b.txt"
    /// becomes "archive/docs/a/b.txt" with name "b.txt".
    /// </summary>
    private void UpdatePathPrefix(Guid userId, string oldRelative, string newRelative, bool isDirectory)
    {
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        var rows = new List<(string Id, string OldPath)>();
        using (var read = connection.CreateCommand())
        {
            read.Transaction = transaction;
            read.CommandText = isDirectory
                ? "SELECT id, relative_path FROM files WHERE user_id = $userId AND deleted_at IS NULL AND (relative_path = $old OR relative_path LIKE $pattern ESCAPE '\\')"
                : "SELECT id, relative_path FROM files WHERE user_id = $userId AND deleted_at IS NULL AND relative_path = $old";
            read.Parameters.AddWithValue("$userId", userId.ToString());
            read.Parameters.AddWithValue("$old", oldRelative);
            if (isDirectory)
            {
                // The old path is LIKE-escaped before "/%" is added, so a folder name containing
                // "_" or "%" only matches itself.
                read.Parameters.AddWithValue("$pattern", EscapeLike(oldRelative) + "/%");
            }
            using var reader = read.ExecuteReader();
            while (reader.Read())
            {
                rows.Add((reader.GetString(0), reader.GetString(1)));
            }
        }

        foreach (var (id, oldPath) in rows)
        {
            // The StartsWith test mirrors the LIKE match; the exact row, and a file's row, simply
            // take the new path.
            var updated = isDirectory && oldPath.StartsWith(oldRelative + "/", StringComparison.OrdinalIgnoreCase)
                ? newRelative + oldPath[oldRelative.Length..]
                : newRelative;
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "UPDATE files SET relative_path = $path, name = $name, modified_at = $now WHERE id = $id";
            command.Parameters.AddWithValue("$path", updated);
            command.Parameters.AddWithValue("$name", Path.GetFileName(updated));
            // modified_at records the time of the rename or move, not the file's time on disk.
            command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.Fmt());
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
        }

        // All updates commit together; an exception before this point disposes the transaction
        // uncommitted and every path stays as it was.
        transaction.Commit();
    }

    /// <summary>
    /// Moves an item into its own container folder under the trash root, then in one transaction
    /// adds a trash_items row and marks the item's catalog rows deleted, copying relative_path into
    /// original_path. The rows keep their relative_path, which is how restore and purge find them
    /// again through the entry's original path.
    /// </summary>
    public Task<TrashItem> MoveToTrashAsync(Guid userId, string relativePath, string? remote = null)
    {
        using var writeLease = _writeGate.BeginWrite("mover un elemento a la papelera");
        var user = RequireUser(userId);
        var filesRoot = GetUserFilesRoot(user.Id);
        var trashRoot = GetUserTrashRoot(user.Id);

        var normalized = PathGuard.NormalizeRelative(relativePath);
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException("No se puede eliminar la raiz del almacenamiento.");
        }

        var source = PathGuard.ResolveUnder(filesRoot, normalized);
        var isDirectory = Directory.Exists(source);
        var name = Path.GetFileName(source);
        // The container name is the UTC time to milliseconds, an underscore and part of a new
        // GUID: "yyyyMMdd_HHmmss_fff" is 19 characters, the underscore makes 20, and the
        // 40-character cut keeps 20 of the 32 hex digits.
        var containerName = $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}"[..40];
        var containerPath = Path.Combine(trashRoot, containerName);
        Directory.CreateDirectory(containerPath);
        var destination = Path.Combine(containerPath, name);
        // Size is measured before the move, while the item is still at its source path.
        var size = isDirectory ? GetDirectorySize(source) : new FileInfo(source).Length;

        if (isDirectory)
        {
            Directory.Move(source, destination);
        }
        else
        {
            File.Move(source, destination);
        }

        var now = DateTimeOffset.UtcNow;
        var retention = _settings.TrashRetentionDays;
        // A retention of zero or less sets expiry 100 years ahead; otherwise, with 30 days, an
        // item trashed now expires 30 days later.
        var expires = retention <= 0 ? now.AddYears(100) : now.AddDays(retention);
        var trashItem = new TrashItem
        {
            Id = Guid.NewGuid(),
            Name = name,
            OriginalPath = normalized,
            TrashPath = containerName + "/" + name,
            IsDirectory = isDirectory,
            Size = size,
            DeletedAt = now,
            ExpiresAt = expires
        };

        // The item is already in the trash on disk, so a failed catalog write moves it back and
        // deletes the container before rethrowing.
        try
        {
            using (var connection = _database.Open())
            using (var transaction = connection.BeginTransaction())
            {
                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText =
                        """
                        INSERT INTO trash_items(id, user_id, name, original_path, trash_path, is_directory, size, deleted_at, expires_at)
                        VALUES ($id, $userId, $name, $original, $trashPath, $isDir, $size, $deletedAt, $expires)
                        """;
                    command.Parameters.AddWithValue("$id", trashItem.Id.ToString());
                    command.Parameters.AddWithValue("$userId", user.Id.ToString());
                    command.Parameters.AddWithValue("$name", name);
                    command.Parameters.AddWithValue("$original", normalized);
                    command.Parameters.AddWithValue("$trashPath", trashItem.TrashPath);
                    command.Parameters.AddWithValue("$isDir", isDirectory ? 1 : 0);
                    command.Parameters.AddWithValue("$size", size);
                    command.Parameters.AddWithValue("$deletedAt", now.Fmt());
                    command.Parameters.AddWithValue("$expires", expires.Fmt());
                    command.ExecuteNonQuery();
                }

                using (var command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = isDirectory
                        ? """
                          UPDATE files SET deleted_at = $now, original_path = relative_path
                          WHERE user_id = $userId AND deleted_at IS NULL
                            AND (relative_path = $path OR relative_path LIKE $pattern ESCAPE '\')
                          """
                        : """
                          UPDATE files SET deleted_at = $now, original_path = relative_path
                          WHERE user_id = $userId AND relative_path = $path AND deleted_at IS NULL
                          """;
                    command.Parameters.AddWithValue("$now", now.Fmt());
                    command.Parameters.AddWithValue("$userId", user.Id.ToString());
                    command.Parameters.AddWithValue("$path", normalized);
                    if (isDirectory)
                    {
                        command.Parameters.AddWithValue("$pattern", EscapeLike(normalized) + "/%");
                    }
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
        catch
        {
            try
            {
                // Undo is best effort; if moving back fails, the original error is still rethrown.
                if (isDirectory) Directory.Move(destination, source);
                else File.Move(destination, source);
                Directory.Delete(containerPath, true);
            }
            catch { /* mejor esfuerzo */ }
            throw;
        }
        _activity.Log(user.Id, "file.trash", normalized, remote);
        // Removing library references runs after the trash is committed and only logs a failure,
        // so the trash operation still succeeds.
        try
        {
            new LibraryService(_database, this, _activity)
                .RemovePaths(user.Id, normalized);
        }
        catch (Exception ex)
        {
            _activity.Log(user.Id, "favorite.remove_failed", ex.Message);
        }
        return Task.FromResult(trashItem);
    }

    /// <summary>
    /// Returns every trash entry of the user, newest deletion first; restore and purge look entries
    /// up by id in this list, so an id belonging to another user is not found.
    /// </summary>
    public List<TrashItem> GetTrash(Guid userId)
    {
        var user = RequireUser(userId);
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM trash_items WHERE user_id = $userId ORDER BY deleted_at DESC";
        command.Parameters.AddWithValue("$userId", user.Id.ToString());
        using var reader = command.ExecuteReader();
        var items = new List<TrashItem>();
        while (reader.Read())
        {
            items.Add(new TrashItem
            {
                Id = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
                Name = reader.GetString(reader.GetOrdinal("name")),
                OriginalPath = reader.GetString(reader.GetOrdinal("original_path")),
                TrashPath = reader.GetString(reader.GetOrdinal("trash_path")),
                IsDirectory = reader.GetBool("is_directory"),
                Size = reader.GetInt64("size"),
                DeletedAt = reader.GetDateTimeOffset("deleted_at"),
                ExpiresAt = reader.GetDateTimeOffset("expires_at")
            });
        }
        return items;
    }

    /// <summary>
    /// Moves a trashed item back to its original path, creating missing parent folders, then in one
    /// transaction clears the deleted mark on its catalog rows and deletes the trash entry.
    /// Anything now occupying the original path blocks the restore instead of being overwritten.
    /// </summary>
    public Task RestoreTrashAsync(Guid userId, Guid trashItemId, string? remote = null)
    {
        using var writeLease = _writeGate.BeginWrite("restaurar un elemento de la papelera");
        var user = RequireUser(userId);
        var filesRoot = GetUserFilesRoot(user.Id);
        var trashRoot = GetUserTrashRoot(user.Id);
        var items = GetTrash(user.Id);
        var item = items.FirstOrDefault(x => x.Id == trashItemId)
                   ?? throw new InvalidOperationException("El elemento de la papelera no existe.");

        var source = PathGuard.ResolveUnder(trashRoot, item.TrashPath);
        var target = PathGuard.ResolveUnder(filesRoot, item.OriginalPath, allowRoot: false);
        // Parent folders are created before the conflict test, so a refused restore can still
        // leave newly created empty parents.
        Directory.CreateDirectory(Path.GetDirectoryName(target)
                                  ?? throw new InvalidOperationException("Ruta de destino no valida."));
        if (File.Exists(target) || Directory.Exists(target))
        {
            throw new StorageConflictException(
                "Ya existe un elemento en la ubicacion original. Renombralo o muevelo antes de restaurar.");
        }

        if (item.IsDirectory)
        {
            Directory.Move(source, target);
        }
        else
        {
            File.Move(source, target);
        }

        // The catalog changes only after the disk move succeeded; rows are matched by the original
        // path because trashing never changed relative_path.
        using (var connection = _database.Open())
        using (var transaction = connection.BeginTransaction())
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = item.IsDirectory
                    ? """
                      UPDATE files SET deleted_at = NULL, original_path = NULL
                      WHERE user_id = $userId AND (relative_path = $path OR relative_path LIKE $pattern ESCAPE '\')
                      """
                    : """
                      UPDATE files SET deleted_at = NULL, original_path = NULL
                      WHERE user_id = $userId AND relative_path = $path
                      """;
                command.Parameters.AddWithValue("$userId", user.Id.ToString());
                command.Parameters.AddWithValue("$path", item.OriginalPath);
                if (item.IsDirectory)
                {
                    command.Parameters.AddWithValue("$pattern", EscapeLike(item.OriginalPath) + "/%");
                }
                command.ExecuteNonQuery();
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM trash_items WHERE id = $id";
                command.Parameters.AddWithValue("$id", item.Id.ToString());
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        // An emptied container folder is removed, with any error swallowed.
        CleanupEmptyTrashContainer(trashRoot, item.TrashPath);
        // After a folder restore the user's whole catalog is reconciled with disk, which
        // catalogues files in the restored tree that have no live row.
        if (item.IsDirectory)
        {
            ReconcileUserAsync(user.Id).GetAwaiter().GetResult();
        }
        _activity.Log(user.Id, "trash.restore", item.OriginalPath, remote);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Deletes a trash entry for good: the item goes from disk first, then its deleted catalog rows
    /// and its trash_items row are removed in one transaction, and the emptied container is removed
    /// last.
    /// </summary>
    public Task PurgeTrashAsync(Guid userId, Guid trashItemId, string? remote = null)
    {
        using var writeLease = _writeGate.BeginWrite("vaciar un elemento de la papelera");
        var user = RequireUser(userId);
        var trashRoot = GetUserTrashRoot(user.Id);
        var item = GetTrash(user.Id).FirstOrDefault(x => x.Id == trashItemId)
                   ?? throw new InvalidOperationException("El elemento de la papelera no existe.");

        var target = PathGuard.ResolveUnder(trashRoot, item.TrashPath, allowRoot: false);
        // An item already gone from disk is not an error; the catalog is still cleaned, so a purge
        // also clears entries whose files are missing.
        if (Directory.Exists(target))
        {
            Directory.Delete(target, true);
        }
        else if (File.Exists(target))
        {
            File.Delete(target);
        }

        using (var connection = _database.Open())
        using (var transaction = connection.BeginTransaction())
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // Only rows still marked deleted are removed, so a live file created since at the
                // same path keeps its row.
                command.CommandText = item.IsDirectory
                    ? """
                      DELETE FROM files
                      WHERE user_id = $userId AND deleted_at IS NOT NULL
                        AND (relative_path = $path OR relative_path LIKE $pattern ESCAPE '\')
                      """
                    : """
                      DELETE FROM files
                      WHERE user_id = $userId AND relative_path = $path AND deleted_at IS NOT NULL
                      """;
                command.Parameters.AddWithValue("$userId", user.Id.ToString());
                command.Parameters.AddWithValue("$path", item.OriginalPath);
                if (item.IsDirectory)
                {
                    command.Parameters.AddWithValue("$pattern", EscapeLike(item.OriginalPath) + "/%");
                }
                command.ExecuteNonQuery();
            }
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM trash_items WHERE id = $id";
                command.Parameters.AddWithValue("$id", item.Id.ToString());
                command.ExecuteNonQuery();
            }
            transaction.Commit();
        }

        CleanupEmptyTrashContainer(trashRoot, item.TrashPath);
        _activity.Log(user.Id, "trash.purge", item.OriginalPath, remote);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Purges each entry listed at the start, one at a time, and returns how many were listed; an
    /// exception stops the loop with earlier entries already purged.
    /// </summary>
    public async Task<int> EmptyTrashAsync(Guid userId, string? remote = null)
    {
        using var writeLease = _writeGate.BeginWrite("vaciar la papelera");
        var items = GetTrash(userId);
        foreach (var item in items)
        {
            await PurgeTrashAsync(userId, item.Id, remote).ConfigureAwait(false);
        }
        return items.Count;
    }

    /// <summary>
    /// Purges entries whose expiry is now or earlier, logging each as done by "sistema", and
    /// returns how many were due.
    /// </summary>
    public async Task<int> PurgeExpiredTrashAsync(Guid userId)
    {
        using var writeLease = _writeGate.BeginWrite("purgar la papelera vencida");
        var now = DateTimeOffset.UtcNow;
        var expired = GetTrash(userId).Where(x => x.ExpiresAt <= now).ToList();
        foreach (var item in expired)
        {
            await PurgeTrashAsync(userId, item.Id, "sistema").ConfigureAwait(false);
        }
        return expired.Count;
    }

    /// <summary>
    /// Opens a local file for shared reading and passes the stream, its length and a local-file
    /// origin to UploadStreamAsync; a missing source fails before any quota is reserved.
    /// </summary>
    public async Task<StorageItem> UploadAsync(
        Guid userId, string sourcePath, string targetFolder, IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        using var writeLease = _writeGate.BeginWrite("subir un archivo");
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("No se encontro el archivo de origen.", sourcePath);
        }
        await using var source = new FileStream(
            sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            1024 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return await UploadStreamAsync(
            userId, source, Path.GetFileName(sourcePath), source.Length, targetFolder, progress,
            cancellationToken, FileOrigin.FromLocalFile(sourcePath)).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores a stream as a new file in the target folder, or in the category's default folder when
    /// none is given. The declared length is reserved first, the bytes go to a hidden
    /// ".iris-upload-" temporary file in that folder while being hashed, the quota is checked again
    /// against the bytes actually written, and the file is moved to a free name and catalogued.
    /// </summary>
    public async Task<StorageItem> UploadStreamAsync(
        Guid userId, Stream source, string fileName, long length, string targetFolder,
        IProgress<long>? progress = null, CancellationToken cancellationToken = default,
        FileOrigin? origin = null)
    {
        using var writeLease = _writeGate.BeginWrite("subir un archivo");
        var user = RequireUser(userId);
        if (user.UploadSuspended)
        {
            throw new UploadSuspendedException(
                "Las subidas de esta cuenta están suspendidas temporalmente por un administrador.");
        }

        const int BufferSize = 1024 * 1024;
        // Category comes from the name as received, before sanitizing; the sanitized name,
        // "Archivo" by default, is used for the stored file and its MIME type.
        var category = FileClassifier.Classify(fileName);
        var safeName = PathGuard.SanitizeFileName(fileName, "Archivo");
        var filesRoot = GetUserFilesRoot(user.Id);
        var folder = PathGuard.NormalizeRelative(targetFolder);
        if (folder.Length == 0)
        {
            folder = FileClassifier.GetCategoryFolder(category);
        }
        var directory = PathGuard.ResolveUnder(filesRoot, folder, allowRoot: false);
        Directory.CreateDirectory(directory);
        directory = PathGuard.ResolveUnder(filesRoot, folder, allowRoot: true);
        // A negative length is reserved as 0, and a length of 0 reserves nothing up front, leaving
        // the whole check to EnsureQuotaAfter.
        var reserved = ReserveQuota(user.Id, Math.Max(0, length));
        // The ".iris-" prefix keeps the temporary file out of folder listings and out of
        // reconciliation while it is written.
        var temporaryPath = Path.Combine(directory, $".iris-upload-{Guid.NewGuid():N}.tmp");
        string? finalPath = null;
        try
        {
            var written = 0L;
            string hash;
            await using (var target = new FileStream(
                             temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize,
                             FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[BufferSize];
                int read;
                while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                           .ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    hasher.AppendData(buffer, 0, read);
                    written += read;
                    // Progress reports the running total of bytes written, not the size of each
                    // chunk.
                    progress?.Report(written);
                }
                await target.FlushAsync(cancellationToken).ConfigureAwait(false);
                hash = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
            }

            // A known length must match exactly: a 1000-byte declaration with 999 bytes read
            // fails. A length of 0 or less accepts any size.
            if (length > 0 && written != length)
            {
                throw new IOException("La transferencia se interrumpio antes de completarse.");
            }

            // The quota is checked before the file becomes visible, so a rejected upload leaves
            // only the temporary file, which the catch deletes.
            EnsureQuotaAfter(user.Id, written, ref reserved);
            // A name already taken gets a numbered variant from GetUniquePath, picked and used
            // under the file lock.
            lock (_fileGate)
            {
                finalPath = GetUniquePath(directory, safeName);
                File.Move(temporaryPath, finalPath);
            }
            var info = new FileInfo(finalPath);
            var item = new StorageItem
            {
                Name = info.Name,
                RelativePath = PathGuard.ToRelative(filesRoot, finalPath),
                Size = info.Length,
                Category = category,
                MimeType = FileClassifier.GetMimeType(safeName),
                Sha256 = hash,
                ModifiedAt = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)
            };
            // The row is written after the move; if that fails, the catch deletes the moved file
            // as well.
            InsertFileRecord(user.Id, item, item.Sha256, origin);
            _activity.Log(user.Id, "file.upload", $"{item.RelativePath} ({item.Size} bytes)");
            return item;
        }
        catch
        {
            if (File.Exists(temporaryPath)) { try { File.Delete(temporaryPath); } catch { } }
            if (finalPath is not null && File.Exists(finalPath)) { try { File.Delete(finalPath); } catch { } }
            throw;
        }
        finally
        {
            // Releases what is reserved at this point: the declared length if the upload failed
            // early, or the written size after EnsureQuotaAfter.
            ReleaseQuota(user.Id, reserved);
        }
    }

    /// <summary>
    /// These expose reservations to callers that upload in separate steps: reserve, then
    /// PublishUpload, then release the returned amount, since PublishUpload never changes
    /// _reservedBytes itself.
    /// </summary>
    public long ReserveUploadQuota(Guid userId, long bytes) => ReserveQuota(userId, Math.Max(0, bytes));
    public void ReleaseUploadQuota(Guid userId, long bytes) => ReleaseQuota(userId, bytes);

    /// <summary>
    /// Checks under the quota lock that the user is not suspended and that catalog usage plus all
    /// bytes reserved for the user still fit the quota. The caller's own reservation is part of
    /// that reserved total, so the check passes when that reservation still fits beside stored data
    /// and the other reservations.
    /// </summary>
    public void EnsureUploadCanPublish(Guid userId, long reservedBytes)
    {
        if (RequireUser(userId).UploadSuspended)
        {
            throw new UploadSuspendedException(
                "Las subidas de esta cuenta estan suspendidas temporalmente por un administrador.");
        }
        // Suspension is read again inside the lock from a fresh user record, after the quick check
        // outside it.
        lock (_quotaGate)
        {
            var user = _users.GetById(userId) ??
                       throw new InvalidOperationException("El usuario no existe o fue eliminado.");
            if (user.UploadSuspended)
            {
                throw new UploadSuspendedException(
                    "Las subidas de esta cuenta estan suspendidas temporalmente por un administrador.");
            }
            var used = _users.GetUsedBytes(userId);
            var reserved = _reservedBytes.GetValueOrDefault(userId);
            // Unlimited users skip the size test but not the suspension test.
            if (!user.Unlimited && used + reserved > user.QuotaBytes)
            {
                throw new QuotaExceededException(
                    "La cuota del usuario ya no permite publicar esta transferencia.");
            }
        }
    }

    /// <summary>
    /// Moves an already written temporary file into the user's storage and catalogs it. The
    /// temporary file must exist with exactly the expected length, suspension and quota are checked
    /// again, and the conflict policy decides the name: "fail", in any letter case, refuses an
    /// existing name, and any other value takes a numbered free name.
    /// </summary>
    public StorageItem PublishUpload(
        Guid userId, string tempPath, string fileName, long length, string targetFolder,
        string? sha256, string conflictPolicy, string? remote = null, FileOrigin? origin = null)
    {
        using var writeLease = _writeGate.BeginWrite("publicar una subida");
        var user = RequireUser(userId);
        if (user.UploadSuspended)
        {
            throw new UploadSuspendedException(
                "Las subidas de esta cuenta estan suspendidas temporalmente por un administrador.");
        }
        var category = FileClassifier.Classify(fileName);
        // Unlike UploadStreamAsync, the name goes through ValidateFileName instead of being
        // sanitized with a default.
        var safeName = PathGuard.ValidateFileName(fileName);
        var filesRoot = GetUserFilesRoot(user.Id);
        var folder = PathGuard.NormalizeRelative(targetFolder);
        if (folder.Length == 0)
        {
            folder = FileClassifier.GetCategoryFolder(category);
        }
        var directory = PathGuard.ResolveUnder(filesRoot, folder, allowRoot: false);
        Directory.CreateDirectory(directory);
        directory = PathGuard.ResolveUnder(filesRoot, folder, allowRoot: true);
        if (!File.Exists(tempPath))
        {
            throw new FileNotFoundException("El temporal de la subida ya no existe.", tempPath);
        }
        // A length mismatch stops publication before the quota check and before anything moves.
        if (new FileInfo(tempPath).Length != length)
        {
            throw new IOException("El tamano del temporal no coincide con el esperado.");
        }

        EnsureUploadCanPublish(user.Id, length);

        var failIfExists = string.Equals(conflictPolicy, "fail", StringComparison.OrdinalIgnoreCase);
        string finalPath;
        lock (_fileGate)
        {
            if (failIfExists)
            {
                finalPath = Path.Combine(directory, safeName);
                PathGuard.EnsureUnder(filesRoot, finalPath);
                if (File.Exists(finalPath) || Directory.Exists(finalPath))
                {
                    throw new StorageConflictException("Ya existe un archivo o carpeta con ese nombre.");
                }
            }
            else
            {
                finalPath = GetUniquePath(directory, safeName);
            }
            // The move happens inside the lock, so the existence test or name choice and the move
            // form one step for callers in this instance.
            File.Move(tempPath, finalPath);
        }

        try
        {
            var info = new FileInfo(finalPath);
            // Size comes from the moved file on disk; the hash is stored as the caller passed it,
            // possibly null, and is not computed here.
            var item = new StorageItem
            {
                Name = info.Name,
                RelativePath = PathGuard.ToRelative(filesRoot, finalPath),
                Size = info.Length,
                Category = category,
                MimeType = FileClassifier.GetMimeType(safeName),
                Sha256 = sha256,
                ModifiedAt = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)
            };
            InsertFileRecord(user.Id, item, item.Sha256, origin);
            _activity.Log(user.Id, "file.upload", $"{item.RelativePath} ({item.Size} bytes)", remote);
            return item;
        }
        catch
        {
            // If cataloguing fails the published file is deleted again, best effort; the temporary
            // file no longer exists because it was moved.
            try { if (File.Exists(finalPath)) File.Delete(finalPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Adds bytes to the user's reservation when catalog usage, existing reservations and the new
    /// bytes fit the quota, and returns the amount for the caller to release later. Example: quota
    /// 1000, used 600, reserved 300, request 200 gives 1100, which is over, so it throws reporting
    /// 100 available.
    /// </summary>
    private long ReserveQuota(Guid userId, long additionalBytes)
    {
        lock (_quotaGate)
        {
            var user = _users.GetById(userId) ??
                       throw new InvalidOperationException("El usuario no existe o fue eliminado.");
            if (user.UploadSuspended)
            {
                throw new UploadSuspendedException(
                    "Las subidas de esta cuenta están suspendidas temporalmente por un administrador.");
            }
            var used = _users.GetUsedBytes(userId);
            var alreadyReserved = _reservedBytes.GetValueOrDefault(userId);
            if (!user.Unlimited && used + alreadyReserved + additionalBytes > user.QuotaBytes)
            {
                // The available figure in the message never drops below zero, even when usage
                // already exceeds the quota.
                var available = Math.Max(0, user.QuotaBytes - used - alreadyReserved);
                throw new QuotaExceededException(
                    $"La cuota esta completa. Disponible: {FormatBytes(available)} de {FormatBytes(user.QuotaBytes)}.");
            }

            _reservedBytes[userId] = alreadyReserved + additionalBytes;
            return additionalBytes;
        }
    }

    /// <summary>
    /// Replaces the caller's reservation with the bytes actually written, after checking they fit
    /// beside catalog usage and the user's other reservations; the caller's old amount is
    /// subtracted first so it isn't counted twice. Example: quota 100, used 50, total reserved 30
    /// of which 20 is this caller's, written 30: 50 + 10 + 30 = 90 fits, so reservation becomes 30
    /// and the user's total 40.
    /// </summary>
    private void EnsureQuotaAfter(Guid userId, long written, ref long reservation)
    {
        lock (_quotaGate)
        {
            var user = _users.GetById(userId) ??
                       throw new InvalidOperationException("El usuario no existe o fue eliminado.");
            if (user.UploadSuspended)
            {
                throw new UploadSuspendedException(
                    "Las subidas de esta cuenta se suspendieron durante la transferencia.");
            }
            var used = _users.GetUsedBytes(userId);
            var alreadyReserved = _reservedBytes.GetValueOrDefault(userId) - reservation;
            // Throwing here leaves the old reservation in place, so the caller's finally still
            // releases the amount it actually holds.
            if (!user.Unlimited && used + alreadyReserved + written > user.QuotaBytes)
            {
                throw new QuotaExceededException("La cuota del usuario se completo durante la transferencia.");
            }
            reservation = written;
            _reservedBytes[userId] = alreadyReserved + written;
        }
    }

    /// <summary>
    /// Subtracts a reservation under the lock and drops the user's entry when it reaches zero or
    /// less; a non-positive amount does nothing, which covers uploads that reserved 0.
    /// </summary>
    private void ReleaseQuota(Guid userId, long reserved)
    {
        if (reserved <= 0)
        {
            return;
        }
        lock (_quotaGate)
        {
            var newReserved = _reservedBytes.GetValueOrDefault(userId) - reserved;
            if (newReserved <= 0)
            {
                _reservedBytes.Remove(userId);
            }
            else
            {
                _reservedBytes[userId] = newReserved;
            }
        }
    }

    /// <summary>
    /// Returns the preferred name when no file or folder has it, otherwise tries "name (1).ext",
    /// "name (2).ext" and so on up to 9999, then throws IOException. With "photo.jpg" and "photo
    /// (1).jpg" taken, the result is "photo (2).jpg".
    /// </summary>
    private string GetUniquePath(string directory, string preferredName)
    {
        var candidate = Path.Combine(directory, preferredName);
        if (!File.Exists(candidate) && !Directory.Exists(candidate))
        {
            return candidate;
        }
        var ext = Path.GetExtension(preferredName);
        var stem = Path.GetFileNameWithoutExtension(preferredName);
        for (var i = 1; i < 10000; i++)
        {
            candidate = Path.Combine(directory, $"{stem} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        throw new IOException("No se pudo generar un nombre de archivo unico.");
    }

    /// <summary>
    /// Writes a single row in its own transaction.
    /// </summary>
    private void InsertFileRecord(Guid userId, StorageItem item, string? hash, FileOrigin? origin = null)
    {
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        InsertFileRecord(connection, transaction, userId, item, hash, origin);
        transaction.Commit();
    }

    /// <summary>
    /// Inserts all rows in one transaction, so a failure leaves none of them; an empty list opens
    /// no connection.
    /// </summary>
    private void InsertFileRecords(
        Guid userId, IReadOnlyList<(StorageItem Item, string? Hash, FileOrigin? Origin)> items)
    {
        if (items.Count == 0)
        {
            return;
        }
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        foreach (var (item, hash, origin) in items)
        {
            InsertFileRecord(connection, transaction, userId, item, hash, origin);
        }
        transaction.Commit();
    }

    /// <summary>
    /// Upserts one file row keyed by user and path. A new row gets created_at now; an existing row
    /// at that path keeps its id and created_at, takes the new size, category, type and time, is
    /// undeleted, and keeps its old hash or origin when the new one is null.
    /// </summary>
    private static void InsertFileRecord(
        SqliteConnection connection, SqliteTransaction transaction, Guid userId, StorageItem item, string? hash,
        FileOrigin? origin = null)
    {
        var now = DateTimeOffset.UtcNow;
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO files(id, user_id, relative_path, name, size, category, mime_type, sha256,
                              created_at, modified_at, deleted_at, original_path, origin)
            VALUES ($id, $userId, $path, $name, $size, $category, $mime, $hash, $createdAt, $modifiedAt, NULL, NULL,
                    $origin)
            ON CONFLICT(user_id, relative_path) DO UPDATE SET
                size = excluded.size, category = excluded.category, mime_type = excluded.mime_type,
                sha256 = COALESCE(excluded.sha256, files.sha256), modified_at = excluded.modified_at,
                deleted_at = NULL, original_path = NULL, origin = COALESCE(excluded.origin, files.origin)
            """;
        // A missing FileId is generated and written back into the item, so the caller's item
        // carries the id sent with the insert.
        item.FileId ??= Guid.NewGuid();
        command.Parameters.AddWithValue("$id", item.FileId.Value.ToString());
        command.Parameters.AddWithValue("$userId", userId.ToString());
        command.Parameters.AddWithValue("$path", item.RelativePath);
        command.Parameters.AddWithValue("$name", item.Name);
        command.Parameters.AddWithValue("$size", item.Size);
        command.Parameters.AddWithValue("$category", item.Category.ToString());
        command.Parameters.AddWithValue("$mime", item.MimeType);
        command.Parameters.AddWithValue("$hash", (object?)hash ?? DBNull.Value);
        command.Parameters.AddWithValue("$createdAt", now.Fmt());
        command.Parameters.AddWithValue("$modifiedAt", item.ModifiedAt.Fmt());
        // Origin is stored as JSON text, or NULL when absent.
        command.Parameters.AddWithValue("$origin", (object?)origin?.ToJson() ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the creation time and origin of a live row; a path without a live row gives (null,
    /// null).
    /// </summary>
    public (DateTimeOffset? CreatedAt, FileOrigin? Origin) GetRecordInfo(Guid userId, string relativePath)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT created_at, origin FROM files
            WHERE user_id = $userId AND relative_path = $path AND deleted_at IS NULL
            LIMIT 1
            """;
        command.Parameters.AddWithValue("$userId", userId.ToString());
        command.Parameters.AddWithValue("$path", PathGuard.NormalizeRelative(relativePath));
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return (null, null);
        }
        return (reader.GetDateTimeOffset("created_at"), FileOrigin.FromJson(reader.GetNullableString("origin")));
    }

    /// <summary>
    /// Hard-deletes a file's row, or a folder path with every row below it, whatever their deleted
    /// state; a blank path deletes nothing.
    /// </summary>
    private void DeleteFileRecords(Guid userId, string relativePath, bool isDirectory)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return;
        }
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = isDirectory
            ? """
              DELETE FROM files
              WHERE user_id = $userId
                AND (relative_path = $path OR relative_path LIKE $pattern ESCAPE '\')
              """
            : "DELETE FROM files WHERE user_id = $userId AND relative_path = $path";
        command.Parameters.AddWithValue("$userId", userId.ToString());
        command.Parameters.AddWithValue("$path", relativePath);
        if (isDirectory)
        {
            command.Parameters.AddWithValue("$pattern", EscapeLike(relativePath) + "/%");
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Maps a relative path to the absolute path under the user's files root, and fails unless a
    /// file, not a folder, exists there.
    /// </summary>
    public string ResolveReadPath(Guid userId, string relativePath)
    {
        var user = RequireUser(userId);
        var path = PathGuard.ResolveUnder(GetUserFilesRoot(user.Id), relativePath);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("No se encontro el archivo.");
        }
        return path;
    }

    /// <summary>
    /// Same for folders, after normalizing the path: it fails unless a folder exists at the
    /// resolved path.
    /// </summary>
    public string ResolveDirectoryPath(Guid userId, string relativePath)
    {
        var user = RequireUser(userId);
        var filesRoot = GetUserFilesRoot(user.Id);
        var normalized = PathGuard.NormalizeRelative(relativePath);
        var path = PathGuard.ResolveUnder(filesRoot, normalized);
        if (!Directory.Exists(path))
        {
            throw new DirectoryNotFoundException("La carpeta no existe.");
        }
        return path;
    }

    /// <summary>
    /// Re-sincroniza el catalogo files con el disco: indexa archivos que se copiaron
    /// por fuera de IRIS y retira registros cuyo archivo ya no existe. Idempotente.
    /// </summary>
    public async Task<int> ReconcileUserAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // The lease is held for the whole reconcile, including the work run by Task.Run, because
        // the await happens inside the using scope.
        using var writeLease = _writeGate.BeginWrite("reconciliar el catálogo de archivos");
        var user = RequireUser(userId);
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // con una raiz invalida Directory.Exists es falso y se
            // borrarian todos los registros del catalogo.
            var storageRoot = _paths.StorageRoot;
            // All of these checks, including the ".synevia.json" marker file, must pass
            // before any row is touched; otherwise 0 is returned.
            if (string.IsNullOrWhiteSpace(storageRoot)
                || !Directory.Exists(storageRoot)
                || !File.Exists(Path.Combine(storageRoot, IrisPaths.MarkerFileName))
                || !Directory.Exists(_paths.UsersRoot))
            {
                return 0;
            }
            // si la carpeta del usuario no existe, la sesión estuvo en otro almacenamiento
            // o la cuenta fue eliminada → no se toca su catálogo.
            if (!Directory.Exists(_paths.GetUserRoot(user.Id)))
            {
                return 0;
            }
            var filesRoot = _paths.GetUserFilesRoot(user.Id);
            if (!Directory.Exists(filesRoot))
            {
                return 0;
            }

            // 1. archivos reales en disco (se excluyen los temporales .iris-*)
            var onDisk = new Dictionary<string, (long Size, DateTimeOffset Modified, FileCategory Category)>(
                StringComparer.OrdinalIgnoreCase);
            var diskComplete = true;
            // IgnoreInaccessible is false so unreadable folders raise an error that marks the walk
            // incomplete, instead of silently shrinking the disk list; system files and reparse
            // points are skipped.
            var walkOptions = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = false,
                AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint
            };
            try
            {
                foreach (var path in Directory.EnumerateFiles(filesRoot, "*", walkOptions))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var name = Path.GetFileName(path);
                    // The service's own temporary files are never catalogued.
                    if (name.StartsWith(".iris-", StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        var info = new FileInfo(path);
                        // The dictionary ignores case, so two disk paths differing only in letter
                        // case count as one entry.
                        onDisk[PathGuard.ToRelative(filesRoot, path)] =
                            (info.Length, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
                                FileClassifier.Classify(name));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // One unreadable file only marks the walk incomplete; the others are still
                        // inserted and updated.
                        diskComplete = false;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                diskComplete = false;
            }

            var changed = 0;
            var registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var connection = _database.Open();
            using (var read = connection.CreateCommand())
            {
                // Only live rows count as registered; trashed rows are left alone by this pass.
                read.CommandText = "SELECT relative_path FROM files WHERE user_id = $userId AND deleted_at IS NULL";
                read.Parameters.AddWithValue("$userId", user.Id.ToString());
                using var reader = read.ExecuteReader();
                while (reader.Read())
                {
                    registered.Add(reader.GetString(0));
                }
            }

            foreach (var entry in onDisk)
            {
                var relative = entry.Key;
                var disk = entry.Value;
                if (!registered.Contains(relative))
                {
                    using var insert = connection.CreateCommand();
                    // A file on disk without a live row is inserted with no hash and its disk time
                    // as both created and modified time. ON CONFLICT DO NOTHING leaves a trashed
                    // row at the same path unchanged, though the attempt still adds one to
                    // changed.
                    insert.CommandText =
                        """
                        INSERT INTO files(id, user_id, relative_path, name, size, category, mime_type,
                                          created_at, modified_at, deleted_at, original_path)
                        VALUES ($id, $userId, $path, $name, $size, $category, $mime, $createdAt, $modified, NULL, NULL)
                        ON CONFLICT(user_id, relative_path) DO NOTHING
                        """;
                    insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
                    insert.Parameters.AddWithValue("$userId", user.Id.ToString());
                    insert.Parameters.AddWithValue("$path", relative);
                    insert.Parameters.AddWithValue("$name", Path.GetFileName(relative));
                    insert.Parameters.AddWithValue("$size", disk.Size);
                    insert.Parameters.AddWithValue("$category", disk.Category.ToString());
                    insert.Parameters.AddWithValue("$mime", FileClassifier.GetMimeType(relative));
                    insert.Parameters.AddWithValue("$createdAt", disk.Modified.Fmt());
                    insert.Parameters.AddWithValue("$modified", disk.Modified.Fmt());
                    insert.ExecuteNonQuery();
                    changed++;
                    continue;
                }

                // El mismo relative_path puede representar un archivo distinto
                // despues de renombrar/mover/recrear. Aceptar el valor viejo
                // dejaba sizes, miniaturas y metadata apuntando al contenido
                // anterior hasta que otra reconciliacion detectara la diferencia.
                using var update = connection.CreateCommand();
                // Size and time are written only when one differs, so ExecuteNonQuery adds 0 for
                // rows already matching disk.
                update.CommandText = "UPDATE files SET size = $size, modified_at = $modified\n"
                                     + "WHERE user_id = $userId AND relative_path = $path\n"
                                     + "  AND (size <> $size OR modified_at <> $modified)";
                update.Parameters.AddWithValue("$size", disk.Size);
                update.Parameters.AddWithValue("$modified", disk.Modified.Fmt());
                update.Parameters.AddWithValue("$userId", user.Id.ToString());
                update.Parameters.AddWithValue("$path", relative);
                changed += update.ExecuteNonQuery();
            }

            // 2. registros sin archivo en disco → se retiran del catalogo
            if (diskComplete && (onDisk.Count > 0 || registered.Count == 0))
            {
                // Deletion runs only after a complete walk, and not when the walk found no files
                // while rows exist, so an empty or unreadable disk never wipes a non-empty
                // catalog. Each live row whose path was not found on disk is hard-deleted and
                // counted.
                foreach (var path in registered.Where(p => !onDisk.ContainsKey(p)))
                {
                    using var command = connection.CreateCommand();
                    command.CommandText =
                        "DELETE FROM files WHERE user_id = $userId AND relative_path = $path AND deleted_at IS NULL";
                    command.Parameters.AddWithValue("$userId", user.Id.ToString());
                    command.Parameters.AddWithValue("$path", path);
                    changed += command.ExecuteNonQuery();
                }
            }
            return changed;
        }, cancellationToken);
    }

    /// <summary>
    /// Sums size and counts live files per stored category text; text that is not a known category
    /// is reported as Other, which can give more than one Other entry.
    /// </summary>
    public List<(FileCategory Category, long Size, int Count)> GetCategoryStats(Guid userId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT category, COALESCE(SUM(size), 0), COUNT(*)
            FROM files WHERE user_id = $userId AND deleted_at IS NULL
            GROUP BY category
            """;
        command.Parameters.AddWithValue("$userId", userId.ToString());
        using var reader = command.ExecuteReader();
        var list = new List<(FileCategory, long, int)>();
        while (reader.Read())
        {
            var category = Enum.TryParse<FileCategory>(reader.GetString(0), out var parsed) ? parsed : FileCategory.Other;
            list.Add((category, reader.GetInt64(1), Convert.ToInt32(reader.GetInt64(2))));
        }
        return list;
    }

    /// <summary>
    /// Sums the sizes recorded when items were trashed; 0 when the trash is empty.
    /// </summary>
    public long GetTrashSize(Guid userId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(SUM(size),0) FROM trash_items WHERE user_id = $userId";
        command.Parameters.AddWithValue("$userId", userId.ToString());
        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Moves stored paths in the library and music services after a rename or move. Each runs in
    /// its own try, so a failure in one is logged and the other still runs, and the caller's
    /// finished disk and catalog change is not undone.
    /// </summary>
    private void MoveStoredPaths(Guid userId, string oldPath, string newPath)
    {
        try
        {
            new LibraryService(_database, this, _activity).MovePaths(userId, oldPath, newPath);
        }
        catch (Exception ex)
        {
            _activity.Log(userId, "favorite.move_failed", ex.Message);
        }

        try
        {
            new MusicService(_database, this, _activity).MovePaths(userId, oldPath, newPath);
        }
        catch (Exception ex)
        {
            _activity.Log(userId, "music.move_failed", ex.Message);
        }
    }

    /// <summary>
    /// Operations that resolve user paths start here, so a deleted user fails with
    /// InvalidOperationException before any disk work.
    /// </summary>
    private User RequireUser(Guid userId)
    {
        return _users.GetById(userId) ?? throw new InvalidOperationException("El usuario no existe o fue eliminado.");
    }

    /// <summary>
    /// Sums the lengths of all files below a folder, best effort: files or folders that can't be
    /// read are skipped, so the result can be lower than the real size, and the method never
    /// throws.
    /// </summary>
    private static long GetDirectorySize(string directory)
    {
        long total = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try { total += new FileInfo(file).Length; } catch { }
            }
        }
        catch { }
        return total;
    }

    /// <summary>
    /// Builds a StorageItem from a files row read with SELECT *; an unknown category text becomes
    /// Other, and a null hash or deletion time stays null.
    /// </summary>
    internal static StorageItem Map(SqliteDataReader reader)
    {
        return new StorageItem
        {
            FileId = Guid.Parse(reader.GetString(reader.GetOrdinal("id"))),
            RelativePath = reader.GetString(reader.GetOrdinal("relative_path")),
            Name = reader.GetString(reader.GetOrdinal("name")),
            Size = reader.GetInt64("size"),
            Category = Enum.TryParse<FileCategory>(reader.GetString(reader.GetOrdinal("category")), out var c) ? c : FileCategory.Other,
            MimeType = reader.GetString(reader.GetOrdinal("mime_type")),
            Sha256 = reader.GetNullableString("sha256"),
            ModifiedAt = reader.GetDateTimeOffset("modified_at"),
            DeletedAt = reader.GetNullableDateTimeOffset("deleted_at")
        };
    }

    /// <summary>
    /// Escapes text for LIKE with ESCAPE '\': backslashes are doubled first so the escapes added
    /// next are not doubled themselves. "a_b%" becomes "a\_b\%".
    /// </summary>
    private static string EscapeLike(string value) => value
        .Replace("\\", "\\\\")
        .Replace("%", "\\%")
        .Replace("_", "\\_");

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, and prints at most one
    /// decimal in the current culture: 1536 gives "1.5 KB", 5 gives "5 B"; negatives print as 0.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return $"{value:0.#} {suffixes[index]}";
    }

    /// <summary>
    /// Removes the container folder of a trash item once nothing is left in it, best effort; errors
    /// are swallowed so restore and purge still succeed.
    /// </summary>
    private static void CleanupEmptyTrashContainer(string trashRoot, string trashPath)
    {
        try
        {
            var file = PathGuard.ResolveUnder(trashRoot, trashPath, allowRoot: false);
            var container = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(container) && Directory.Exists(container) &&
                !Directory.EnumerateFileSystemEntries(container).Any())
            {
                Directory.Delete(container);
            }
        }
        catch { /* mejor esfuerzo */ }
    }
}
