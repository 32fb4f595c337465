/*
 * Builds the whole music screen in code from one library snapshot, and redraws it whenever the
 * tab, the open detail or the data changes. LoadAsync fetches the library, indexes tracks by path
 * and calls Render. Render shows either a tab layout or, while _detail is set, RenderDetail. Cards
 * and track rows built there call OpenDetail, Play or the like and playlist actions. Every
 * playlist change goes to the server through Mutate, which then reloads the library. ToggleLike
 * instead flips the local flag and redraws. Playback goes to the main window's player as a queue
 * of files plus the chosen one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyneVia.Client.Api;
using SyneVia.Client.Dialogs;
using SyneVia.Client.Services;

namespace SyneVia.Client.Views;

public partial class MusicView : UserControl
{
    /// <summary>
    /// Comma-separated family list, so WPF falls back to the second family when the first lacks a
    /// glyph.
    /// </summary>
    private const string GlyphFont = "Segoe Fluent Icons, Segoe MDL2 Assets";
    /// <summary>
    /// Brushes come in pairs: Card and TrackRow use the solid one for the glyph and the soft one
    /// for the badge behind it.
    /// </summary>
    private static readonly Brush Pink = Ui.Freeze("#E5487A");
    private static readonly Brush PinkSoft = Ui.Freeze("#29E5487A");
    private static readonly Brush Violet = Ui.Freeze("#7C5CFF");
    private static readonly Brush VioletSoft = Ui.Freeze("#297C5CFF");
    private static readonly Brush Blue = Ui.Freeze("#3D8BFD");
    private static readonly Brush BlueSoft = Ui.Freeze("#293D8BFD");

    /// <summary>
    /// Render's switch and BuildTabs match these keys as plain strings; any key Render does not
    /// name, "home" included, gets the default home layout.
    /// </summary>
    private static readonly (string Key, string Title)[] Tabs =
    [
        ("home", "Inicio"),
        ("playlists", "Listas"),
        ("artists", "Artistas"),
        ("albums", "Álbumes"),
        ("liked", "Me gusta"),
    ];

    private readonly ClientSession _session;
    private MusicLibrary? _library;
    /// <summary>
    /// Lookup used by Resolve, rebuilt on every load and case-insensitive, so playlist, recent and
    /// top paths find tracks whatever their letter case.
    /// </summary>
    private Dictionary<string, MusicTrack> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private string _tab = "home";
    /// <summary>
    /// Set while one artist, album or playlist is shown. Kind picks the RenderDetail branch; Key is
    /// the artist or album name, or the playlist id as text. It is cleared by Back, by a tab click,
    /// by deleting a list, or when the playlist is no longer found.
    /// </summary>
    private (string Kind, string Key)? _detail;

    /// <summary>
    /// Raised by the "Abrir ubicación" menu item with the track's parent folder path; the
    /// subscriber decides how to navigate there.
    /// </summary>
    public event Action<string>? OpenFolderRequested;

    public MusicView(ClientSession session)
    {
        InitializeComponent();
        _session = session;
        // Tabs are built before any data arrives, so they are visible while the library loads.
        BuildTabs();
        // Runs each time WPF raises Loaded, so the library is fetched again whenever the control
        // is loaded anew.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Replaces the local snapshot with the server's. On failure the previous snapshot and screen
    /// stay as they were. Called on Loaded, by Refresh and after each successful Mutate.
    /// </summary>
    private async Task LoadAsync()
    {
        SubtitleText.Text = "Leyendo tu biblioteca…";
        try
        {
            // The await resumes on the UI thread's context, so the control updates below run
            // there.
            var response = await IrisEndpoints.MusicAsync(_session.Api);
            _library = new MusicLibrary
            {
                Tracks = response.Tracks.Select(t => new MusicTrack
                {
                    Item = t.File,
                    Title = t.Title,
                    Artist = t.Artist,
                    Album = t.Album,
                    DurationMs = t.DurationMs,
                    Liked = t.Liked,
                }).ToList(),
                Playlists = response.Playlists.ToList(),
                Recent = response.Recent.ToList(),
                Top = response.Top.ToList(),
            };
            _session.Player.InvalidateLibrary();
            // Groups by path first so ToDictionary never meets a duplicate key: "/a/x.mp3" and
            // "/A/X.mp3" share one group and the first listed track wins.
            _byPath = _library.Tracks
                .GroupBy(t => t.Item.Path, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            Render();
        }
        catch (Exception ex)
        {
            // Removes the "Leyendo…" placeholder so it is not left on screen after a failed load.
            SubtitleText.Text = string.Empty;
            UiNotifications.ReportError("No se pudo cargar la música.", ex);
        }
    }

    /// <summary>
    /// The task is discarded; LoadAsync catches its own failures around the request and rendering.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = LoadAsync();

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // _tab was kept while the detail was open, so this returns to the tab the detail came
        // from.
        _detail = null;
        Render();
    }

    /// <summary>
    /// Recreates every tab button because the active style is chosen only when a button is created;
    /// a tab click rebuilds them so only the selected key gets "PrimaryButton".
    /// </summary>
    private void BuildTabs()
    {
        TabsPanel.Children.Clear();
        foreach (var (key, title) in Tabs)
        {
            var button = new Button
            {
                Content = title,
                Style = (Style)FindResource(key == _tab ? "PrimaryButton" : "GhostButton"),
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(16, 7, 16, 7),
                Tag = key,
            };
            button.Click += (_, _) =>
            {
                // Each loop iteration has its own key variable, so every button switches to its
                // own tab. It also closes any open detail.
                _tab = key;
                _detail = null;
                BuildTabs();
                Render();
            };
            TabsPanel.Children.Add(button);
        }
    }

    /// <summary>
    /// Discards and rebuilds all content from _library, and does nothing before the first
    /// successful load. It also resets the title and subtitle, which RenderDetail may overwrite
    /// afterwards.
    /// </summary>
    private void Render()
    {
        ContentPanel.Children.Clear();
        if (_library is not { } library) return;

        // The empty state needs both no tracks and no playlists; a library with only playlists
        // still renders normally.
        var empty = library.Tracks.Count == 0 && library.Playlists.Count == 0;
        EmptyPanel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        TabsPanel.Visibility = _detail is null ? Visibility.Visible : Visibility.Collapsed;
        BackButton.Visibility = _detail is not null ? Visibility.Visible : Visibility.Collapsed;

        // Case-insensitive, like the artist grouping below: "ABBA" and "Abba" count as one artist.
        var artists = library.Tracks.Select(t => t.Artist).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        SubtitleText.Text = $"{Songs(library.Tracks.Count)} · {artists:N0} artistas · {library.Playlists.Count:N0} listas";
        // Restores the title, which a detail view sets to the artist, album or playlist name.
        TitleText.Text = "IRIS Música";

        // Comes after the header updates so the subtitle still shows zero counts beside the empty
        // message.
        if (empty) return;
        // An open detail takes precedence over the selected tab.
        if (_detail is { } detail)
        {
            RenderDetail(library, detail.Kind, detail.Key);
            return;
        }

        switch (_tab)
        {
            case "playlists":
                if (library.Playlists.Count == 0)
                    ContentPanel.Children.Add(Muted("Crea tu primera lista con «Nueva lista» y añade canciones con clic derecho."));
                // Counts only paths that resolve to a known track: a list of three paths, one no
                // longer in the library, shows "2 canciones".
                ContentPanel.Children.Add(CardsPanel(library.Playlists.Select(list =>
                    Card(list.Name, Songs(Resolve(list.Paths).Count), "\uE90B", Pink, PinkSoft, () => OpenDetail("playlist", list.Id.ToString())))));
                break;

            case "artists":
                // Groups are case-insensitive and the card shows the spelling of the first track
                // met; the album count per artist uses Distinct with its default comparer.
                ContentPanel.Children.Add(CardsPanel(library.Tracks.GroupBy(t => t.Artist, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                    .Select(g => Card(g.Key, $"{Songs(g.Count())} · {g.Select(t => t.Album).Distinct().Count()} álbumes", "\uE77B", Violet, VioletSoft,
                        () => OpenDetail("artist", g.Key), round: true))));
                break;

            case "albums":
                // Groups by album name alone, so same-named albums by different artists share one
                // card. The subtitle shows up to two distinct artists, e.g. "A, B · 5 canciones".
                ContentPanel.Children.Add(CardsPanel(library.Tracks.GroupBy(t => t.Album, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                    .Select(g => Card(g.Key,
                        string.Join(", ", g.Select(t => t.Artist).Distinct().Take(2)) + " · " + Songs(g.Count()),
                        "\uE93C", Blue, BlueSoft, () => OpenDetail("album", g.Key)))));
                break;

            case "liked":
                // Reads the local flag, which ToggleLike flips without reloading.
                var liked = library.Tracks.Where(t => t.Liked).ToList();
                if (liked.Count == 0)
                {
                    ContentPanel.Children.Add(Muted("Pulsa el corazón de una canción para guardarla aquí."));
                    break;
                }
                ContentPanel.Children.Add(PlayBar(liked));
                AddTrackRows(liked);
                break;

            default:
                ContentPanel.Children.Add(PlayBar(library.Tracks));
                // Recent paths with no track are dropped. The cards show at most ten, but Play
                // receives the full resolved list and index, so playback can continue past the
                // tenth.
                var recent = Resolve(library.Recent);
                if (recent.Count > 0)
                {
                    ContentPanel.Children.Add(Section("Escuchado hace poco"));
                    ContentPanel.Children.Add(CardsPanel(recent.Take(10).Select((track, index) =>
                        Card(track.Title, track.Artist, "\uEC4F", Pink, PinkSoft, () => Play(recent, index)))));
                }
                // Trims to ten after resolving, so unknown paths do not take ranked slots.
                var top = Resolve(library.Top).Take(10).ToList();
                if (top.Count > 0)
                {
                    ContentPanel.Children.Add(Section("Lo que más escuchas"));
                    AddTrackRows(top, rank: true);
                }
                ContentPanel.Children.Add(Section("Todas las canciones"));
                AddTrackRows(library.Tracks);
                break;
        }
    }

    /// <summary>
    /// Picks the tracks for one artist, album or playlist, then builds the play bar, with rename
    /// and delete buttons for playlists, and the rows. Artists sort by album then title, albums by
    /// title; a playlist keeps its stored order, which the row menu's move items depend on.
    /// </summary>
    private void RenderDetail(MusicLibrary library, string kind, string key)
    {
        List<MusicTrack> tracks;
        Playlist? playlist = null;
        switch (kind)
        {
            case "artist":
                tracks = library.Tracks.Where(t => string.Equals(t.Artist, key, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(t => t.Album, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
                TitleText.Text = key;
                break;
            case "album":
                tracks = library.Tracks.Where(t => string.Equals(t.Album, key, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
                TitleText.Text = key;
                break;
            default:
                // Matches on the id as text, as stored in _detail. If the list is gone after a
                // reload, the detail is dropped and the tab view is drawn; Render cannot loop here
                // because _detail is now null.
                playlist = library.Playlists.FirstOrDefault(p => p.Id.ToString() == key);
                if (playlist is null)
                {
                    _detail = null;
                    Render();
                    return;
                }
                // Paths with no track are skipped, so there can be fewer rows than stored paths.
                tracks = Resolve(playlist.Paths);
                TitleText.Text = playlist.Name;
                break;
        }

        // Overrides the library totals that Render wrote just before.
        SubtitleText.Text = Songs(tracks.Count);
        var bar = PlayBar(tracks);
        if (playlist is not null)
        {
            var rename = new Button { Content = "Renombrar", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(8, 0, 0, 0) };
            // These handlers capture this snapshot's playlist object; the following reload builds
            // new objects.
            rename.Click += (_, _) => RenamePlaylist(playlist);
            var delete = new Button { Content = "Eliminar lista", Style = (Style)FindResource("GhostButton"), Margin = new Thickness(8, 0, 0, 0) };
            delete.Click += (_, _) => DeletePlaylist(playlist);
            bar.Children.Add(rename);
            bar.Children.Add(delete);
        }
        ContentPanel.Children.Add(bar);
        // The hint appears only for an empty playlist; an artist or album with no tracks just
        // shows the play bar.
        if (tracks.Count == 0 && playlist is not null)
            ContentPanel.Children.Add(Muted("La lista está vacía. Haz clic derecho en una canción y elige «Añadir a una lista»."));
        // Passing the playlist adds the move and remove items to each row's menu.
        AddTrackRows(tracks, playlist: playlist);
    }

    private void OpenDetail(string kind, string key)
    {
        _detail = (kind, key);
        Render();
        // The content was replaced but the scroll offset was kept, so the view scrolls back to the
        // top.
        Scroller.ScrollToTop();
    }

    private List<MusicTrack> Resolve(IEnumerable<string> paths)
        => paths.Select(p => _byPath.GetValueOrDefault(p)).OfType<MusicTrack>().ToList();

    /// <summary>
    /// Singular only for exactly one, so zero gives "0 canciones"; N0 adds the current culture's
    /// group separators.
    /// </summary>
    private static string Songs(int count) => count == 1 ? "1 canción" : $"{count:N0} canciones";

    private static TextBlock Section(string text) => new()
    {
        Text = text,
        FontSize = 16,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 18, 0, 8),
    };

    /// <summary>
    /// Instance method because FindResource searches from this control's resources.
    /// </summary>
    private TextBlock Muted(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("MutedText"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 6, 0, 6),
    };

    /// <summary>
    /// Both buttons are disabled for an empty list, and Play also returns early on an empty list.
    /// </summary>
    private StackPanel PlayBar(List<MusicTrack> tracks)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 8) };
        var play = new Button { Content = "▶  Reproducir", Style = (Style)FindResource("PrimaryButton"), IsEnabled = tracks.Count > 0 };
        play.Click += (_, _) => Play(tracks, 0);
        var shuffle = new Button { Content = "Aleatorio", Style = (Style)FindResource("SecondaryButton"), Margin = new Thickness(8, 0, 0, 0), IsEnabled = tracks.Count > 0 };
        // Random sort keys give a new order on every click and leave the shown list untouched.
        shuffle.Click += (_, _) => Play(tracks.OrderBy(_ => Random.Shared.Next()).ToList(), 0);
        bar.Children.Add(play);
        bar.Children.Add(shuffle);
        return bar;
    }

    private static WrapPanel CardsPanel(IEnumerable<UIElement> cards)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var card in cards) panel.Children.Add(card);
        return panel;
    }

    /// <summary>
    /// Tarjeta compacta: icono, título y subtítulo.
    /// </summary>
    private Border Card(string title, string subtitle, string glyph, Brush tint, Brush soft, Action onClick, bool round = false)
    {
        // A radius of 24 is half the 48-pixel size, so artist badges are circles; other cards get
        // rounded squares.
        var badge = new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(round ? 24 : 14),
            Background = soft,
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily(GlyphFont),
                FontSize = 22,
                Foreground = tint,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var stack = new StackPanel();
        stack.Children.Add(badge);
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 2),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        stack.Children.Add(new TextBlock
        {
            Text = subtitle,
            Style = (Style)FindResource("MutedText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });

        // The fixed width makes the WrapPanel lay cards out in even columns; long titles are cut
        // with an ellipsis and shown whole in the tooltip.
        var card = new Border
        {
            Width = 196,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Child = stack,
            ToolTip = title,
        };
        // Resource references follow changes to these keys; hover swaps the key and leaving
        // restores it.
        card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        card.MouseEnter += (_, _) => card.SetResourceReference(Border.BackgroundProperty, "CardHoverBrush");
        card.MouseLeave += (_, _) => card.SetResourceReference(Border.BackgroundProperty, "CardBackgroundBrush");
        // Acts on the left-button release anywhere on the card.
        card.MouseLeftButtonUp += (_, _) => onClick();
        return card;
    }

    /// <summary>
    /// Filas de canciones; con más de 300 se muestran en una lista virtualizada.
    /// </summary>
    private void AddTrackRows(List<MusicTrack> tracks, bool rank = false, Playlist? playlist = null)
    {
        // Above 300 tracks, rows go into a ListBox fixed at 560 pixels with virtualization turned
        // on. Every row is still created here, one per track. At 300 or fewer, rows go straight
        // into the outer panel.
        if (tracks.Count > 300)
        {
            var virtualized = new ListBox
            {
                Height = 560,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            VirtualizingPanel.SetIsVirtualizing(virtualized, true);
            for (var i = 0; i < tracks.Count; i++) virtualized.Items.Add(TrackRow(tracks, i, rank, playlist));
            ContentPanel.Children.Add(virtualized);
            return;
        }

        for (var i = 0; i < tracks.Count; i++) ContentPanel.Children.Add(TrackRow(tracks, i, rank, playlist));
    }

    /// <summary>
    /// Keeps the whole list and the index, so a click plays the list from this row and the menu can
    /// move the row within it. The columns are rank plus icon, title and artist, album, duration
    /// and the like button.
    /// </summary>
    private Border TrackRow(List<MusicTrack> tracks, int index, bool rank, Playlist? playlist)
    {
        var track = tracks[index];
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var lead = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (rank)
        {
            // Ranks count from one: the first row shows "1".
            lead.Children.Add(new TextBlock
            {
                Text = (index + 1).ToString(),
                Width = 26,
                FontWeight = FontWeights.SemiBold,
                Style = (Style)FindResource("MutedText"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        lead.Children.Add(new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(11),
            Background = PinkSoft,
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock
            {
                Text = "\uEC4F",
                FontFamily = new FontFamily(GlyphFont),
                FontSize = 16,
                Foreground = Pink,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        grid.Children.Add(lead);

        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = track.Title, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        titles.Children.Add(new TextBlock { Text = track.Artist, Style = (Style)FindResource("MutedText"), TextTrimming = TextTrimming.CharacterEllipsis });
        Grid.SetColumn(titles, 1);
        grid.Children.Add(titles);

        var album = new TextBlock
        {
            Text = track.Album,
            Style = (Style)FindResource("MutedText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
        };
        Grid.SetColumn(album, 2);
        grid.Children.Add(album);

        var duration = new TextBlock
        {
            Text = FormatDuration(track.DurationMs),
            Style = (Style)FindResource("MutedText"),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetColumn(duration, 3);
        grid.Children.Add(duration);

        // A liked heart gets the fixed pink brush; an unliked one gets the theme's muted brush
        // just below, in place of the null foreground.
        var heart = new Button
        {
            Style = (Style)FindResource("IconButton"),
            Content = track.Liked ? "\uEB52" : "\uEB51",
            Foreground = track.Liked ? Pink : null,
            ToolTip = track.Liked ? "Ya no me gusta" : "Me gusta",
            Margin = new Thickness(8, 0, 0, 0),
        };
        if (!track.Liked) heart.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
        heart.Click += (_, _) => ToggleLike(track);
        Grid.SetColumn(heart, 4);
        grid.Children.Add(heart);

        var row = new Border
        {
            Padding = new Thickness(8, 6, 8, 6),
            CornerRadius = new CornerRadius(14),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            Child = grid,
        };
        row.MouseEnter += (_, _) => row.SetResourceReference(Border.BackgroundProperty, "CardHoverBrush");
        // Unlike Card, leaving sets a fixed transparent background rather than a resource
        // reference.
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        row.MouseLeftButtonUp += (_, e) =>
        {
            // Clicks that start inside a button, such as the heart, are ignored so that liking a
            // song does not also play it.
            if (e.OriginalSource is DependencyObject source && FindParent<Button>(source) is not null) return;
            Play(tracks, index);
        };
        row.ContextMenu = new ContextMenu();
        // Items are built each time the menu opens, so they reflect the playlists and like state
        // at that moment rather than when the row was made.
        row.ContextMenuOpening += (_, _) => FillMenu(row.ContextMenu, tracks, index, playlist);
        return row;
    }

    /// <summary>Menú contextual de una canción.</summary>
    private void FillMenu(ContextMenu menu, List<MusicTrack> tracks, int index, Playlist? playlist)
    {
        var track = tracks[index];
        // The same menu object is reused on every opening, so the old items are removed first.
        menu.Items.Clear();
        menu.Items.Add(Item("Reproducir", () => Play(tracks, index)));
        menu.Items.Add(Item(track.Liked ? "Ya no me gusta" : "Me gusta", () => ToggleLike(track)));

        var add = new MenuItem { Header = "Añadir a una lista" };
        // With no library loaded the loop adds nothing and only "Nueva lista…" remains; the
        // separator appears only after at least one list.
        foreach (var list in _library?.Playlists ?? [])
        {
            add.Items.Add(Item(list.Name, () => AddToPlaylist(list, track)));
        }
        if (add.Items.Count > 0) add.Items.Add(new Separator());
        // Creates a new list that starts with this one track.
        add.Items.Add(Item("Nueva lista…", () => CreatePlaylist([track.Item.Path])));
        menu.Items.Add(add);

        if (playlist is not null)
        {
            // Moving and removing send this shown list, in this order, as the playlist's full new
            // content.
            var visible = tracks.Select(t => t.Item.Path).ToList();
            menu.Items.Add(new Separator());
            // "Subir" only appears when the row is not first, and "Bajar" only when it is not
            // last.
            if (index > 0) menu.Items.Add(Item("Subir", () => Reorder(playlist, visible, index, index - 1)));
            if (index < tracks.Count - 1) menu.Items.Add(Item("Bajar", () => Reorder(playlist, visible, index, index + 1)));
            menu.Items.Add(Item("Quitar de la lista", () =>
            {
                // Removes by position, so a path stored twice loses only this occurrence: index 1
                // of [a, b, a] leaves [a, a].
                SaveTracks(playlist, visible.Where((_, i) => i != index).ToList());
            }));
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Abrir ubicación", () =>
        {
            var path = track.Item.Path;
            // "/Music/x.mp3" gives "/Music". A path with no slash, or whose only slash is at index
            // 0, gives an empty string.
            var slash = path.LastIndexOf('/');
            OpenFolderRequested?.Invoke(slash > 0 ? path[..slash] : string.Empty);
        }));
        menu.Items.Add(Item("Descargar y mostrar en el Explorador", () =>
            FileShell.ShowInExplorerAsync(_session, track.Item)));
    }

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Returns the element itself or its nearest visual ancestor of type T, or null after passing
    /// the root.
    /// </summary>
    private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T match) return match;
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }

    /// <summary>
    /// Zero or negative gives an empty cell. 215000 ms gives "3:35", and 3723000 ms gives
    /// "1:02:03".
    /// </summary>
    private static string FormatDuration(long ms)
    {
        if (ms <= 0) return string.Empty;
        var span = TimeSpan.FromMilliseconds(ms);
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    /// <summary>
    /// Needs the view to sit inside MainWindow; otherwise, or with an empty list, it does nothing.
    /// The index is clamped, so 5 on three tracks starts at the third. The whole list is passed as
    /// the queue, with the start track.
    /// </summary>
    private void Play(List<MusicTrack> tracks, int index)
    {
        if (tracks.Count == 0 || Window.GetWindow(this) is not MainWindow main) return;
        index = Math.Clamp(index, 0, tracks.Count - 1);
        main.Player.Play(tracks.Select(t => t.Item), tracks[index].Item);
    }

    /// <summary>
    /// Sends the new state first and flips the local flag only after the server accepts it. The
    /// redraw then uses the local snapshot without a reload. The same track object appears in every
    /// tab, so the change shows everywhere. Errors are caught here because nothing awaits an async
    /// void.
    /// </summary>
    private async void ToggleLike(MusicTrack track)
    {
        try
        {
            await IrisEndpoints.LikeAsync(_session.Api, track.Item.Path, !track.Liked);
            track.Liked = !track.Liked;
            Render();
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo guardar el «me gusta».", ex);
        }
    }

    private void CreatePlaylist(IReadOnlyList<string>? paths = null)
    {
        // Cancelling the dialog sends no request.
        var dialog = new PromptDialog("Nueva lista", "Ponle nombre a la lista de reproducción.", string.Empty, "Nombre de la lista", "Crear") { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        Mutate(async () =>
        {
            var created = await IrisEndpoints.CreatePlaylistAsync(_session.Api, dialog.Value, paths ?? []);
            // The success notice appears only when the list was created from a song's menu with
            // initial paths; the header button only reloads.
            if (paths is not null && paths.Count > 0) UiNotifications.Success($"Añadida a «{created.Name}».");
        });
    }

    private void NewPlaylist_Click(object sender, RoutedEventArgs e) => CreatePlaylist();

    private void AddToPlaylist(Playlist list, MusicTrack track)
        => Mutate(async () =>
        {
            // Checks the snapshot's stored paths case-insensitively. Returning here still counts
            // as success, so Mutate reloads anyway.
            if (list.Paths.Contains(track.Item.Path, StringComparer.OrdinalIgnoreCase))
            {
                UiNotifications.Info($"Ya estaba en «{list.Name}».");
                return;
            }
            // Sends the whole path list with the new path appended, so it goes last and the
            // existing order is kept.
            await IrisEndpoints.UpdatePlaylistAsync(_session.Api, list.Id, paths: [.. list.Paths, track.Item.Path]);
            UiNotifications.Success($"Añadida a «{list.Name}».");
        });

    private void RenamePlaylist(Playlist list)
    {
        var dialog = new PromptDialog("Renombrar lista", "Escribe el nuevo nombre.", list.Name, "Nombre de la lista", "Guardar") { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true)
            Mutate(() => IrisEndpoints.UpdatePlaylistAsync(_session.Api, list.Id, name: dialog.Value));
    }

    private void DeletePlaylist(Playlist list)
    {
        if (!ConfirmDialog.Show(Window.GetWindow(this), "Eliminar lista",
                $"Se eliminará la lista «{list.Name}». Las canciones no se borran.", "Eliminar", true))
            return;
        // Cleared before the request so the reload after a successful delete shows the tab view
        // instead of a missing list.
        _detail = null;
        Mutate(() => IrisEndpoints.DeletePlaylistAsync(_session.Api, list.Id));
    }

    /// <summary>
    /// Swaps two positions in a copy: [a, b, c] moving 2 to 1 becomes [a, c, b]. Out-of-range
    /// indexes save nothing.
    /// </summary>
    private void Reorder(Playlist list, List<string> visible, int from, int to)
    {
        var reordered = visible.ToList();
        if (from < 0 || to < 0 || from >= reordered.Count || to >= reordered.Count) return;
        (reordered[to], reordered[from]) = (reordered[from], reordered[to]);
        SaveTracks(list, reordered);
    }

    private void SaveTracks(Playlist list, List<string> paths)
        => Mutate(() => IrisEndpoints.UpdatePlaylistAsync(_session.Api, list.Id, paths: paths));

    /// <summary>
    /// Runs one server change and reloads the library only if it succeeded. API errors with a 4xx
    /// status show the exception's message; anything else is reported with a generic text. Callers
    /// cannot await it, so the screen updates only once the reload finishes.
    /// </summary>
    private async void Mutate(Func<Task> action)
    {
        try
        {
            await action();
            await LoadAsync();
        }
        catch (IrisApiException ex) when (ex.Status is >= 400 and < 500)
        {
            UiNotifications.Error(ex.Message);
        }
        catch (Exception ex)
        {
            UiNotifications.ReportError("No se pudo guardar la lista.", ex);
        }
    }
}
