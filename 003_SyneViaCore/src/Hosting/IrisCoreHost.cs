/*
 * Composes the storage server's services around one data directory while holding a process-wide
 * host lock, and manages the LAN server's lifecycle, restores, automatic backups and maintenance.
 * Create takes the lock and then runs the private constructor, which checks the data directory,
 * recovers a restore left half done, resolves the certificate folder, initializes the database, saves the bootstrap, builds the
 * services in dependency order and starts the user-request loop. After that, callers use
 * StartBackgroundServices to start the LAN and a single maintenance pass. LAN start and pause
 * share a semaphore and a paused flag, and once a restore has succeeded, LAN start, maintenance
 * and automatic backups are all skipped. LocalNucleoInfo writes a JSON file describing the running
 * LAN endpoint so local apps can find it, and DisposeAsync cancels background work, removes that
 * file and releases the lock last.
 */
using SyneVia.Core.Configuration;
using SyneVia.Core.Data;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;
using SyneVia.Core.Services;
using SyneVia.Core.Services.IrisBot;
using SyneVia.Core.Services.Valneno;
using SyneVia.Core.Services.Lan;

namespace SyneVia.Core.Hosting;

/// <summary>
/// Núcleo embebible de SYNEVIA. Compone los servicios, abre la base de datos
/// y construye el servidor LAN.
/// </summary>
public sealed class IrisCoreHost : IAsyncDisposable
{
    /// <summary>
    /// How long Create waits for the host lock before reporting that another program already has
    /// the core open.
    /// </summary>
    public static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Held for the host's whole lifetime; DisposeAsync releases it last, and Create releases it if
    /// construction throws.
    /// </summary>
    private readonly CoreHostLock _hostLock;
    /// <summary>
    /// Cancelled in DisposeAsync to stop the user-request loop started at the end of the
    /// constructor.
    /// </summary>
    private readonly CancellationTokenSource _backgroundCts = new();
    private readonly Task _userRequestsTask;
    /// <summary>
    /// Set from 0 to 1 with Interlocked.Exchange, so StartMaintenanceOnce launches maintenance at
    /// most once per host.
    /// </summary>
    private int _maintenanceStarted;
    /// <summary>
    /// A 0/1 flag taken with Interlocked.Exchange and cleared in a finally, so at most one
    /// automatic backup runs at a time.
    /// </summary>
    private int _autoBackupRunning;
    /// <summary>
    /// A counter rather than a flag, so overlapping restores each count; automatic backups are
    /// skipped while it is above zero.
    /// </summary>
    private int _restoresRunning;
    /// <summary>
    /// Set by PauseLanAsync and cleared by ResumeLanAsync, and checked by StartLanIfEnabledAsync so
    /// that a plain start never undoes a deliberate pause.
    /// </summary>
    private bool _lanPaused;
    /// <summary>
    /// Serializes LAN start and pause so that a check-then-start cannot interleave with a stop.
    /// </summary>
    private readonly SemaphoreSlim _lanStartGate = new(1, 1);
    private int _disposed;

    private IrisCoreHost(
        CoreHostLock hostLock,
        string bootstrapPath,
        IrisBootstrap bootstrap,
        string dataDirectory,
        CoreHostAdapters adapters)
    {
        _hostLock = hostLock;
        BootstrapPath = bootstrapPath;
        Bootstrap = bootstrap;
        DataDirectory = dataDirectory;

        // The directory is probed before anything is opened in it; an invalid result aborts
        // construction with the probe's message, and Create then releases the lock.
        var probe = DatabaseWriteProbe.Probe(dataDirectory);
        if (!probe.IsValid)
            throw new InvalidOperationException(probe.Message);
        var recovery = RestoreRecovery.RecoverIfNeeded(dataDirectory);
        if (!recovery.Success)
            throw new InvalidOperationException(recovery.Error);
        // The bootstrap records the directory in memory here, but it is only written to disk after
        // the database initializes, so a failed Initialize leaves the saved bootstrap unchanged.
        Bootstrap.DataDirectory = dataDirectory;

        var platform = PlatformFactory.Paths;
        var protector = PlatformFactory.SecretProtector;
        var certificateLocationNotes = new List<string>();
        var certificateDirectory = Bootstrap.CertificateDirectory;
        // A folder is resolved only when the bootstrap names none. Notes are collected in a list
        // because the activity log does not exist yet; they are logged once Activity is built.
        if (string.IsNullOrWhiteSpace(certificateDirectory))
        {
            certificateDirectory = CertificateLocation.Resolve(
                dataDirectory,
                platform.GetCertificateDirectory(),
                CertificateLocation.VolumeSupportsPermissions,
                certificateLocationNotes.Add);
            // Permissions are tightened only if the certificate file already exists. A failure
            // becomes a logged note instead of stopping startup.
            try
            {
                var certificatePath = Path.Combine(certificateDirectory, CertificateLocation.CertificateFileName);
                if (File.Exists(certificatePath))
                    PlatformFactory.CreateCertificateStore(certificateDirectory).ProtectPaths();
            }
            catch (Exception ex)
            {
                certificateLocationNotes.Add("No se pudieron restringir los permisos del certificado TLS: " + ex.Message);
            }
        }
        Paths = new IrisPaths(platform, dataDirectory, certificateDirectory);
        Database = new Database(dataDirectory);
        Database.Initialize();
        Bootstrap.Save(bootstrapPath);
        Settings = new SettingsService(Database, protector);
        Activity = new ActivityService(Database);
        foreach (var note in certificateLocationNotes)
        {
            // Each note is logged on its own, and a logging failure is swallowed so that it never
            // blocks startup.
            try { Activity.Log(null, "lan.certificate_location", note); }
            catch { }
        }
        Users = new UserService(Database, Settings, Activity, Paths);
        Mail = new SmtpEmailSender(Settings);
        // Services are built in dependency order, each receiving only ones created before it;
        // WriteGate is built before Files, Uploads, Backups and UserRequests so that all four
        // share one instance.
        Accounts = new AccountAuthService(Database, Users, Settings, Activity, Mail,
            adapters.CreateCodeProtector(Settings));
        Sessions = new SessionService(Database, Activity);
        WriteGate = new WriteGate();
        Files = new FileService(Database, Settings, Paths, Activity, Users, WriteGate);
        Uploads = new UploadSessionService(Database, Paths, Users, Files, Activity, WriteGate);
        Storage = new StorageService(Settings, Paths, Database, Users);
        Migration = new MigrationService(Paths, Settings, Activity, Storage);
        Backups = new BackupService(Database, Paths, Settings, Activity, WriteGate);
        TransferLimits = new TransferLimitService(Database, Activity);
        Transfers = new TransferManager(Files, Settings, TransferLimits);
        // La miniatura sirve tanto a Core como al servidor LAN: el motor se comparte.
        Thumbnails = adapters.CreateThumbnails?.Invoke(Paths, Settings);
        UserRequests = new UserRequestService(Database, Users, Activity, WriteGate);
        Invitations = new InvitationService(Database, Users, Settings, Activity);
        Shares = new ShareService(Database, Users, Files, Activity);
        Library = new LibraryService(Database, Files, Activity);
        GuestLinks = new GuestLinkService(Database, Files, Users, Activity);
        Music = new MusicService(Database, Files, Activity);
        Valneno = new ValnenoService(Database, Settings);
        // Iris Bot se construye antes que LanServer, que lo recibe.
        IrisBot = new SyneVia.Core.Services.IrisBot.IrisBotService(Database, Settings, Activity);
        ValnenoStories = new ValnenoStoryService(Database, Valneno);
        ValnenoStories.ResetInterrupted();
        // TagReader is static on MusicService, so assigning it affects the whole process; when the
        // adapters supply no reader, the existing value is left as it is.
        if (adapters.MusicTagReader != null)
            MusicService.TagReader = adapters.MusicTagReader;
        Details = new FileDetailsService(Files, adapters.Metadata);
        // Built last among the services because it takes many of them, including Thumbnails,
        // Uploads, TransferLimits, Accounts and IrisBot.
        Lan = new LanServer(Files, Users, Sessions, Settings, Activity, Paths, UserRequests, Thumbnails, Uploads,
            Invitations, metadata: adapters.Metadata, transferLimits: TransferLimits,
            accounts: Accounts, irisBot: IrisBot);
        // Una carpeta explícita en Ajustes se aplica a las rutas del núcleo.
        if (!string.IsNullOrWhiteSpace(Settings.StorageRoot))
            Paths.SetStorageRoot(Settings.StorageRoot);

        // Servicio en segundo plano: solicitudes de usuario.
        _userRequestsTask = Task.Run(() => UserRequests.RunAsync(_backgroundCts.Token));

        // El arranque del LAN y las tareas pesadas de mantenimiento no se lanzan aquí.
    }

    public string BootstrapPath { get; }
    public IrisBootstrap Bootstrap { get; }
    public string DataDirectory { get; }

    public IrisPaths Paths { get; }
    public Database Database { get; }
    public SettingsService Settings { get; }
    public ActivityService Activity { get; }
    public UserService Users { get; }
    public SmtpEmailSender Mail { get; }
    public FileDetailsService Details { get; }
    public AccountAuthService Accounts { get; }
    public SessionService Sessions { get; }
    public FileService Files { get; }
    public LibraryService Library { get; }
    public MusicService Music { get; }
    public ValnenoService Valneno { get; }
    public ValnenoStoryService ValnenoStories { get; }
    public IrisBotService IrisBot { get; }
    public GuestLinkService GuestLinks { get; }
    public UploadSessionService Uploads { get; }
    public StorageService Storage { get; }
    public MigrationService Migration { get; }
    public BackupService Backups { get; }
    public TransferManager Transfers { get; }
    public TransferLimitService TransferLimits { get; }
    public IThumbnailProvider Thumbnails { get; }
    public UserRequestService UserRequests { get; }
    public InvitationService Invitations { get; }
    public ShareService Shares { get; }
    public LanServer Lan { get; }
    public WriteGate WriteGate { get; }
    /// <summary>
    /// Set only after a successful restore and never cleared on this instance, which blocks LAN
    /// start, maintenance and automatic backups until the core is recreated.
    /// </summary>
    public bool RestorePendingRestart { get; private set; }

    /// <summary>
    /// Crea el núcleo. Separado del constructor para poder cerrar el lock si falla la composición.
    /// </summary>
    public static IrisCoreHost Create(string bootstrapPath, IrisBootstrap bootstrap, string dataDirectory, CoreHostAdapters adapters)
    {
        // The lock is acquired before any construction; a null result means the timeout expired,
        // which is reported as another open instance.
        ArgumentNullException.ThrowIfNull(adapters);
        var hostLock = CoreHostLock.TryAcquire(LockTimeout)
            ?? throw new InvalidOperationException("El núcleo de SYNEVIA ya está abierto en otro programa de esta PC. Ciérralo antes de abrir este.");
        // If the constructor fails for any reason, the lock is released and the original exception
        // is rethrown.
        try { return new IrisCoreHost(hostLock, bootstrapPath, bootstrap, dataDirectory, adapters); }
        catch { hostLock.Dispose(); throw; }
    }

    /// <summary>Recarga la configuración desde la base de datos.</summary>
    public void ReloadConfiguration()
    {
        // Reloads and then reapplies the storage root; a blank root leaves whatever root Paths
        // already had.
        Settings.Reload();
        if (!string.IsNullOrWhiteSpace(Settings.StorageRoot))
            Paths.SetStorageRoot(Settings.StorageRoot);
    }

    /// <summary>Indica si el LAN se ha pausado a propósito.</summary>
    public bool LanPaused => Volatile.Read(ref _lanPaused);

    /// <summary>
    /// Pausa el LAN sin cambiar el ajuste de inicio: el servidor se cierra y
    /// <see cref="ResumeLanAsync"/> lo reabre.
    /// </summary>
    public async Task PauseLanAsync()
    {
        await _lanStartGate.WaitAsync().ConfigureAwait(false);
        // Errors from stopping the server or deleting the discovery file are swallowed, and the
        // gate is always released.
        try
        {
            // The flag is set before stopping, so a start that is waiting on the gate sees it and
            // returns without restarting.
            Volatile.Write(ref _lanPaused, true);
            if (Lan.IsRunning)
                await Lan.StopAsync().ConfigureAwait(false);
            // El LAN de este proceso ya no atiende: se retira el indicador local.
            LocalNucleoInfo.Delete();
        }
        catch { }
        finally
        {
            _lanStartGate.Release();
        }
    }

    /// <summary>Reanuda el LAN tras haberse pausado con <see cref="PauseLanAsync"/>.</summary>
    public Task ResumeLanAsync()
    {
        // The flag is cleared outside the gate. StartLanIfEnabledAsync then rechecks every
        // condition, so a resume does nothing if the server is disabled or a restart is pending.
        Volatile.Write(ref _lanPaused, false);
        return StartLanIfEnabledAsync();
    }

    /// <summary>Arranca el LAN si la configuración lo tiene habilitado y aún no está corriendo.</summary>
    public async Task StartLanIfEnabledAsync()
    {
        await _lanStartGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Any of these conditions returns early, so repeated calls while the server is running
            // are harmless.
            if (RestorePendingRestart || Volatile.Read(ref _restoresRunning) > 0 || LanPaused || !Settings.ServerEnabled || Lan.IsRunning)
                return;
            // A failure here is swallowed by the catch, which leaves the LAN stopped and publishes
            // no discovery file.
            await Lan.StartAsync(Settings.ServerPort).ConfigureAwait(false);
            PublishLocalInfo();
        }
        catch { }
        finally
        {
            _lanStartGate.Release();
        }
    }

    /// <summary>
    /// Identidad con la que el LAN de este proceso se anuncia a los clientes locales:
    /// datos suficientes para que la app la reconozca y se conecte al Núcleo operativo.
    /// </summary>
    public void PublishLocalInfo()
    {
        // Nothing is written while the server is stopped, and any existing file is left alone.
        if (!Lan.IsRunning)
            return;
        // A blank or whitespace-only server name is published as "SYNEVIA".
        var name = Settings.ServerName.Trim();
        new LocalNucleoInfo(
                name.Length == 0 ? "SYNEVIA" : name,
                SyneVia.Core.Services.LanIdentity.ComputeServerId(Paths),
                Lan.Port,
                Lan.HttpsPort,
                Lan.TlsFingerprintSha256,
                Environment.ProcessId,
                DateTimeOffset.UtcNow)
            .Save();
    }

    /// <summary>
    /// Arranca las tareas residentes y un único mantenimiento. La guarda evita lanzar
    /// mantenimientos paralelos.
    /// </summary>
    public void StartBackgroundServices()
    {
        // Fire-and-forget; StartLanIfEnabledAsync swallows its own errors.
        _ = StartLanIfEnabledAsync();
        StartMaintenanceOnce();
        // Automatic backups: RunAutoBackupIfDueAsync decides each minute whether one is due, until
        // DisposeAsync cancels the background token.
        var token = _backgroundCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await RunAutoBackupIfDueAsync().ConfigureAwait(false);
                    await Task.Delay(TimeSpan.FromMinutes(1), token).ConfigureAwait(false);
                }
                catch { }
            }
        });
    }

    /// <summary>Lanza una sola vez el mantenimiento no esencial.</summary>
    public void StartMaintenanceOnce()
    {
        // Exchange returns the previous value, so only the first call sees 0 and launches
        // maintenance. RunMaintenanceAsync itself is public and has no such guard.
        if (RestorePendingRestart || Interlocked.Exchange(ref _maintenanceStarted, 1) != 0)
            return;
        _ = RunMaintenanceAsync();
    }

    /// <summary>
    /// Restaura una copia de seguridad ("clon") con <see cref="BackupService.RestoreAsync"/>.
    /// Durante el reemplazo detiene el LAN. Si termina con éxito, el núcleo queda pendiente
    /// de reinicio; si falla sin requerir recuperación, vuelve a arrancar el LAN.
    /// </summary>
    public async Task<RestoreResult> RestoreBackupAsync(string zipPath, IProgress<ProgressReport>? progress = null, CancellationToken cancellationToken = default)
    {
        // The counter stays raised for the whole restore, so automatic backups are skipped
        // meanwhile; the finally lowers it even if RestoreAsync throws.
        Interlocked.Increment(ref _restoresRunning);
        RestoreResult result;
        try
        {
            // The callback handed to BackupService stops the LAN directly, without taking
            // _lanStartGate and without setting the paused flag.
            result = await Backups.RestoreAsync(zipPath, progress, cancellationToken,
                async _ =>
                {
                    await Lan.StopAsync().ConfigureAwait(false);
                    LocalNucleoInfo.Delete();
                }).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _restoresRunning);
        }
        // After a successful restore the LAN is not restarted: setting this flag also makes any
        // later StartLanIfEnabledAsync return early.
        if (result.Success)
        {
            // Restaurar sustituye iris.db y los objetos físicos del árbol activo:
            // el llamador debe reiniciar el núcleo.
            RestorePendingRestart = true;
            return result;
        }
        // A failed restore that needs no recovery tries to bring the LAN back under the normal
        // checks; when recovery is required, the LAN stays down.
        if (!result.RequiresRecovery)
        {
            try { await StartLanIfEnabledAsync().ConfigureAwait(false); } catch { }
        }
        return result;
    }

    /// <summary>
    /// Ejecuta una copia automática si está activada y ha llegado su momento.
    /// No hace nada (<see cref="AutoBackupOutcome.NotDue"/>) si no toca o ya hay una en curso.
    /// Una copia fallida se registra y se devuelve como fallo con el siguiente intento.
    /// </summary>
    public async Task<AutoBackupOutcome> RunAutoBackupIfDueAsync()
    {
        if (RestorePendingRestart || Volatile.Read(ref _restoresRunning) > 0)
            return AutoBackupOutcome.NotDue;
        // One reference to the settings object is used for the checks, the backup and the schedule
        // updates.
        var settings = Settings;
        if (!settings.AutoBackupEnabled || string.IsNullOrWhiteSpace(settings.AutoBackupDestination))
            return AutoBackupOutcome.NotDue;
        if (!AutoBackupSchedule.IsDue(settings, DateTimeOffset.UtcNow))
            return AutoBackupOutcome.NotDue;
        // Skips when BackupService already reports a backup in progress, before claiming the
        // automatic-backup flag.
        if (Backups.IsRunning)
            return AutoBackupOutcome.NotDue;
        // Sólo una ejecución a la vez.
        if (Interlocked.Exchange(ref _autoBackupRunning, 1) != 0)
            return AutoBackupOutcome.NotDue;
        try
        {
            var destination = settings.AutoBackupDestination;
            // Read before the attempt and returned in the success outcome, so the caller sees the
            // failure count that preceded this success.
            var previousFailures = settings.AutoBackupFailureCount;
            try
            {
                await Backups.CreateAsync(destination, settings.AutoBackupIncludeFiles, true, null,
                    default, settings.AutoBackupFileTypes).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The value returned by RecordFailure becomes the outcome's failure count, and
                // NextAttempt is read after the failure has been recorded.
                var next = AutoBackupSchedule.RecordFailure(settings, DateTimeOffset.UtcNow, ex.Message);
                string? id = null;
                // If logging itself throws, the outcome carries a null correlation id.
                try { id = Activity.LogException(ex, "backup", "auto"); }
                catch { }
                return new AutoBackupOutcome(AutoBackupResult.Failed, next, ex, id,
                    AutoBackupSchedule.NextAttempt(settings));
            }
            // Success is recorded before cleanup, so a retention cleanup failure is only logged
            // and the outcome is still Succeeded.
            AutoBackupSchedule.RecordSuccess(settings, DateTimeOffset.UtcNow);
            try { Backups.CleanupAutomaticBackups(destination, settings.AutoBackupRetention); }
            catch (Exception ex) { try { Activity.LogException(ex, "backup", "auto-cleanup"); } catch { } }
            return new AutoBackupOutcome(AutoBackupResult.Succeeded, previousFailures, null, null, null);
        }
        finally
        {
            // Cleared on every path out of the try, including the failure return.
            Volatile.Write(ref _autoBackupRunning, 0);
        }
    }

    /// <summary>
    /// Mantenimiento en segundo plano: limpia sesiones, subidas y cuentas caducadas,
    /// recorta la actividad y concilia la papelera de cada usuario mientras haya almacenamiento.
    /// </summary>
    public Task RunMaintenanceAsync()
    {
        // Runs on the thread pool so the caller is not blocked. Any exception silently ends the
        // pass and skips the remaining steps and users.
        return Task.Run(async () =>
        {
            try
            {
                Sessions.CleanupExpired();
                Uploads.CleanupExpired();
                Accounts.CleanupExpired();
                Activity.Trim();
                foreach (var user in Users.GetUsers())
                {
                    // Checked before each user, so storage becoming unavailable stops the loop for
                    // all remaining users.
                    if (!Paths.HasStorage)
                        break;
                    // Each user is reconciled before their expired trash is purged.
                    await Files.ReconcileUserAsync(user.Id).ConfigureAwait(false);
                    await Files.PurgeExpiredTrashAsync(user.Id).ConfigureAwait(false);
                }
            }
            catch { }
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        try
        {
            // Cancels the loop and waits at most three seconds; a timeout or a cancellation
            // exception is swallowed.
            _backgroundCts.Cancel();
            await _userRequestsTask.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        }
        catch { }
        _backgroundCts.Dispose();
        // The finally releases the host lock even if disposing Transfers or Lan throws, and that
        // exception still propagates.
        try
        {
            // El indicador se retira con el proceso.
            LocalNucleoInfo.Delete();
            Transfers.Dispose();
            await Lan.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _hostLock.Dispose();
        }
    }
}

/// <summary>
/// Identidad del Núcleo que corre en esta máquina, publicada como un fichero estático
/// (<c>%LOCALAPPDATA%\SYNEVIA\nucleo.json</c>) para que la app local sepa a qué
/// Núcleo conectarse.
/// </summary>
public sealed record LocalNucleoInfo(
    string Name,
    Guid ServerId,
    int HttpPort,
    int HttpsPort,
    string FingerprintSha256,
    int ProcessId,
    DateTimeOffset StartedAt)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; WriteIndented makes
    /// the file readable by hand.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Resolved on each access from the current user's local application data folder.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SYNEVIA", "nucleo.json");

    public string LoopbackUrl => $"http://127.0.0.1:{HttpPort}";

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The file is written to a temporary name and then moved over the target, so Load
            // never reads a half-written file.
            var temp = FilePath + ".tmp";
            File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(this, Json));
            File.Move(temp, FilePath, overwrite: true);
        }
        catch { } // sólo es una ayuda de descubrimiento; nunca debe impedir arrancar
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON for this record.
    /// </summary>
    public static LocalNucleoInfo? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            return System.Text.Json.JsonSerializer.Deserialize<LocalNucleoInfo>(File.ReadAllText(FilePath), Json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// If Load returns null or anything throws, the file is left in place.
    /// </summary>
    public static void Delete()
    {
        try
        {
            var current = Load();
            // Borrar sólo lo que este proceso publicó: dos instancias (o una antigua que termina
            // despacio) no deben retirar el indicador que acaba de escribir otra.
            if (current is not null && current.ProcessId == Environment.ProcessId)
                File.Delete(FilePath);
        }
        catch { }
    }
}

/// <summary>
/// Resultado de una pasada de copia automática.
/// </summary>
public sealed record AutoBackupOutcome(
    AutoBackupResult Result,
    int Failures,
    Exception? Error,
    string? CorrelationId,
    DateTimeOffset? NextAttempt)
{
    /// <summary>
    /// One shared instance with zero failures, no error, no correlation id and no next attempt.
    /// </summary>
    public static AutoBackupOutcome NotDue { get; } = new(AutoBackupResult.NotDue, 0, null, null, null);
}
