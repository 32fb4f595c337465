/*
 * Mirrors the player in the docked bar. Track changes reset the display and fetch tags and
 * artwork, state changes repaint the buttons and volume, and a 250 ms timer polls the playback
 * position while a track is loaded. Attach paints both at once, since the player may already be
 * playing. The _updating flag marks slider changes made by code, so the change handlers do not
 * send them back to the player. The _seeking flag holds off timer updates and seeks while the
 * mouse is down on the position slider. Expand and track-area clicks only raise ExpandToggled for
 * the host.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SyneVia.Client.Services;

namespace SyneVia.Client.Controls;

/// <summary>
/// The media player bar docked to the bottom of the window. Clicking the track (art + title +
/// artist) or the expand button toggles the full-page <see cref="NowPlayingPanel"/>.
/// </summary>
public partial class PlayerBar : UserControl
{
    readonly DispatcherTimer _timer;
    readonly Brush _artworkFallback;     // the Page ink backing — what shows while no artwork is found
    AudioPlayerService? _player;
    bool _updating;
    bool _seeking;
    int _trackVersion;                   // orders the async tag/artwork lookups to the current track

    /// <summary>Raised when the user toggles the full Now Playing page — the track row or the expand button.</summary>
    public event EventHandler? ExpandToggled;

    public PlayerBar()
    {
        InitializeComponent();
        _artworkFallback = ArtworkFrame.Background;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => UpdatePosition();
    }

    /// <summary>Registers for the player's events. Called once the window has its player.</summary>
    public void Attach(AudioPlayerService player)
    {
        _player = player;
        player.TrackChanged += (_, _) => ShowTrack();
        player.StateChanged += (_, _) => ShowState();
        ShowTrack();
        ShowState();
    }

    /// <summary>Swaps the expand glyph/tooltip to reflect whether the full page is currently shown.</summary>
    public void SetExpanded(bool expanded)
    {
        ExpandButton.Content = expanded ? "\uE70D" : "\uE70E";
        ExpandButton.ToolTip = expanded ? "Ocultar la cola" : "Ver la cola de reproducción";
        var accent = (Brush)FindResource("AccentSecondaryBrush");
        var muted = (Brush)FindResource("TextMutedBrush");
        ExpandButton.Foreground = expanded ? accent : muted;
    }

    // ---- Track display --------------------------------------------------------

    async void ShowTrack()
    {
        // The version check after each await discards lookups for a track that has since been
        // replaced.
        var version = ++_trackVersion;
        var item = _player?.Current;

        ArtworkFrame.Background = _artworkFallback;
        ArtworkPlaceholder.Visibility = Visibility.Visible;

        // The slider reset is wrapped in _updating so setting it to zero is not taken as a seek to
        // the start; Maximum stays 1 until UpdatePosition learns a duration.
        _updating = true;
        PositionSlider.Value = 0;
        PositionSlider.Maximum = 1;
        _updating = false;
        TimeText.Text = "0:00";
        DurationText.Text = "0:00";

        if (item is null || _player is null)
        {
            // With nothing loaded the timer stops, so the position is not polled.
            _timer.Stop();
            TitleText.Text = string.Empty;
            ArtistText.Text = string.Empty;
            return;
        }

        _timer.Start();
        TitleText.Text = AudioPlayerService.DisplayTitle(item);
        ArtistText.Text = string.Empty;

        var tags = await _player.TagsFor(item);
        if (version != _trackVersion) return;
        if (!string.IsNullOrWhiteSpace(tags?.Title)) TitleText.Text = tags!.Title!;
        // Unlike the panel, the bar shows only the artist, falling back to the album when the
        // artist is null.
        ArtistText.Text = tags?.Artist ?? tags?.Album ?? string.Empty;

        var cover = await _player.ArtworkFor(item, 160);
        if (version != _trackVersion || cover is null) return;

        var brush = new ImageBrush(cover) { Stretch = Stretch.UniformToFill };
        brush.Freeze();
        ArtworkFrame.Background = brush;
        ArtworkPlaceholder.Visibility = Visibility.Collapsed;
    }

    void ShowState()
    {
        if (_player is null) return;

        PlayPauseButton.Content = _player.IsPlaying ? "\uE769" : "\uE768";
        PlayPauseButton.ToolTip = _player.IsPlaying ? "Pausar" : "Reproducir";
        NextButton.IsEnabled = _player.CanGoNext;

        // Brushes are resolved via FindResource rather than constructed, so they're the app's tokens.
        var accent = (Brush)FindResource("AccentSecondaryBrush");
        var muted = (Brush)FindResource("TextMutedBrush");

        ShuffleButton.Foreground = _player.Shuffle ? accent : muted;
        ShuffleButton.ToolTip = _player.Shuffle ? "Aleatorio activado" : "Aleatorio desactivado";

        RepeatButton.Foreground = _player.Repeat == RepeatMode.Off ? muted : accent;
        RepeatButton.Content = _player.Repeat == RepeatMode.One ? "\uE8ED" : "\uE8EE";
        RepeatButton.ToolTip = _player.Repeat switch
        {
            RepeatMode.All => "Repetir la lista",
            RepeatMode.One => "Repetir esta canción",
            _ => "Sin repetir"
        };

        _updating = true;
        // A muted player shows the slider at zero without changing its stored volume; _updating
        // keeps that zero from reaching SetVolume.
        VolumeSlider.Value = _player.IsMuted ? 0 : _player.Volume;
        _updating = false;
        var silent = _player.IsMuted || _player.Volume == 0;
        // Volume picks one of three level glyphs, so 20 falls below 34, 50 below 67, and 80 above;
        // muted or zero volume gets the silent glyph.
        MuteButton.Content = silent ? "\uE74F" : _player.Volume < 34 ? "\uE993" : _player.Volume < 67 ? "\uE994" : "\uE767";
        MuteButton.ToolTip = silent ? "Activar sonido" : "Silenciar";

        UpdatePosition();
    }

    void UpdatePosition()
    {
        // Nothing updates during a drag or before the player reports a duration, which leaves
        // ShowTrack's reset values showing.
        if (_player is null || _seeking || _player.Duration is not { } duration) return;

        _updating = true;
        // A zero-length duration still gives the slider a positive range, and the position is
        // clamped into it.
        PositionSlider.Maximum = Math.Max(1, duration.TotalSeconds);
        PositionSlider.Value = Math.Clamp(_player.Position.TotalSeconds, 0, PositionSlider.Maximum);
        _updating = false;

        TimeText.Text = AudioPlayerService.FormatTime(_player.Position);
        DurationText.Text = AudioPlayerService.FormatTime(duration);
    }

    // ---- Controls -------------------------------------------------------------

    void PositionSlider_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => _seeking = true;

    void PositionSlider_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _seeking = false;
        // Seeking on release to the slider's final value, then reading back the player's position,
        // snaps the slider to where playback really is.
        _player?.Seek(TimeSpan.FromSeconds(PositionSlider.Value));
        UpdatePosition();
    }

    void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating || _player is null) return;
        TimeText.Text = AudioPlayerService.FormatTime(TimeSpan.FromSeconds(e.NewValue));
        // While dragging, only the time label follows the thumb; changes made without the mouse
        // held down seek at once.
        if (!_seeking) _player.Seek(TimeSpan.FromSeconds(e.NewValue));
    }

    void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updating) return;
        // Slider values are rounded to whole volume steps, so 42.6 is sent as 43.
        _player?.SetVolume((int)Math.Round(e.NewValue));
    }

    void PlayPause_Click(object sender, RoutedEventArgs e) => _player?.TogglePlay();
    void Previous_Click(object sender, RoutedEventArgs e) => _player?.Previous();
    void Next_Click(object sender, RoutedEventArgs e) => _player?.Next();
    void Shuffle_Click(object sender, RoutedEventArgs e) => _player?.ToggleShuffle();
    void Repeat_Click(object sender, RoutedEventArgs e) => _player?.CycleRepeat();
    void Mute_Click(object sender, RoutedEventArgs e) => _player?.ToggleMute();
    void Close_Click(object sender, RoutedEventArgs e) => _player?.Stop();
    void Expand_Click(object sender, RoutedEventArgs e) => ExpandToggled?.Invoke(this, EventArgs.Empty);
    void TrackArea_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) => ExpandToggled?.Invoke(this, EventArgs.Empty);
}
