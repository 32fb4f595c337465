/*
 * Starts the desktop client as a single running copy. OnStartup first handles the update and
 * uninstall modes. It then takes a named mutex, starts two background threads that wait on named
 * events, builds the tray icon, and either opens the connect window or retries a saved sign-in
 * quietly. OpenSession and SignOut swap MainWindow between the connect window and the main window,
 * keeping _session and the tray tooltip in step. The background sign-in loop rechecks _session,
 * MainWindow and IsQuitting after each await, so a manual sign-in or a quit wins over it.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using SyneVia.Client.Api;
using SyneVia.Client.Services;
using SyneVia.Client.Views;
using SyneVia.Core.Installation;

namespace SyneVia.Client;

/// <summary>
/// Cliente de escritorio de SYNEVIA.
///
/// Vive en un icono junto al reloj; la ventana es para cuando hace falta.
/// </summary>
public partial class App : Application
{
    /// <summary>Dos cosas a la vez: que solo arranque una copia, y que una segunda copia pueda pedirle a la primera que se muestre en vez de molestar.</summary>
    private const string InstanceName = "Local\\SyneVia.Client";
    /// <summary>
    /// Auto-reset event that ListenForShow waits on; a second copy opens it by this name and sets
    /// it.
    /// </summary>
    private const string ShowEventName = "Local\\SyneVia.Client.Show";
    private const string Name = "SYNEVIA para PC";

    /// <summary>
    /// Held by the first copy until OnExit; a copy that finds another already running disposes it
    /// and sets it to null.
    /// </summary>
    private System.Threading.Mutex? _singleInstanceMutex;
    private System.Threading.EventWaitHandle? _showSignal;
    /// <summary>La sesión de la cuenta con la que se trabaja ahora (null si no hay).</summary>
    private ClientSession? _session;
    /// <summary>El icono de aviso: es el corazón de esta app; la ventana es para cuando te hace falta.</summary>
    private SyneVia.App.Services.TrayIcon? _tray;

    /// <summary>Permite que otro proceso cierre a este de forma educada; lleva al final el número del propio proceso.</summary>
    public const string CloseEventPrefix = "Local\\SyneVia.Client.Close.";

    /// <summary>
    /// Set only by Quit; once shutdown has begun, a late background sign-in, a tray click or a
    /// second Quit does nothing.
    /// </summary>
    public bool IsQuitting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        SyneVia.App.Services.AppIcon.Initialize("cliente");

        // Aplicar una actualización va antes de cualquier otra cosa.
        if (HasFlag(e.Args, ClientInstall.ApplyUpdateFlag))
        {
            // Both maintenance modes return before the mutex is taken, so they run even while
            // another copy holds it, and their result becomes the process exit code.
            Shutdown(ClientUpdater.ApplyFromStaging(e.Args));
            return;
        }

        if (HasFlag(e.Args, ClientInstall.UninstallFlag))
        {
            Shutdown(ClientUninstaller.Run());
            return;
        }

        // Marks a launch at system start: a second copy then stays silent, and the first copy
        // signs in in the background instead of showing a window.
        var inicio = HasFlag(e.Args, ClientInstall.AutostartFlag);

        // Una sola copia. Lanzarla otra vez a mano pide que se muestre la que ya hay; al arrancar con el sistema no se hace nada más.
        _singleInstanceMutex = new System.Threading.Mutex(true, InstanceName, out var created);
        // With initiallyOwned true, the first copy holds the mutex from here; created is false
        // when another process already has the name.
        if (!created)
        {
            if (!inicio)
            {
                try
                {
                    // OpenExisting throws if the first copy has not created the event yet; the
                    // catch lets this copy exit anyway.
                    using var show = System.Threading.EventWaitHandle.OpenExisting(ShowEventName);
                    show.Set();
                }
                catch { }
            }
            // This copy never owned the mutex, so it only drops the handle and shuts down before
            // any window or tray exists.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            Shutdown();
            return;
        }

        // Registered only in the surviving copy; from here on, UI-thread exceptions go to
        // OnUnhandled.
        DispatcherUnhandledException += OnUnhandled;

        ListenForShow();
        ListenForClose();

        SyneVia.Client.Services.ThemeManager.Apply(ClientSettings.Current.Theme);

        ClientUpdater.StartupMaintenance(e.Args);

        SyneVia.App.Services.AppIcon.RefreshShortcuts();

        // BuildTrayMenu is passed as a factory, and it reads the current session on each call, so
        // the backup item reflects the state when the menu is built.
        _tray = new SyneVia.App.Services.TrayIcon(Name, BuildTrayMenu);
        _tray.OpenRequested += (_, _) => ShowFromTray();
        _tray.ExitRequested += (_, _) => RequestQuit();

        // OnStartup returns at once; the retry loop resumes on the UI thread after each await, so
        // it can touch MainWindow and _tray directly.
        if (inicio)
            StartInBackgroundAsync();
        else
            ShowConnect(resume: true);
    }

    /// <summary>
    /// Whole-argument match ignoring case: --INICIO counts, --inicio=1 does not.
    /// </summary>
    private static bool HasFlag(string[] args, string flag)
        => System.Linq.Enumerable.Any(args, a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));

    /// <param name="resume">Si se intenta retomar la sesión guardada (false al cerrar sesión).</param>
    public void ShowConnect(bool resume)
    {
        // Once the user or a resumed session signs in, the callback opens the main window visibly.
        var connect = new ConnectWindow(resume, session => OpenSession(session, show: true));
        MainWindow = connect;
        connect.Show();
    }

    private void OpenSession(ClientSession session, bool show)
    {
        _session = session;

        var main = new MainWindow(session, SignOut);
        var old = MainWindow;
        // The new window becomes MainWindow before the old one closes, so the checks on MainWindow
        // elsewhere see no gap.
        MainWindow = main;
        // Al llegar del arranque con el sistema la ventana espera en segundo plano, sin mostrarse.
        if (show) main.Show();
        // From the background loop, old is null, because that loop only reaches here while
        // MainWindow is null.
        old?.Close();

        if (_tray is not null)
            _tray.Tooltip = $"SYNEVIA para PC · {(session.Server.IsLocal ? "núcleo de esta PC" : session.Server.Name)}";
    }

    /// <summary>Entrar solo al arrancar con el sistema: intenta el núcleo durante un rato, porque la red y el núcleo pueden no estar listos de inmediato. Sin mostrar nada; avisa por el globo si al final no se consigue.</summary>
    private async Task StartInBackgroundAsync()
    {
        // Unos diez minutos en total: hay equipos a los que tarda en alcanzarles la red después de encenderse.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (_session is not null || MainWindow is not null || IsQuitting) return;   // el usuario ha abierto el programa solo
            // A false keepTrying means a retry cannot help; the loop then stops early and shows
            // the tray notice.
            var (session, keepTrying) = await ConnectWindow.ResumeInBackgroundAsync();
            if (session is not null)
            {
                if (_session is not null || MainWindow is not null || IsQuitting)
                {
                    session.Dispose();   // se ha resuelto antes; no se gasta la sesión sin usar
                    return;
                }
                OpenSession(session, show: false);
                return;
            }
            if (!keepTrying) break;
            // There are 20 pauses of 30 seconds, one after each failed attempt including the last,
            // so the wait totals 600 seconds plus the time the attempts take.
            await Task.Delay(TimeSpan.FromSeconds(30));
        }
        // Reached after every attempt fails or keepTrying is false; no notice appears if the user
        // signed in or quit meanwhile.
        if (_session is null && MainWindow is null && !IsQuitting)
            _tray?.ShowNotice(Name, "No se pudo entrar solo en el núcleo. Haz clic aquí para entrar.");
    }

    /// <param name="forget">true = cierra la sesión en el servidor y olvida la sesión guardada; false = solo suelta la sesión abierta.</param>
    private async void SignOut(bool forget)
    {
        // _session is cleared before the first await, so a Quit during logout finds no session and
        // does not dispose it a second time.
        var session = _session;
        _session = null;
        if (session is not null)
        {
            if (forget)
            {
                await session.Api.LogoutAsync();
                // Only the stored refresh token is cleared; the server entry itself stays in the
                // settings.
                var saved = ClientSettings.Current.Find(session.Server.ServerId);
                if (saved is not null) { saved.ProtectedRefreshToken = null; ClientSettings.Current.Save(); }
            }
            session.Dispose();
        }

        // Sin ventana abierta el programa seguiría vivo y colgado, invisible: se vuelve a la pantalla de entrar.
        if (_tray is not null) _tray.Tooltip = Name;
        var old = MainWindow;
        // Opens the connect window before closing the old one, in the same order as OpenSession.
        ShowConnect(resume: false);
        old?.Close();
    }

    // ---- El programa y la ventana ----

    public void ShowFromTray()
    {
        if (IsQuitting) return;
        var w = MainWindow;
        // With no window yet, for example while the background sign-in is still retrying, this
        // opens the connect window; the loop then returns at its next check.
        if (w is null) { ShowConnect(resume: true); return; }
        w.Show();
        if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
        w.Activate();
    }

    public void NoticeKeptInTray()
    {
        // The balloon appears only once per saved settings, because the flag is saved before it is
        // shown.
        if (ClientSettings.Current.TrayNoticeShown) return;
        ClientSettings.Current.TrayNoticeShown = true;
        ClientSettings.Current.Save();
        _tray?.ShowNotice(Name, "Sigue junto al reloj: copia tus carpetas y termina las transferencias. Para salir, usa el menú de este icono.");
    }

    public void RequestQuit()
    {
        var s = _session;
        // Cerrar la ventana solo deja el icono; aquí se sale del todo.
        if (s is not null && s.Transfers.ActiveCount > 0
            && !Ui.Confirm("Hay transferencias en curso. Si sales, se cortan (las subidas siguen la próxima vez que las reintentes). ¿Salir igual?", null))
            return;
        // Reached when there is no session, no active transfer, or the user confirmed the prompt.
        Quit();
    }

    public void Quit()
    {
        // Guard so the tray handler, the close event and OnExit can all lead here safely.
        if (IsQuitting) return;
        IsQuitting = true;
        // Disposing here empties _tray, so the Dispose call in OnExit does nothing for the tray.
        _session?.Dispose();
        _session = null;
        _tray?.Dispose();
        _tray = null;
        Shutdown();
    }

    private System.Windows.Controls.ContextMenu BuildTrayMenu()
    {
        var open = new System.Windows.Controls.MenuItem { Header = "Abrir SYNEVIA para PC", FontWeight = FontWeights.SemiBold };
        open.Click += (_, _) => ShowFromTray();

        // Snapshot taken when the menu is built; the click handler reads _session again, since it
        // may have changed while the menu was open.
        var s = _session;
        var backup = new System.Windows.Controls.MenuItem
        {
            Header = s?.Backups.IsRunning == true ? "Copiando tus carpetas…" : "Copiar mis carpetas ahora",
            IsEnabled = s is not null && !s.Backups.IsRunning
                        && System.Linq.Enumerable.Any(s.Backups.Rules, r => r.Enabled),
        };
        backup.Click += async (_, _) =>
        {
            // A failed backup run shows as a tray notice instead of reaching OnUnhandled.
            try { if (_session is { } bs) await bs.Backups.RunAllAsync(); }
            catch (Exception ex) { _tray?.ShowNotice(Name, Ui.Describe(ex)); }
        };

        var quit = new System.Windows.Controls.MenuItem { Header = "Salir de SYNEVIA para PC" };
        quit.Click += (_, _) => RequestQuit();

        var separator = (Style)FindResource("MenuSeparatorStyle");
        var menu = new System.Windows.Controls.ContextMenu { MinWidth = 230 };
        menu.Items.Add(open);
        menu.Items.Add(backup);
        menu.Items.Add(new System.Windows.Controls.Separator { Style = separator });
        menu.Items.Add(quit);
        return menu;
    }

    public void Notify(string text) => _tray?.ShowNotice(Name, text);

    private void ListenForShow()
    {
        // Auto-reset: each Set from a second copy releases one WaitOne, so each extra launch shows
        // the window once.
        _showSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);
        new System.Threading.Thread(() =>
        {
            // Runs on a background thread so its endless wait cannot keep the process alive;
            // BeginInvoke moves ShowFromTray onto the UI thread.
            while (_showSignal.WaitOne())
                Dispatcher.BeginInvoke(new Action(ShowFromTray));
        })
        { IsBackground = true, Name = "IRIS cliente: mostrar" }.Start();
    }

    private void ListenForClose()
    {
        // Manual-reset and named per process, for example ending in .4120 for process 4120, so
        // another process can target this exact copy.
        var close = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset,
            CloseEventPrefix + Environment.ProcessId);
        new System.Threading.Thread(() =>
        {
            close.WaitOne();
            // Calls Quit directly, so no transfer prompt appears, unlike RequestQuit.
            Dispatcher.BeginInvoke(new Action(Quit));
        })
        { IsBackground = true, Name = "IRIS cliente: cerrar" }.Start();
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // El fallo se atiende: se avisa y sigue.
        e.Handled = true;
        // A failure while showing the message is ignored instead of escaping the handler.
        try { MessageBox.Show(Ui.Describe(e.Exception), "SYNEVIA", MessageBoxButton.OK, MessageBoxImage.Warning); }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Covers shutdowns that did not go through Quit; after Quit, _tray is already null.
        _tray?.Dispose();
        _singleInstanceMutex?.Dispose();
        base.OnExit(e);
    }
}
