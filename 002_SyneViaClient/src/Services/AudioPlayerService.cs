/*
 * Plays a queue of server audio files through one WPF MediaPlayer, first downloading each track
 * into a per-server local folder. Play replaces the queue and PlayIndex does the loading; a
 * cancellation token per load, plus a check that the current item is unchanged, lets only the
 * newest request open the player. Next, Previous, track end and failures all step through a play
 * order: either the queue indexes in sequence or a shuffled list, combined with the repeat mode.
 * Volume and mute are read from and saved to the server preferences, with slider changes debounced
 * by a timer. Tags come from a library dictionary loaded on first use, and artwork comes from the
 * shared thumbnail cache, memoized per path and size.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using SyneVia.Client.Api;
using SyneVia.Core.Services;

namespace SyneVia.Client.Services;

/// <summary>
/// El reproductor de la app: sigue sonando mientras se navega y recuerda el volumen.
/// Uno por conexión. Se toca siempre desde el hilo de la interfaz.
/// </summary>
public sealed class AudioPlayerService
{
	private readonly IrisApi _api;
	private readonly ThumbnailCache _thumbnails;
	private readonly string _folder;
	private readonly MediaPlayer _player = new();
	/// <summary>
	/// Artwork tasks keyed by "path|size", ignoring case, so repeated requests for the same cover
	/// share one fetch; entries are only ever added here.
	/// </summary>
	private readonly Dictionary<string, Task<ImageSource?>> _artworkTasks = new(StringComparer.OrdinalIgnoreCase);
	private readonly DispatcherTimer _volumeSaveTimer;
	/// <summary>
	/// The library load, pending or done, keyed by file path; null means TagsFor loads it again on
	/// its next call.
	/// </summary>
	private Task<Dictionary<string, Track>>? _library;
	/// <summary>
	/// The load in progress; PlayIndex cancels the previous one so that a slow download can't open
	/// over a newer choice.
	/// </summary>
	private CancellationTokenSource? _loading;
	private List<FileItem> _queue = [];
	/// <summary>
	/// When not null, shuffle is on and this list of queue indexes is the play order; null means
	/// plain queue order.
	/// </summary>
	private List<int>? _shuffleOrder;
	private int _volume = 70;
	private bool _muted;
	private bool _preferencesLoaded;
	/// <summary>Tracks that failed one after another since the last one that opened.</summary>
	private int _failedInRow;

	public event EventHandler? TrackChanged;
	public event EventHandler? StateChanged;
	public event EventHandler<string>? PlaybackFailed;

	public AudioPlayerService(IrisApi api, Guid serverId, ThumbnailCache thumbnails)
	{
		_api = api;
		_thumbnails = thumbnails;
		// Songs are cached per server, in a folder named by the server id as 32 hex digits without
		// dashes.
		_folder = Path.Combine(ClientSettings.Folder, "Musica", serverId.ToString("N"));
		Directory.CreateDirectory(_folder);
		_player.Volume = _volume / 100.0;
		_player.MediaOpened += (_, _) => { _failedInRow = 0; StateChanged?.Invoke(this, EventArgs.Empty); };
		_player.MediaEnded += (_, _) => OnEnded();
		_player.MediaFailed += (_, e) => OnFailed(e.ErrorException?.Message);
		// Debounce: each SetVolume restarts the timer, so the save runs once, 450 ms after the
		// last change.
		_volumeSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
		_volumeSaveTimer.Tick += (_, _) => { _volumeSaveTimer.Stop(); SaveVolume(); };
	}

	/// <summary>La cola de reproducción.</summary>
	public IReadOnlyList<FileItem> Queue => _queue;

	/// <summary>La posición dentro de <see cref="Queue"/>.</summary>
	public int CurrentIndex { get; private set; } = -1;

	public FileItem? Current => CurrentIndex >= 0 && CurrentIndex < _queue.Count ? _queue[CurrentIndex] : null;
	public bool HasTrack => Current is not null;
	public bool IsPlaying { get; private set; }

	/// <summary>Descargando y abriendo la canción (una de red puede tardar).</summary>
	public bool IsLoading { get; private set; }
	public bool Shuffle => _shuffleOrder is not null;
	public RepeatMode Repeat { get; private set; }
	public int Volume => _volume;
	public bool IsMuted => _muted;
	/// <summary>
	/// While a track loads, the player still holds the previous media or none, so position and
	/// duration report zero and null instead.
	/// </summary>
	public TimeSpan Position => HasTrack && !IsLoading ? _player.Position : TimeSpan.Zero;
	public TimeSpan? Duration => HasTrack && !IsLoading && _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan : null;

	/// <summary>
	/// A file counts as audio if the server category says so, its name is classified as audio, or
	/// its MIME type starts with "audio/"; a directory never does.
	/// </summary>
	public static bool IsAudio(FileItem item) =>
		!item.IsDirectory && (item.Category == "audio"
			|| FileClassifier.IsAudio(item.Name)
			|| item.Mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase));

	/// <summary>El volumen y el silencio los recuerda el núcleo, no cada equipo.</summary>
	public async Task LoadPreferencesAsync()
	{
		// The flag is set before the await, so a second call does nothing, and a failed load is
		// not retried.
		if (_preferencesLoaded) return;
		_preferencesLoaded = true;
		try
		{
			var preferences = await IrisEndpoints.PreferencesAsync(_api);
			_volume = Math.Clamp(preferences.PlayerVolume, 0, 100);
			_muted = preferences.PlayerMuted;
			_player.Volume = _volume / 100.0;
			_player.IsMuted = _muted;
			StateChanged?.Invoke(this, EventArgs.Empty);
		}
		catch
		{
			// Sin conexión se queda el volumen por defecto; no impide escuchar.
		}
	}

	/// <summary>Reemplaza la cola por las pistas de <paramref name="items"/> y empieza por <paramref name="start"/>.</summary>
	public void Play(IEnumerable<FileItem> items, FileItem start)
	{
		var queue = items.Where(IsAudio).ToList();
		// If the start item isn't among the filtered audio items, the queue becomes that single
		// item.
		var index = queue.FindIndex(x => SamePath(x, start));
		if (index < 0) { queue = [start]; index = 0; }
		_queue = queue;
		_failedInRow = 0;
		// Shuffle stays on across a new queue, reshuffled with the chosen track first.
		if (_shuffleOrder is not null) _shuffleOrder = ShuffledFrom(index);
		PlayIndex(index);
	}

	/// <summary>
	/// Callers don't await this; errors reach the UI through OnFailed and PlaybackFailed. It
	/// cancels the earlier load, marks loading, notifies, downloads or reuses the cached file, and
	/// opens it only if this load is still the latest.
	/// </summary>
	public async void PlayIndex(int index)
	{
		if (index < 0 || index >= _queue.Count) return;
		_loading?.Cancel();
		var loading = _loading = new CancellationTokenSource();
		CurrentIndex = index;
		var item = _queue[index];
		_player.Stop();
		IsLoading = true;
		// IsPlaying here records the intent to play; TogglePlay can change it during the download,
		// and the check after opening honours it.
		IsPlaying = true;
		TrackChanged?.Invoke(this, EventArgs.Empty);
		StateChanged?.Invoke(this, EventArgs.Empty);
		string file;
		try { file = await EnsureCachedAsync(item, loading.Token); }
		catch (OperationCanceledException) { return; }
		catch (Exception ex)
		{
			if (loading.IsCancellationRequested) return;
			IsLoading = false;
			OnFailed(Ui.Describe(ex));
			return;
		}
		// Drops the result if a newer PlayIndex or Stop took over while the download ran.
		if (loading.IsCancellationRequested || !ReferenceEquals(Current, item)) return;
		IsLoading = false;
		_player.Open(new Uri(file, UriKind.Absolute));
		// If the user paused during the download, the media is opened but not started.
		if (IsPlaying) _player.Play();
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	public void TogglePlay()
	{
		if (!HasTrack) return;
		if (IsPlaying)
		{
			_player.Pause();
			IsPlaying = false;
		}
		else
		{
			// Pressing play within 300 ms of the end restarts the track: with a duration of 3:00
			// and a position of 2:59.8, the position goes back to 0.
			if (Duration is { } total && _player.Position >= total - TimeSpan.FromMilliseconds(300))
				_player.Position = TimeSpan.Zero;
			// While loading, only the intent is recorded; PlayIndex starts playback once the file
			// opens.
			if (!IsLoading) _player.Play();
			IsPlaying = true;
		}
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	public void Pause()
	{
		if (!IsPlaying) return;
		_player.Pause();
		IsPlaying = false;
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	public bool CanGoNext => NextIndex() is not null;

	public void Next()
	{
		if (NextIndex() is { } index) PlayIndex(index);
	}

	public void Previous()
	{
		var previous = PreviousIndex();
		// Past 3 seconds, or with nothing before the current track, Previous rewinds the current
		// track; otherwise it plays the previous track in the play order.
		if (Position > TimeSpan.FromSeconds(3) || previous is null) Seek(TimeSpan.Zero);
		else PlayIndex(previous.Value);
	}

	public void Seek(TimeSpan position)
	{
		if (!HasTrack || IsLoading) return;
		try { _player.Position = position; }
		catch { /* algunos formatos no admiten posición arbitraria al instante */ }
	}

	public void ToggleShuffle()
	{
		// Turning shuffle on puts the current track first, so the order continues from it; turning
		// it off returns to queue order with the same CurrentIndex.
		_shuffleOrder = _shuffleOrder is null ? ShuffledFrom(CurrentIndex) : null;
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	public void CycleRepeat()
	{
		// Cycles Off → All → One → Off.
		Repeat = Repeat switch
		{
			RepeatMode.Off => RepeatMode.All,
			RepeatMode.All => RepeatMode.One,
			_ => RepeatMode.Off,
		};
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	public void SetVolume(int volume)
	{
		volume = Math.Clamp(volume, 0, 100);
		// Skips a change to the same value, but a nonzero value while muted still goes through and
		// unmutes: muted at 40, SetVolume(40) unmutes.
		if (volume == _volume && !(_muted && volume > 0)) return;
		_volume = volume;
		_player.Volume = volume / 100.0;
		if (volume > 0 && _muted) { _muted = false; _player.IsMuted = false; }
		// Arrastrar el deslizador dispara muchos cambios seguidos: al final, y una sola vez, al núcleo.
		_volumeSaveTimer.Stop();
		_volumeSaveTimer.Start();
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	public void ToggleMute()
	{
		_muted = !_muted;
		_player.IsMuted = _muted;
		// Si estaba a cero, subirlo: que al activar otra vez suene.
		if (!_muted && _volume == 0) { _volume = 60; _player.Volume = 0.6; }
		// Mute changes are saved at once instead of through the timer.
		SaveVolume();
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	public void Stop()
	{
		_loading?.Cancel();
		_player.Stop();
		_player.Close();
		IsPlaying = false;
		IsLoading = false;
		_queue = [];
		_shuffleOrder = null;
		CurrentIndex = -1;
		// A pending debounced save is sent now, so the last volume isn't lost when the player
		// stops.
		if (_volumeSaveTimer.IsEnabled) { _volumeSaveTimer.Stop(); SaveVolume(); }
		TrackChanged?.Invoke(this, EventArgs.Empty);
		StateChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Lo que sonará tras la actual, por el orden que esté usando la barra.</summary>
	public IReadOnlyList<int> Upcoming()
	{
		var order = PlayOrder();
		var position = order.IndexOf(CurrentIndex);
		// Returns empty when the current index isn't in the order, as when nothing is playing.
		return position < 0 ? [] : order.Skip(position + 1).ToList();
	}

	/// <summary>Descarta la biblioteca leída (se rehará al pedir las etiquetas).</summary>
	public void InvalidateLibrary() => _library = null;

	/// <summary>
	/// Las etiquetas y la duración que el núcleo extrajo de la pista.
	/// </summary>
	public async Task<AudioTags?> TagsFor(FileItem item)
	{
		try
		{
			// The library is loaded once and shared by every call; on any failure it is cleared
			// below, so the next call retries.
			var tracks = await (_library ??= LoadLibraryAsync());
			// Looked up by path, ignoring case; a track the library doesn't know yields null.
			if (!tracks.TryGetValue(item.Path, out var track)) return null;
			return new AudioTags(
				NullIfBlank(track.Title), NullIfBlank(track.Artist), NullIfBlank(track.Album),
				track.DurationMs > 0 ? TimeSpan.FromMilliseconds(track.DurationMs) : null);
		}
		catch
		{
			_library = null;
			return null;
		}
	}

	/// <summary>La carátula de la pista (caché compartido con el resto de la app).</summary>
	public Task<ImageSource?> ArtworkFor(FileItem item, int size)
	{
		var key = item.Path + "|" + size;
		if (!_artworkTasks.TryGetValue(key, out var task))
		{
			task = _thumbnails.GetAsync(item, size);
			_artworkTasks[key] = task;
		}
		return task;
	}

	private async Task<Dictionary<string, Track>> LoadLibraryAsync()
	{
		var music = await IrisEndpoints.MusicAsync(_api);
		var tracks = new Dictionary<string, Track>(StringComparer.OrdinalIgnoreCase);
		foreach (var track in music.Tracks) tracks[track.File.Path] = track;
		return tracks;
	}

	private async Task<string> EnsureCachedAsync(FileItem item, CancellationToken ct)
	{
		// Names the cached file with the first 32 hex digits of a SHA-256 of path, size and
		// modification ticks, so a file changed on the server gets a new name and is downloaded
		// again.
		var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
			$"{item.Path}|{item.Size}|{item.ModifiedAt.Ticks}"))).Substring(0, 32);
		var file = Path.Combine(_folder, key + Path.GetExtension(item.Name));
		// A file already under that name is reused without downloading.
		if (!File.Exists(file))
			await IrisEndpoints.DownloadAsync(_api, item.Path, file, null, ct);
		return file;
	}

	private void OnEnded()
	{
		// Repeat One rewinds and plays again without going through PlayIndex.
		if (Repeat == RepeatMode.One)
		{
			_player.Position = TimeSpan.Zero;
			_player.Play();
		}
		else if (NextIndex() is { } index) PlayIndex(index);
		else
		{
			// At the end of the order with no wraparound, playback pauses and is marked stopped.
			_player.Pause();
			IsPlaying = false;
			StateChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	private void OnFailed(string? message)
	{
		var name = Current?.Name ?? "la canción";
		// Uses a generic name when there is no current track; Trim drops the trailing space when
		// the message is null.
		PlaybackFailed?.Invoke(this, $"No se pudo reproducir «{name}». {message}".Trim());
		// Saltarse la rota y seguir: si todas lo fueran, se para.
		_failedInRow++;
		if (_queue.Count > 1 && _failedInRow < _queue.Count && NextIndex() is { } index && index != CurrentIndex) PlayIndex(index);
		else { IsPlaying = false; StateChanged?.Invoke(this, EventArgs.Empty); }
	}

	/// <summary>
	/// Without shuffle the order is 0 to n-1.
	/// </summary>
	private List<int> PlayOrder() => _shuffleOrder ?? Enumerable.Range(0, _queue.Count).ToList();

	/// <summary>El resto de la cola en orden revuelto, con <paramref name="current"/> delante (para retomar donde estaba).</summary>
	private List<int> ShuffledFrom(int current)
	{
		// Orders the other indexes by random keys. With 4 tracks and current 2, the result is [2,
		// then 0, 1 and 3 in random order].
		var rest = Enumerable.Range(0, _queue.Count).Where(i => i != current).OrderBy(_ => Random.Shared.Next()).ToList();
		// With no valid current index (-1 when nothing plays), the whole queue is shuffled.
		return current is < 0 || current >= _queue.Count ? rest : rest.Prepend(current).ToList();
	}

	/// <summary>Posición de reproducción siguiente, o <c>null</c> si no queda otra y no se repite.</summary>
	private int? NextIndex()
	{
		var order = PlayOrder();
		var position = order.IndexOf(CurrentIndex);
		if (position < 0 || order.Count == 0) return null;
		if (position + 1 < order.Count) return order[position + 1];
		// At the end, only Repeat All wraps to the first track of the order; OnEnded handles
		// Repeat One before calling this.
		return Repeat == RepeatMode.All ? order[0] : null;
	}

	private int? PreviousIndex()
	{
		var order = PlayOrder();
		var position = order.IndexOf(CurrentIndex);
		if (position < 0 || order.Count == 0) return null;
		if (position > 0) return order[position - 1];
		// At the start, Repeat All wraps to the last track of the order.
		return Repeat == RepeatMode.All ? order[^1] : null;
	}

	private void SaveVolume()
	{
		// Copies the values on the UI thread, so the background save sends the state as it was at
		// the time of the call.
		var volume = _volume; var muted = _muted;
		_ = Task.Run(async () =>
		{
			try { await IrisEndpoints.SavePreferencesAsync(_api, playerVolume: volume, playerMuted: muted); }
			catch { /* sin conexión queda como estaba */ }
		});
	}

	private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

	private static bool SamePath(FileItem a, FileItem b) => string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// For example, 75 s gives "1:15" and 3725 s gives "1:02:05".
	/// </summary>
	public static string FormatTime(TimeSpan value) => value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");

	public static string DisplayTitle(FileItem item) => Path.GetFileNameWithoutExtension(item.Name);

	public static long CacheBytes()
	{
		var folder = Path.Combine(ClientSettings.Folder, "Musica");
		// Adds up the files in every server's music folder, not only this one's.
		return !Directory.Exists(folder) ? 0 : Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
			.Sum(f => new FileInfo(f).Length);
	}

	public static void ClearCache()
	{
		var folder = Path.Combine(ClientSettings.Folder, "Musica");
		if (!Directory.Exists(folder)) return;
		foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
		{
			try { File.Delete(file); } catch { /* en uso */ }
		}
	}
}
