/*
 * Provisions a new installation in one synchronous pass. It checks the admin password, creates the
 * data, storage, backup, config and certificate folders, and confirms that the data folder accepts
 * database writes. It then builds the database and writes default settings through a
 * SettingsService. The same Database, SettingsService and ActivityService instances feed the user
 * service, which creates the administrator before the certificate is loaded. It finishes by saving
 * a bootstrap file in the platform config folder and an installation marker in the data folder,
 * and returns the paths, the certificate fingerprint and a server id.
 */
using System.Runtime.Versioning;
using Microsoft.Data.Sqlite;
using SyneVia.Core.Configuration;
using SyneVia.Core.Data;
using SyneVia.Core.Installation;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Security;

namespace SyneVia.Core.Services;

public sealed record InstallationResult(
    string DataDir,
    string StorageDir,
    string BackupDir,
    string FingerprintSha256,
    Guid ServerId,
    string AdminUser);

/// <summary>
/// Initializes an Iris data directory with an administrator user and
/// instance settings.
/// </summary>
public static class InstallationInitializer
{
    public static InstallationResult Initialize(InstallationOptions options, string adminPassword)
    {
        // Runs first, so a rejected password aborts before any folder, database or setting is
        // created.
        PasswordPolicy.Validate(adminPassword, options.AdminUser, options.ServerName);
        Directory.CreateDirectory(options.DataDir);
        Directory.CreateDirectory(options.StorageDir);
        Directory.CreateDirectory(options.BackupDir);

        // The probe needs the data folder to exist already; an invalid probe throws with its
        // message before the database is opened.
        var writeProbe = DatabaseWriteProbe.Probe(options.DataDir);
        if (!writeProbe.IsValid)
            throw new InvalidOperationException(writeProbe.Message);

        IPlatformPaths platformPaths = PlatformFactory.Paths;
        Directory.CreateDirectory(platformPaths.GetConfigDirectory());

        // GetFullPath makes the certificate folder absolute, and that absolute path is what the
        // bootstrap file later records.
        var certDir = Path.Combine(Path.GetFullPath(options.DataDir), "tls");
        Directory.CreateDirectory(certDir);

        var db = new Database(options.DataDir);
        // The database must be initialized before the settings service and user services are built
        // on it.
        db.Initialize();

        var settings = new SettingsService(db, PlatformFactory.SecretProtector);
        // Defaults for a fresh server: enabled HTTPS, daily backups to the chosen folder keeping
        // ten without file contents, thirty days of trash, three parallel uploads and thumbnails
        // on.
        settings.ServerHttpsPort = options.HttpsPort;
        settings.ServerEnabled = true;
        settings.ServerName = options.ServerName;
        settings.AutoBackupDestination = options.BackupDir;
        settings.AutoBackupEnabled = true;
        settings.AutoBackupIntervalHours = 24;
        settings.AutoBackupRetention = 10;
        settings.AutoBackupIncludeFiles = false;
        settings.TrashRetentionDays = 30;
        settings.UploadConcurrency = 3;
        settings.ThumbnailsEnabled = true;

        // The storage root is set and ensured before the user service receives these paths.
        var paths = new IrisPaths(platformPaths, options.DataDir, certDir);
        paths.SetStorageRoot(options.StorageDir);
        paths.EnsureStorageRoot();
        settings.StorageRoot = paths.StorageRoot;

        var activity = new ActivityService(db);
        var accounts = new UserService(db, settings, activity, paths);
        var email = new SmtpEmailSender(settings);
        new AccountAuthService(
            db,
            accounts,
            settings,
            activity,
            email,
            new AuthCodeProtector(AuthCodeProtector.GenerateKey()));

        // A quota of zero or less is stored as long.MaxValue, for example AdminQuota 0 gives an
        // unlimited admin. The admin username doubles as the display name, and
        // GetAwaiter().GetResult() blocks until the account exists, which keeps Initialize
        // synchronous.
        accounts.CreateUserAsync(
                options.AdminUser,
                options.AdminUser,
                adminPassword,
                UserRole.Admin,
                options.AdminQuota > 0 ? options.AdminQuota : long.MaxValue,
                "inicialización CLI")
            .GetAwaiter().GetResult();

        // Only the fingerprint of the loaded or created certificate pair is used here, for the
        // result.
        var certPair = PlatformFactory.CreateCertificateStore(certDir).LoadOrCreate();

        // The bootstrap file goes into the config folder created earlier, and the marker saved
        // next is given this path.
        var bootstrapPath = Path.Combine(platformPaths.GetConfigDirectory(), "bootstrap.json");
        new IrisBootstrap
        {
            Mode = RunMode.Installed,
            DataDirectory = options.DataDir,
            InstallDirectory = platformPaths.GetAppDirectory(),
            StorageDirectory = options.StorageDir,
            BackupDirectory = options.BackupDir,
            CertificateDirectory = certDir,
            ProvisionedByInstaller = true,
            AppVersion = IrisBootstrap.CurrentVersion,
            UpdatedAt = DateTimeOffset.UtcNow
        }.Save(bootstrapPath);

        settings.SetupCompleted = true;
        InstallationMarker.Create(options.DataDir, bootstrapPath).Save(options.DataDir);

        var serverId = ComputeServerId(paths);
        return new InstallationResult(options.DataDir, options.StorageDir, options.BackupDir,
            certPair.Pin, serverId, options.AdminUser);
    }

    /// <summary>
    /// Prefers the installId stored in .synevia.json in the data folder. If the file is
    /// missing or the property is absent, or reading, parsing or Guid.Parse throws, the empty catch
    /// falls through to a stable id. That fallback is the first 16 bytes of the SHA-256 of the data
    /// folder path, so the same path yields the same Guid.
    /// </summary>
    private static Guid ComputeServerId(IrisPaths paths)
    {
        var dataDir = paths.GetDataDirectory();
        var identityFile = Path.Combine(dataDir, ".synevia.json");
        if (File.Exists(identityFile))
        {
            try
            {
                var json = File.ReadAllText(identityFile);
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("installId", out var idEl))
                {
                    var idStr = idEl.GetString();
                    if (idStr != null)
                        return Guid.Parse(idStr);
                }
            }
            catch { }
        }

        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(dataDir));
        // SHA-256 yields 32 bytes, and the range keeps the first 16, exactly what the Guid
        // byte-array constructor requires.
        return new Guid(hash[..16]);
    }
}
