/*
 * Builds a user's music library from the files table. Audio rows are matched with a per-path tag
 * cache, and tags are read through the optional TagReader only when the cached stamp (size plus
 * modification ticks) no longer matches. Missing fields fall back to the file name, the parent
 * folder or fixed placeholders. Likes, play history and playlists live in their own tables keyed
 * by user and relative path, and every method that takes a path normalises it through PathGuard
 * first. Each method opens its own connection from Database, and only SaveTags and
 * SetPlaylistTracks run inside a transaction. MovePaths rewrites stored paths in all those tables
 * after a file or folder moves.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

/// <summary>Reproductor de música: biblioteca, "Me gusta", historial y playlists.</summary>
public sealed class MusicService
{
    /// <summary>
    /// Build uses these placeholders only when the tags, the "Artist - Title" file name and the
    /// parent folder all give nothing usable.
    /// </summary>
    public const string UnknownArtist = "Artista desconocido";
    public const string UnknownAlbum = "Sin álbum";
    /// <summary>
    /// CreatePlaylist checks this count of playlists per user before inserting a new one.
    /// </summary>
    public const int MaxPlaylists = 200;
    /// <summary>Clean shortens a tag or a name taken from the file name to this many characters.</summary>
    private const int MaxTagLength = 200;
    /// <summary>
    /// SetPlaylistTracks enforces this limit after paths are normalised and empty ones are dropped,
    /// so AddToPlaylist is bound by it as well.
    /// </summary>
    public const int MaxPlaylistTracks = 5000;

    /// <summary>
    /// Receives the resolved on-disk path and returns its tags. When it is null, no file is opened
    /// and tracks use cached or name-derived values. A null result or an exception counts as empty
    /// tags.
    /// </summary>
    public static Func<string, MusicTags>? TagReader { get; set; }

    // Se leen como mucho 400 archivos por carga para no bloquear
    // la primera vista de una biblioteca inmensa; el resto usa la caché.
    private const int MaxTagReadsPerCall = 400;

    /// <summary>
    /// Database supplies connections, FileService maps file rows and resolves paths, and
    /// ActivityService records playlist creation and deletion.
    /// </summary>
    private readonly Database _database;
    private readonly FileService _files;
    private readonly ActivityService _activity;

    public MusicService(Database database, FileService files, ActivityService activity)
    {
        _database = database;
        _files = files;
        _activity = activity;
    }

    /// <summary>
    /// Each part opens its own connection, so the four lists are separate reads rather than one
    /// snapshot.
    /// </summary>
    public MusicLibrary GetLibrary(Guid userId) => new()
    {
        Tracks = GetTracks(userId),
        Playlists = GetPlaylists(userId),
        Recent = GetRecent(userId),
        Top = GetTop(userId)
    };

    /// <summary>
    /// Loads audio rows and cached tags, then builds one track per file. Files that are uncached or
    /// stale are read and their tags written back in one batch at the end, and the result is sorted
    /// for display.
    /// </summary>
    public List<MusicTrack> GetTracks(Guid userId)
    {
        var audio = new List<StorageItem>();
        // The cache is keyed case-insensitively so that a path differing only in case from its
        // files row still finds its tags.
        var tagCache = new Dictionary<string, (string Stamp, string? Title, string? Artist, string? Album, long DurationMs)>(StringComparer.OrdinalIgnoreCase);
        using (var connection = _database.Open())
        {
            using (var command = connection.CreateCommand())
            {
                // Only rows that are not soft-deleted and are in the 'Audio' category become
                // tracks.
                command.CommandText = "SELECT * FROM files WHERE user_id = $user AND deleted_at IS NULL AND category = 'Audio'";
                command.Parameters.AddWithValue("$user", userId.ToString());
                using var reader = command.ExecuteReader();
                while (reader.Read()) audio.Add(FileService.Map(reader));
            }
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT relative_path, stamp, title, artist, album, duration_ms FROM audio_tags WHERE user_id = $user";
                command.Parameters.AddWithValue("$user", userId.ToString());
                using var reader = command.ExecuteReader();
                // NULL tag columns become null, and duration_ms is read as stored; an unknown
                // length is saved as 0.
                while (reader.Read()) tagCache[reader.GetString(0)] = (reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4), reader.GetInt64(5));
            }
        }

        var liked = GetLikedPaths(userId);
        // Counts the tag reads done in this call. Once it reaches MaxTagReadsPerCall, any further
        // uncached or stale files get null tags and show name-derived values until a later call
        // reads them.
        var readsDone = 0;
        var fresh = new List<(string Path, string Stamp, MusicTags? Tags)>();
        var tracks = new List<MusicTrack>(audio.Count);
        foreach (var item in audio)
        {
            var stamp = Stamp(item);
            MusicTags? tags = null;
            // A hit needs the stored stamp to equal the current one, so a new size or modification
            // time forces a reread. A stored duration of 0 turns back into a null Duration.
            if (tagCache.TryGetValue(item.RelativePath, out var cached) && cached.Stamp == stamp)
                tags = new MusicTags(cached.Title, cached.Artist, cached.Album,
                    cached.DurationMs > 0 ? TimeSpan.FromMilliseconds(cached.DurationMs) : null);
            else if (TagReader != null && readsDone < MaxTagReadsPerCall)
            {
                readsDone++;
                // A failed or null read becomes all-null tags. These are still added to fresh, so
                // the file is not read again until its stamp changes.
                try { tags = TagReader(_files.ResolveReadPath(userId, item.RelativePath)) ?? new MusicTags(null, null, null, null); }
                catch { tags = new MusicTags(null, null, null, null); }
                fresh.Add((item.RelativePath, stamp, tags));
            }

            // GetLikedPaths builds a case-insensitive set, so a like matches even when the path
            // case differs.
            tracks.Add(Build(item, tags, liked.Contains(item.RelativePath)));
        }
        // All new reads are written in one transaction, and nothing is written when every file
        // came from the cache.
        if (fresh.Count > 0) SaveTags(userId, fresh);

        // Sorts by artist, then album, then title, using current-culture case-insensitive
        // comparison; placeholder names sort among real ones.
        return tracks.OrderBy(track => track.Artist, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(track => track.Album, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(track => track.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Gives tag values priority, then values taken from the file name, then values taken from the
    /// folder, then the placeholders. Each candidate passes through Clean, so a blank tag falls
    /// through to the next source.
    /// </summary>
    private static MusicTrack Build(StorageItem item, MusicTags? tags, bool liked)
    {
        // "Artista - Canción.mp3" si no hay etiquetas; si faltan datos, lo que
        // se saque del nombre del archivo y la carpeta.
        var baseName = Path.GetFileNameWithoutExtension(item.Name).Trim();
        string? artistFromName = null;
        var titleFromName = baseName;
        // Requiring separator > 0 keeps a name that starts with " - " whole. For "Artist - Song",
        // separator is 6, so the artist is "Artist" and the title starts at 6 + 3, which gives
        // "Song".
        var separator = baseName.IndexOf(" - ", StringComparison.Ordinal);
        if (separator > 0)
        {
            artistFromName = baseName[..separator].Trim();
            titleFromName = baseName[(separator + 3)..].Trim();
        }

        // For "Music/Rock/song.mp3" the folder is "Music/Rock" and folderName is "Rock". A file at
        // the root has no slash, so folderName is null and the album becomes UnknownAlbum.
        var slash = item.RelativePath.LastIndexOf('/');
        var folder = slash > 0 ? item.RelativePath[..slash] : string.Empty;
        var folderName = folder.Length == 0 ? null : folder[(folder.LastIndexOf('/') + 1)..];

        return new MusicTrack
        {
            Item = item,
            Title = Clean(tags?.Title) ?? (titleFromName.Length > 0 ? titleFromName : item.Name),
            Artist = Clean(tags?.Artist) ?? Clean(artistFromName) ?? UnknownArtist,
            Album = Clean(tags?.Album) ?? Clean(folderName) ?? UnknownAlbum,
            DurationMs = tags?.Duration is { } duration ? (long)duration.TotalMilliseconds : 0,
            Liked = liked
        };
    }

    /// <summary>
    /// Trims the value and returns null for null, empty or whitespace input, so the ?? chains in
    /// Build move on to the next source. Long values are shortened.
    /// </summary>
    private static string? Clean(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed[..Math.Min(trimmed.Length, MaxTagLength)];
    }

    /// <summary>
    /// A file of 5000 bytes whose modification time has T UTC ticks gets "5000:T". The stamp
    /// changes when either value changes.
    /// </summary>
    private static string Stamp(StorageItem item) => $"{item.Size}:{item.ModifiedAt.UtcTicks}";

    /// <summary>
    /// Upserts one row per user and path. A conflict overwrites the stamp and every tag column, so
    /// stale cached values are replaced rather than merged. The transaction commits all rows or
    /// none.
    /// </summary>
    private void SaveTags(Guid userId, List<(string Path, string Stamp, MusicTags Tags)> rows)
    {
        using var connection = _database.Open();
        using var transaction = connection.BeginTransaction();
        foreach (var row in rows)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO audio_tags (user_id, relative_path, stamp, title, artist, album, duration_ms)
                VALUES ($user, $path, $stamp, $title, $artist, $album, $duration)
                ON CONFLICT (user_id, relative_path) DO UPDATE SET
                    stamp = excluded.stamp, title = excluded.title, artist = excluded.artist,
                    album = excluded.album, duration_ms = excluded.duration_ms
                """;
            command.Parameters.AddWithValue("$user", userId.ToString());
            command.Parameters.AddWithValue("$path", row.Path);
            command.Parameters.AddWithValue("$stamp", row.Stamp);
            // Tags are cleaned the same way Build cleans them, so blank values are stored as NULL.
            command.Parameters.AddWithValue("$title", (object?)Clean(row.Tags.Title) ?? DBNull.Value);
            command.Parameters.AddWithValue("$artist", (object?)Clean(row.Tags.Artist) ?? DBNull.Value);
            command.Parameters.AddWithValue("$album", (object?)Clean(row.Tags.Album) ?? DBNull.Value);
            // An unknown duration is stored as 0, and GetTracks reads 0 back as no duration.
            command.Parameters.AddWithValue("$duration", (long)(row.Tags.Duration?.TotalMilliseconds ?? 0));
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    // ---------------------------------------------------------------------
    // "Me gusta"
    // ---------------------------------------------------------------------
    public HashSet<string> GetLikedPaths(Guid userId)
    {
        // The set is case-insensitive so that GetTracks can match paths whatever their case.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT relative_path FROM music_likes WHERE user_id = $user";
        command.Parameters.AddWithValue("$user", userId.ToString());
        using var reader = command.ExecuteReader();
        while (reader.Read()) result.Add(reader.GetString(0));
        return result;
    }

    public void SetLike(Guid userId, string relativePath, bool liked)
    {
        // A path that normalises to empty is rejected before any database work.
        var path = PathGuard.NormalizeRelative(relativePath);
        if (path.Length == 0) throw new ArgumentException("Elige una canción.");
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Only liking resolves the file. Unliking skips that check, so a like on a file that no
        // longer exists can still be removed.
        if (liked)
        {
            _files.ResolveReadPath(userId, path); // comprueba que existe y pertenece al usuario
            // Liking a track twice leaves the first row and its created_at unchanged.
            command.CommandText = """
                INSERT INTO music_likes (user_id, relative_path, created_at) VALUES ($user, $path, $now)
                ON CONFLICT (user_id, relative_path) DO NOTHING
                """;
            command.Parameters.AddWithValue("$now", DbExtensions.Fmt(DateTimeOffset.UtcNow));
        }
        else
        {
            // COLLATE NOCASE lets an unlike match a stored path that differs only in case.
            command.CommandText = "DELETE FROM music_likes WHERE user_id = $user AND relative_path = $path COLLATE NOCASE";
        }
        command.Parameters.AddWithValue("$user", userId.ToString());
        command.Parameters.AddWithValue("$path", path);
        command.ExecuteNonQuery();
    }

    // ---------------------------------------------------------------------
    // Historial y frecuentes
    // ---------------------------------------------------------------------
    public void RecordPlay(Guid userId, string relativePath)
    {
        // Empty paths are ignored silently rather than raising an error.
        var path = PathGuard.NormalizeRelative(relativePath);
        if (path.Length == 0) return;
        using var connection = _database.Open();
        // Skips the insert when the newest play is the same path (case-insensitive) and is under
        // one minute old. Playing a song again 40 seconds later adds no row; 90 seconds later it
        // adds one.
        using (var last = connection.CreateCommand())
        {
            last.CommandText = "SELECT relative_path, played_at FROM music_plays WHERE user_id = $user\nORDER BY played_at DESC LIMIT 1";
            last.Parameters.AddWithValue("$user", userId.ToString());
            using var reader = last.ExecuteReader();
            if (reader.Read()
                && string.Equals(reader.GetString(0), path, StringComparison.OrdinalIgnoreCase)
                && reader.GetDateTimeOffset("played_at") > DateTimeOffset.UtcNow.AddMinutes(-1))
                return;
        }
        using (var insert = connection.CreateCommand())
        {
            insert.CommandText = "INSERT INTO music_plays (user_id, relative_path, played_at) VALUES ($user, $path, $now)";
            insert.Parameters.AddWithValue("$user", userId.ToString());
            insert.Parameters.AddWithValue("$path", path);
            insert.Parameters.AddWithValue("$now", DbExtensions.Fmt(DateTimeOffset.UtcNow));
            insert.ExecuteNonQuery();
        }
        // Keeps only the user's 2000 newest plays after each insert, so the table cannot grow past
        // that per user.
        using var trim = connection.CreateCommand();
        trim.CommandText = """
            DELETE FROM music_plays WHERE user_id = $user AND rowid NOT IN (
                SELECT rowid FROM music_plays WHERE user_id = $user ORDER BY played_at DESC LIMIT 2000)
            """;
        trim.Parameters.AddWithValue("$user", userId.ToString());
        trim.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns distinct paths, grouped case-insensitively and ordered by each path's latest play.
    /// </summary>
    public List<string> GetRecent(Guid userId, int take = 20) => QueryPaths(
        """
        SELECT relative_path FROM music_plays WHERE user_id = $user
        GROUP BY relative_path COLLATE NOCASE ORDER BY MAX(played_at) DESC LIMIT $take
        """, userId, take);

    /// <summary>
    /// Counts only the last 90 days and needs at least two plays. If A has 3 plays, B has 2 and C
    /// has 1, the result is [A, B], with ties ordered by the latest play.
    /// </summary>
    public List<string> GetTop(Guid userId, int take = 20) => QueryPaths(
        """
        SELECT relative_path FROM music_plays WHERE user_id = $user AND played_at >= $since
        GROUP BY relative_path COLLATE NOCASE HAVING COUNT(*) >= 2
        ORDER BY COUNT(*) DESC, MAX(played_at) DESC LIMIT $take
        """, userId, take);

    /// <summary>
    /// $since is always bound from the current time minus 90 days; only the GetTop query reads it.
    /// </summary>
    private List<string> QueryPaths(string sql, Guid userId, int take)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$user", userId.ToString());
        command.Parameters.AddWithValue("$take", take);
        command.Parameters.AddWithValue("$since", DbExtensions.Fmt(DateTimeOffset.UtcNow.AddDays(-90)));
        using var reader = command.ExecuteReader();
        var paths = new List<string>();
        while (reader.Read()) paths.Add(reader.GetString(0));
        return paths;
    }

    // ---------------------------------------------------------------------
    // Playlists
    // ---------------------------------------------------------------------
    public List<Playlist> GetPlaylists(Guid userId)
    {
        // Ordering by updated_at puts the most recently renamed or edited lists first.
        var playlists = new List<Playlist>();
        using var connection = _database.Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT id, name, created_at, updated_at FROM playlists WHERE user_id = $user ORDER BY updated_at DESC";
            command.Parameters.AddWithValue("$user", userId.ToString());
            using var reader = command.ExecuteReader();
            while (reader.Read())
                playlists.Add(new Playlist
                {
                    Id = Guid.Parse(reader.GetString(0)),
                    Name = reader.GetString(1),
                    CreatedAt = reader.GetDateTimeOffset("created_at"),
                    UpdatedAt = reader.GetDateTimeOffset("updated_at")
                });
        }
        // Items are loaded after the first reader is disposed, using one query per playlist, in
        // position order.
        foreach (var playlist in playlists)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT relative_path FROM playlist_items WHERE playlist_id = $id ORDER BY position";
            command.Parameters.AddWithValue("$id", playlist.Id.ToString());
            using var reader = command.ExecuteReader();
            while (reader.Read()) playlist.Paths.Add(reader.GetString(0));
        }
        return playlists;
    }

    /// <summary>
    /// Loads every playlist of this user and picks the one with the id. An id that belongs to
    /// another user gives null, which the callers turn into KeyNotFoundException or false.
    /// </summary>
    public Playlist? GetPlaylist(Guid userId, Guid playlistId) =>
        GetPlaylists(userId).FirstOrDefault(list => list.Id == playlistId);

    public Playlist CreatePlaylist(Guid userId, string name, IEnumerable<string>? paths = null)
    {
        // The name is validated before the count check, so a bad name fails even when the user is
        // at the limit.
        var clean = CleanName(name);
        if (GetPlaylists(userId).Count >= MaxPlaylists)
            throw new InvalidOperationException($"No puedes tener más de {MaxPlaylists} listas.");
        var now = DateTimeOffset.UtcNow;
        var playlist = new Playlist { Id = Guid.NewGuid(), Name = clean, CreatedAt = now, UpdatedAt = now };
        using (var connection = _database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "INSERT INTO playlists (id, user_id, name, created_at, updated_at) VALUES ($id, $user, $name, $now, $now)";
            command.Parameters.AddWithValue("$id", playlist.Id.ToString());
            command.Parameters.AddWithValue("$user", userId.ToString());
            command.Parameters.AddWithValue("$name", clean);
            command.Parameters.AddWithValue("$now", DbExtensions.Fmt(now));
            command.ExecuteNonQuery();
        }
        // Initial tracks go through SetPlaylistTracks, which loads the new list again, checks
        // limits and sets updated_at.
        if (paths != null) playlist.Paths = SetPlaylistTracks(userId, playlist.Id, paths).Paths;
        _activity.Log(userId, "playlist.create", $"Creó la lista «{clean}».");
        return playlist;
    }

    public Playlist RenamePlaylist(Guid userId, Guid playlistId, string name)
    {
        // GetPlaylist makes sure the list belongs to this user before the update, which filters
        // only by id.
        var existing = GetPlaylist(userId, playlistId) ?? throw new KeyNotFoundException("La lista no existe.");
        var clean = CleanName(name);
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Setting updated_at moves the renamed list to the front of GetPlaylists.
        command.CommandText = "UPDATE playlists SET name = $name, updated_at = $now WHERE id = $id";
        command.Parameters.AddWithValue("$name", clean);
        existing.UpdatedAt = DateTimeOffset.UtcNow;
        command.Parameters.AddWithValue("$now", DbExtensions.Fmt(existing.UpdatedAt));
        command.Parameters.AddWithValue("$id", playlistId.ToString());
        command.ExecuteNonQuery();
        existing.Name = clean;
        return existing;
    }

    /// <summary>Sustituye el contenido de la lista (conserva el orden recibido).</summary>
    public Playlist SetPlaylistTracks(Guid userId, Guid playlistId, IEnumerable<string> paths)
    {
        // Confirms the list belongs to this user; the deletes and inserts below filter only by
        // playlist id.
        var existing = GetPlaylist(userId, playlistId) ?? throw new KeyNotFoundException("La lista no existe.");
        // Taking MaxPlaylistTracks + 1 items is enough to detect overflow without reading all the
        // input: 5001 valid paths throw, 5000 pass. Duplicates are kept here.
        var wanted = paths.Select(PathGuard.NormalizeRelative).Where(path => path.Length > 0).Take(MaxPlaylistTracks + 1).ToList();
        if (wanted.Count > MaxPlaylistTracks) throw new InvalidOperationException($"Una lista puede tener como mucho {MaxPlaylistTracks} canciones.");

        using var connection = _database.Open();
        // The delete, the inserts and the timestamp update commit together. An exception before
        // Commit leaves the old items in place when the transaction is disposed without
        // committing.
        using var transaction = connection.BeginTransaction();
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM playlist_items WHERE playlist_id = $id";
            command.Parameters.AddWithValue("$id", playlistId.ToString());
            command.ExecuteNonQuery();
        }
        existing.UpdatedAt = DateTimeOffset.UtcNow;
        var now = DbExtensions.Fmt(existing.UpdatedAt);
        // Positions run from 0 to n - 1 in input order, which is the order GetPlaylists reads
        // back.
        for (var index = 0; index < wanted.Count; index++)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "INSERT INTO playlist_items (playlist_id, position, relative_path, added_at) VALUES ($id, $pos, $path, $now)";
            command.Parameters.AddWithValue("$id", playlistId.ToString());
            command.Parameters.AddWithValue("$pos", index);
            command.Parameters.AddWithValue("$path", wanted[index]);
            command.Parameters.AddWithValue("$now", now);
            command.ExecuteNonQuery();
        }
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "UPDATE playlists SET updated_at = $now WHERE id = $id";
            command.Parameters.AddWithValue("$now", now);
            command.Parameters.AddWithValue("$id", playlistId.ToString());
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        // The returned object reflects the new contents and updated_at without another read.
        existing.Paths = wanted;
        return existing;
    }

    /// <summary>Añade canciones al final, sin repetir las que ya están.</summary>
    public Playlist AddToPlaylist(Guid userId, Guid playlistId, IEnumerable<string> paths)
    {
        var existing = GetPlaylist(userId, playlistId) ?? throw new KeyNotFoundException("La lista no existe.");
        // The set starts with the current paths and grows as new ones pass the filter, so repeats
        // inside the added batch are dropped too. [a, b] plus [B, c, c] gives [a, b, c].
        var all = new HashSet<string>(existing.Paths, StringComparer.OrdinalIgnoreCase);
        var merged = existing.Paths.Concat(paths.Select(PathGuard.NormalizeRelative).Where(path => path.Length > 0 && all.Add(path)));
        return SetPlaylistTracks(userId, playlistId, merged);
    }

    public bool DeletePlaylist(Guid userId, Guid playlistId)
    {
        // A missing list, or one owned by another user, returns false instead of throwing.
        var existing = GetPlaylist(userId, playlistId);
        if (existing == null) return false;
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        // Both statements run in one command: items are removed first, then the list row.
        command.CommandText = "DELETE FROM playlist_items WHERE playlist_id = $id; DELETE FROM playlists WHERE id = $id";
        command.Parameters.AddWithValue("$id", playlistId.ToString());
        command.ExecuteNonQuery();
        _activity.Log(userId, "playlist.delete", $"Borró la lista «{existing.Name}».");
        return true;
    }

    /// <summary>
    /// Trims the name and requires 1 to 80 characters after trimming; null counts as empty.
    /// </summary>
    private static string CleanName(string name)
    {
        var clean = (name ?? string.Empty).Trim();
        if (clean.Length == 0) throw new ArgumentException("Ponle un nombre a la lista.");
        if (clean.Length > 80) throw new ArgumentException("El nombre de la lista no puede superar 80 caracteres.");
        return clean;
    }

    // ---------------------------------------------------------------------
    // El archivo se movió: los favoritos, el historial y las listas siguen.
    // ---------------------------------------------------------------------
    public void MovePaths(Guid userId, string oldPath, string newPath)
    {
        // Rewrites the path in likes, plays, cached tags and playlist items, either for the exact
        // file or for everything beneath a moved folder.
        var from = PathGuard.NormalizeRelative(oldPath);
        var to = PathGuard.NormalizeRelative(newPath);
        // The equality check is ordinal, so a rename that only changes case still runs.
        if (from.Length == 0 || to.Length == 0 || string.Equals(from, to, StringComparison.Ordinal)) return;
        using var connection = _database.Open();
        // playlist_items has no user column, so it is limited to items of this user's playlists
        // through a subquery.
        foreach (var (table, ownerFilter) in new[]
        {
            ("music_likes", "user_id = $user"),
            ("music_plays", "user_id = $user"),
            ("audio_tags", "user_id = $user"),
            ("playlist_items", "playlist_id IN (SELECT id FROM playlists WHERE user_id = $user)")
        })
        {
            using var command = connection.CreateCommand();
            // Replaces the old prefix and keeps the rest of the path. Moving "Music/Old" to
            // "Music/New" turns "Music/Old/a.mp3" into "Music/New" plus substr from position 10,
            // which is "/a.mp3". OR REPLACE drops any existing row that the new path would collide
            // with on a unique key.
            command.CommandText = $"""
                UPDATE OR REPLACE {table}
                SET relative_path = $to || substr(relative_path, length($from) + 1)
                WHERE {ownerFilter}
                  AND (relative_path = $from COLLATE NOCASE OR relative_path LIKE $prefix ESCAPE '\')
                """;
            command.Parameters.AddWithValue("$user", userId.ToString());
            command.Parameters.AddWithValue("$from", from);
            command.Parameters.AddWithValue("$to", to);
            // The trailing "/" limits the LIKE to children, so "Music/Older" is untouched. "a_b"
            // becomes the pattern "a\_b/%".
            command.Parameters.AddWithValue("$prefix", EscapeLike(from + "/") + "%");
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Backslashes are escaped first so the escapes added for % and _ are not doubled.
    /// </summary>
    private static string EscapeLike(string value) => value.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
}
