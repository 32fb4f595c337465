/*
 * Asks for one line of text in a modal window built in code: a title, a wrapped message, a
 * labelled text box seeded with the current value, and Cancel/confirm buttons. Confirm is enabled
 * only while the text isn't blank; the caller reads Value after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using SyneVia.Client.Services;

namespace SyneVia.Client.Dialogs;

/// <summary>Pide un nombre (carpeta, lista, renombrar).</summary>
public sealed class PromptDialog : Window
{
    private readonly TextBox _input;

    public PromptDialog(string title, string message, string initial, string label, string confirm)
    {
        Title = title;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Ui.Themed(this);

        var titleText = new TextBlock { Text = title, Margin = new Thickness(0, 0, 0, 6) };
        titleText.SetResourceReference(StyleProperty, "SectionTitleText");
        var info = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14) };
        info.SetResourceReference(StyleProperty, "MutedText");
        var labelText = new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) };
        labelText.SetResourceReference(StyleProperty, "FaintText");

        _input = new TextBox { Text = initial };
        _input.SetResourceReference(StyleProperty, "IrisTextBox");

        var cancel = new Button { Content = "Cancelar", Width = 108, IsCancel = true };
        cancel.SetResourceReference(StyleProperty, "GhostButton");
        var ok = new Button { Content = confirm, MinWidth = 140, Margin = new Thickness(10, 0, 0, 0), IsDefault = true, IsEnabled = !string.IsNullOrWhiteSpace(initial) };
        ok.SetResourceReference(StyleProperty, "PrimaryButton");
        ok.Click += (_, _) => DialogResult = true;
        _input.TextChanged += (_, _) => ok.IsEnabled = !string.IsNullOrWhiteSpace(_input.Text);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);

        var panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(titleText);
        panel.Children.Add(info);
        panel.Children.Add(labelText);
        panel.Children.Add(_input);
        panel.Children.Add(buttons);
        Content = panel;

        // The name part is selected, so typing replaces it but keeps an extension such as ".txt".
        Loaded += (_, _) =>
        {
            _input.Focus();
            var dot = initial.LastIndexOf('.');
            _input.Select(0, dot > 0 ? dot : initial.Length);
        };
    }

    /// <summary>El texto escrito, sin espacios alrededor.</summary>
    public string Value => _input.Text.Trim();
}
