/*
 * Records read-only shares of an owner's file or folder with another account in the shares table,
 * and reads them back joined with both users' rows. ShareAsync checks the path, the item, the
 * recipient, duplicates and the per-owner cap before inserting a row and logging it. Resolve turns
 * a recipient's path inside a share into the owner's storage path, after checking the recipient
 * and the owner's active flag. ToSharedPath maps an owner path back to the path the recipient
 * sees. Every read goes through Query, so its column order and joins shape each SharedItem
 * returned.
 */
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

/// <summary>Elemento que un usuario ha compartido con otro.</summary>
public sealed class SharedItem
{
    public Guid Id { get; set; }
    public Guid OwnerId { get; set; }
    public Guid RecipientId { get; set; }
    /// <summary>Ruta relativa del elemento en el almacenamiento del propietario.</summary>
    public string RelativePath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// These four name fields are filled from the users join in Query. They stay empty on the
    /// object built directly in ShareAsync.
    /// </summary>
    public string OwnerUsername { get; set; } = string.Empty;
    public string OwnerDisplayName { get; set; } = string.Empty;
    public string RecipientUsername { get; set; } = string.Empty;
    public string RecipientDisplayName { get; set; } = string.Empty;
}

/// <summary>
/// Comparte archivos o carpetas entre cuentas. El destinatario solo ve y obtiene
/// archivos (con su miniatura y transmisión); nunca puede subir, modificar ni borrar.
/// Compartir una carpeta lo comparte entero, incluido su contenido actual y futuro.
/// </summary>
public sealed class ShareService
{
    /// <summary>Tope de compartidos por propietario para que un cliente no pueda
    /// inflar la tabla sin control.</summary>
    public const int MaxSharesPerOwner = 500;

    private readonly Database _database;
    private readonly UserService _users;
    private readonly FileService _files;
    private readonly ActivityService _activity;

    public ShareService(Database database, UserService users, FileService files, ActivityService activity)
    {
        _database = database;
        _users = users;
        _files = files;
        _activity = activity;
    }

    /// <summary>Usuarios a los que el propietario puede compartir (activos, sin pendientes).</summary>
    public List<User> GetShareableUsers(Guid userId) =>
        _users.GetUsers()
            .Where(user => user.Id != userId && user.IsActive && !user.IsPending && !user.IsBlocked)
            .OrderBy(user => user.FullName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>Comparte un elemento con otro usuario. Duplicar el mismo compartido es un no-op.</summary>
    public async Task<SharedItem> ShareAsync(Guid ownerId, string relativePath, string recipientUsername,
        string? remoteAddress = null)
    {
        // An empty normalized path is rejected before any file or user lookup.
        var normalized = PathGuard.NormalizeRelative(relativePath);
        if (normalized.Length == 0)
        {
            throw new ArgumentException("Elige un archivo o una carpeta para compartir.");
        }

        var item = await _files.GetItemAsync(ownerId, normalized).ConfigureAwait(false)
            ?? throw new FileNotFoundException("No se encontró el elemento que quieres compartir.");

        // A null username is treated as empty, and the name is trimmed before lookup.
        var recipient = _users.GetByUsername((recipientUsername ?? string.Empty).Trim())
            ?? throw new KeyNotFoundException("No existe ese usuario.");
        if (recipient.Id == ownerId)
        {
            throw new ArgumentException("No puedes compartir contigo mismo.");
        }

        // This is the same eligibility test as GetShareableUsers; the self check is handled just
        // above.
        if (!recipient.IsActive || recipient.IsPending || recipient.IsBlocked)
        {
            throw new ArgumentException("Esa cuenta no está activa.");
        }

        // Duplicates are found by loading all of the owner's shares and comparing recipient and
        // path, ignoring case. The existing share is returned without logging. Because this runs
        // before the cap check, an owner already at the limit can repeat an existing share without
        // an error.
        var existing = GetOutgoing(ownerId).FirstOrDefault(share =>
            share.RecipientId == recipient.Id &&
            string.Equals(share.RelativePath, normalized, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing;
        }

        // Counts raw rows: with 499 shares a new one is allowed, and with 500 this throws.
        if (CountOutgoing(ownerId) >= MaxSharesPerOwner)
        {
            throw new InvalidOperationException(
                $"No puedes tener más de {MaxSharesPerOwner} elementos compartidos.");
        }

        // Name and IsDirectory are copied from the item at share time and are not refreshed later.
        var share = new SharedItem
        {
            Id = Guid.NewGuid(),
            OwnerId = ownerId,
            RecipientId = recipient.Id,
            RelativePath = normalized,
            Name = item.Name,
            IsDirectory = item.IsDirectory,
            CreatedAt = DateTimeOffset.UtcNow
        };
        using (var connection = _database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                INSERT INTO shares (id, owner_id, recipient_id, relative_path, name, is_directory, created_at)
                VALUES ($id, $owner, $recipient, $path, $name, $dir, $created)
                """;
            command.Parameters.AddWithValue("$id", share.Id.ToString());
            command.Parameters.AddWithValue("$owner", ownerId.ToString());
            command.Parameters.AddWithValue("$recipient", recipient.Id.ToString());
            command.Parameters.AddWithValue("$path", normalized);
            command.Parameters.AddWithValue("$name", item.Name);
            // Stored as 1 or 0; Query treats any non-zero value as a directory.
            command.Parameters.AddWithValue("$dir", item.IsDirectory ? 1 : 0);
            command.Parameters.AddWithValue("$created", share.CreatedAt.Fmt());
            command.ExecuteNonQuery();
        }

        _activity.Log(ownerId, "share.create", $"Compartió «{item.Name}» con {recipient.Username}.",
            remoteAddress);
        // The share is re-read through Query to fill in the user name fields. If the re-read finds
        // nothing, the local object is returned instead.
        return Get(share.Id) ?? share;
    }

    /// <summary>
    /// Get, GetOutgoing and GetIncoming differ only in the WHERE text they pass to Query.
    /// </summary>
    public SharedItem? Get(Guid shareId) =>
        Query("WHERE s.id = $id", ("$id", shareId.ToString())).FirstOrDefault();

    /// <summary>Lo compartido por el propietario.</summary>
    public List<SharedItem> GetOutgoing(Guid ownerId) =>
        Query("WHERE s.owner_id = $user ORDER BY s.created_at DESC", ("$user", ownerId.ToString()));

    /// <summary>Lo compartido con el usuario, de cuentas activas.</summary>
    public List<SharedItem> GetIncoming(Guid recipientId) =>
        Query("WHERE s.recipient_id = $user AND o.is_active = 1 ORDER BY s.created_at DESC",
            ("$user", recipientId.ToString()));

    /// <summary>Deja de compartir; lo puede hacer el propietario o el destinatario.</summary>
    public bool Remove(Guid userId, Guid shareId, string? remoteAddress = null)
    {
        // A missing share and a share unrelated to the caller both return false, with nothing
        // deleted or logged.
        var share = Get(shareId);
        if (share is null || (share.OwnerId != userId && share.RecipientId != userId))
        {
            return false;
        }

        using (var connection = _database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "DELETE FROM shares WHERE id = $id";
            command.Parameters.AddWithValue("$id", shareId.ToString());
            command.ExecuteNonQuery();
        }

        // The log entry is attributed to whichever party removed the share.
        _activity.Log(userId, "share.remove", $"Dejó de compartir «{share.Name}».", remoteAddress);
        return true;
    }

    /// <summary>
    /// Resuelve la ruta del propietario a la que apunta <paramref name="sharedPath"/>
    /// dentro de un compartido. Lanza si el compartido ya no es visible.
    /// </summary>
    public (SharedItem Share, string OwnerPath) Resolve(Guid recipientId, Guid shareId, string? sharedPath)
    {
        // All three rejections use the same message, so a caller cannot tell a missing share apart
        // from another user's share or one whose owner is inactive.
        var share = Get(shareId)
            ?? throw new UnauthorizedAccessException("Ese elemento ya no está compartido contigo.");
        if (share.RecipientId != recipientId)
        {
            throw new UnauthorizedAccessException("Ese elemento ya no está compartido contigo.");
        }

        var owner = _users.GetById(share.OwnerId);
        // Only the owner's active flag is checked here, the same filter GetIncoming applies.
        if (owner is null || !owner.IsActive)
        {
            throw new UnauthorizedAccessException("Ese elemento ya no está compartido contigo.");
        }

        var relative = PathGuard.NormalizeRelative(sharedPath);
        // A file share accepts only an empty path or its own Name, ignoring case, and always maps
        // to the shared file itself.
        if (!share.IsDirectory)
        {
            if (relative.Length > 0 && !string.Equals(relative, share.Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new FileNotFoundException("No se encontró el archivo.");
            }

            return (share, share.RelativePath);
        }

        // For a folder shared at "Music/Live", if NormalizeRelative returns "2020/a.mp3", the
        // owner path is "Music/Live/2020/a.mp3". An empty relative path maps to the folder itself.
        return (share, relative.Length == 0 ? share.RelativePath : $"{share.RelativePath}/{relative}");
    }

    /// <summary>Ruta que ve el destinatario para una ruta del propietario dentro del compartido.</summary>
    public static string ToSharedPath(SharedItem share, string ownerPath)
    {
        // For a file share, the recipient only ever sees the share's Name.
        if (!share.IsDirectory)
        {
            return share.Name;
        }

        // Backslashes become slashes and leading or trailing slashes are trimmed, so the
        // comparison works on "a/b" form.
        var normalized = ownerPath.Replace('\\', '/').Trim('/');
        if (string.Equals(normalized, share.RelativePath, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // The trailing slash stops a sibling such as "Music/Live2" from matching the share
        // "Music/Live". A path outside the share is returned unchanged. For example,
        // "Music\Live\2020\a.mp3" becomes "2020/a.mp3".
        var prefix = share.RelativePath + "/";
        return normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? normalized[prefix.Length..]
            : normalized;
    }

    /// <summary>
    /// Counts rows without the users joins that Query uses, so the total can include shares that
    /// Query would not return.
    /// </summary>
    private int CountOutgoing(Guid ownerId)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM shares WHERE owner_id = $owner";
        command.Parameters.AddWithValue("$owner", ownerId.ToString());
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// The where text is appended after a newline and may include ORDER BY; every value is bound as
    /// a string parameter. The inner joins drop any share whose owner or recipient row is missing.
    /// </summary>
    private List<SharedItem> Query(string where, params (string Name, string Value)[] parameters)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT s.id, s.owner_id, s.recipient_id, s.relative_path, s.name, s.is_directory, s.created_at,
                   o.username AS owner_username, o.display_name AS owner_display,
                   r.username AS recipient_username, r.display_name AS recipient_display
            FROM shares s
            JOIN users o ON o.id = s.owner_id
            JOIN users r ON r.id = s.recipient_id
            """ + "\n" + where;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        using var reader = command.ExecuteReader();
        var items = new List<SharedItem>();
        while (reader.Read())
        {
            // Columns are read by position 0–10, so this order must stay in step with the SELECT
            // list; created_at is the one column read by name.
            items.Add(new SharedItem
            {
                Id = Guid.Parse(reader.GetString(0)),
                OwnerId = Guid.Parse(reader.GetString(1)),
                RecipientId = Guid.Parse(reader.GetString(2)),
                RelativePath = reader.GetString(3),
                Name = reader.GetString(4),
                IsDirectory = reader.GetInt64(5) != 0,
                CreatedAt = reader.GetDateTimeOffset("created_at"),
                OwnerUsername = reader.GetString(7),
                OwnerDisplayName = reader.GetString(8),
                RecipientUsername = reader.GetString(9),
                RecipientDisplayName = reader.GetString(10)
            });
        }

        return items;
    }
}
