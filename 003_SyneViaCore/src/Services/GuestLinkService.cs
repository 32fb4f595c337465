/*
 * Guest download links over the guest_links table: an owner shares one file through a random
 * token that works without an account until it expires or is revoked, optionally behind a
 * password stored as a hash. Resolve finds a live link by token for the public /s/{token} pages,
 * ResolveFile maps it to the owner's file on disk, and every download is counted and logged for
 * the owner. Wrong passwords are counted per link in memory and lock it for a while after
 * several misses.
 */
using System.Security.Cryptography;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Security;
using Microsoft.Data.Sqlite;

namespace SyneVia.Core.Services;

public sealed class GuestLink
{
    public Guid Id { get; init; }
    public string Token { get; init; } = string.Empty;
    public Guid OwnerId { get; init; }
    public string RelativePath { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public long Size { get; init; }
    public bool HasPassword => PasswordHash is not null;
    internal string? PasswordHash { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public int Downloads { get; init; }
}

public sealed class GuestLinkService
{
    private const int MaxPasswordFailures = 5;
    private static readonly TimeSpan LockoutWindow = TimeSpan.FromMinutes(10);

    private readonly Database _database;
    private readonly FileService _files;
    private readonly UserService _users;
    private readonly ActivityService _activity;
    /// <summary>Misses per link id since the first of the current window.</summary>
    private readonly Dictionary<Guid, (int Count, DateTimeOffset Since)> _failures = new();

    public GuestLinkService(Database database, FileService files, UserService users, ActivityService activity)
    {
        _database = database;
        _files = files;
        _users = users;
        _activity = activity;
    }

    public static string BuildUrl(string baseUrl, string token)
        => baseUrl.TrimEnd('/') + "/s/" + Uri.EscapeDataString(token);

    /// <summary>
    /// Links point at files only; name and size are taken now and not refreshed. A blank password
    /// means no password.
    /// </summary>
    public async Task<GuestLink> CreateAsync(
        Guid ownerId, string relativePath, TimeSpan lifetime, string? password, string? remoteAddress = null)
    {
        var normalized = PathGuard.NormalizeRelative(relativePath);
        if (normalized.Length == 0) throw new ArgumentException("Elige un archivo para compartir.");
        if (lifetime <= TimeSpan.Zero) throw new ArgumentException("La duración del enlace no es válida.");
        var item = await _files.GetItemAsync(ownerId, normalized).ConfigureAwait(false)
                   ?? throw new FileNotFoundException("No se encontró el archivo.");
        if (item.IsDirectory) throw new ArgumentException("Solo se pueden compartir archivos con un enlace de invitado.");

        var now = DateTimeOffset.UtcNow;
        var link = new GuestLink
        {
            Id = Guid.NewGuid(),
            Token = Base64Url(RandomNumberGenerator.GetBytes(24)),
            OwnerId = ownerId,
            RelativePath = item.RelativePath,
            Name = item.Name,
            Size = item.Size,
            PasswordHash = string.IsNullOrWhiteSpace(password) ? null : PasswordHasher.Hash(password),
            CreatedAt = now,
            ExpiresAt = now.Add(lifetime)
        };
        using (var connection = _database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                INSERT INTO guest_links (id, token, owner_id, relative_path, name, size, password_hash, created_at, expires_at, downloads)
                VALUES ($id, $token, $owner, $path, $name, $size, $hash, $created, $expires, 0)
                """;
            command.Parameters.AddWithValue("$id", link.Id.ToString());
            command.Parameters.AddWithValue("$token", link.Token);
            command.Parameters.AddWithValue("$owner", ownerId.ToString());
            command.Parameters.AddWithValue("$path", link.RelativePath);
            command.Parameters.AddWithValue("$name", link.Name);
            command.Parameters.AddWithValue("$size", link.Size);
            command.Parameters.AddWithValue("$hash", (object?)link.PasswordHash ?? DBNull.Value);
            command.Parameters.AddWithValue("$created", now.Fmt());
            command.Parameters.AddWithValue("$expires", link.ExpiresAt.Fmt());
            command.ExecuteNonQuery();
        }

        _activity.Log(ownerId, "guestlink.create",
            $"Creó un enlace de invitado para «{link.Name}» hasta {link.ExpiresAt:yyyy-MM-dd HH:mm} UTC.", remoteAddress);
        return link;
    }

    /// <summary>The owner's links that have not expired yet, newest first.</summary>
    public List<GuestLink> GetActive(Guid ownerId)
        => Query("WHERE owner_id = $owner AND expires_at > $now ORDER BY created_at DESC",
            ("$owner", ownerId.ToString()), ("$now", DateTimeOffset.UtcNow.Fmt()));

    /// <summary>Only the owner can revoke; false when no such link of theirs exists.</summary>
    public bool Revoke(Guid ownerId, Guid linkId, string? remoteAddress = null)
    {
        var link = Query("WHERE id = $id AND owner_id = $owner", ("$id", linkId.ToString()), ("$owner", ownerId.ToString()))
            .FirstOrDefault();
        if (link is null) return false;
        using (var connection = _database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "DELETE FROM guest_links WHERE id = $id";
            command.Parameters.AddWithValue("$id", link.Id.ToString());
            command.ExecuteNonQuery();
        }
        lock (_failures) _failures.Remove(link.Id);
        _activity.Log(ownerId, "guestlink.revoke", $"Retiró el enlace de invitado de «{link.Name}».", remoteAddress);
        return true;
    }

    /// <summary>Null for an unknown or expired token, or when the owner's account is no longer active.</summary>
    public GuestLink? Resolve(string? token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length > 128) return null;
        var link = Query("WHERE token = $token", ("$token", token)).FirstOrDefault();
        if (link is null || link.ExpiresAt <= DateTimeOffset.UtcNow) return null;
        var owner = _users.GetById(link.OwnerId);
        return owner is null || !owner.IsActive ? null : link;
    }

    /// <summary>
    /// After five misses within ten minutes the link answers Locked, even to the right password,
    /// until the window has passed; a correct password clears the count.
    /// </summary>
    public GuestPasswordResult CheckPassword(GuestLink link, string? password)
    {
        if (link.PasswordHash is null) return GuestPasswordResult.Ok;
        var now = DateTimeOffset.UtcNow;
        lock (_failures)
        {
            if (_failures.TryGetValue(link.Id, out var failures))
            {
                if (now - failures.Since >= LockoutWindow) _failures.Remove(link.Id);
                else if (failures.Count >= MaxPasswordFailures) return GuestPasswordResult.Locked;
            }
        }

        if (!string.IsNullOrEmpty(password) && PasswordHasher.Verify(password, link.PasswordHash))
        {
            lock (_failures) _failures.Remove(link.Id);
            return GuestPasswordResult.Ok;
        }

        lock (_failures)
        {
            (int Count, DateTimeOffset Since) current = _failures.TryGetValue(link.Id, out var failures) ? failures : (0, now);
            _failures[link.Id] = (current.Count + 1, current.Since);
        }
        return GuestPasswordResult.Wrong;
    }

    /// <summary>Full path of the shared file in the owner's storage; throws if it is gone.</summary>
    public string ResolveFile(GuestLink link) => _files.ResolveReadPath(link.OwnerId, link.RelativePath);

    public void RegisterDownload(GuestLink link, string? remoteAddress = null)
    {
        using (var connection = _database.Open())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "UPDATE guest_links SET downloads = downloads + 1 WHERE id = $id";
            command.Parameters.AddWithValue("$id", link.Id.ToString());
            command.ExecuteNonQuery();
        }
        _activity.Log(link.OwnerId, "guestlink.download", $"Se descargó «{link.Name}» con un enlace de invitado.", remoteAddress);
    }

    private List<GuestLink> Query(string where, params (string Name, string Value)[] parameters)
    {
        using var connection = _database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM guest_links " + where;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var links = new List<GuestLink>();
        while (reader.Read()) links.Add(Map(reader));
        return links;
    }

    private static GuestLink Map(SqliteDataReader reader) => new()
    {
        Id = Guid.Parse(reader.GetString("id")),
        Token = reader.GetString("token"),
        OwnerId = Guid.Parse(reader.GetString("owner_id")),
        RelativePath = reader.GetString("relative_path"),
        Name = reader.GetString("name"),
        Size = reader.GetInt64("size"),
        PasswordHash = reader.GetNullableString("password_hash"),
        CreatedAt = reader.GetDateTimeOffset("created_at"),
        ExpiresAt = reader.GetDateTimeOffset("expires_at"),
        Downloads = Convert.ToInt32(reader.GetInt64("downloads"))
    };

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
