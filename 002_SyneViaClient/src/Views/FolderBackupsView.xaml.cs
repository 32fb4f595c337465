/*
 * Shows and edits the folder backup rules kept in ClientSettings.Current for the session's backup
 * service. The constructor fills the interval list. Loaded subscribes to the service's Changed
 * event and draws the page, and Unloaded unsubscribes. Render rebuilds every rule card and the
 * four summary cards from a snapshot of the rules and the service's IsRunning flag. Each user
 * action changes ClientSettings.Current, calls Save, and then either calls Render or hands work to
 * the backup service, so the stored settings and the screen stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SyneVia.Client.Api;
using SyneVia.Client.Dialogs;
using SyneVia.Client.Services;
using SyneVia.Core.Services;
using Microsoft.Win32;

namespace SyneVia.Client.Views;

/// <summary>
/// Carpetas enteras que se copian solas a tu IRIS, según la frecuencia que elijas.
/// </summary>
public partial class FolderBackupsView : UserControl
{
    /// <summary>
    /// A comma-separated FontFamily is a fallback list: if the first font is missing, WPF uses the
    /// second.
    /// </summary>
    private const string GlyphFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

    /// <summary>
    /// Minutes for each frequency choice, in the same order as the combo items. For example, 180
    /// becomes "Cada 3 horas" and 720 becomes "Cada 12 horas".
    /// </summary>
    private static readonly int[] Intervals = { 15, 30, 60, 180, 720 };

    private readonly ClientSession _session;
    /// <summary>
    /// Setting SelectedIndex in the constructor raises SelectionChanged while this flag is still
    /// false, so Interval_Changed does not save or reapply the value it has just loaded.
    /// </summary>
    private bool _ready;

    public FolderBackupsView(ClientSession session)
    {
        InitializeComponent();
        _session = session;

        IntervalCombo.ItemsSource = Intervals
            .Select(m => m < 60 ? $"Cada {m} minutos" : m == 60 ? "Cada hora" : $"Cada {m / 60} horas")
            .ToList();
        // A stored value that is not in Intervals gives IndexOf -1, which is clamped to 0, so the
        // combo shows 15 minutes. Nothing is saved until the user changes the selection.
        IntervalCombo.SelectedIndex = Math.Max(0, Array.IndexOf(Intervals, ClientSettings.Current.FolderBackupMinutes));
        _ready = true;

        // The subscription lasts only while the view is loaded, so a view that has been unloaded
        // is not redrawn by later service events.
        Loaded += (_, _) =>
        {
            _session.Backups.Changed += OnBackupsChanged;
            Render();
        };
        Unloaded += (_, _) => _session.Backups.Changed -= OnBackupsChanged;
    }

    /// <summary>
    /// BeginInvoke queues Render on this view's UI thread, so the handler works whichever thread
    /// raises Changed.
    /// </summary>
    private void OnBackupsChanged() => Dispatcher.BeginInvoke(Render);

    /// <summary>
    /// Each access copies the rules into a new list, so code that loops over the result is not
    /// affected by later changes to the settings collection.
    /// </summary>
    private List<FolderBackupRule> Rules => _session.Backups.Rules.ToList();

    /// <summary>Vuelve a pintar las reglas según el estado actual.</summary>
    private void Render()
    {
        // One snapshot and one IsRunning read serve the whole redraw, so the rule cards and the
        // summary cards agree with each other.
        var rules = Rules;
        var running = _session.Backups.IsRunning;

        RulesPanel.Children.Clear();
        foreach (var rule in rules)
            RulesPanel.Children.Add(RuleCard(rule, running));
        EmptyPanel.Visibility = rules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        var active = rules.Count(r => r.Enabled);
        CountText.Text = rules.Count.ToString("N0");
        // With 3 rules and 2 enabled, the cards show "3" and "2 activas". With 3 of 3 enabled,
        // they show "todas activas".
        ActiveText.Text = rules.Count == 0 ? "ninguna todavía"
            : active == rules.Count ? "todas activas" : $"{active} activas";

        // Picks the rule with the most recent run. If no rule has run, MaxBy returns null, and the
        // cards show "—" and the default hint.
        var lastRun = rules.Where(r => r.LastRunAt != null).MaxBy(r => r.LastRunAt);
        LastRunText.Text = lastRun?.LastRunAt is { } at ? Ui.FormatRelative(at) : "—";
        LastRunHintText.Text = lastRun?.LastResult ?? "Aún no se copió nada.";
        LastRunHintText.ToolTip = lastRun?.LastResult;

        // A run in progress takes priority, so the page shows "Copiando…" even when every rule is
        // paused.
        StateText.Text = running ? "Copiando…" : active > 0 ? "Al día" : "En pausa";
        StateHintText.Text = running ? "Puedes ver el avance en Transferencias." : "Mientras SYNEVIA está abierto o junto al reloj.";

        // Starting a run needs at least one enabled rule and no run in progress.
        RunButton.IsEnabled = !running && active > 0;
        RunButton.Content = running ? "Copiando…" : "Copiar ahora";
        FooterText.Text = "Para que se copien siempre que la PC esté encendida, activa «Abrir SYNEVIA con Windows» en Configuración. "
            + "Lo ya copiado se queda en el núcleo aunque quites la carpeta de aquí.";
    }

    // --- Tarjeta de una carpeta ---

    private Border RuleCard(FolderBackupRule rule, bool running)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Checked again on every redraw. A missing folder switches the card to the warning glyph
        // and red colours, and its status replaces the enabled and paused text.
        var exists = Directory.Exists(rule.LocalFolder);

        var glyph = new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(13),
            Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = exists ? "\uE8B7" : "\uE7BA", FontFamily = new System.Windows.Media.FontFamily(GlyphFont),
                FontSize = 19, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Resource references follow brush changes in the app resources without another Render.
        glyph.SetResourceReference(Border.BackgroundProperty, rule.Enabled ? "AccentSoftBrush" : "InputBackgroundBrush");
        ((TextBlock)glyph.Child).SetResourceReference(TextBlock.ForegroundProperty,
            exists ? (rule.Enabled ? "AccentSecondaryBrush" : "TextMutedBrush") : "DangerBrush");
        grid.Children.Add(glyph);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Shows the folder's last name segment, or the whole path when that segment is empty.
        info.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(new DirectoryInfo(rule.LocalFolder).Name) ? rule.LocalFolder : new DirectoryInfo(rule.LocalFolder).Name,
            FontWeight = FontWeights.SemiBold, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        info.Children.Add(Faint(rule.LocalFolder, rule.LocalFolder));
        var exts = FileTypeFilter.Parse(rule.FileTypes);
        // Shows the destination as the target folder plus the local folder's name. An empty filter
        // means every file type is copied.
        info.Children.Add(Faint($"→ {rule.TargetFolder} / {new DirectoryInfo(rule.LocalFolder).Name} · "
            + (exts.Count == 0 ? "todos los archivos" : FileTypeFilter.Describe(exts))));

        var status = exists
            ? (rule.Enabled ? (rule.LastRunAt is null ? "Aún no se copió." : $"{Ui.FormatRelative(rule.LastRunAt.Value)}: {rule.LastResult}") : "En pausa.")
            : "La carpeta ya no existe en esta PC.";
        var statusLabel = Faint(status);
        // The status turns red when the folder is missing or the last result begins with "Error".
        // The match is ordinal, so it is case-sensitive.
        if (!exists || (rule.LastResult?.StartsWith("Error", StringComparison.Ordinal) ?? false))
            statusLabel.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        statusLabel.Margin = new Thickness(0, 4, 0, 0);
        info.Children.Add(statusLabel);
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        var toggle = new CheckBox
        {
            Content = "Activa", IsChecked = rule.Enabled, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0), IsEnabled = !running,
        };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "IrisCheckBox");
        // The toggle writes the rule in place, saves, and redraws so the glyph, opacity and
        // summary counts follow.
        toggle.Click += (_, _) =>
        {
            rule.Enabled = toggle.IsChecked == true;
            ClientSettings.Current.Save();
            Render();
        };
        actions.Children.Add(toggle);
        actions.Children.Add(Action("Tipos", "SecondaryButton", () => ChooseTypes(rule), enabled: !running));
        actions.Children.Add(Action("Ver en IRIS", "GhostButton", () =>
        {
            // The trimmed target folder and the folder name are joined, and empty parts are
            // skipped. A target of "/Backups/" with C:\Docs\Fotos opens "Backups/Fotos", and an
            // empty target opens just "Fotos".
            if (Window.GetWindow(this) is MainWindow main)
                main.OpenFolder(string.Join('/', new[] { rule.TargetFolder.Trim('/'), new DirectoryInfo(rule.LocalFolder).Name }.Where(p => p.Length > 0)));
        }, enabled: true));
        actions.Children.Add(Action("Quitar", "DangerButton", () => Remove(rule), enabled: !running));
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        // Paused rules are drawn dimmed at 0.75 opacity.
        var card = new Border { Padding = new Thickness(16, 14, 16, 14), Margin = new Thickness(0, 0, 0, 10), Child = grid, Opacity = rule.Enabled ? 1 : 0.75 };
        card.SetResourceReference(FrameworkElement.StyleProperty, "CardBorder");
        return card;
    }

    /// <summary>
    /// Text is cut with an ellipsis, so callers pass the full text as the tooltip when it may be
    /// long.
    /// </summary>
    private TextBlock Faint(string text, string? tooltip = null)
    {
        var label = new TextBlock { Text = text, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0), ToolTip = tooltip };
        label.SetResourceReference(FrameworkElement.StyleProperty, "FaintText");
        return label;
    }

    private static Button Action(string text, string style, Action click, bool enabled)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Height = 32, IsEnabled = enabled };
        button.SetResourceReference(FrameworkElement.StyleProperty, style);
        button.Click += (_, _) => click();
        return button;
    }

    // --- Acciones ---

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "¿Qué carpeta se copia sola al núcleo?" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        var folder = dialog.FolderName;
        // Both paths are made absolute, stripped of a trailing backslash and compared without
        // case, so "C:\Fotos\" and "c:\fotos" count as the same folder.
        if (Rules.Any(r => string.Equals(Path.GetFullPath(r.LocalFolder).TrimEnd('\\'), Path.GetFullPath(folder).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
        {
            UiNotifications.Info("Esa carpeta ya se está copiando.");
            return;
        }

        var types = new FileTypesDialog("¿Qué tipos de archivo copiar?",
            "De la carpeta elegida se copiarán solo los tipos que marques. Sin marcar ninguno, se copia todo.",
            "Añadir carpeta", []) { Owner = Window.GetWindow(this) };
        if (types.ShowDialog() != true) return;

        // Chosen types are sorted ordinally and joined with ';'. For example, {png, jpg} is stored
        // as "jpg;png", and no selection is stored as null, meaning all files.
        ClientSettings.Current.FolderBackups.Add(new FolderBackupRule
        {
            ServerId = _session.Server.ServerId,
            LocalFolder = folder,
            FileTypes = types.Selected.Count == 0 ? null : string.Join(';', types.Selected.OrderBy(t => t, StringComparer.Ordinal)),
        });
        ClientSettings.Current.Save();

        Render();
        UiNotifications.Success($"«{new DirectoryInfo(folder).Name}» se copiará sola a tu IRIS.");
        // Starts a run for the new rule without waiting for it. Any exception from this task is
        // not observed here.
        _ = _session.Backups.RunAllAsync();
    }

    private void ChooseTypes(FolderBackupRule rule)
    {
        var dialog = new FileTypesDialog("Tipos de archivo",
            "Marca los tipos que se copian de esta carpeta. Sin marcar ninguno, se copia todo.",
            "Guardar", FileTypeFilter.Parse(rule.FileTypes)) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        // Uses the same format as Add_Click, so Parse reads it back the same way.
        rule.FileTypes = dialog.Selected.Count == 0 ? null : string.Join(';', dialog.Selected.OrderBy(t => t, StringComparer.Ordinal));
        ClientSettings.Current.Save();
        Render();
    }

    private void Remove(FolderBackupRule rule)
    {
        if (!ConfirmDialog.Show(Window.GetWindow(this), "Dejar de copiar",
            $"«{rule.LocalFolder}» ya no se copiará. Lo ya copiado se queda en el núcleo.", "Dejar de copiar", danger: true))
            return;

        ClientSettings.Current.FolderBackups.Remove(rule);
        ClientSettings.Current.Save();
        // The rule is removed and saved first, then the service's stored state for its Id is
        // dropped.
        FolderBackupService.ForgetState(rule.Id);

        Render();
    }

    /// <summary>
    /// An async void handler lets exceptions reach the dispatcher, so the try/catch turns failures
    /// into a notification. Success appears only after the whole run finishes.
    /// </summary>
    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _session.Backups.RunAllAsync();
            UiNotifications.Success("Copias de carpetas al día.");
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudieron copiar las carpetas.", ex);
        }
    }

    private void Interval_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        // Max guards against SelectedIndex -1 when nothing is selected. UpdateInterval is called
        // after the new value has been saved.
        ClientSettings.Current.FolderBackupMinutes = Intervals[Math.Max(0, IntervalCombo.SelectedIndex)];
        ClientSettings.Current.Save();
        _session.Backups.UpdateInterval();
    }
}
