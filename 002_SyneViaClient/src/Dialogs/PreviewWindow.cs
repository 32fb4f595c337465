/*
 * Previews library files one at a time in a modal window built in code, with the previous and
 * next buttons (and the arrow keys) walking the list given by the caller. Photos show the core's
 * large thumbnail, videos play from a local copy, and any other file shows its icon with a button
 * that opens it in its Windows program.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Dialogs;

public sealed class PreviewWindow : Window
{
    private readonly ClientSession _session;
    private readonly IReadOnlyList<FileItem> _items;
    private readonly Guid? _shareId;
    private readonly ContentControl _stage = new();
    private readonly TextBlock _caption = Ui.Text(string.Empty, "MutedText");
    private int _index;
    /// <summary>Orders the async loads, so a slow earlier item can't replace the current one.</summary>
    private int _version;

    public PreviewWindow(ClientSession session, IReadOnlyList<FileItem> items, int index, Guid? shareId)
    {
        _session = session;
        _items = items;
        _index = Math.Clamp(index, 0, Math.Max(0, items.Count - 1));
        _shareId = shareId;
        Width = 960;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Ui.Themed(this);

        var previous = Ui.Button("\uE76B", "IconButton", () => Move(-1));
        var next = Ui.Button("\uE76C", "IconButton", () => Move(1));
        var open = Ui.Button("Abrir con su programa", "SecondaryButton", () => _ = OpenAsync());
        var bar = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(previous, Dock.Left);
        DockPanel.SetDock(next, Dock.Right);
        DockPanel.SetDock(open, Dock.Right);
        bar.Children.Add(previous);
        bar.Children.Add(next);
        bar.Children.Add(open);
        _caption.VerticalAlignment = VerticalAlignment.Center;
        _caption.Margin = new Thickness(12, 0, 12, 0);
        bar.Children.Add(_caption);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(_stage);
        Content = root;

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Left) Move(-1);
            else if (e.Key == Key.Right) Move(1);
            else if (e.Key == Key.Escape) Close();
        };
        Closed += (_, _) => StopMedia();
        Loaded += (_, _) => _ = ShowCurrentAsync();
    }

    private FileItem Current => _items[_index];

    private void Move(int step)
    {
        if (_items.Count == 0) return;
        _index = (_index + step + _items.Count) % _items.Count;
        _ = ShowCurrentAsync();
    }

    private async Task ShowCurrentAsync()
    {
        if (_items.Count == 0) return;
        var version = ++_version;
        var item = Current;
        StopMedia();
        Title = item.Name;
        _caption.Text = $"{item.Name} · {Ui.FormatBytes(item.Size)} · {_index + 1} de {_items.Count}";
        _stage.Content = Placeholder(item, "Cargando…");
        try
        {
            UIElement view;
            if (item.Category == "videos")
            {
                var local = await _session.LocalCopyAsync(item, _shareId);
                view = new MediaElement { Source = new Uri(local), LoadedBehavior = MediaState.Play, Stretch = Stretch.Uniform };
            }
            else if (item.HasThumbnail && await _session.Thumbnails.GetAsync(item, 720, _shareId) is { } image)
            {
                view = new Image { Source = image, Stretch = Stretch.Uniform };
            }
            else
            {
                view = Placeholder(item, Ui.CategoryLabel(item.Category));
            }
            if (version == _version) _stage.Content = view;
        }
        catch (Exception ex)
        {
            if (version == _version) _stage.Content = Placeholder(item, "No se pudo cargar la vista previa: " + Ui.Describe(ex));
        }
    }

    private static StackPanel Placeholder(FileItem item, string text)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock
        {
            Text = Ui.CategoryGlyph(item.Category, item.IsDirectory),
            Foreground = Ui.CategoryBrush(item.Category, item.IsDirectory),
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 72,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        var caption = Ui.Text(text, "MutedText");
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(caption);
        return panel;
    }

    private void StopMedia()
    {
        if (_stage.Content is MediaElement media) media.Close();
    }

    private async Task OpenAsync()
    {
        try { await _session.OpenAsync(Current, _shareId); }
        catch (Exception ex) { UiNotifications.ReportError("No se pudo abrir el archivo.", ex); }
    }
}
