/*
 * Builds the settings page from the saved client settings and the session, then fills the server,
 * preference and cache sections at the same time once the control is loaded. Theme and icon
 * choices take effect as soon as a tile is checked. Startup, tray, bubble and voice choices wait
 * for the save button, which writes the local settings and sends the voice choice to the server
 * separately. The session's UserChanged subscription is added on Loaded and removed on Unloaded,
 * so the account text follows the user only while the page is shown. Cache sizing and clearing run
 * on background tasks and report through status lines that SetStatus colours.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SyneVia.App.Services;
using SyneVia.Client.Api;
using SyneVia.Client.Dialogs;
using SyneVia.Client.Services;
using SyneVia.Core.Installation;

namespace SyneVia.Client.Views;

/// <summary>
/// Ajustes del cliente: qué se recuerda en esta PC, de qué IRIS Núcleo se trata y
/// quién entró; el espacio temporal con su tamaño y un botón para vaciarlo; y el
/// programa: su versión, las actualizaciones y el desinstalador.
/// </summary>
public partial class SettingsView : UserControl
{
    private readonly ClientSession _session;
    /// <summary>
    /// Called with false to leave this server while keeping the saved session (ChangeServer_Click),
    /// and with true for a real sign-out (SignOut_Click).
    /// </summary>
    private readonly Action<bool> _signOut;

    /// <summary>
    /// Pide que se abra otra sección (por ejemplo, la de copias de carpetas).
    /// </summary>
    public event Action<string>? NavigateRequested;

    public SettingsView(ClientSession session, Action<bool> signOut)
    {
        InitializeComponent();
        _session = session;
        _signOut = signOut;

        // El apartado de «Aspecto» marca el tema que se está usando y cambia en cuanto se elige otro.
        var settings = ClientSettings.Current;
        // The tile whose Uid matches the saved theme, ignoring case, is checked. An unknown saved
        // name falls back to the Dark tile, so exactly one tile starts checked.
        var themeTiles = ThemeTiles.Children.OfType<RadioButton>().ToList();
        (themeTiles.FirstOrDefault(tile => string.Equals(tile.Uid, settings.Theme, StringComparison.OrdinalIgnoreCase))
            ?? themeTiles.First(tile => tile.Uid == "Dark")).IsChecked = true;
        // Handlers are attached only after the initial check, so opening the page never calls
        // ApplyTheme.
        foreach (var tile in themeTiles)
            tile.Checked += (_, _) => ApplyTheme(tile.Uid);

        StorageIconImage.Source = AppIcon.Preview(IrisIcon.Storage);
        NucleoIconImage.Source = AppIcon.Preview(IrisIcon.Nucleo);
        foreach (var tile in IconTiles.Children.OfType<RadioButton>())
        {
            // The tile is compared with the enum name of the current icon. This also runs before
            // its Checked handler exists, so no "icon changed" message appears on load.
            tile.IsChecked = tile.Uid == AppIcon.Current.ToString();
            tile.Checked += (_, _) =>
            {
                try
                {
                    // A Uid that is not an IrisIcon name makes Enum.Parse throw, and that lands in
                    // the catch below.
                    AppIcon.Set(Enum.Parse<IrisIcon>(tile.Uid));
                    UiNotifications.Success("Icono cambiado.");
                }
                catch (Exception exception)
                {
                    UiNotifications.ReportError("No se pudo cambiar el icono.", exception);
                }
            };
        }

        // Goes through the wrapper, which turns any error reading the autostart state into false.
        StartupCheck.IsChecked = IsAutostartEnabled();
        // The same flag also hides the update and uninstall buttons below. SaveApplication_Click
        // skips autostart entirely while this box is disabled.
        if (!ClientUpdater.CanSelfUpdate)
        {
            // En una copia portable «Abrir este programa cuando entre a la sesión» no
            // tiene dónde anclarse: la misma casilla está en «Estado y configuración»
            // del núcleo, junto al programa que se controla.
            StartupCheck.IsEnabled = false;
            StartupHintText.Text = "Junto al núcleo, se activa o desactiva en IRIS Núcleo › Configuración › «Abrir también SYNEVIA para PC». En la versión portátil no se abre con Windows.";
        }
        CloseToTrayCheck.IsChecked = settings.KeepRunningInTray;
        BubbleCheck.IsChecked = settings.ValnenoBubble;
        FillAccount();
        VersionText.Text = IrisApi.AppVersion;
        UpdateHintText.Text = ClientUpdater.CanSelfUpdate
            ? "Las versiones nuevas llegan desde el núcleo: se avisa arriba cuando hay una."
            : "Esta copia se actualiza junto con IRIS Núcleo.";
        UpdateButton.Visibility = ClientUpdater.CanSelfUpdate ? Visibility.Visible : Visibility.Collapsed;
        UninstallButton.Visibility = ClientUpdater.CanSelfUpdate ? Visibility.Visible : Visibility.Collapsed;
        // Loaded and Unloaded are paired, so if the view is added to a window again it subscribes
        // once more and reloads all three sections.
        Loaded += async (_, _) =>
        {
            _session.UserChanged += OnUserChanged;
            // Estas tres piden cosas distintas: varias preferencias de uno, los datos
            // del núcleo y cuánto pesa el espacio temporal en el disco. Se piden a la
            // vez para que la página se vea entera enseguida.
            await Task.WhenAll(LoadServerAsync(), LoadPreferencesAsync(), LoadCacheSizesAsync());
        };
        Unloaded += (_, _) => _session.UserChanged -= OnUserChanged;
    }

    /// <summary>Cambió quien entró: se rehacen los datos de la cuenta.</summary>
    private void OnUserChanged() =>
        Dispatcher.BeginInvoke(() =>
        {
            // Queued through the Dispatcher so the text blocks are only touched on the UI thread,
            // whichever thread raises UserChanged.
            FillAccount();
        });

    private void FillAccount()
    {
        var user = _session.User;
        AccountText.Text = $"Entraste como {user.Name} (@{user.Username})" + (user.IsAdmin ? " · administrador" : string.Empty);
        // With an unlimited quota this reads "X usados, sin límite"; otherwise "X de Y".
        QuotaText.Text = "Espacio: " + Ui.FormatBytes(user.UsedBytes)
            + (user.QuotaUnlimited ? " usados, sin límite" : " de " + Ui.FormatBytes(user.QuotaBytes));
    }

    /// <summary>
    /// The name and address of the stored connection are shown at once. If the server answers, its
    /// own name replaces the stored one; on failure the stored name stays and the status line shows
    /// the error.
    /// </summary>
    private async Task LoadServerAsync()
    {
        var connection = _session.Server;
        ServerNameText.Text = connection.Name;
        ServerAddressText.Text = connection.IsLocal
            ? "En esta PC · " + connection.BaseUrl
            : connection.BaseUrl;
        ServerStatusText.Text = "Comprobando la conexión…";
        try
        {
            var info = await _session.Api.GetServerInfoAsync();
            ServerNameText.Text = info.Name;
            ServerStatusText.Text = "Conectado · IRIS Núcleo " + info.ServerVersion
                + " · " + (info.Tls.Enabled ? "conexión cifrada" : "red de la casa sin cifrar");
        }
        catch (Exception exception)
        {
            ServerStatusText.Text = "Sin conexión: " + Ui.Describe(exception);
        }
    }

    /// <summary>
    /// A failed load disables the voice box. SaveApplication_Click then skips the voice, so a value
    /// that was never loaded is not sent back.
    /// </summary>
    private async Task LoadPreferencesAsync()
    {
        try
        {
            var prefs = await IrisEndpoints.PreferencesAsync(_session.Api);
            VoiceCheck.IsChecked = prefs.ValnenoVoice;
            VoiceCheck.IsEnabled = true;
        }
        catch
        {
            // Sin red, la preferencia se queda donde está: más vale no moverla.
            VoiceCheck.IsEnabled = false;
        }
    }

    private async Task LoadCacheSizesAsync()
    {
        var opened = _session.OpenedFilesFolder;
        // The session's open folder is read here on the UI thread, and the three sizes are
        // measured together on a thread-pool task so the recursive disk walk does not freeze the
        // page.
        var (thumbs, music, openedBytes) = await Task.Run(() => (
            FolderSize(Path.Combine(ClientSettings.Folder, "Miniaturas")),
            AudioPlayerService.CacheBytes(),
            FolderSize(opened)));
        ThumbnailsSizeText.Text = Ui.FormatBytes(thumbs);
        MusicSizeText.Text = Ui.FormatBytes(music);
        OpenedSizeText.Text = Ui.FormatBytes(openedBytes);
    }

    /// <summary>
    /// Sums file lengths in all subfolders. A missing folder gives 0, and any exception during the
    /// walk (for example, a file removed mid-enumeration) also gives 0 for the whole folder rather
    /// than a partial sum.
    /// </summary>
    private static long FolderSize(string folder)
    {
        try
        {
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                      .Sum(file => new FileInfo(file).Length)
                : 0;
        }
        catch
        {
            return 0;
        }
    }

    // ---- Aspecto: tema e icono ----

    private void ApplyTheme(string name)
    {
        // Returns early so that picking the theme already in use neither reapplies it nor rewrites
        // the settings file.
        if (string.Equals(ClientSettings.Current.Theme, name, StringComparison.OrdinalIgnoreCase))
            return;
        ThemeManager.Apply(name);
        var settings = ClientSettings.Current;
        settings.Theme = name;
        settings.Save();
        (Window.GetWindow(this) as MainWindow)?.RefreshThemeButton();
    }

    // ---- Esta aplicación ----

    private async void SaveApplication_Click(object sender, RoutedEventArgs e)
    {
        var settings = ClientSettings.Current;
        var problems = new List<string>();

        // Autostart is only touched when the box is enabled and differs from the real current
        // state. On failure the box is reset to that real state and the error is collected, while
        // the other settings are still saved.
        if (StartupCheck.IsEnabled && StartupCheck.IsChecked != IsAutostartEnabled())
        {
            try { ClientInstall.SetAutostart(StartupCheck.IsChecked == true, Environment.ProcessPath); }
            catch (Exception exception)
            {
                StartupCheck.IsChecked = IsAutostartEnabled();
                problems.Add("arranque con Windows: " + Ui.Describe(exception));
            }
        }

        settings.KeepRunningInTray = CloseToTrayCheck.IsChecked == true;
        var bubble = BubbleCheck.IsChecked == true;
        // Compared before the overwrite, so the main window is told only when the bubble setting
        // actually changes.
        var bubbleChanged = settings.ValnenoBubble != bubble;
        settings.ValnenoBubble = bubble;
        settings.Save();
        if (bubbleChanged)
            (Window.GetWindow(this) as MainWindow)?.SetValnenoBubble(bubble);

        // La voz se guarda aparte: es una preferencia del núcleo.
        if (VoiceCheck.IsEnabled)
        {
            try { await IrisEndpoints.SavePreferencesAsync(_session.Api, valnenoVoice: VoiceCheck.IsChecked == true); }
            catch (Exception exception) { problems.Add("voz de Valneno: " + Ui.Describe(exception)); }
        }

        // Example: if both autostart and voice fail, the text reads "Se guardó lo demás, pero
        // falló arranque con Windows: …; voz de Valneno: …" in the danger colour.
        SetStatus(ApplicationStatusText,
            problems.Count == 0 ? "Guardado." : "Se guardó lo demás, pero falló " + string.Join("; ", problems),
            problems.Count > 0);
    }

    private static bool IsAutostartEnabled()
    {
        try { return ClientInstall.IsAutostartEnabled(); }
        catch { return false; }
    }

    // ---- Este servidor ----

    private async void Account_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new AccountDialog(_session) { Owner = Window.GetWindow(this) };
        // The user is only refreshed when the dialog returns true. A failed refresh leaves the
        // data already shown.
        if (dialog.ShowDialog() == true)
        {
            try { await _session.RefreshUserAsync(); }
            catch { /* Se queda lo que hubiera. */ }
        }
    }

    private void FolderBackups_Click(object sender, RoutedEventArgs e) =>
        NavigateRequested?.Invoke("folder-backups");

    private void ChangeServer_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Show(Window.GetWindow(this) , "Cambiar de núcleo",
                "Se cierra esta ventana para elegir otro IRIS Núcleo. Tu sesión en este queda guardada.",
                "Cambiar de núcleo")) return;
        _signOut(false);
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Show(Window.GetWindow(this), "Cerrar sesión",
                "¿Cerrar la sesión en esta PC? Tendrás que volver a escribir la contraseña.",
                "Cerrar sesión", danger: true)) return;
        _signOut(true);
    }

    // ---- Espacio temporal ----

    private void OpenCacheFolder_Click(object sender, RoutedEventArgs e)
    {
        // Created first so Explorer opens an existing folder even before anything has been cached.
        Directory.CreateDirectory(ClientSettings.Folder);
        Ui.OpenInExplorer(ClientSettings.Folder);
    }

    private async void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDialog.Show(Window.GetWindow(this), "Vaciar el espacio temporal",
                "Se borran las miniaturas, la música guardada para escuchar y las copias de archivos abiertos. "
                + "Lo que esté en uso ahora se queda. Tus archivos del núcleo no se tocan.",
                "Vaciar", danger: false)) return;

        var opened = _session.OpenedFilesFolder;
        var freed = await Task.Run(() =>
        {
            // "before" covers only the music and opened-file caches, because ClearAll reports the
            // thumbnail bytes itself. Files still in use stay, so freed = thumbs + (before − what
            // remains). Example: 50 MB before with 5 MB locked gives 45 MB plus the thumbnails.
            // Math.Max keeps the result from going negative if a cache grew meanwhile.
            var before = AudioPlayerService.CacheBytes() + FolderSize(opened);
            var thumbs = ThumbnailCache.ClearAll();
            AudioPlayerService.ClearCache();
            // Las que siguen abiertas no se pueden borrar: se quedan.
            if (Directory.Exists(opened))
                foreach (var file in Directory.EnumerateFiles(opened, "*", SearchOption.AllDirectories))
                    try { File.Delete(file); } catch { /* En uso: se queda. */ }
            return thumbs + Math.Max(0, before - AudioPlayerService.CacheBytes() - FolderSize(opened));
        });

        _session.Player.InvalidateLibrary();
        SetStatus(CacheStatusText, "Se liberaron " + Ui.FormatBytes(freed) + ".", false);
        // Remeasured so the rows show what survived, such as locked files.
        await LoadCacheSizesAsync();
    }

    // ---- Este programa ----

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // The check lives in MainWindow. Hosted anywhere else, the button does nothing.
        if (Window.GetWindow(this) is not MainWindow main) return;
        // Disabled during the check so repeated clicks cannot start overlapping checks. The
        // finally block re-enables it even after an error.
        UpdateButton.IsEnabled = false;
        SetStatus(ProgramStatusText, "Buscando una versión nueva en el núcleo…", false);
        try
        {
            // A null result means the server offers nothing newer than this version.
            var release = await main.CheckForUpdateNowAsync();
            SetStatus(ProgramStatusText, release == null
                ? "Tienes la versión más nueva que ofrece este núcleo (" + IrisApi.AppVersion + ")."
                : "Hay una versión nueva (" + release.Version + "). Pulsa «Actualizar» en el aviso de arriba.",
                false);
        }
        catch (Exception exception)
        {
            SetStatus(ProgramStatusText, "No se pudo comprobar: " + Ui.Describe(exception), true);
        }
        finally
        {
            UpdateButton.IsEnabled = true;
        }
    }

    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // El propio desinstalador de esta copia se queda a cargo.
        try
        {
            // Starts the installed executable with the uninstall argument from the install folder.
            // The returned Process is disposed at once, and the uninstaller keeps running on its
            // own.
            Process.Start(new ProcessStartInfo(ClientInstall.Executable, "--desinstalar")
            {
                UseShellExecute = false,
                WorkingDirectory = ClientInstall.AppDirectory,
            })?.Dispose();
        }
        catch (Exception exception)
        {
            SetStatus(ProgramStatusText, "No se pudo abrir el desinstalador: " + Ui.Describe(exception), true);
        }
    }

    private void SetStatus(TextBlock target, string message, bool error)
    {
        target.Text = message;
        // A resource reference rather than a fixed brush, so the colour follows a later theme
        // switch.
        target.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "SuccessBrush");
    }
}
