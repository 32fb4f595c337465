/*
 * Puts the colours of the chosen theme (Dark, Amoled or Light) into the application's resources.
 * Views and the styles in App.xaml use them as dynamic resources, so a change restyles what is
 * already on screen. Any other name is taken as Light.
 */
using System.Windows;
using System.Windows.Media;

namespace SyneVia.Client.Services;

public static class ThemeManager
{
    /// <summary>
    /// Window, card, card hover, input, border, text, muted text, faint text; the accent, danger
    /// and success colours are shared by all themes.
    /// </summary>
    private static readonly Dictionary<string, string[]> Palettes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Dark"] = ["#0B1220", "#111A2E", "#17223A", "#1A2540", "#24314F", "#E6EDF7", "#94A3B8", "#64748B"],
        ["Amoled"] = ["#000000", "#0A0A0A", "#151515", "#121212", "#262626", "#F1F5F9", "#A3A3A3", "#737373"],
        ["Light"] = ["#F4F7FB", "#FFFFFF", "#EEF2F8", "#F1F5F9", "#D8E0EC", "#0F172A", "#475569", "#94A3B8"],
    };

    private static readonly string[] Keys =
    [
        "WindowBackgroundBrush", "CardBackgroundBrush", "CardHoverBrush", "InputBackgroundBrush",
        "BorderSoftBrush", "TextBrush", "TextMutedBrush", "TextFaintBrush",
    ];

    public static void Apply(string? name)
    {
        if (Application.Current is not { } app) return;
        var palette = Palettes.GetValueOrDefault(name ?? string.Empty) ?? Palettes["Light"];
        for (var i = 0; i < Keys.Length; i++) app.Resources[Keys[i]] = Ui.Freeze(palette[i]);
        app.Resources["AccentBrush"] = Ui.Freeze("#22D3EE");
        app.Resources["AccentSecondaryBrush"] = Ui.Freeze("#7C5CFF");
        app.Resources["AccentSoftBrush"] = Ui.Freeze("#2922D3EE");
        app.Resources["DangerBrush"] = Ui.Freeze("#FB7185");
        app.Resources["DangerSoftBrush"] = Ui.Freeze("#29FB7185");
        app.Resources["SuccessBrush"] = Ui.Freeze("#34D399");
        var gradient = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#22D3EE"),
            (Color)ColorConverter.ConvertFromString("#7C5CFF"), 45);
        gradient.Freeze();
        app.Resources["AccentGradientBrush"] = gradient;
    }
}
