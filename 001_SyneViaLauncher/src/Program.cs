/*
 * The program's start: reads the flags, loads the bootstrap pointer (a first start asks on the
 * console for the administrator, provisions the installation beside the bootstrap file and writes
 * a portable pointer), builds the core with this program's platform pieces, starts its background
 * services and the LAN server, and runs until Ctrl+C or SIGTERM.
 */
using System.Runtime.InteropServices;
using SyneVia.Core.Configuration;
using SyneVia.Core.Hosting;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Security;
using SyneVia.Core.Services;
using SyneVia.Launcher.Platform;

namespace SyneVia.Launcher;

public static class Program
{
    public static async Task Main(string[] args)
    {
        await using var host = await StartAsync(args);
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        // The LAN's web host takes SIGTERM for itself and cancels the exit, so the program hears it too.
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        Console.WriteLine(host.Lan.IsRunning
            ? $"SYNEVIA en marcha: {host.Lan.Url} (Ctrl+C para salir)"
            : "SYNEVIA en marcha sin LAN (lan.enabled apagado o la LAN no pudo arrancar). Ctrl+C para salir.");
        if (host.Lan.PairingCode is { } pairingCode)
            Console.WriteLine($"Código de emparejamiento: {pairingCode}");
        await stop.Task;
    }

    public static async Task<IrisCoreHost> StartAsync(string[] args)
    {
        var bootstrapPath = Path.GetFullPath(StartupArguments.GetOption(args, "--bootstrap") ?? InstallerSupport.DefaultBootstrapPath);
        var bootstrap = IrisBootstrap.Load(bootstrapPath);
        var root = Path.GetDirectoryName(bootstrapPath)!;
        var dataDirectory = bootstrap.IsConfigured ? bootstrap.DataDirectory : Path.Combine(root, "Data");
        // DPAPI exists only on Windows; elsewhere secrets are sealed with a key kept in the data folder.
        if (!OperatingSystem.IsWindows())
            PlatformFactory.SecretProtector = new KeyFileSecretProtector(Path.Combine(dataDirectory, "secrets.key"));
        if (!bootstrap.IsConfigured)
        {
            bootstrap = Provision(new InstallationOptions
            {
                DataDir = dataDirectory,
                StorageDir = Path.Combine(root, "Storage"),
                BackupDir = Path.Combine(root, "Backups"),
            });
            bootstrap.Mode = RunMode.Portable;
            bootstrap.PortableRoot = root;
            bootstrap.InstallDirectory = AppContext.BaseDirectory;
            bootstrap.Save(bootstrapPath);
        }
        Directory.CreateDirectory(bootstrap.DataDirectory);
        var host = IrisCoreHost.Create(bootstrapPath, bootstrap, bootstrap.DataDirectory, new CoreHostAdapters
        {
            CreateThumbnails = (paths, settings) => new ThumbnailProvider(paths, settings),
            Metadata = new FileMetadataReader(),
            MusicTagReader = FileMetadataReader.ReadMusicTags,
        });
        host.StartBackgroundServices();
        await host.StartLanIfEnabledAsync();
        return host;
    }

    /// <summary>
    /// First start: asks for the administrator on standard input (a script may pipe it) and
    /// provisions the installation; a password the policy refuses is reported and asked again.
    /// </summary>
    private static IrisBootstrap Provision(InstallationOptions options)
    {
        Console.WriteLine("Primer arranque de SYNEVIA: crea la cuenta de administrador.");
        options.AdminUser = Ask("Usuario administrador: ").Trim();
        string password;
        while (true)
        {
            password = Ask("Contraseña: ");
            try { PasswordPolicy.Validate(password, options.AdminUser, options.ServerName); break; }
            catch (ArgumentException ex) { Console.WriteLine(ex.Message); }
        }
        InstallationInitializer.Initialize(options, password);
        return IrisBootstrap.Load(Path.Combine(PlatformFactory.Paths.GetConfigDirectory(), "bootstrap.json"));
    }

    private static string Ask(string prompt)
    {
        Console.Write(prompt);
        return Console.ReadLine() ?? throw new InvalidOperationException("Arranque cancelado: falta el usuario o la contraseña del administrador.");
    }
}
