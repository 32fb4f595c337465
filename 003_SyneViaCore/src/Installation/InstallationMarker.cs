/*
 * Reads and writes the iris.install.json record in a data folder, which holds the install id,
 * version, timestamps, absolute data folder, bootstrap path and a SHA-256 fingerprint of iris.db.
 * Create starts a record with a fresh id. Update keeps the id, creation time and bootstrap path
 * while refreshing the version and fingerprint. Validate compares the stored folder and
 * fingerprint with what is on disk now. Any change to iris.db after the last Create or Update
 * makes Validate fail until a new record is saved.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SyneVia.Core.Installation;

public sealed class InstallationMarker
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public const string FileName = "iris.install.json";

    [JsonPropertyName("installId")]
    public string InstallId { get; set; } = Guid.NewGuid().ToString("N");

    [JsonPropertyName("version")]
    public string Version { get; set; } = Configuration.IrisBootstrap.CurrentVersion;

    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("updatedAt")]
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("dataDirectory")]
    public string DataDirectory { get; set; } = string.Empty;

    [JsonPropertyName("databaseHash")]
    public string? DatabaseHash { get; set; }

    [JsonPropertyName("bootstrapPath")]
    public string? BootstrapPath { get; set; }

    /// <summary>
    /// The fingerprint is null when no iris.db exists yet, and the folder is stored as a full path
    /// so that later comparisons don't depend on the working directory.
    /// </summary>
    public static InstallationMarker Create(string dataDirectory, string bootstrapPath)
    {
        var hash = ComputeDatabaseHash(dataDirectory);
        return new InstallationMarker
        {
            InstallId = Guid.NewGuid().ToString("N"),
            Version = Configuration.IrisBootstrap.CurrentVersion,
            CreatedAt = DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow,
            DataDirectory = Path.GetFullPath(dataDirectory),
            DatabaseHash = hash,
            BootstrapPath = bootstrapPath
        };
    }

    public static InstallationMarker Update(InstallationMarker existing, string dataDirectory, string version)
    {
        var hash = ComputeDatabaseHash(dataDirectory);
        return new InstallationMarker
        {
            InstallId = existing.InstallId,
            Version = version,
            CreatedAt = existing.CreatedAt,
            UpdatedAt = DateTimeOffset.UtcNow,
            DataDirectory = Path.GetFullPath(dataDirectory),
            DatabaseHash = hash,
            BootstrapPath = existing.BootstrapPath
        };
    }

    /// <summary>
    /// A missing file, an unreadable file and malformed JSON all give null, so callers can't tell
    /// them apart. A file holding the JSON literal null also gives null.
    /// </summary>
    public static InstallationMarker? Load(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, FileName);
        if (!File.Exists(path)) return null;

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<InstallationMarker>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public void Save(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, FileName);
        // The folder is the data folder itself, created if it is missing so that the first save
        // does not fail.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // UpdatedAt is overwritten at every save, so the stored value is the write time and not
        // the time Update ran.
        UpdatedAt = DateTimeOffset.UtcNow;
        var json = JsonSerializer.Serialize(this, JsonOptions);
        // Writing to a .tmp file and then moving it over the target means a failure during the
        // write leaves the previous record untouched.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, path, overwrite: true);
    }

    public bool Validate(string dataDirectory)
    {
        // Both paths are made absolute and compared ignoring case. For example, "./data" run from
        // /srv/app matches a stored "/srv/app/data".
        if (string.IsNullOrWhiteSpace(DataDirectory)) return false;
        var normalized = Path.GetFullPath(dataDirectory);
        var expected = Path.GetFullPath(DataDirectory);
        if (!string.Equals(normalized, expected, StringComparison.OrdinalIgnoreCase)) return false;

        var currentHash = ComputeDatabaseHash(dataDirectory);
        // When iris.db is missing and the record's hash is also null, both sides are null and the
        // check passes.
        return string.Equals(currentHash, DatabaseHash, StringComparison.OrdinalIgnoreCase);
    }

    public static string? ComputeDatabaseHash(string dataDirectory)
    {
        var dbPath = Path.Combine(dataDirectory, "iris.db");
        if (!File.Exists(dbPath)) return null;

        using var sha256 = SHA256.Create();
        // FileShare.ReadWrite lets the hash be taken while another process holds the database open
        // for writing. The result is 64 uppercase hex characters, and Validate compares it
        // ignoring case.
        using var stream = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Convert.ToHexString(sha256.ComputeHash(stream));
    }
}
