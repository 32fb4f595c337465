/*
 * Hosts one signed-in session. A section key from the sidebar, a child view or the Valneno bubble
 * goes into Navigate, which builds a fresh view in ContentHost. Two dispatcher timers run in the
 * background: one polls the server every 30 seconds, and the other looks for a client release,
 * first after 20 seconds and then every 6 hours. Static and session events push notices, user
 * changes and session loss into the window. The _signingOut and _cleanedUp flags link the
 * sign-out, tray and quit paths, so CleanupWindow unhooks events and stops timers at most once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Views;

public partial class MainWindow : Window
{
    private readonly ClientSession _session;
    /// <summary>
    /// Supplied by the creator of the window; every sign-out path calls it last, after
    /// CleanupWindow.
    /// </summary>
    private readonly Action<bool> _signOut;
    private readonly DispatcherTimer _serverTimer;
    /// <summary>
    /// Starts at 20 seconds so the first update check comes soon after opening; its Tick handler
    /// then stretches the interval to 6 hours.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// The NowPlaying panel's vertical offset. SetNowPlayingOpen animates it between the content
    /// height (hidden below) and 0 (fully up).
    /// </summary>
    private readonly TranslateTransform _nowPlayingSlide = new();
    /// <summary>
    /// Release found by the last check. While it is non-null, CheckForUpdateAsync does no further
    /// checks, and Update_Click has something to install.
    /// </summary>
    private ClientRelease? _release;
    private bool _updating;
    /// <summary>
    /// Set before any sign-out cleanup. Window_Closing then lets the window close without offering
    /// the tray or quitting, and OnSessionLost acts only once.
    /// </summary>
    private bool _signingOut;
    /// <summary>
    /// Starts true, so the first failed poll raises the lost-connection notice and a first
    /// successful poll stays silent.
    /// </summary>
    private bool _serverOnline = true;
    private string _currentKey = "home";
    /// <summary>
    /// Path of the last play reported to the server. A repeat of that path (case-insensitive) is
    /// not counted again.
    /// </summary>
    private string? _lastPlayed;
    /// <summary>
    /// The single desktop bubble, null while none is shown.
    /// </summary>
    private Controls.ValnenoBubbleWindow? _valnenoBubble;
    /// <summary>
    /// Makes CleanupWindow idempotent, since it can be reached from a sign-out path and then again
    /// from Window_Closing.
    /// </summary>
    private bool _cleanedUp;

    public AudioPlayerService Player { get; }
    public ClientSession Session => _session;

    public MainWindow(ClientSession session, Action<bool> signOut)
    {
        InitializeComponent();
        _session = session;
        _signOut = signOut;
        // Local servers show only the app name; remote ones add the server name after a middle
        // dot.
        Title = session.Server.IsLocal ? "SYNEVIA" : $"SYNEVIA · {session.Server.Name}";

        RefreshUserCard();
        // Starts as online. The first real check only happens when _serverTimer first ticks, 30
        // seconds later.
        UpdateServerStatus(true);
        UpdateThemeTooltip();

        // Static event, removed again in CleanupWindow; otherwise the closed window would stay
        // referenced.
        UiNotifications.Notification += OnNotification;

        // The player belongs to the session and outlives this window, which is why CleanupWindow
        // removes the handlers added below.
        Player = session.Player;
        MusicBar.Attach(Player);
        NowPlaying.Attach(Player);
        NowPlaying.RenderTransform = _nowPlayingSlide;
        // The bar's expand button toggles the panel from its current visibility; SetNowPlayingOpen
        // ignores an open request when no track is loaded.
        MusicBar.ExpandToggled += (_, _) => SetNowPlayingOpen(NowPlaying.Visibility != Visibility.Visible);
        NowPlaying.CollapseRequested += (_, _) => SetNowPlayingOpen(false);
        Player.TrackChanged += OnTrackChanged;
        Player.PlaybackFailed += OnPlaybackFailed;
        // Fire-and-forget: the window does not wait for the preferences to load.
        _ = Player.LoadPreferencesAsync();

        session.UserChanged += OnUserChanged;
        session.Api.SessionLost += OnSessionLost;

        _serverTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // CheckServerAsync catches its own exceptions, so a failing server never stops the timer.
        _serverTimer.Tick += async (_, _) => await CheckServerAsync();
        _serverTimer.Start();

        // Periodic update checks are wired up only when self-update is possible; otherwise only
        // CheckForUpdateNowAsync looks for releases.
        if (ClientUpdater.CanSelfUpdate)
        {
            _updateTimer.Tick += async (_, _) =>
            {
                // Set before awaiting, so the next tick is 6 hours away even if this check is slow
                // or fails.
                _updateTimer.Interval = TimeSpan.FromHours(6); // tras la primera pasada, cada 6 h
                await CheckForUpdateAsync();
            };
            _updateTimer.Start();
        }

        // Needs InitializeComponent to have run, because it touches the named nav buttons and
        // ContentHost.
        Navigate("home");
        // Solo arranca la naturaleza del escritorio si Valneno está activado.
        Loaded += (_, _) => StartValneno();
    }

    // ---- Navegación ----

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Abrir cualquier sección oculta la cabina completa.
        SetNowPlayingOpen(false);
        // Tag carries the section key. A sender without a string Tag only collapses the player.
        if (sender is RadioButton rb && rb.Tag is string key) Navigate(key);
    }

    /// <summary>
    /// Called from clicks, child views and Valneno, so it sets the radio states itself rather than
    /// relying on a click. A new section needs an entry in the map, the radio list, the title
    /// switch and the content switch. Each call builds a new view instance, so the previous
    /// section's view is dropped.
    /// </summary>
    public void Navigate(string key)
    {
        var map = new Dictionary<string, RadioButton>
        {
            ["home"] = NavHome, ["valneno"] = NavValneno, ["files"] = NavFiles, ["favorites"] = NavFavorites, ["gallery"] = NavGallery,
            ["photos"] = NavPhotos, ["videos"] = NavVideos, ["documents"] = NavDocuments,
            ["audio"] = NavAudio, ["archives"] = NavArchives, ["other"] = NavOther,
            ["transfers"] = NavTransfers, ["trash"] = NavTrash, ["music"] = NavMusic,
            ["cleanup"] = NavCleanup, ["links"] = NavLinks, ["folder-backups"] = NavFolderBackups, ["settings"] = NavSettings,
        };
        // Unknown keys fall back to NavHome, which matches the home view chosen by the content
        // switch's default.
        var active = map.TryGetValue(key, out var b) ? b : NavHome;
        // Set explicitly because programmatic navigation clicks nothing; for example,
        // Navigate("files") from HomeView must still highlight Mis archivos.
        foreach (var radio in new[] { NavHome, NavValneno, NavFiles, NavFavorites, NavGallery, NavMusic, NavCleanup, NavLinks, NavPhotos, NavVideos, NavDocuments, NavAudio, NavArchives, NavOther,
                                      NavTransfers, NavTrash, NavFolderBackups, NavSettings })
            radio.IsChecked = ReferenceEquals(radio, active);

        HeaderTitle.Text = key switch
        {
            "home" => "Inicio",
            "valneno" => "Valneno",
            "files" => "Mis archivos",
            "favorites" => "Favoritos",
            "gallery" => "Galería",
            "cleanup" => "Limpieza",
            "music" => "IRIS Música",
            "links" => "Enlaces para invitados",
            "photos" => "Fotografías",
            "videos" => "Videos",
            "documents" => "Documentos",
            "audio" => "Música y audio",
            "archives" => "Archivos comprimidos",
            "other" => "Otros archivos",
            "transfers" => "Transferencias",
            "trash" => "Papelera",
            "folder-backups" => "Copias de carpetas",
            "settings" => "Configuración",
            _ => "SYNEVIA"
        };
        _currentKey = key;

        // If a view constructor throws, the previous content stays on screen while the header and
        // radio already show the new section; the exception becomes an error notice.
        try
        {
            ContentHost.Content = key switch
            {
                "home" => CreateHome(),
                "valneno" => CreateValneno(),
                "files" => new FilesView(_session, null),
                "favorites" => CreateFavorites(),
                "gallery" => new GalleryView(_session),
                "cleanup" => CreateCleanup(),
                "music" => CreateMusic(),
                "links" => new GuestLinksView(_session),
                "photos" => new FilesView(_session, category: "photos"),
                "videos" => new FilesView(_session, category: "videos"),
                "documents" => new FilesView(_session, category: "documents"),
                "audio" => new FilesView(_session, category: "audio"),
                "archives" => new FilesView(_session, category: "archives"),
                "other" => new FilesView(_session, category: "other"),
                "transfers" => new TransfersView(_session),
                "trash" => new TrashView(_session),
                "folder-backups" => new FolderBackupsView(_session),
                "settings" => CreateSettings(),
                _ => CreateHome()
            };
        }
        catch (Exception ex)
        {
            UiNotifications.Error("No se pudo abrir la sección: " + ex.Message);
        }
    }

    /// <summary>
    /// Home and Cleanup request navigation by key, which is routed straight back into Navigate.
    /// </summary>
    private HomeView CreateHome()
    {
        var v = new HomeView(_session);
        v.NavigateRequested += Navigate;
        return v;
    }

    /// <summary>
    /// Favorites and Music ask for a folder by path, which OpenFolder handles.
    /// </summary>
    private FavoritesView CreateFavorites()
    {
        var v = new FavoritesView(_session);
        v.OpenFolderRequested += OpenFolder;
        return v;
    }

    private MusicView CreateMusic()
    {
        var v = new MusicView(_session);
        v.OpenFolderRequested += OpenFolder;
        return v;
    }

    private CleanupView CreateCleanup()
    {
        var v = new CleanupView(_session);
        v.NavigateRequested += Navigate;
        return v;
    }

    /// <summary>
    /// The settings view receives the sign-out callback; its forget value is passed unchanged to
    /// _signOut.
    /// </summary>
    private SettingsView CreateSettings()
    {
        var v = new SettingsView(_session, forget =>
        {
            // Same order as Logout_Click: flag, then cleanup, then callback, so Window_Closing
            // lets the window go.
            _signingOut = true;
            CleanupWindow();
            _signOut(forget);
        });
        v.NavigateRequested += Navigate;
        return v;
    }

    /// <summary>Vuelve a la sección de Archivos, posicionada en la carpeta indicada.</summary>
    public void OpenFolder(string path)
    {
        // Navigate sets the radio and title. The plain FilesView it creates is then replaced by
        // one opened at path.
        Navigate("files");
        try { ContentHost.Content = new FilesView(_session, null, path); }
        catch (Exception ex) { UiNotifications.Error("No se pudo abrir la carpeta: " + ex.Message); }
    }

    /// <summary>
    /// Runs on every track change, including when playback stops and no track remains.
    /// </summary>
    private void OnTrackChanged(object? sender, EventArgs e)
    {
        MusicBar.Visibility = Player.HasTrack ? Visibility.Visible : Visibility.Collapsed;
        if (!Player.HasTrack) SetNowPlayingOpen(false); // parar la música cierra su cabina
        // RecordPlay ignores null, so stopping leaves _lastPlayed set; playing that same track
        // again right after is not counted.
        RecordPlay(Player.Current);
    }

    private void OnPlaybackFailed(object? sender, string message)
    {
        UiNotifications.Error(message);
    }

    private void RecordPlay(FileItem? item)
    {
        // Only consecutive repeats are skipped; for example, the sequence A, A, B records A and
        // then B.
        if (item is null || string.Equals(item.Path, _lastPlayed, StringComparison.OrdinalIgnoreCase)) return;
        _lastPlayed = item.Path;
        // Copied into locals so the background task reads no window fields.
        var api = _session.Api;
        var path = item.Path;
        // En segundo plano y sin reportar errores: contar reproducciones no debe molestar al usuario.
        _ = Task.Run(async () =>
        {
            // Failures are swallowed and the count is not retried.
            try { await IrisEndpoints.RecordPlayAsync(api, path); } catch { /* no pasa nada si no se cuenta */ }
        });
    }

    /// <summary>Reproduce toda la biblioteca de música aleatoriamente (lo usa Valneno por voz).</summary>
    private async void PlayAllMusicShuffled()
    {
        // The method is async void, so every exception has to be caught here rather than reaching
        // the dispatcher.
        try
        {
            var lib = await IrisEndpoints.MusicAsync(_session.Api);
            if (lib.Tracks.Count == 0)
            {
                UiNotifications.Info("Aún no hay música en IRIS para reproducir.");
                return;
            }
            // Shuffles by sorting on a random key per track; playback starts at the first item of
            // the shuffled list.
            var queue = lib.Tracks.Select(t => t.File).OrderBy(_ => Random.Shared.Next()).ToList();
            Player.Play(queue, queue[0]);
        }
        catch (Exception ex) { UiNotifications.ReportError("No se pudo poner música.", ex); }
    }

    /// <summary>
    /// Abre y cierra el reproductor completo desde abajo, con un deslizamiento fluido
    /// (tecla Esc o botón cerrar). El reproductor se oculta al cerrarse, incluso si el
    /// usuario cambia de sección en medio de la animación.
    /// </summary>
    private void SetNowPlayingOpen(bool open)
    {
        // A panel still visible but tagged "closing" counts as hidden, so reopening during the
        // close animation is allowed and reverses it.
        var showing = NowPlaying.Visibility == Visibility.Visible && (NowPlaying.Tag as string) != "closing";
        if (open == showing) return;
        // Opening requires a loaded track; closing always goes ahead.
        if (open && !Player.HasTrack) return;

        // Travel is at least 200 units so the slide stays visible in a small content area; for
        // example, a content height of 150 still slides from 200.
        var height = Math.Max(200, ContentHost.ActualHeight);
        var ease = new System.Windows.Media.Animation.CubicEase
        {
            EasingMode = open ? System.Windows.Media.Animation.EasingMode.EaseOut
                              : System.Windows.Media.Animation.EasingMode.EaseIn
        };
        // Opening always starts fully below and runs 260 ms with ease-out. Closing starts from the
        // current offset and runs 200 ms with ease-in, so interrupting an opening slide does not
        // jump.
        var animation = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = open ? height : _nowPlayingSlide.Y,
            To = open ? 0 : height,
            Duration = TimeSpan.FromMilliseconds(open ? 260 : 200),
            EasingFunction = ease
        };
        MusicBar.SetExpanded(open);
        if (open)
        {
            NowPlaying.Tag = null;
            NowPlaying.Visibility = Visibility.Visible;
        }
        else
        {
            // The tag marks a pending close. The completion handler collapses the panel only if no
            // reopen has cleared the tag in the meantime.
            NowPlaying.Tag = "closing";
            animation.Completed += (_, _) =>
            {
                if (NowPlaying.Tag as string != "closing") return;
                NowPlaying.Visibility = Visibility.Collapsed;
                NowPlaying.Tag = null;
            };
        }
        // Starting a new animation on Y replaces any running one, so the latest open or close
        // request wins.
        _nowPlayingSlide.BeginAnimation(TranslateTransform.YProperty, animation);
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Teclas multimedia del teclado (play/pausa, siguiente, anterior): activas
        // viendo lo que se vea.
        switch (e.Key)
        {
            // Because this is a preview handler, media keys reach the player before the focused
            // child sees them, whatever section is showing. They are marked handled so no child
            // acts on them too.
            case System.Windows.Input.Key.MediaPlayPause:
                Player.TogglePlay();
                e.Handled = true;
                return;
            case System.Windows.Input.Key.MediaNextTrack:
                Player.Next();
                e.Handled = true;
                return;
            case System.Windows.Input.Key.MediaPreviousTrack:
                Player.Previous();
                e.Handled = true;
                return;
        }

        // Esc only closes a panel that is open and not already closing; otherwise the key passes
        // through.
        if (e.Key == Key.Escape && NowPlaying.Visibility == Visibility.Visible
            && (NowPlaying.Tag as string) != "closing")
        {
            SetNowPlayingOpen(false);
            e.Handled = true;
        }
    }

    // ---- Valneno (vista + naturaleza en el escritorio) ----

    private ValnenoView CreateValneno()
    {
        // The in-app view and the desktop bubble share HandleValnenoAction, so both trigger the
        // same navigation and playback.
        var v = new ValnenoView(_session);
        v.ActionRequested += HandleValnenoAction;
        v.BubbleToggled += on => { if (on) ShowValnenoBubble(); else CloseValnenoBubble(); };
        return v;
    }

    /// <summary>Muestra la naturaleza de Valneno si está activado (se llama al abrir la app).</summary>
    private void StartValneno()
    {
        // Runs on Loaded and reads the saved preference.
        if (ClientSettings.Current.ValnenoBubble) ShowValnenoBubble();
    }

    /// <summary>Activa o apaga la naturaleza de Valneno en el escritorio desde Ajustes (la preferencia ya se guardó).</summary>
    public void SetValnenoBubble(bool on)
    {
        if (on) ShowValnenoBubble(); else CloseValnenoBubble();
    }

    /// <summary>Refresca el tooltip del botón de tema de la esquina.</summary>
    public void RefreshThemeButton() => UpdateThemeTooltip();

    private void ShowValnenoBubble()
    {
        // At most one bubble exists; a second show request does nothing.
        if (_valnenoBubble is not null) return;
        try
        {
            var bubble = new Controls.ValnenoBubbleWindow(_session);
            bubble.ActionRequested += HandleValnenoAction;
            // Brings the main window back from the tray before navigating.
            bubble.OpenInIrisRequested += () =>
            {
                ((App)Application.Current).ShowFromTray();
                Navigate("valneno");
            };
            bubble.HideRequested += () =>
            {
                // Hiding from the bubble saves the preference as off, so StartValneno will not
                // reopen it on the next start.
                ClientSettings.Current.ValnenoBubble = false;
                ClientSettings.Current.Save();
                CloseValnenoBubble();
                UiNotifications.Info("Valneno dejó el escritorio. Vuelve a activarlo desde su sección.");
            };
            bubble.Show();
            // Assigned only after Show succeeds, so a failed show leaves the field null and a
            // later call can retry.
            _valnenoBubble = bubble;
        }
        catch (Exception ex) { UiNotifications.Error("No se pudo mostrar a Valneno en el escritorio: " + ex.Message); }
    }

    private void CloseValnenoBubble()
    {
        // The field is cleared before Close, so a later ShowValnenoBubble creates a new bubble;
        // exceptions from Close are ignored.
        var b = _valnenoBubble;
        _valnenoBubble = null;
        try { b?.Close(); } catch { }
    }

    private void HandleValnenoAction(string action)
    {
        // Only these five "ir:" actions navigate. "musica:reproducir" starts shuffled playback,
        // and any other action is ignored.
        var nav = action switch
        {
            "ir:musica" => "music",
            "ir:archivos" => "files",
            "ir:galeria" => "gallery",
            "ir:favoritos" => "favorites",
            "ir:papelera" => "trash",
            _ => null
        };
        if (nav is not null)
        {
            // Llevar a esa parte de IRIS trae la ventana al frente (saliendo del escritorio si hace falta).
            ((App)Application.Current).ShowFromTray();
            SetNowPlayingOpen(false); // la cabina de música se cierra al cambiar de sección
            Navigate(nav);
            return;
        }
        if (action == "musica:reproducir") PlayAllMusicShuffled();
    }

    // ---- Usuario y chip de servidor ----

    private void OnUserChanged() =>
        Dispatcher.BeginInvoke(new Action(RefreshUserCard));

    /// <summary>
    /// Draws the card in two stages. Name, role, initials and profile colour appear immediately;
    /// then, if the user has an avatar, the downloaded image replaces the initials. Any failure
    /// while loading or decoding the avatar keeps the initials.
    /// </summary>
    private async void RefreshUserCard()
    {
        var user = _session.User;
        UserNameText.Text = user.Name;
        UserRoleText.Text = user.IsAdmin ? "Administrador" : "Usuario";
        UserInitialsText.Text = Ui.Initials(user.Name);
        UserInitialsText.Visibility = Visibility.Visible;
        // Uses the profile colour brush when the helper returns one, else the theme accent
        // resource, else a fixed colour.
        UserAvatarEllipse.Fill = Ui.ProfileColorBrush(user.ProfileColor)
                                 ?? TryBrush("AccentGradientBrush", Color.FromRgb(0x7C, 0x5C, 0xFF));

        if (!user.HasAvatar) return;
        try
        {
            var bytes = await IrisEndpoints.AvatarAsync(_session.Api);
            // Bytes that cannot be decoded leave the initials showing.
            if (ThumbnailCache.Decode(bytes) is not { } image) return;
            UserAvatarEllipse.Fill = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            UserInitialsText.Visibility = Visibility.Collapsed;
        }
        catch { /* se queda la inicial */ }
    }

    private async void UserCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Once the dialog is accepted, the user is reloaded. If the reload fails, the card is
        // redrawn from the existing user, and the success notice shows in both cases.
        var dlg = new Dialogs.AccountDialog(_session) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        try { await _session.RefreshUserAsync(); }
        catch { RefreshUserCard(); }
        UiNotifications.Success("Tu cuenta se actualizó correctamente.");
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Two confirmations are asked. The second, destructive one appears only while transfers
        // are active, and declining either leaves the session untouched.
        if (!Dialogs.ConfirmDialog.Show(this, "Cerrar sesión",
                "Se cerrará tu sesión en este equipo y volverás a la pantalla de entrada. Las copias de carpetas se detienen hasta que vuelvas a entrar.",
                "Cerrar sesión", danger: false)) return;
        if (_session.Transfers.ActiveCount > 0
            && !Dialogs.ConfirmDialog.Show(this, "Transferencias en curso",
                "Hay transferencias en curso y se cortarán. Las subidas siguen la próxima vez que las reintentes.",
                "Cerrar sesión igual", danger: true)) return;
        // Flag, then cleanup, then callback; the flag lets Window_Closing pass if the window is
        // closed during sign-out.
        _signingOut = true;
        CleanupWindow();
        _signOut(true);
    }

    /// <summary>El servidor revocó la sesión (cerrada desde otro equipo, o caducó): se vuelve a la entrada.</summary>
    private void OnSessionLost()
    {
        // Marshalled onto the window's dispatcher. The _signingOut check makes a repeated
        // session-lost event, or one arriving during a manual sign-out, do nothing.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_signingOut) return;
            _signingOut = true;
            // The message is owned by this window only while it is visible, for example not while
            // it is hidden in the tray.
            Ui.Info("Tu sesión se cerró (desde otro equipo o porque caducó). Vuelve a entrar.", IsVisible ? this : null);
            CleanupWindow();
            _signOut(true);
        }));
    }

    private void Theme_Click(object sender, RoutedEventArgs e)
    {
        // Cycles Dark to Amoled to Light to Dark; any other stored value counts as light and moves
        // on to Dark.
        var next = ClientSettings.Current.Theme switch
        {
            "Dark" => "Amoled",
            "Amoled" => "Light",
            _ => "Dark"
        };
        // The theme is applied before saving, and then the tooltip is refreshed to describe the
        // next step.
        ThemeManager.Apply(next);
        ClientSettings.Current.Theme = next;
        ClientSettings.Current.Save();
        UpdateThemeTooltip();
    }

    private void UpdateThemeTooltip()
    {
        // Mirrors the cycle in Theme_Click, so the two switches must change together.
        ThemeButton.ToolTip = ClientSettings.Current.Theme switch
        {
            "Dark" => "Tema oscuro · clic para pasar a AMOLED (negro puro)",
            "Amoled" => "Tema AMOLED · clic para pasar a claro",
            _ => "Tema claro · clic para pasar a oscuro"
        };
    }

    /// <summary>
    /// A successful server-info call means online, and any exception means offline. Notices fire
    /// only on a change: online then a failure gives the error notice, a second failure is silent,
    /// and a later success gives the recovered notice.
    /// </summary>
    private async Task CheckServerAsync()
    {
        try
        {
            await _session.Api.GetServerInfoAsync();
            if (!_serverOnline) UiNotifications.Success("Se recuperó la conexión con el núcleo.");
            UpdateServerStatus(true);
        }
        catch
        {
            if (_serverOnline) UiNotifications.Error("Se perdió la conexión con el núcleo. Se reintentará sola.");
            UpdateServerStatus(false);
        }
    }

    private void UpdateServerStatus(bool online)
    {
        _serverOnline = online;
        // One brush is shared by the header chip and the sidebar card.
        var brush = online ? Ui.Freeze("#34D399") : Ui.Freeze("#F87171");
        var server = _session.Server;
        LanChipDot.Fill = brush;
        SidebarLanDot.Fill = brush;
        LanChipText.Text = online ? "Conectado" : "Sin conexión";
        SidebarLanTitle.Text = server.IsLocal ? "IRIS Núcleo de esta PC" : server.Name;
        // While online, the sidebar shows the host and port from the API base address.
        SidebarLanStatus.Text = online ? _session.Api.BaseUrl.Authority : "Sin conexión · reintentando";
        // The same tooltip goes on both indicators; for example, a reachable remote server gives
        // "Conectado a «name» (host:port)."
        var tip = $"{(online ? "Conectado a " : "Sin conexión con ")}" +
                  $"{(server.IsLocal ? "IRIS Núcleo de esta PC" : $"«{server.Name}»")} ({_session.Api.BaseUrl.Authority}).";
        SidebarLanCard.ToolTip = tip;
        LanChip.ToolTip = tip;
    }

    /// <summary>
    /// Clicking the chip forces an immediate check instead of waiting for the timer.
    /// </summary>
    private async void LanChip_Click(object sender, MouseButtonEventArgs e) => await CheckServerAsync();

    private void SidebarLanCard_Click(object sender, MouseButtonEventArgs e) => Navigate("settings");

    // ---- Actualización ----

    private async Task CheckForUpdateAsync()
    {
        // Skips while an update is running or once a release is known, so the banner is filled
        // once. Errors from the check are ignored silently.
        if (_updating || _release is not null) return;
        try { _release = await ClientUpdater.CheckAsync(_session.Api); }
        catch { return; }
        if (_release is null) return;
        UpdateText.Text = $"Hay una versión nueva de SYNEVIA para PC ({_release.Version}). Tienes la {IrisApi.AppVersion}.";
        UpdateBar.Visibility = Visibility.Visible;
        // When the window is hidden, the app is also asked to notify, since the banner cannot be
        // seen.
        if (!IsVisible) ((App)Application.Current).Notify("Hay una versión nueva (" + _release.Version + "). Ábrelo para actualizar.");
    }

    /// <summary>Comprueba ahora si hay actualización (el botón de Ajustes). Devuelve la versión nueva, o null si estás al día.</summary>
    public async Task<ClientRelease?> CheckForUpdateNowAsync()
    {
        // Clearing the field forces a fresh check. The result is null when the client is up to
        // date, when the check fails, or while an update is running.
        _release = null;
        await CheckForUpdateAsync();
        return _release;
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        // _updating blocks double clicks; the button is disabled for the run and re-enabled
        // whatever the outcome.
        if (_release is null || _updating) return;
        _updating = true;
        UpdateButton.IsEnabled = false;
        try
        {
            // The updater writes its progress text into the banner.
            await ClientUpdater.RunUpdateAsync(_session, _release, text => UpdateText.Text = text, this);
        }
        catch (Exception ex)
        {
            UpdateText.Text = "No se pudo actualizar: " + Ui.Describe(ex);
        }
        finally
        {
            _updating = false;
            UpdateButton.IsEnabled = true;
        }
    }

    // ---- Avisos ----

    /// <summary>
    /// Muestra un aviso sobre la ventana de esta sesión. <c>UiNotifications.Notification</c> es un
    /// evento <b>estático</b>: si no se deja de escuchar al cerrar la ventana, un cierre de sesión
    /// seguido de otro inicio acumularía un MainWindow zombi por cada entrada, manteniendo vivas las
    /// ventanas cerradas y sus timers. <see cref="CleanupWindow"/> garantiza la baja.
    /// </summary>
    private void OnNotification(UiNotification notification)
    {
        // The static event may be raised on any thread, so the call is re-posted onto this
        // window's dispatcher before it touches controls.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => OnNotification(notification)));
            return;
        }
        // The kind picks the accent resource, glyph and default title; anything other than success
        // or error is shown as information.
        var (accent, icon, defaultTitle) = notification.Kind switch
        {
            NotificationKind.Success => ("SuccessBrush", "\uE73E", "Listo"),
            NotificationKind.Error => ("DangerBrush", "\uEA39", "Se produjo un error"),
            _ => ("AccentSecondaryBrush", "\uE946", "Información"),
        };

        var header = new Grid { Margin = new Thickness(0, 0, 0, 3) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var headerLabel = new TextBlock
        {
            Text = defaultTitle,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Resource references rather than fixed brushes, so a theme change restyles toasts that
        // are already on screen.
        headerLabel.SetResourceReference(TextBlock.ForegroundProperty, accent);
        header.Children.Add(headerLabel);
        // The correlation ID is shown in a right-hand column only when one is present.
        if (!string.IsNullOrWhiteSpace(notification.CorrelationId))
        {
            var idLabel = new TextBlock
            {
                Text = "ID " + notification.CorrelationId,
                FontSize = 9.5,
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = notification.CorrelationId
            };
            idLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextFaintBrush");
            Grid.SetColumn(idLabel, 1);
            header.Children.Add(idLabel);
        }

        var messageText = new TextBlock
        {
            Text = notification.Message,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12
        };
        messageText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        var body = new StackPanel();
        body.Children.Add(header);
        body.Children.Add(messageText);
        // The details button appears only when there is details text; its Tag carries the
        // notification to ToastDetails_Click.
        if (!string.IsNullOrWhiteSpace(notification.Details))
        {
            var details = new Button
            {
                Content = "Ver detalles técnicos",
                Style = (Style)FindResource("LinkButton"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0),
                Tag = notification
            };
            details.Click += ToastDetails_Click;
            body.Children.Add(details);
        }

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var glyph = new TextBlock
        {
            Text = icon,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 10, 0)
        };
        glyph.SetResourceReference(TextBlock.ForegroundProperty, accent);

        grid.Children.Add(glyph);
        Grid.SetColumn(body, 1);
        grid.Children.Add(body);

        var toast = new Border
        {
            Background = TryBrush("CardBackgroundBrush", Color.FromRgb(0x12, 0x1C, 0x30)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(11),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = grid
        };
        toast.SetResourceReference(Border.BorderBrushProperty, accent);

        // The newest toast goes on top. Past four, the bottom one is dropped; for example, a fifth
        // toast removes the oldest.
        ToastPanel.Children.Insert(0, toast);
        while (ToastPanel.Children.Count > 4)
            ToastPanel.Children.RemoveAt(ToastPanel.Children.Count - 1);

        // Error toasts stay 6.5 seconds, or 10 seconds when Details is set; all other kinds stay
        // 4.8 seconds.
        var seconds = notification.Kind == NotificationKind.Error
            ? (notification.Details is null ? 6.5 : 10)
            : 4.8;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // Each toast has its own timer. Removing a toast already trimmed by the cap does nothing.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ToastPanel.Children.Remove(toast);
        };
        timer.Start();
    }

    private void ToastDetails_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not UiNotification notification) return;
        // Falls back to the message when there are no details, and appends the correlation ID when
        // present.
        var text = string.IsNullOrWhiteSpace(notification.Details) ? notification.Message : notification.Details;
        if (!string.IsNullOrWhiteSpace(notification.CorrelationId))
            text += $"\n\nIdentificador de correlación: {notification.CorrelationId}";
        MessageBox.Show(this, text, "Detalles técnicos · SYNEVIA",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Looks up a theme resource and falls back to a solid colour when the key is missing or is not
    /// a brush.
    /// </summary>
    private static Brush TryBrush(string key, Color fallback) =>
        Application.Current.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

    // ---- Bandeja e inicio con Windows ----

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        var app = (App)Application.Current;
        // During a sign-out or an app quit, the window cleans up and is allowed to close.
        if (_signingOut || app.IsQuitting)
        {
            CleanupWindow();
            return;
        }
        // In tray mode the close is cancelled and the window is hidden; its timers and
        // subscriptions keep running.
        if (ClientSettings.Current.KeepRunningInTray)
        {
            e.Cancel = true;
            SetNowPlayingOpen(false); // al ocultar al tray no se deja abierta la cabina de música
            Hide();
            app.NoticeKeptInTray();
            return;
        }

        // Otherwise, closing quits the app. Active transfers ask for confirmation first, and
        // declining cancels the close.
        if (_session.Transfers.ActiveCount > 0 &&
            !Dialogs.ConfirmDialog.Show(this, "Transferencias en curso",
                "Hay transferencias en curso. Si cierras, se cortan (las subidas siguen la próxima vez que las reintentes).",
                "Cerrar igual", danger: true))
        {
            e.Cancel = true;
            return;
        }

        CleanupWindow();
        app.Quit();
    }

    /// <summary>
    /// Baja de los eventos estáticos y apaga los timers de esta ventana. Es la única pieza que
    /// impide que cada cambio de cuenta deje vivo al MainWindow anterior (el evento de avisos sigue
    /// referenciándolo aunque esté cerrado).
    /// </summary>
    private void CleanupWindow()
    {
        // Safe to reach twice, because sign-out paths call it and Window_Closing may call it
        // again.
        if (_cleanedUp) return;
        _cleanedUp = true;
        _serverTimer.Stop();
        _updateTimer.Stop();
        UiNotifications.Notification -= OnNotification;
        _session.UserChanged -= OnUserChanged;
        _session.Api.SessionLost -= OnSessionLost;
        // El reproductor es de la sesión (sigue vivo al cerrar la ventana): hay que desenganchar
        // también los suscriptores de esta ventana que él sostiene.
        Player.TrackChanged -= OnTrackChanged;
        Player.PlaybackFailed -= OnPlaybackFailed;
        CloseValnenoBubble();
        ValnenoVoice.Stop();
    }
}
