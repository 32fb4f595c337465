/*
 * Keeps each user's favorites as rows in a favorites table keyed by user and relative path, and
 * reads the files table for media pages and cleanup reports. Paths go through
 * PathGuard.NormalizeRelative before any lookup or write, and favorite paths are matched without
 * regard to letter case. Adding a favorite first resolves the item through FileService. Listing
 * favorites resolves each stored path again and deletes the rows whose item is gone. MovePaths and
 * RemovePaths rewrite or drop a path and every favorite below it, so rows keep pointing at renamed
 * or deleted items.
 */
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

public sealed class LibraryService
{
    /// <summary>
    /// MaxFavorites caps the rows per user, checked in SetFavoriteAsync. MaxDuplicateGroups caps
    /// the groups GetCleanup returns, and LargestCount is how many of the biggest files it lists.
    /// </summary>
    public const int MaxFavorites = 1000;
    public const int MaxDuplicateGroups = 60;
    public const int LargestCount = 20;

    private readonly Database _database;
    private readonly FileService _files;
    private readonly ActivityService _activity;

    public LibraryService(Database database, FileService files, ActivityService activity)
    {
        _database = database;
        _files = files;
        _activity = activity;
    }

    /// <summary>
    /// The set's comparer ignores case, which matches the COLLATE NOCASE used when favorites are
    /// removed or moved.
    /// </summary>
    public HashSet<string> GetFavoritePaths(Guid userId)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT relative_path FROM favorites WHERE user_id = $user";
        command.Parameters.AddWithValue("$user", userId.ToString());
        using var reader = command.ExecuteReader();
        while (reader.Read()) paths.Add(reader.GetString(0));
        return paths;
    }

    /// <summary>
    /// Loads the user's whole favorite set for a single check, so each call runs one query over all
    /// of the user's favorites.
    /// </summary>
    public bool IsFavorite(Guid userId, string relativePath)
        => GetFavoritePaths(userId).Contains(PathGuard.NormalizeRelative(relativePath));

    public async Task SetFavoriteAsync(Guid userId, string relativePath, bool favorite, string? remote = null)
    {
        var normalized = PathGuard.NormalizeRelative(relativePath);
        // An empty normalized path means the user's root, and it is rejected before either branch
        // runs.
        if (normalized.Length == 0)
            throw new ArgumentException("Elige un archivo o una carpeta.");

        // Removing needs no existence check, so a favorite whose file is already gone can still be
        // cleared. A path that is not a favorite deletes nothing.
        if (!favorite)
        {
            using var connection = _database.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM favorites WHERE user_id = $user AND relative_path = $path COLLATE NOCASE";
            command.Parameters.AddWithValue("$user", userId.ToString());
            command.Parameters.AddWithValue("$path", normalized);
            command.ExecuteNonQuery();
            return;
        }

        // The item is resolved first, so the stored path, name and directory flag come from
        // FileService and not from the caller's text.
        var item = await _files.GetItemAsync(userId, normalized).ConfigureAwait(false)
            ?? throw new FileNotFoundException("No se encontró el elemento.");
        using (var connection = _database.Open())
        {
            using (var countCommand = connection.CreateCommand())
            {
                countCommand.CommandText = "SELECT COUNT(*) FROM favorites WHERE user_id = $user";
                countCommand.Parameters.AddWithValue("$user", userId.ToString());
                // The limit counts existing rows. With 1000 favorites, even re-adding a path that
                // is already stored throws before it reaches the DO NOTHING below.
                if (Convert.ToInt32(countCommand.ExecuteScalar()) >= MaxFavorites)
                    throw new InvalidOperationException($"No puedes tener más de {MaxFavorites} favoritos.");
            }

            using var command = connection.CreateCommand();
            // ON CONFLICT keeps the first row and its created_at when the same path is added
            // twice.
            command.CommandText = """
                INSERT INTO favorites (user_id, relative_path, name, is_directory, created_at)
                VALUES ($user, $path, $name, $dir, $created)
                ON CONFLICT (user_id, relative_path) DO NOTHING
                """;
            command.Parameters.AddWithValue("$user", userId.ToString());
            command.Parameters.AddWithValue("$path", item.RelativePath);
            command.Parameters.AddWithValue("$name", item.Name);
            command.Parameters.AddWithValue("$dir", item.IsDirectory ? 1 : 0);
            command.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.Fmt());
            command.ExecuteNonQuery();
        }
        // The activity entry is written on every add, including one that hit the conflict and
        // inserted nothing.
        _activity.Log(userId, "favorite.add", $"Marcó «{item.Name}» como favorito.", remote);
    }

    public async Task<List<StorageItem>> GetFavoritesAsync(Guid userId)
    {
        var paths = new List<string>();
        using (var connection = _database.Open())
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT relative_path FROM favorites WHERE user_id = $user ORDER BY created_at DESC";
            command.Parameters.AddWithValue("$user", userId.ToString());
            using var reader = command.ExecuteReader();
            while (reader.Read()) paths.Add(reader.GetString(0));
        }

        var items = new List<StorageItem>();
        var missing = new List<string>();
        foreach (var path in paths)
        {
            StorageItem? item = null;
            // An item that can't be resolved is left out and queued for deletion. That covers
            // GetItemAsync returning null or throwing one of the two not-found exceptions. Any
            // other exception propagates, and then nothing is deleted.
            try { item = await _files.GetItemAsync(userId, path).ConfigureAwait(false); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            if (item is null) missing.Add(path); else items.Add(item);
        }

        // Stale rows are pruned only after all lookups finish, so listing shrinks the table as a
        // side effect. An exact match is enough because each path was read from the table itself.
        if (missing.Count > 0)
        {
            using var connection = _database.Open();
            foreach (var path in missing)
            {
                using var command = connection.CreateCommand();
                command.CommandText = "DELETE FROM favorites WHERE user_id = $user AND relative_path = $path";
                command.Parameters.AddWithValue("$user", userId.ToString());
                command.Parameters.AddWithValue("$path", path);
                command.ExecuteNonQuery();
            }
        }
        return items;
    }

    public void MovePaths(Guid userId, string oldPath, string newPath)
    {
        var from = PathGuard.NormalizeRelative(oldPath);
        var to = PathGuard.NormalizeRelative(newPath);
        // Nothing happens when either side is the root or the path is unchanged. A change only in
        // letter case still runs, because the comparison is ordinal.
        if (from.Length == 0 || to.Length == 0 || string.Equals(from, to, StringComparison.Ordinal)) return;

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // The row for the path itself and every row under path/ have their leading part replaced.
        // With from "docs" and to "work/docs", "docs/a/b.txt" becomes "work/docs/a/b.txt". Only
        // the exact row takes the new name. OR REPLACE drops a row that already held the target
        // path instead of failing on the unique key.
        command.CommandText = """
            UPDATE OR REPLACE favorites
            SET relative_path = $to || substr(relative_path, length($from) + 1),
                name = CASE WHEN relative_path = $from COLLATE NOCASE THEN $name ELSE name END
            WHERE user_id = $user
              AND (relative_path = $from COLLATE NOCASE OR relative_path LIKE $prefix ESCAPE '\')
            """;
        command.Parameters.AddWithValue("$user", userId.ToString());
        command.Parameters.AddWithValue("$from", from);
        command.Parameters.AddWithValue("$to", to);
        // The new name is the last segment of to, or all of to when it has no slash.
        command.Parameters.AddWithValue("$name", to[(to.LastIndexOf('/') + 1)..]);
        // The prefix ends with "/", so moving "docs" leaves "docs2" alone. SQLite's LIKE ignores
        // ASCII case by default, which pairs with NOCASE on the exact match.
        command.Parameters.AddWithValue("$prefix", EscapeLike(from + "/") + "%");
        command.ExecuteNonQuery();
    }

    public void RemovePaths(Guid userId, string path)
    {
        var normalized = PathGuard.NormalizeRelative(path);
        if (normalized.Length == 0) return;

        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM favorites WHERE user_id = $user
              AND (relative_path = $path COLLATE NOCASE OR relative_path LIKE $prefix ESCAPE '\')
            """;
        command.Parameters.AddWithValue("$user", userId.ToString());
        command.Parameters.AddWithValue("$path", normalized);
        command.Parameters.AddWithValue("$prefix", EscapeLike(normalized + "/") + "%");
        command.ExecuteNonQuery();
    }

    public DirectoryListing GetMedia(Guid userId, int skip, int take, string? kind = null)
    {
        // Out-of-range paging is clamped, not rejected: skip -5 becomes 0, take 0 becomes 1 and
        // take 1000 becomes 500.
        skip = Math.Max(0, skip);
        take = Math.Clamp(take, 1, 500);
        // The category list comes from fixed literals, so the SQL built below never carries caller
        // text. Any kind other than "photos" or "videos", null included, selects both.
        var categories = kind switch
        {
            "photos" => "('Photos')",
            "videos" => "('Videos')",
            _ => "('Photos', 'Videos')"
        };
        // The count and the page query share this filter, so TotalCount describes exactly the rows
        // being paged, without soft-deleted files.
        var where = "user_id = $user AND deleted_at IS NULL AND category IN " + categories;
        using var connection = _database.Open();
        var listing = new DirectoryListing { Skip = skip, Take = take };
        using (var count = connection.CreateCommand())
        {
            count.CommandText = "SELECT COUNT(*) FROM files WHERE " + where;
            count.Parameters.AddWithValue("$user", userId.ToString());
            listing.TotalCount = Convert.ToInt32(count.ExecuteScalar());
        }
        using var command = connection.CreateCommand();
        // The tie-breakers after modified_at make the order total, so consecutive pages neither
        // repeat nor skip files with equal timestamps.
        command.CommandText = "SELECT * FROM files WHERE " + where + "\n" + """
            ORDER BY modified_at DESC, name ASC, relative_path ASC, id
            LIMIT $take OFFSET $skip
            """;
        command.Parameters.AddWithValue("$user", userId.ToString());
        command.Parameters.AddWithValue("$take", take);
        command.Parameters.AddWithValue("$skip", skip);
        using var reader = command.ExecuteReader();
        while (reader.Read()) listing.Items.Add(FileService.Map(reader));
        return listing;
    }

    public CleanupReport GetCleanup(Guid userId)
    {
        var report = new CleanupReport();
        using var connection = _database.Open();

        var candidates = new List<StorageItem>();
        using (var command = connection.CreateCommand())
        {
            // Only files whose exact size occurs more than once can be duplicates, and empty files
            // are ignored.
            command.CommandText = """
                SELECT * FROM files
                WHERE user_id = $user AND deleted_at IS NULL AND size > 0
                  AND size IN (SELECT size FROM files
                               WHERE user_id = $user AND deleted_at IS NULL AND size > 0
                               GROUP BY size HAVING COUNT(*) > 1)
                """;
            command.Parameters.AddWithValue("$user", userId.ToString());
            using var reader = command.ExecuteReader();
            while (reader.Read()) candidates.Add(FileService.Map(reader));
        }

        // Files with a stored hash are grouped by hash and marked exact. Files without one are
        // grouped by lower-cased name plus size. Inside a group the oldest modification comes
        // first, then the shortest path. Groups are sorted by wasted bytes, largest first.
        report.Duplicates = candidates
            .GroupBy(item => string.IsNullOrWhiteSpace(item.Sha256) ? "n:" + item.Name.ToLowerInvariant() + ":" + item.Size : "h:" + item.Sha256!.ToLowerInvariant())
            .Where(group => group.Count() > 1)
            .Select(group => new DuplicateGroup
            {
                Exact = group.Key.StartsWith("h:", StringComparison.Ordinal),
                Size = group.First().Size,
                Items = group.OrderBy(item => item.ModifiedAt).ThenBy(item => item.RelativePath.Length).ToList()
            })
            .OrderByDescending(group => group.WastedBytes)
            .ToList();
        // The reclaimable total is summed over all groups before the list is cut to
        // MaxDuplicateGroups, so it can exceed what the returned groups show.
        report.ReclaimableBytes = report.Duplicates.Sum(group => group.WastedBytes);
        if (report.Duplicates.Count > MaxDuplicateGroups)
            report.Duplicates = report.Duplicates.Take(MaxDuplicateGroups).ToList();

        using (var command = connection.CreateCommand())
        {
            // The largest files are chosen independently of duplicates, so one file can appear in
            // both parts of the report.
            command.CommandText = """
                SELECT * FROM files WHERE user_id = $user AND deleted_at IS NULL
                ORDER BY size DESC LIMIT $take
                """;
            command.Parameters.AddWithValue("$user", userId.ToString());
            command.Parameters.AddWithValue("$take", LargestCount);
            using var reader = command.ExecuteReader();
            while (reader.Read()) report.Largest.Add(FileService.Map(reader));
        }
        return report;
    }

    /// <summary>
    /// Backslash is escaped first so the escapes added for % and _ aren't doubled. For example,
    /// "a_b/" becomes "a\_b/", and the callers then append "%".
    /// </summary>
    private static string EscapeLike(string value)
        => value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
