/*
 * Fetches a cleanup report from the server and rebuilds the screen from it: the reclaimable total,
 * one card per duplicate group, and the largest-files list. It then moves chosen copies to the
 * trash after a confirmation dialog. LoadAsync runs when the control loads and on refresh, and
 * every trash action ends by calling it again, so the rows always come from a fresh report.
 * CreateGroupCard and the largest-files loop both build their rows through CreateRow, which wires
 * double-click opening, thumbnail loading and the per-file remove button. _freed adds up bytes
 * across reloads, and _report keeps the last report for the keep-one-of-each action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Views;

public partial class CleanupView : UserControl
{
    private readonly ClientSession _session;
    /// <summary>
    /// Running total of the sizes of files trashed successfully while this view exists. It is never
    /// reset, so it survives reloads, and it grows only after TrashFileAsync returns without
    /// throwing.
    /// </summary>
    private long _freed;
    /// <summary>
    /// Null until the first successful load. If a later load throws, the assignment below is
    /// skipped and the previous report stays. RemoveAll_Click does nothing while this is null.
    /// </summary>
    private CleanupResponse? _report;

    /// <summary>
    /// Raised with "trash" by the trash button; whoever subscribes decides how to navigate.
    /// </summary>
    public event Action<string>? NavigateRequested;

    public CleanupView(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        // Loaded can fire again if the control is removed from the visual tree and added back,
        // which starts another load.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            SummaryText.Text = "Analizando tu espacio…";
            // If this call throws, the catch clears only the summary, so the cards from the
            // previous load stay on screen.
            CleanupResponse report = await IrisEndpoints.CleanupAsync(_session.Api);
            _report = report;

            ReclaimText.Text = Ui.FormatBytes(report.ReclaimableBytes);
            SummaryText.Text = report.Duplicates.Count switch
            {
                0 => "No encontramos archivos duplicados. ¡Todo en orden!",
                1 => "1 archivo tiene copias repetidas.",
                _ => $"{report.Duplicates.Count} archivos tienen copias repetidas."
            };
            // Comes from _freed, not from the report. For example, after trashing two 5 MB copies
            // it shows 10 MB formatted.
            FreedText.Text = _freed > 0 ? "Liberaste " + Ui.FormatBytes(_freed) : string.Empty;
            TrashButton.Visibility = _freed > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Cleared before rebuilding so that repeated loads don't stack duplicate cards.
            DuplicatesPanel.Children.Clear();
            DuplicatesHeader.Visibility = report.Duplicates.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (DuplicateGroup group in report.Duplicates)
            {
                DuplicatesPanel.Children.Add(CreateGroupCard(group));
            }

            LargestPanel.Children.Clear();
            foreach (FileItem file in report.Largest)
            {
                LargestPanel.Children.Add(CreateRow(file, Ui.FormatBytes(file.Size) + " · " + Location(file), false));
            }

            // The placeholder appears only when the report lists no files at all.
            if (report.Largest.Count == 0)
            {
                LargestPanel.Children.Add(new TextBlock
                {
                    Text = "Todavía no hay archivos.",
                    Style = (Style)FindResource("MutedText"),
                    Margin = new Thickness(12)
                });
            }
        }
        catch (Exception ex)
        {
            SummaryText.Text = string.Empty;
            UiNotifications.ReportError("No se pudo analizar el espacio.", ex);
        }
    }

    private Border CreateGroupCard(DuplicateGroup group)
    {
        var panel = new StackPanel();

        var header = new Grid { Margin = new Thickness(10, 4, 6, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var info = new StackPanel();
        info.Children.Add(new TextBlock
        {
            Text = $"{group.Items.Count} copias · {Ui.FormatBytes(group.Size)} cada una",
            FontWeight = FontWeights.SemiBold,
            FontSize = 13.5
        });
        info.Children.Add(new TextBlock
        {
            Text = group.Exact ? "Idénticos (mismo contenido)" : "Probables (mismo nombre y tamaño)",
            Style = (Style)FindResource("FaintText")
        });
        header.Children.Add(info);

        var keepOne = new Button
        {
            Content = "Dejar una",
            Style = (Style)FindResource("SecondaryButton"),
            ToolTip = "Manda a la papelera todas las copias menos la más antigua"
        };
        // Skip(1) spares the first item of the group, which is the same row CreateRow marks as
        // kept (i == 0). A group of 3 sends items 1 and 2 to the trash.
        keepOne.Click += async (_, _) => await TrashAsync(group.Items.Skip(1).ToList());
        Grid.SetColumn(keepOne, 1);
        header.Children.Add(keepOne);
        panel.Children.Add(header);

        for (int i = 0; i < group.Items.Count; i++)
        {
            FileItem file = group.Items[i];
            // Only index 0 gets the "kept" label instead of a remove button, matching the Skip(1)
            // here and in RemoveAll_Click.
            panel.Children.Add(CreateRow(file, Location(file) + " · " + Ui.FormatDate(file.ModifiedAt), i == 0));
        }

        return new Border
        {
            Style = (Style)FindResource("CardBorder"),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 10),
            Child = panel
        };
    }

    private Grid CreateRow(FileItem item, string detail, bool keep)
    {
        // One view model per row supplies the glyph, icon brush and thumbnail. It is also passed
        // as a one-item list when the file is opened.
        var vm = new ViewModels.FileItemViewModel(item);
        // The transparent background makes the whole row hit-testable, so double-clicks on empty
        // space inside it are still caught.
        var row = new Grid { Margin = new Thickness(4, 3, 4, 3), Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ToolTip = "Doble clic para verlo";
        row.MouseLeftButtonDown += (_, e) =>
        {
            // ClickCount is 2 on the second press of a double-click; a single click does nothing.
            if (e.ClickCount == 2)
            {
                LibraryUi.OpenFile(this, _session, [vm], vm);
            }
        };

        var icon = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Background = (System.Windows.Media.Brush)FindResource("InputBackgroundBrush")
        };
        var iconPanel = new Grid();
        iconPanel.Children.Add(new TextBlock
        {
            Text = vm.Glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16,
            Foreground = vm.IconBrush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The image is added after the glyph, so it draws over it in the same cell; while its
        // Source is empty the glyph stays visible.
        var thumb = new System.Windows.Controls.Image { Stretch = System.Windows.Media.Stretch.UniformToFill };
        thumb.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding(nameof(ViewModels.FileItemViewModel.Thumbnail)) { Source = vm });
        iconPanel.Children.Add(thumb);
        icon.Child = iconPanel;
        // Not awaited, so rows are built without waiting for thumbnails to arrive.
        vm.LoadThumbnailAsync(_session.Thumbnails, 96);
        row.Children.Add(icon);

        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
        label.Children.Add(new TextBlock { Text = item.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        label.Children.Add(new TextBlock
        {
            Text = detail,
            Style = (Style)FindResource("FaintText"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        Grid.SetColumn(label, 1);
        row.Children.Add(label);

        FrameworkElement action;
        if (keep)
        {
            action = new TextBlock
            {
                Text = "Se conserva",
                Foreground = (System.Windows.Media.Brush)FindResource("AccentSecondaryBrush"),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
        }
        else
        {
            var button = new Button { Content = "Quitar", Style = (Style)FindResource("GhostButton") };
            // Trashes just this file. The reload that follows rebuilds every row, including this
            // one.
            button.Click += async (_, _) => await TrashAsync(new List<FileItem>(1) { item });
            action = button;
        }
        Grid.SetColumn(action, 2);
        row.Children.Add(action);

        return row;
    }

    private async void RemoveAll_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null)
        {
            return;
        }

        IReadOnlyList<DuplicateGroup> groups = _report.Duplicates;
        // Flattens every group minus its first item. For example, groups of 3 and 2 copies give 2
        // + 1 = 3 files.
        var toRemove = groups.SelectMany(g => g.Items.Skip(1)).ToList();
        // Groups that are not Exact were matched only by name and size, so the message warns about
        // them.
        int fuzzyGroups = groups.Count(g => !g.Exact);
        string fuzzyNote = fuzzyGroups > 0
            ? $" Incluye {fuzzyGroups} grupo(s) probable(s) (mismo nombre y tamaño, sin comprobar el contenido)."
            : string.Empty;

        // Disabled while the dialog is open and the files are being trashed, so the action can't
        // start twice. The finally re-enables it even if TrashAsync throws.
        RemoveAllButton.IsEnabled = false;
        try
        {
            await TrashAsync(toRemove,
                $"Se dejará una copia de cada uno de los {groups.Count} archivos repetidos y {toRemove.Count} copias " +
                $"({Ui.FormatBytes(toRemove.Sum(x => x.Size))}) irán a la papelera." + fuzzyNote +
                " Podrás restaurarlas mientras sigan ahí.");
        }
        finally
        {
            RemoveAllButton.IsEnabled = true;
        }
    }

    private async System.Threading.Tasks.Task TrashAsync(List<FileItem> items, string? customMessage = null)
    {
        // An empty list returns without showing a dialog, for example when there are no
        // duplicates.
        if (items.Count == 0)
        {
            return;
        }

        // This total is used only for the message; _freed is added to item by item, on success.
        long bytes = items.Sum(x => x.Size);
        string message = customMessage ?? (items.Count == 1
            ? $"«{items[0].Name}» ({Ui.FormatBytes(bytes)}) irá a la papelera. Podrás restaurarlo mientras siga ahí."
            : $"{items.Count} archivos ({Ui.FormatBytes(bytes)}) irán a la papelera. Podrás restaurarlos mientras sigan ahí.");

        if (!Dialogs.ConfirmDialog.Show(Window.GetWindow(this), "¿Mover a la papelera?",
            message, "Mover a la papelera", danger: true))
        {
            return;
        }

        // Files are trashed one at a time. A failure reports that file and moves on to the next,
        // so one error doesn't stop the batch.
        foreach (FileItem item in items)
        {
            try
            {
                await IrisEndpoints.TrashFileAsync(_session.Api, item.Path);
                _freed += item.Size;
            }
            catch (Exception ex)
            {
                UiNotifications.ReportError("No se pudo quitar «" + item.Name + "».", ex);
            }
        }

        // Reloads after the loop even if every item failed, so the screen matches the server.
        await LoadAsync();
    }

    private static string Location(FileItem item)
    {
        // For "docs/a.txt" the index is 4, giving "/docs". For "a.txt" the index is -1 and
        // "/a.txt" gives 0; both return "/".
        int index = item.Path.LastIndexOf('/');
        return index <= 0 ? "/" : "/" + item.Path[..index];
    }

    private void Trash_Click(object sender, RoutedEventArgs e)
    {
        NavigateRequested?.Invoke("trash");
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // LoadAsync catches its own exceptions, so this async void handler doesn't let them
        // escape.
        await LoadAsync();
    }
}
