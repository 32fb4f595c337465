/*
 * Tests how the core reads its bootstrap file and data folder. It checks which run mode the shared
 * program uses, when an installed data folder counts as a provisioned first run, and which
 * databases are reported corrupt. A separate class runs outside the shared collection: it
 * initializes a full installation, checks that it is detected as healthy, starts it through the
 * launcher and signs in.
 */
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using SyneVia.Core.Configuration;
using SyneVia.Core.Data;
using SyneVia.Core.Installation;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Services;
using SyneVia.Launcher;

namespace SyneVia.Tests;

[Collection("program")]
public sealed class InstallationTests(ProgramFixture program)
{
    [Fact]
    public void FirstStartIsPortableAndOnlyAnEmptyProvisionedFolderCountsAsFirstRun()
    {
        // The shared program's bootstrap is portable, with its data under Root/Data, so it is not
        // a provisioned first run.
        var bootstrap = IrisBootstrap.Load(program.Host.BootstrapPath);
        Assert.Equal(RunMode.Portable, bootstrap.Mode);
        Assert.Equal(Path.Combine(program.Root, "Data"), bootstrap.DataDirectory);
        Assert.False(InstallationDetector.IsProvisionedFirstRun(bootstrap));

        // This bootstrap is installed, provisioned by the installer and points at a new empty
        // folder, which is the case shown counting as a first run.
        var provisioned = new IrisBootstrap { Mode = RunMode.Installed, ProvisionedByInstaller = true, DataDirectory = Directory.CreateDirectory(Path.Combine(program.Root, "Nueva")).FullName };
        Assert.True(InstallationDetector.IsProvisionedFirstRun(provisioned));
        // One unrelated file in the folder is enough to stop it counting as a first run.
        File.WriteAllText(Path.Combine(provisioned.DataDirectory, "ajeno.txt"), "x");
        Assert.False(InstallationDetector.IsProvisionedFirstRun(provisioned));
    }

    [Fact]
    public void AnUnreadableOrForeignDatabaseIsReportedCorrupt()
    {
        var garbage = Directory.CreateDirectory(Path.Combine(program.Root, "Rota")).FullName;
        // A plain text file named iris.db, which is not a SQLite file at all.
        File.WriteAllText(Path.Combine(garbage, "iris.db"), "esto no es una base de datos");
        var foreign = Directory.CreateDirectory(Path.Combine(program.Root, "Ajena")).FullName;
        // Pooling=False lets disposing the connection release the file before the validator opens
        // it.
        using (var connection = new SqliteConnection($"Data Source={Path.Combine(foreign, "iris.db")};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // This makes a readable SQLite file with only a one-column users table and
            // user_version 3. It must still be reported invalid.
            command.CommandText = "CREATE TABLE users(id TEXT); PRAGMA user_version = 3;";
            command.ExecuteNonQuery();
        }

        foreach (var folder in new[] { garbage, foreign })
        {
            Assert.False(InstallationValidator.ValidateDatabase(folder).IsValid);
            var detected = new InstallationDetector().DetectFromDataDirectory(folder);
            Assert.True(detected.IsCorrupt);
            Assert.NotEmpty(detected.Errors);
        }
        // The shared program's own data folder passes, so the check does not reject every folder.
        Assert.True(InstallationValidator.ValidateDatabase(program.Host.DataDirectory).IsValid);
    }
}

/// <summary>An installed start needs its own program: the core's lock allows one host per machine.</summary>
public sealed class InstalledStartTests
{
    [Fact]
    public async Task ProvisionedInstallationIsDetectedHealthyAndStartsThroughTheLauncherWithItsStorage()
    {
        var root = Path.Combine(Path.GetTempPath(), "synevia-install-" + Guid.NewGuid().ToString("N"));
        // PlatformFactory.Paths is static, so the original is saved and restored in finally. While
        // the test runs, the platform folders resolve under root.
        var original = PlatformFactory.Paths;
        PlatformFactory.Paths = new TestPlatformPaths(root);
        try
        {
            var options = new InstallationOptions
            {
                DataDir = Path.Combine(root, "Data"), StorageDir = Path.Combine(root, "Archivos"),
                BackupDir = Path.Combine(root, "Copias"), AdminUser = "admin", HttpsPort = ProgramFixture.FreePort(),
            };
            InstallationInitializer.Initialize(options, ProgramFixture.Password);
            // The bootstrap file is expected in the config directory that TestPlatformPaths maps
            // to root/config.
            var bootstrapPath = Path.Combine(root, "config", "bootstrap.json");
            var detected = new InstallationDetector().Detect(bootstrapPath, options.DataDir);
            Assert.Equal(InstallationStateKind.InstalacionSana, detected.State);
            // Detection also reports a healthy installation when it is given only the bootstrap
            // path.
            Assert.Equal(InstallationStateKind.InstalacionSana, new InstallationDetector().Detect(bootstrapPath).State);
            // The data was already initialized, so this is not a first run.
            Assert.False(InstallationDetector.IsProvisionedFirstRun(IrisBootstrap.Load(bootstrapPath)));

            // Writes a free port into the new database's settings before the start, so the host
            // does not bind a port that is in use.
            new SettingsService(new Database(options.DataDir), PlatformFactory.SecretProtector).ServerPort = ProgramFixture.FreePort();
            await using var host = await Program.StartAsync(["--bootstrap", bootstrapPath]);
            Assert.Equal(RunMode.Installed, host.Bootstrap.Mode);
            Assert.Equal(Path.GetFullPath(options.StorageDir), host.Paths.StorageRoot);
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{host.Lan.Port}") };
            var login = await http.PostAsJsonAsync("/api/v1/auth/login", new
            {
                username = "admin", password = ProgramFixture.Password,
                device = new { id = "pc-admin", name = "Test", platform = "android", appVersion = "1.0" },
            });
            Assert.True(login.IsSuccessStatusCode);
        }
        finally
        {
            PlatformFactory.Paths = original;
            // An IOException during cleanup is ignored, so it cannot fail the test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Maps each platform folder under root except the app directory, which stays the test
    /// binaries' folder.
    /// </summary>
    private sealed class TestPlatformPaths(string root) : IPlatformPaths
    {
        public string GetDataDirectory() => Path.Combine(root, "Data");
        public string GetConfigDirectory() => Path.Combine(root, "config");
        public string GetCertificateDirectory() => Path.Combine(root, "tls");
        public string GetDefaultStorageRoot() => Path.Combine(root, "Archivos");
        public string GetAppDirectory() => AppContext.BaseDirectory;
        public bool IsWindows => false;
    }
}
