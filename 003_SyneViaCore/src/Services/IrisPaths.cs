/*
 * Resolves absolute locations for the application's internal data (database, thumbnails, avatars,
 * logs, temp, backups, certificates) and for the administrator-chosen personal storage root with
 * its per-user files and trash folders. The constructor fixes and creates every internal directory
 * at once, so they exist before any service reads them. The storage root starts empty and is only
 * usable after SetStorageRoot; EnsureStorageRoot and EnsureUserDirectories then build the on-disk
 * tree and its marker file. Platform queries forward to the wrapped IPlatformPaths, except the
 * certificate directory, which returns the value resolved at construction.
 */
using System.Text.Json.Serialization;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;

namespace SyneVia.Core.Services;

/// <summary>
/// Offers the same storage layout through platform implementations, keeping service logic identical across supported systems.
/// </summary>
public sealed class IrisPaths : IPlatformPaths
{
    /// <summary>
    /// Identifies the hidden personal-storage marker file inside the storage root.
    /// </summary>
    public const string MarkerFileName = ".synevia.json";

    /// <summary>
    /// Wrapped platform implementation; most IPlatformPaths members at the end of the class
    /// delegate straight to it.
    /// </summary>
    private readonly IPlatformPaths _platformPaths;

    public IrisPaths(IPlatformPaths platformPaths, string dataDirectory, string? certificateDirectory = null)
    {
        _platformPaths = platformPaths ?? throw new ArgumentNullException(nameof(platformPaths));
        // A null platform object and a blank data directory both fail here, before any directory
        // is touched.
        if (string.IsNullOrWhiteSpace(dataDirectory))
        {
            throw new ArgumentException("Directorio de datos internos no configurado.", nameof(dataDirectory));
        }

        // Resolving to a full path now pins a relative argument to the current working directory
        // at construction, so later directory changes do not move the data.
        DataDirectory = Path.GetFullPath(dataDirectory);
        // Created before the subdirectories; CreateDirectory also creates missing parents and does
        // nothing when the folder already exists.
        Directory.CreateDirectory(DataDirectory);

        // A blank override falls back to the platform certificate directory; unlike the other
        // internal folders, this one is not created here.
        CertificateDirectory = string.IsNullOrWhiteSpace(certificateDirectory)
            ? platformPaths.GetCertificateDirectory()
            : Path.GetFullPath(certificateDirectory);

        // Every internal folder sits directly under DataDirectory, so moving the data directory
        // moves them all together.
        ThumbnailsDirectory = Path.Combine(DataDirectory, "thumbnails");
        AvatarsDirectory = Path.Combine(DataDirectory, "avatars");
        LogsDirectory = Path.Combine(DataDirectory, "logs");
        TempDirectory = Path.Combine(DataDirectory, "temp");
        BackupsDirectory = Path.Combine(DataDirectory, "backups");
        // Only the database file path is computed; the file itself is not created in this class.
        DatabasePath = Path.Combine(DataDirectory, "iris.db");

        var internalDirectories = new[]
        {
            ThumbnailsDirectory,
            AvatarsDirectory,
            LogsDirectory,
            TempDirectory,
            BackupsDirectory
        };

        // Because CreateDirectory is idempotent, constructing the class again over an existing
        // data directory is harmless.
        foreach (string directory in internalDirectories)
        {
            Directory.CreateDirectory(directory);
        }
    }

    public static IrisPaths CreateWithDefaults(IPlatformPaths platformPaths)
    {
        // Passing null for the certificate directory makes the constructor use the platform
        // certificate directory.
        return new IrisPaths(platformPaths, platformPaths.GetDataDirectory(), null);
    }

    /// <summary>
    /// Contains application metadata that is not part of the personal file store.
    /// </summary>
    public string DataDirectory { get; }

    /// <summary>
    /// Stores users, sessions, settings, activity and folder metadata.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Keeps generated thumbnails free from direct personal file organisation.
    /// </summary>
    public string ThumbnailsDirectory { get; }

    /// <summary>
    /// Keeps sanitised user profile images separate from visible personal storage.
    /// </summary>
    public string AvatarsDirectory { get; }

    /// <summary>
    /// Retains early operational diagnostics without exposing a file-server view.
    /// </summary>
    public string LogsDirectory { get; }

    /// <summary>
    /// Gives atomic writes and recovery code a dedicated temporary area.
    /// </summary>
    public string TempDirectory { get; }

    /// <summary>
    /// Directory reserved for backups.
    /// </summary>
    public string BackupsDirectory { get; }

    /// <summary>
    /// TLS certificate storage directory.
    /// </summary>
    public string CertificateDirectory { get; }

    /// <summary>
    /// Stores the location selected by the administrator for personal storage.
    /// </summary>
    public string StorageRoot { get; private set; } = string.Empty;
    /// <summary>
    /// Requires both a configured value and an existing folder, so a root on a drive that is no
    /// longer present reports false.
    /// </summary>
    public bool HasStorage => !string.IsNullOrWhiteSpace(StorageRoot) && Directory.Exists(StorageRoot);
    /// <summary>
    /// Computed on each read, so it always follows the latest SetStorageRoot call.
    /// </summary>
    public string UsersRoot => Path.Combine(StorageRoot, "users");

    /// <summary>
    /// Keeps cross-account recovery isolated from regular and individual user trash roots.
    /// </summary>
    public string DeletedUsersRoot => Path.Combine(StorageRoot, "_deleted_users");

    /// <summary>
    /// Updates the location used for personal accounts.
    /// </summary>
    public void SetStorageRoot(string storageRoot)
    {
        if (string.IsNullOrWhiteSpace(storageRoot))
        {
            throw new ArgumentException("La ubicacion de almacenamiento no puede estar vacia.", nameof(storageRoot));
        }

        // Trailing separators are trimmed so later combinations produce one form: a folder given
        // as Iris\ and as Iris resolve to the same StorageRoot. Existence is not checked here;
        // HasStorage does that.
        StorageRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(storageRoot));
    }

    /// <summary>
    /// Hides a user's on-disk account identifier behind its database identifier.
    /// </summary>
    public string GetUserRoot(Guid userId)
    {
        // The N format gives 32 hex digits with no hyphens or separators, so each account maps to
        // one stable folder name.
        return Path.Combine(UsersRoot, userId.ToString("N"));
    }

    /// <summary>
    /// Keeps a user's managed files beneath one predictable final subdirectory.
    /// </summary>
    public string GetUserFilesRoot(Guid userId)
    {
        return Path.Combine(GetUserRoot(userId), "files");
    }

    /// <summary>
    /// Returns the trash directory of a user.
    /// </summary>
    public string GetUserTrashRoot(Guid userId)
    {
        return Path.Combine(GetUserRoot(userId), "trash");
    }

    /// <summary>
    /// Creates the self-describing personal storage root and its user area.
    /// </summary>
    public void EnsureStorageRoot()
    {
        // HasStorage already requires the root to exist, so this method adds the users folder and
        // marker inside an existing folder rather than creating the root from nothing.
        if (!HasStorage)
        {
            throw new InvalidOperationException("La ubicacion de almacenamiento personal no esta configurada.");
        }

        Directory.CreateDirectory(StorageRoot);
        Directory.CreateDirectory(UsersRoot);

        string markerPath = Path.Combine(StorageRoot, MarkerFileName);
        // The marker is written only once; an existing file is left untouched, so its createdAt
        // keeps the first initialisation time.
        if (!File.Exists(markerPath))
        {
            string marker = System.Text.Json.JsonSerializer.Serialize(
                new { product = "SYNEVIA", version = 1, createdAt = DateTimeOffset.UtcNow },
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(markerPath, marker);
        }
    }

    /// <summary>
    /// Creates a user's files and trash directories together with the content category folders.
    /// </summary>
    public void EnsureUserDirectories(Guid userId)
    {
        // Calling this first makes user setup throw when no storage root is configured, and
        // guarantees the users folder and marker exist.
        EnsureStorageRoot();
        string filesRoot = GetUserFilesRoot(userId);
        Directory.CreateDirectory(filesRoot);
        Directory.CreateDirectory(GetUserTrashRoot(userId));

        // Category folders live inside the files root, next to each other; repeated calls only
        // create the ones that are missing.
        var visibleDirectories = new[]
        {
            "photos",
            "videos",
            "documents",
            "audio",
            "archives",
            "other"
        };

        foreach (string directory in visibleDirectories)
        {
            Directory.CreateDirectory(Path.Combine(filesRoot, directory));
        }
    }

    /// <summary>
    /// Converts a stored avatar reference into a path without allowing path separators.
    /// </summary>
    public string GetAvatarPath(string? avatarFile)
    {
        // A missing reference yields an empty string, not the avatars directory itself.
        if (string.IsNullOrWhiteSpace(avatarFile))
        {
            return string.Empty;
        }

        // GetFileName drops any directory part, so a reference such as sub\face.png resolves to
        // face.png inside AvatarsDirectory.
        string fileName = Path.GetFileName(avatarFile);
        return Path.Combine(AvatarsDirectory, fileName);
    }

    #region IPlatformPaths Implementation

    public string GetDataDirectory() => _platformPaths.GetDataDirectory();
    public string GetConfigDirectory() => _platformPaths.GetConfigDirectory();
    /// <summary>
    /// Returns the value fixed at construction, which may be the override, rather than asking the
    /// platform again.
    /// </summary>
    public string GetCertificateDirectory() => CertificateDirectory;
    public string GetDefaultStorageRoot() => _platformPaths.GetDefaultStorageRoot();
    public string GetAppDirectory() => _platformPaths.GetAppDirectory();
    public bool IsWindows => _platformPaths.IsWindows;

    #endregion
}
