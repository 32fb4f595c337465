/*
 * Builds a file-type selector entirely in code: an "all types" chip, then for each group in
 * FileTypeFilter.Groups a bold group chip and a row of its extension chips, then a hidden "Otros"
 * section for extensions added by typing or through SetSelected. Every click or entry edits the
 * single case-insensitive set _selected and then calls Refresh, which repaints every chip from
 * that set, rewrites the summary and raises SelectionChanged. An empty set means no filter, so the
 * "all" chip is lit exactly when nothing is selected. Colours come from resource keys, so chips
 * follow whatever brushes the app's resources supply.
 */
namespace SyneVia.Client.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyneVia.Core.Services;

/// <summary>
/// Selector visual de tipos de archivo para compartir. Si no se marca ninguno se incluyen todos.
/// </summary>
public sealed class FileTypePicker : UserControl
{
    /// <summary>
    /// The selection itself; the comparer makes "PDF" and "pdf" one entry, and an empty set stands
    /// for every type.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One chip per extension, registered by ExtensionChip; the lookup lets an extension that
    /// already has a chip, in a group or in Otros, light that chip instead of getting a duplicate.
    /// </summary>
    private readonly Dictionary<string, Border> _chips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Group chips are kept with their group so Refresh can light each one only when all of that
    /// group's extensions are selected.
    /// </summary>
    private readonly List<(FileTypeGroup Group, Border Chip)> _groupChips = [];
    /// <summary>
    /// Holds chips for extensions outside every group; Refresh shows _customSection only once this
    /// panel has a child.
    /// </summary>
    private readonly WrapPanel _custom = new();
    private readonly StackPanel _customSection = new() { Visibility = Visibility.Collapsed };
    private readonly Border _allChip;
    private readonly TextBlock _summary;
    private readonly TextBox _extra;

    public event Action? SelectionChanged;

    public FileTypePicker()
    {
        _summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        _extra = new TextBox { Height = 34, MaxLength = 12 };

        var stack = new StackPanel();

        // "All types" works by clearing the selection, going through SetSelected so the usual
        // Refresh runs.
        _allChip = Chip("Todos los tipos", () => SetSelected([]), bold: true);
        var allRow = new WrapPanel();
        allRow.Children.Add(_allChip);
        stack.Children.Add(allRow);

        foreach (var group in FileTypeFilter.Groups)
        {
            var groupRow = new WrapPanel { Margin = new Thickness(0, 12, 0, 4) };
            var groupChip = Chip(group.Label, () => ToggleGroup(group), bold: true);
            _groupChips.Add((group, groupChip));
            groupRow.Children.Add(groupChip);
            stack.Children.Add(groupRow);

            var extensions = new WrapPanel();
            foreach (var extension in group.Extensions)
            {
                extensions.Children.Add(ExtensionChip(extension));
            }

            stack.Children.Add(extensions);
        }

        var otherTitle = new TextBlock { Text = "Otros", Margin = new Thickness(2, 12, 0, 4) };
        otherTitle.SetResourceReference(StyleProperty, "FaintText");
        _customSection.Children.Add(otherTitle);
        _customSection.Children.Add(_custom);
        stack.Children.Add(_customSection);

        var scroll = new ScrollViewer
        {
            Content = stack,
            MaxHeight = 250,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(0, 0, 6, 0),
        };

        var box = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12),
            Child = scroll,
        };
        box.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        box.SetResourceReference(Border.BackgroundProperty, "InputBackgroundBrush");

        _extra.SetResourceReference(StyleProperty, "IrisTextBox");
        // Enter adds the typed extension; marking the key handled keeps it from travelling further
        // up the element tree.
        _extra.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                AddExtra();
                e.Handled = true;
            }
        };

        var plus = new Button { Content = "Añadir", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 0, 14, 0), Height = 34 };
        plus.SetResourceReference(StyleProperty, "SecondaryButton");
        plus.Click += (_, _) => AddExtra();

        var otherLabel = new TextBlock { Text = "Otra terminación (por ejemplo: mkv, psd, apk):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        otherLabel.SetResourceReference(StyleProperty, "FaintText");

        var extraRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(otherLabel, Dock.Left);
        DockPanel.SetDock(plus, Dock.Right);
        extraRow.Children.Add(otherLabel);
        extraRow.Children.Add(plus);
        extraRow.Children.Add(_extra);

        _summary.SetResourceReference(StyleProperty, "MutedText");

        var panel = new StackPanel();
        panel.Children.Add(box);
        panel.Children.Add(extraRow);
        panel.Children.Add(_summary);
        Content = panel;

        // Paints the starting state: empty selection, so the "all" chip is lit and the summary
        // says every type is included.
        Refresh();
    }

    /// <summary>Extensiones seleccionadas (vacío = todas).</summary>
    public IReadOnlySet<string> Selected => _selected;

    /// <summary>
    /// Replaces the whole selection: entries for which Normalize returns null are skipped, and a
    /// normalized extension with no chip yet gets a new one in Otros. Chips created by earlier
    /// calls stay in place, only unlit.
    /// </summary>
    public void SetSelected(IEnumerable<string> extensions)
    {
        _selected.Clear();
        foreach (var extension in extensions)
        {
            var normalized = FileTypeFilter.Normalize(extension);
            if (normalized is null)
            {
                continue;
            }

            _selected.Add(normalized);
            if (!_chips.ContainsKey(normalized))
            {
                _custom.Children.Add(ExtensionChip(normalized));
            }
        }

        Refresh();
    }

    private void AddExtra()
    {
        // The box is emptied even when the text is rejected, so a bad entry just disappears.
        var extension = FileTypeFilter.Normalize(_extra.Text);
        _extra.Text = string.Empty;
        if (extension is null)
        {
            return;
        }

        if (!_chips.ContainsKey(extension))
        {
            _custom.Children.Add(ExtensionChip(extension));
        }

        // Adding rather than toggling means entering an already selected extension leaves it
        // selected.
        _selected.Add(extension);
        Refresh();
    }

    /// <summary>
    /// All-or-nothing toggle: if every extension of the group is already selected they are all
    /// removed, otherwise the missing ones are added. With three extensions and two selected, one
    /// click selects the third; the next click clears all three.
    /// </summary>
    private void ToggleGroup(FileTypeGroup group)
    {
        var allSelected = group.Extensions.All(_selected.Contains);
        foreach (var extension in group.Extensions)
        {
            if (allSelected)
            {
                _selected.Remove(extension);
            }
            else
            {
                _selected.Add(extension);
            }
        }

        Refresh();
    }

    private Border ExtensionChip(string extension)
    {
        // Remove returns false when the extension was absent, and only then is it added, so one
        // click flips its state.
        var chip = Chip("." + extension, () =>
        {
            if (!_selected.Remove(extension))
            {
                _selected.Add(extension);
            }

            Refresh();
        });
        _chips[extension] = chip;
        return chip;
    }

    /// <summary>
    /// The event is raised last so handlers read the selection after chips and summary already
    /// match it.
    /// </summary>
    private void Refresh()
    {
        _customSection.Visibility = _custom.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        Paint(_allChip, _selected.Count == 0);
        foreach (var (group, chip) in _groupChips)
        {
            Paint(chip, group.Extensions.All(_selected.Contains));
        }

        foreach (var (extension, chip) in _chips)
        {
            Paint(chip, _selected.Contains(extension));
        }

        _summary.Text = _selected.Count == 0
            ? "Se incluirán todos los tipos de archivo."
            : "Solo se incluirán: " + FileTypeFilter.Describe(_selected);

        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// A plain Border stands in for a button; it takes no focus, and handling the mouse-up stops
    /// the click from reaching enclosing elements.
    /// </summary>
    private static Border Chip(string text, Action onClick, bool bold = false)
    {
        var label = new TextBlock { Text = text, FontSize = 12.5, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        var chip = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 7, 7),
            Cursor = Cursors.Hand,
            Child = label,
            Focusable = false,
        };
        chip.MouseLeftButtonUp += (_, e) =>
        {
            onClick();
            e.Handled = true;
        };
        return chip;
    }

    /// <summary>
    /// Resource references instead of fixed brushes let a chip pick up changed resource values
    /// without being repainted.
    /// </summary>
    private static void Paint(Border chip, bool on)
    {
        chip.SetResourceReference(Border.BackgroundProperty, on ? "AccentSoftBrush" : "CardBackgroundBrush");
        chip.SetResourceReference(Border.BorderBrushProperty, on ? "AccentBrush" : "BorderSoftBrush");
        if (chip.Child is TextBlock label)
        {
            label.SetResourceReference(TextBlock.ForegroundProperty, on ? "TextBrush" : "TextMutedBrush");
        }
    }
}
