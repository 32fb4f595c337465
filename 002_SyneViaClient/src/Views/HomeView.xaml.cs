/*
 * Builds the start page. The constructor fills in the greeting and date right away. When the
 * control loads, it requests the storage summary, the favourites count and the links count at the
 * same time, then fills the quota widgets, the category cards, the library cards and the
 * recent-files list in that order. All cards are built in code from three shared helpers, and
 * every click raises NavigateRequested with a key string. An error from the summary or the recent
 * listing is reported once and ends the load at that step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyneVia.Client.Api;
using SyneVia.Client.Services;
using SyneVia.Client.ViewModels;
using SyneVia.Core.Services;

namespace SyneVia.Client.Views;

public partial class HomeView : UserControl
{
    private readonly ClientSession _session;
    /// <summary>
    /// Holds the same list that is bound to RecentList, so a double-click hands LibraryUi.OpenFile
    /// the collection the user actually sees; it is replaced on every load.
    /// </summary>
    private List<FileItemViewModel> _recent = [];

    /// <summary>
    /// Raised with "files", "trash", a category key, or one of the library keys; the
    /// null-conditional calls make clicks do nothing when nothing is subscribed.
    /// </summary>
    public event Action<string>? NavigateRequested;

    public HomeView(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        GreetingText.Text = Greetings.For(FirstName(session.User), DateTime.Now);
        // Formatted with the es-ES culture, where day names are lowercase, so the next line
        // capitalises only the first character, turning "lunes" into "Lunes".
        var today = DateTime.Now.ToString("dddd, d 'de' MMMM 'de' yyyy", new System.Globalization.CultureInfo("es-ES"));
        DateText.Text = char.ToUpperInvariant(today[0]) + today[1..];
        AdminStatsPanel.Visibility = Visibility.Collapsed;
        // LoadAsync catches its own exceptions, so this async lambda does not let a failed request
        // escape from the event handler.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Tries the trimmed FirstName, then the first word of DisplayName (for example "  Ana María "
    /// gives "Ana"), then Username.
    /// </summary>
    private static string FirstName(UserDto user)
    {
        if (!string.IsNullOrWhiteSpace(user.FirstName)) return user.FirstName.Trim();
        var display = user.DisplayName?.Trim() ?? string.Empty;
        if (display.Length > 0) return display.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];
        return user.Username;
    }

    private async Task LoadAsync()
    {
        try
        {
            // All three requests start before any await, so they run concurrently; favourites and
            // links go through SafeAsync so that their failure shows zero instead of aborting the
            // page.
            var summaryTask = IrisEndpoints.SummaryAsync(_session.Api);
            var favoritesTask = SafeAsync(async () => (await IrisEndpoints.FavoritesAsync(_session.Api)).Items.Count);
            var linksTask = SafeAsync(async () => (await IrisEndpoints.LinksAsync(_session.Api)).Links.Count);

            var summary = await summaryTask;
            var used = summary.UsedBytes;
            // An unlimited quota is mapped to 0, and every "quota > 0" test below treats 0 as no
            // limit, so a reported QuotaBytes of 0 also shows "sin límite".
            var quota = summary.QuotaUnlimited ? 0 : summary.QuotaBytes;
            QuotaUsedText.Text = Ui.FormatBytes(used);
            QuotaTotalText.Text = quota > 0 ? "de " + Ui.FormatBytes(quota) : "sin límite";
            // Clamped at 100 for the bar: 512 MiB used of 2 GiB gives 25, and 3 GiB used of 2 GiB
            // gives 150, which is cut to 100; the Math.Max below likewise keeps the available
            // space from going negative.
            var percent = quota > 0 ? Math.Min(100d, used * 100.0 / quota) : 0;
            QuotaBar.Value = percent;
            QuotaDetailText.Text = quota > 0
                ? $"{percent:0.#}% utilizado · {Ui.FormatBytes(Math.Max(0, quota - used))} disponibles"
                : "Tu cuenta no tiene un límite de espacio.";
            if (summary.UploadSuspended) QuotaDetailText.Text += " · Las subidas están suspendidas.";
            // The total is the sum of the per-category counts, written with es-ES digit grouping.
            PersonalFilesText.Text = summary.Categories.Values.Sum(x => x.Count)
                .ToString("N0", new System.Globalization.CultureInfo("es-ES"));
            BuildCategoryCards(summary.Categories);

            var favorites = await favoritesTask;
            var links = await linksTask;
            BuildLibraryCards(favorites, links);
            await LoadRecentAsync();
        }
        catch (Exception exception)
        {
            UiNotifications.ReportError("No se pudo cargar el inicio.", exception);
        }
    }

    /// <summary>
    /// Any exception becomes 0, so a failed request shows the same card text as an empty result.
    /// </summary>
    private static async Task<int> SafeAsync(Func<Task<int>> read)
    {
        try { return await read(); } catch { return 0; }
    }

    private void BuildLibraryCards(int favorites, int links)
    {
        // Cleared first so that a repeated load does not duplicate the cards.
        LibraryPanel.Children.Clear();
        (string Key, string Glyph, string Color, string Title, string Detail)[] items =
        [
            ("favorites", "\uE734", "#F5B400", "Favoritos", favorites == 0 ? "Marca lo importante" : $"{favorites:N0} con estrella"),
            ("gallery", "\uE8B9", "#3D8BFD", "Galería", "Fotos y vídeos por fecha"),
            ("cleanup", "\uE90F", "#20B486", "Limpieza", "Duplicados y archivos pesados"),
            ("links", "\uE71B", "#8B7CF6", "Enlaces", links == 0 ? "Descargas para invitados" : $"{links} activos")
        ];
        foreach (var item in items)
        {
            var button = NewCardButton(item.Key);
            var row = NewCardGrid();
            // The chip is the same colour at alpha 38 of 255, a light tint behind the full-colour
            // glyph.
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(item.Color);
            row.Children.Add(new Border
            {
                Width = 42, Height = 42, CornerRadius = new CornerRadius(11),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(38, color.R, color.G, color.B)),
                Child = new TextBlock
                {
                    Text = item.Glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 19, Foreground = new System.Windows.Media.SolidColorBrush(color), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            });
            AddCardText(row, item.Title, item.Detail, true);
            button.Content = row;
            LibraryPanel.Children.Add(button);
        }
    }

    private void BuildCategoryCards(IReadOnlyDictionary<string, CategoryStat> categories)
    {
        CategoryPanel.Children.Clear();
        // Walks Ui.Categories, not the server dictionary, so card order comes from Ui.Categories;
        // a missing category shows 0 files and 0 bytes, and server keys outside that list get no
        // card but still count in the total above.
        foreach (var category in Ui.Categories)
        {
            var stat = categories.GetValueOrDefault(category) ?? new(0, 0);
            var button = NewCardButton(category);
            var row = NewCardGrid();
            var iconChip = new Border
            {
                Width = 42, Height = 42, CornerRadius = new CornerRadius(11),
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = Ui.CategoryGlyph(category), FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 20, Foreground = Ui.CategoryBrush(category), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
            // A resource reference, unlike a copied brush, follows later changes to
            // InputBackgroundBrush.
            iconChip.SetResourceReference(Border.BackgroundProperty, "InputBackgroundBrush");
            row.Children.Add(iconChip);
            AddCardText(row, Ui.CategoryLabel(category),
                $"{stat.Count:N0} {(stat.Count == 1 ? "archivo" : "archivos")} · {Ui.FormatBytes(stat.Bytes)}", false);
            button.Content = row;
            CategoryPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Fixed 194x96 size keeps the cards aligned in the WrapPanel; the key is captured by the click
    /// handler and also kept in Tag.
    /// </summary>
    private Button NewCardButton(string key)
    {
        var button = new Button
        {
            Style = (Style)FindResource("BaseButton"), Width = 194, Height = 96,
            Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(14, 12, 14, 12),
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
            Tag = key
        };
        button.Click += (_, _) => NavigateRequested?.Invoke(key);
        return button;
    }

    /// <summary>
    /// Column 0 sizes to the icon chip, which stays there by default, and column 1 takes the
    /// remaining width for the text.
    /// </summary>
    private static Grid NewCardGrid()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    private static void AddCardText(Grid grid, string titleText, string detailText, bool wrapDetail)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock
        {
            Text = titleText, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
        };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        text.Children.Add(title);
        var detail = new TextBlock { Text = detailText, FontSize = 10.5, Margin = new Thickness(0, 4, 0, 0) };
        // Library details may wrap; category details stay on one line with an ellipsis.
        if (wrapDetail) detail.TextWrapping = TextWrapping.Wrap;
        else detail.TextTrimming = TextTrimming.CharacterEllipsis;
        detail.SetResourceReference(TextBlock.ForegroundProperty, "TextFaintBrush");
        text.Children.Add(detail);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
    }

    private async Task LoadRecentAsync()
    {
        // Fetches the 30 newest entries for an empty path, drops directories and keeps 8, so fewer
        // than 8 files appear when most of those 30 entries are folders.
        var response = await IrisEndpoints.ListAsync(_session.Api, "", sort: "date", desc: true, limit: 30);
        _recent = response.Items.Where(x => !x.IsDirectory).Take(8)
            .Select(x => new FileItemViewModel(x)).ToList();
        RecentList.ItemsSource = _recent;
        // Exactly one of the list and the empty-state text is visible.
        RecentEmptyText.Visibility = _recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RecentList.Visibility = _recent.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenFiles_Click(object sender, RoutedEventArgs e) => NavigateRequested?.Invoke("files");

    private void OpenTrash_Click(object sender, RoutedEventArgs e) => NavigateRequested?.Invoke("trash");

    private void RecentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Ignores double-clicks when nothing is selected or the selection is a directory.
        if (RecentList.SelectedItem is not FileItemViewModel { IsDirectory: false } item) return;
        LibraryUi.OpenFile(this, _session, _recent, item);
    }
}
