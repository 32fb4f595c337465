/*
 * Builds a fixed-width modal window entirely in code. It shows a title, a wrapped message, a
 * file-type picker seeded with the caller's selection, and Cancel/confirm buttons. The caller
 * opens it with ShowDialog and, when that returns true, reads Selected from the picker.
 */
using System.Windows;
using System.Windows.Controls;
using SyneVia.Client.Controls;

namespace SyneVia.Client.Dialogs;

/// <summary>
/// Selector de tipos de archivo.
/// </summary>
public sealed class FileTypesDialog : Window
{
    /// <summary>
    /// One picker instance lives for the whole dialog, so Selected after closing reflects whatever
    /// the user toggled in it.
    /// </summary>
    private readonly FileTypePicker _picker = new();

    public FileTypesDialog(string title, string message, string confirm, IEnumerable<string> selected)
    {
        Title = title;
        Width = 600;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Resource references are resolved dynamically, so brushes and styles follow theme changes
        // while the window is open.
        SetResourceReference(BackgroundProperty, "WindowBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        var titleText = new TextBlock { Text = title, Margin = new Thickness(0, 0, 0, 6) };
        titleText.SetResourceReference(StyleProperty, "SectionTitleText");

        var info = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
        info.SetResourceReference(StyleProperty, "MutedText");

        // The caller's selection is applied before the window is shown, and the edited result is
        // read back through Selected.
        _picker.SetSelected(selected);

        var cancel = new Button { Content = "Cancelar", Width = 108, IsCancel = true };
        cancel.SetResourceReference(StyleProperty, "GhostButton");

        // IsDefault is false, so Enter does not confirm; only a click does, while Escape fires the
        // IsCancel button.
        var ok = new Button { Content = confirm, MinWidth = 140, Margin = new Thickness(10, 0, 0, 0), IsDefault = false };
        ok.SetResourceReference(StyleProperty, "PrimaryButton");
        // Setting DialogResult closes the window and makes ShowDialog return true; this only works
        // when the window was opened with ShowDialog.
        ok.Click += (_, _) => DialogResult = true;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);

        var panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(titleText);
        panel.Children.Add(info);
        panel.Children.Add(_picker);
        panel.Children.Add(buttons);
        Content = panel;
    }

    public IReadOnlySet<string> Selected => _picker.Selected;
}
