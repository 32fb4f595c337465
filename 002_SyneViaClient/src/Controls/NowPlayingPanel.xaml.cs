/*
 * Shows the player's current track in a large hero with tags, artwork and a backdrop tinted from
 * that artwork, and lists the rest of the queue as rows that fill in their own tags and thumbnails
 * once loaded. While the panel is hidden, player events only mark it dirty. It rebuilds when it
 * becomes visible, or at once if it is already shown. Refresh compares a key of the queue plus the
 * current item, so a repeated event does no work, and it restarts the hero's lookups only when the
 * current item itself changes. A version counter drops tag and artwork results that arrive after
 * the track has moved on.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SyneVia.Client.Api;
using SyneVia.Client.Services;

namespace SyneVia.Client.Controls;

/// <summary>
/// The slide-in "now playing" panel. The current track sits at the top of its own card with its
/// artwork, and beneath it the rest of the queue reads as "Up next".
/// </summary>
public partial class NowPlayingPanel : UserControl
{
    static readonly Color DefaultBackdrop = Color.FromRgb(0x2A, 0x1F, 0x5C);
    static readonly Brush CurrentTitleBrush = Ui.Freeze("#22D3EE");
    static readonly Brush TitleBrush = Ui.Freeze("#F1F4FF");

    AudioPlayerService? _player;
    readonly Brush _artworkFallback;     // the Page ink backing — what shows while no artwork is found
    string? _queueKey;                   // Index+Items+Count: a change here is a new queue
    FileItem? _shownItem;                // the track the hero is currently showing
    int _trackVersion;                   // orders the async artwork/tag lookups to the current track
    bool _dirty = true;                  // the player changed while we were off-screen

    /// <summary>Raised when the user closes the panel back into the mini bar.</summary>
    public event EventHandler? CollapseRequested;

    public NowPlayingPanel()
    {
        InitializeComponent();
        // Captures the XAML-set artwork background before any artwork replaces it, so every track
        // change can restore it.
        _artworkFallback = ArtworkFrame.Background;
        IsVisibleChanged += (_, _) =>
        {
            // Because _dirty starts true, the panel builds itself the first time it becomes
            // visible, even though Attach never calls Refresh.
            if (IsVisible && _dirty) Refresh();
        };
    }

    /// <summary>Registers for the player's events. Called once the window has its player.</summary>
    public void Attach(AudioPlayerService player)
    {
        _player = player;
        player.TrackChanged += (_, _) => Invalidate();
        player.StateChanged += (_, _) => Invalidate();
    }

    void Invalidate()
    {
        // Marking dirty while visible is harmless because Refresh clears the flag first; a hidden
        // panel keeps the flag until IsVisibleChanged fires.
        _dirty = true;
        if (IsVisible) Refresh();
    }

    // ---- The queue list -------------------------------------------------------

    void Refresh()
    {
        _dirty = false;
        if (_player is null) return;

        var upcoming = _player.Upcoming();

        // With current index 2, upcoming indices 3 and 4, and five tracks queued, the key is
        // "2:3,4:5"; reordering, advancing or adding tracks changes it.
        var key = $"{_player.CurrentIndex}:{string.Join(",", upcoming)}:{_player.Queue.Count}";
        // The key holds only indices and a count, so the reference check also catches a different
        // item sitting at the same position.
        if (key == _queueKey && ReferenceEquals(_shownItem, _player.Current)) return;
        _queueKey = key;

        // Only a genuinely new current track restarts the heavy artwork/metadata work — a
        // reorder of the Up next list must not blank the hero out and refetch.
        if (!ReferenceEquals(_shownItem, _player.Current))
        {
            _shownItem = _player.Current;
            ShowTrack();
        }

        var current = _player.Current;
        CurrentRow.Content = current is null ? null : CreateEntry(_player.CurrentIndex, current, isCurrent: true);
        // Every refresh builds new QueueEntry objects, so rows start unfilled and fetch their tags
        // and thumbnails again as they load; ToList keeps the query from being re-enumerated.
        QueueList.ItemsSource = upcoming.Select(index => CreateEntry(index, _player.Queue[index], false)).ToList();
        QueueCountText.Text = upcoming.Count switch
        {
            0 => string.Empty,
            1 => "· 1 canción",
            var n => $"· {n} canciones",
        };
        // "All done" note — shown once nothing is left up next.
        EndText.Visibility = upcoming.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // A rebuilt list starts at its first row.
        if (QueueList.Items.Count > 0) QueueList.ScrollIntoView(QueueList.Items[0]);
    }

    async void ShowTrack()
    {
        // Each call takes a fresh version, and after every await the result is dropped unless no
        // newer call has started, so a slow lookup for a skipped track cannot overwrite the new
        // one.
        var version = ++_trackVersion;
        var item = _player?.Current;

        // Resetting the artwork, placeholder and backdrop first keeps the previous track's picture
        // from lingering while lookups run or when none is found.
        ArtworkFrame.Background = _artworkFallback;
        ArtworkPlaceholder.Visibility = Visibility.Visible;
        BackdropTop.Color = DefaultBackdrop;

        if (item is null || _player is null)
        {
            TitleText.Text = string.Empty;
            ArtistText.Text = string.Empty;
            return;
        }

        // The display title shows immediately and is replaced by the tag title only when that
        // title is not blank.
        TitleText.Text = AudioPlayerService.DisplayTitle(item);
        ArtistText.Text = string.Empty;

        var tags = await _player.TagsFor(item);
        if (version != _trackVersion) return;
        if (!string.IsNullOrWhiteSpace(tags?.Title)) TitleText.Text = tags!.Title!;
        // Artist and album are joined; if one is missing only the other shows, and with neither
        // the line stays empty.
        ArtistText.Text = JoinParts(tags?.Artist, tags?.Album);

        var cover = await _player.ArtworkFor(item, 720);
        if (version != _trackVersion || cover is null) return;

        var brush = new ImageBrush(cover) { Stretch = Stretch.UniformToFill };
        brush.Freeze();
        ArtworkFrame.Background = brush;
        ArtworkPlaceholder.Visibility = Visibility.Collapsed;

        // The backdrop takes a darkened average of the cover, or the default when the cover cannot
        // be sampled.
        BackdropTop.Color = AverageColor(cover) ?? DefaultBackdrop;
    }

    // ---- Rows -----------------------------------------------------------------

    static QueueEntry CreateEntry(int index, FileItem item, bool isCurrent) => new(index, item, isCurrent)
    {
        Title = AudioPlayerService.DisplayTitle(item),
        Subtitle = System.IO.Path.GetExtension(item.Name).TrimStart('.').ToUpperInvariant(),
        TitleBrush = isCurrent ? CurrentTitleBrush : TitleBrush,
        TitleWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
    };

    async void QueueRow_Loaded(object sender, RoutedEventArgs e)
    {
        // Rows raise Loaded again when they re-enter the visual tree, so Filled limits each entry
        // to one lookup. No version check is needed here because results land on the entry itself,
        // which a rebuilt list simply stops showing.
        if (sender is not FrameworkElement { Tag: QueueEntry entry } || entry.Filled || _player is null) return;

        entry.Filled = true;

        var tags = await _player.TagsFor(entry.Item);
        if (tags is not null)
        {
            if (!string.IsNullOrWhiteSpace(tags.Title)) entry.Title = tags.Title!;
            var artist = JoinParts(tags.Artist, tags.Album);
            if (!string.IsNullOrEmpty(artist)) entry.Subtitle = artist;
            if (tags.Duration is { } duration) entry.DurationText = AudioPlayerService.FormatTime(duration);
        }

        var cover = await _player.ArtworkFor(entry.Item, 96);
        if (cover is not null)
        {
            var brush = new ImageBrush(cover) { Stretch = Stretch.UniformToFill };
            brush.Freeze();
            entry.ThumbnailBrush = brush;
        }
    }

    /// <summary>
    /// One row in the queue, from both the "current song" row at the top and the "Up next" list
    /// underneath. Implements <see cref="INotifyPropertyChanged"/> — the row paints before the
    /// tags/artwork lookup finishes, so those properties must raise <c>PropertyChanged</c> for
    /// the already-rendered row to repaint in place.
    /// </summary>
    public sealed class QueueEntry : INotifyPropertyChanged
    {
        string _title = string.Empty, _subtitle = string.Empty, _durationText = string.Empty;
        Brush? _thumbnailBrush;

        public QueueEntry(int index, FileItem item, bool isCurrent)
        {
            Index = index;
            Item = item;
            IsCurrent = isCurrent;
            TitleBrush = Brushes.WhiteSmoke;
            TitleWeight = FontWeights.Normal;
        }

        public int Index { get; }
        public FileItem Item { get; }
        public bool IsCurrent { get; }
        public bool Filled { get; set; }
        public Brush TitleBrush { get; init; }
        public FontWeight TitleWeight { get; init; }

        public string Title { get => _title; set => Set(ref _title, value); }
        public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value); }
        public string DurationText { get => _durationText; set => Set(ref _durationText, value); }
        public Brush? ThumbnailBrush { get => _thumbnailBrush; set => Set(ref _thumbnailBrush, value); }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the property's name, and an equal value raises nothing, so
        /// bound text is not repainted needlessly.
        /// </summary>
        void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    // Every row shares one playback path — "Up next" is simply the queue from here to the end.
    void QueueItem_Click(object sender, RoutedEventArgs e)
    {
        // Clicking the current track's row does nothing; any other row jumps playback to that
        // entry's queue index.
        if (sender is FrameworkElement { Tag: QueueEntry entry } && !entry.IsCurrent)
            _player?.PlayIndex(entry.Index);
    }

    void Collapse_Click(object sender, RoutedEventArgs e) => CollapseRequested?.Invoke(this, EventArgs.Empty);

    // ---- Colors & text --------------------------------------------------------

    static Color? AverageColor(ImageSource image)
    {
        // Non-bitmap images and zero-sized bitmaps yield null, so the caller keeps the default
        // backdrop.
        if (image is not BitmapSource source || source.PixelWidth == 0 || source.PixelHeight == 0) return null;
        try
        {
            // Scaling to about 16 by 16 and converting to Bgra32 keeps the loop small and fixes
            // the byte order as blue, green, red, alpha.
            var small = new FormatConvertedBitmap(
                new TransformedBitmap(source, new System.Windows.Media.ScaleTransform(16.0 / source.PixelWidth, 16.0 / source.PixelHeight)),
                PixelFormats.Bgra32, null, 0);

            var pixels = new byte[small.PixelWidth * small.PixelHeight * 4];
            small.CopyPixels(pixels, small.PixelWidth * 4, 0);

            // At 16 by 16 the buffer is 1,024 bytes and count is 256 pixels; alpha is skipped, and
            // an average red of 200 becomes 110 after the 0.55 darkening.
            long b = 0, g = 0, r = 0;
            var count = pixels.Length / 4;
            for (var i = 0; i < pixels.Length; i += 4)
            {
                b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2];
            }

            // Keep it dark — the artwork's own color is rarely readable behind white text.
            return Color.FromRgb((byte)(r / count * 0.55), (byte)(g / count * 0.55), (byte)(b / count * 0.55));
        }
        catch { return null; }
    }

    /// <summary>
    /// Blank parts are dropped and case-insensitive duplicates collapse, so an artist and album
    /// both named "Live" show once, while two distinct parts read "Artist · Album".
    /// </summary>
    static string JoinParts(params string?[] parts) =>
        string.Join(" · ", parts.Where(part => !string.IsNullOrWhiteSpace(part)).Distinct(StringComparer.CurrentCultureIgnoreCase));
}
