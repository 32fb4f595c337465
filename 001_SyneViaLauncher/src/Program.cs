/*
 * The program's start: reads the flags, loads the bootstrap pointer (a first start writes a portable
 * one whose data folder sits beside it), builds the core with this program's platform pieces,
 * starts its background services and the LAN server, and runs until Ctrl+C.
 */
using SyneVia.Core.Configuration;
using SyneVia.Core.Hosting;
using SyneVia.Core.Platform;
using SyneVia.Launcher.Platform;

namespace SyneVia.Launcher;

public static class Program
{
    public static async Task Main(string[] args)
    {
        await using var host = await StartAsync(args);
        Console.WriteLine(host.Lan.IsRunning
            ? $"SYNEVIA en marcha: {host.Lan.Url} (Ctrl+C para salir)"
            : "SYNEVIA en marcha sin LAN (lan.enabled apagado o la LAN no pudo arrancar). Ctrl+C para salir.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
    }

    public static async Task<IrisCoreHost> StartAsync(string[] args)
    {
        var bootstrapPath = Path.GetFullPath(StartupArguments.GetOption(args, "--bootstrap") ?? InstallerSupport.DefaultBootstrapPath);
        var bootstrap = IrisBootstrap.Load(bootstrapPath);
        if (!bootstrap.IsConfigured)
        {
            var root = Path.GetDirectoryName(bootstrapPath)!;
            bootstrap.Mode = RunMode.Portable;
            bootstrap.PortableRoot = root;
            bootstrap.InstallDirectory = AppContext.BaseDirectory;
            bootstrap.DataDirectory = Path.Combine(root, "Data");
            bootstrap.Save(bootstrapPath);
        }
        Directory.CreateDirectory(bootstrap.DataDirectory);
        // DPAPI exists only on Windows; elsewhere secrets are sealed with a key kept in the data folder.
        if (!OperatingSystem.IsWindows())
            PlatformFactory.SecretProtector = new KeyFileSecretProtector(Path.Combine(bootstrap.DataDirectory, "secrets.key"));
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
}
