/*
 * The icon next to the clock: a double click or a click on its notice raises OpenRequested, a
 * right click opens the WPF menu that the factory builds at that moment. ExitRequested is for
 * owners whose menu has no exit entry of its own.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;

namespace SyneVia.App.Services;

public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Func<ContextMenu> _menu;

    public TrayIcon(string text, Func<ContextMenu> menu)
    {
        _menu = menu;
        _icon = new Forms.NotifyIcon { Visible = true };
        Tooltip = text;
        _icon.Icon = AppIcon.IconFile(AppIcon.Current) is { } file
            ? new System.Drawing.Icon(file)
            : System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? string.Empty);
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) OpenRequested?.Invoke(this, EventArgs.Empty);
            else if (e.Button == Forms.MouseButtons.Right) ShowMenu();
        };
        _icon.BalloonTipClicked += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? ExitRequested;

    /// <summary>Windows corta el texto del icono a 127 caracteres.</summary>
    public string Tooltip
    {
        get => _icon.Text;
        set => _icon.Text = value.Length > 127 ? value[..127] : value;
    }

    public void ShowNotice(string title, string text) => _icon.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.None);

    private void ShowMenu()
    {
        var menu = _menu();
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
