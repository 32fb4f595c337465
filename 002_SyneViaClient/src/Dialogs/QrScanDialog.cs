using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using SyneVia.Client.Services;
using ZXing;
using ZXing.Common;

namespace SyneVia.Client.Dialogs;

/// <summary>Lee con la cámara el QR que muestra el panel del núcleo para emparejar una PC nueva.
/// Usa ZXing directamente sobre los fotogramas de la cámara.</summary>
public sealed class QrScanDialog : Window
{
    /// <summary>
    /// Holds the accepted pairing text; it is set at most once, in Found, right before
    /// DialogResult.
    /// </summary>
    public string? Result { get; private set; }

    private readonly Image _preview = new() { Stretch = Stretch.UniformToFill };
    private readonly TextBlock _status = Ui.Text("Encendiendo la cámara…", "MutedText");
    private readonly ComboBox _cameras = new() { MinWidth = 220, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Built in the constructor and then only read by Decode, where at most one decode runs at a
    /// time.
    /// </summary>
    private readonly BarcodeReaderGeneric _reader;

    private List<MediaFrameSourceGroup> _groups = new();
    private MediaCapture? _capture;
    private MediaFrameReader? _frameReader;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Holds 1 while OnFrameArrived is copying a frame and 0 otherwise; it is always changed
    /// through Interlocked because frames arrive off the UI thread.
    /// </summary>
    private int _copyingFrame;
    /// <summary>
    /// Holds 1 while a background decode is running, so slow decodes skip frames instead of piling
    /// up.
    /// </summary>
    private int _decoding;
    private bool _closed;
    private int _starts;

    public QrScanDialog()
    {
        Title = "Leer el QR con la cámara";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Ui.Themed(this);

        // Solo QR: el panel de emparejar nunca muestra otros códigos y así el descodificador es rápido.
        // TryHarder explora más variantes de imagen y marca el QR aunque llegue torcido o con reflejo.
        _reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                PossibleFormats = [BarcodeFormat.QR_CODE],
                TryHarder = true,
                TryInverted = true
            }
        };

        var title = Ui.Text("Leer el QR con la cámara", "SectionTitleText");
        title.Margin = new Thickness(0, 0, 0, 6);
        var hint = Ui.Text("En la otra PC abre el panel de IRIS Núcleo › Almacenamiento y red › Emparejar un equipo y acerca su QR a la cámara.", "MutedText");
        hint.Margin = new Thickness(0, 0, 0, 14);

        var frame = new Border { Height = 300, CornerRadius = new CornerRadius(16), ClipToBounds = true, Child = _preview };
        frame.SetResourceReference(Border.BackgroundProperty, "InputBackgroundBrush");
        _status.Margin = new Thickness(0, 10, 0, 0);

        _cameras.SelectionChanged += async (_, _) =>
        {
            // The bounds check keeps a cleared or out-of-range selection from indexing _groups.
            if (_cameras.SelectedIndex >= 0 && _cameras.SelectedIndex < _groups.Count)
                await StartAsync(_groups[_cameras.SelectedIndex]);
        };

        var cancel = Ui.Button("Cancelar", "GhostButton", Close);
        cancel.IsCancel = true;
        DockPanel.SetDock(cancel, Dock.Right);
        var footer = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
        footer.Children.Add(_cameras);
        footer.Children.Add(cancel);

        Content = new StackPanel
        {
            Margin = new Thickness(26),
            Children = { title, hint, frame, _status, footer }
        };

        Loaded += async (_, _) => await FindCamerasAsync();
        // _closed is set before stopping, so queued Show and Found calls and a StartAsync still in
        // progress do nothing after closing.
        Closed += async (_, _) =>
        {
            _closed = true;
            await StopAsync();
        };
    }

    private async Task FindCamerasAsync()
    {
        try
        {
            var groups = await MediaFrameSourceGroup.FindAllAsync();
            // Keeps only groups with at least one colour preview or record stream; if enumeration
            // fails, the list is empty and the no-camera message is shown.
            _groups = groups.Where(g => g.SourceInfos.Any(IsColor)).ToList();
        }
        catch { _groups = new(); }

        if (_groups.Count == 0)
        {
            _status.Text = "No encontramos ninguna cámara en esta PC. Pega el código de vinculación en su lugar.";
            return;
        }
        if (_groups.Count > 1)
        {
            // The picker is filled and shown only when there is a real choice; its item order
            // matches _groups, so an index maps straight to a group.
            foreach (var g in _groups)
                _cameras.Items.Add(g.DisplayName);
            _cameras.Visibility = Visibility.Visible;
        }
        // With several cameras, selecting the first item fires SelectionChanged, which starts it.
        // The picker is empty when there is one camera, so that case starts directly below.
        _cameras.SelectedIndex = 0;
        if (_groups.Count == 1)
            await StartAsync(_groups[0]);
    }

    private static bool IsColor(MediaFrameSourceInfo info) =>
        info.SourceKind == MediaFrameSourceKind.Color
        && info.MediaStreamType is MediaStreamType.VideoPreview or MediaStreamType.VideoRecord;

    private async Task StartAsync(MediaFrameSourceGroup group)
    {
        // Releases any earlier camera first, so switching cameras never leaves two readers
        // running.
        var id = ++_starts;
        await StopAsync();
        // The window may have closed while StopAsync was awaited, so the camera is not reopened.
        if (_closed || id != _starts) return;
        _status.Text = "Encendiendo la cámara…";

        try
        {
            var capture = new MediaCapture();
            // SharedReadOnly allows opening a camera that another app already uses. Cpu memory
            // makes frames arrive as a SoftwareBitmap that can be read here.
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = group,
                SharingMode = MediaCaptureSharingMode.SharedReadOnly,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu
            });
            if (_closed || id != _starts) { capture.Dispose(); return; }
            // Stored before the later steps, so if they throw, the next StopAsync still disposes
            // this capture.
            _capture = capture;

            var source = capture.FrameSources.Values.FirstOrDefault(s => IsColor(s.Info))
                ?? throw new InvalidOperationException("La cámara no ofrece imagen en color.");

            var reader = await capture.CreateFrameReaderAsync(source, Windows.Media.MediaProperties.MediaEncodingSubtypes.Bgra8);
            if (_closed || id != _starts) { reader.Dispose(); return; }
            // Realtime mode gives the newest frame and drops stale ones, which fits the
            // skip-while-busy handling.
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            reader.FrameArrived += OnFrameArrived;
            _frameReader = reader;
            var status = await reader.StartAsync();

            _status.Text = status == MediaFrameReaderStartStatus.Success
                ? "Buscando un QR… Acércalo a la cámara."
                : "No se pudo encender la cámara. Puede que otra app la esté usando.";
        }
        catch (UnauthorizedAccessException)
        {
            _status.Text = "Windows no deja usar la cámara. Actívala en Configuración › Privacidad y seguridad › Cámara (también «Permitir que las aplicaciones de escritorio accedan a la cámara»).";
        }
        catch (Exception ex)
        {
            _status.Text = "No se pudo encender la cámara: " + ex.Message;
        }
    }

    /// <summary>
    /// The fields are cleared and the handler removed before the awaits, so a second call or a late
    /// frame finds nothing to act on; errors from stopping are ignored.
    /// </summary>
    private async Task StopAsync()
    {
        var reader = _frameReader;
        var capture = _capture;
        _frameReader = null;
        _capture = null;
        if (reader is not null)
            reader.FrameArrived -= OnFrameArrived;
        try { if (reader is not null) await reader.StopAsync(); } catch { }
        reader?.Dispose();
        capture?.Dispose();
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Drops any frame that arrives while the previous one is still being copied. The flag is
        // released right after the copy, because decoding goes on elsewhere.
        if (Interlocked.Exchange(ref _copyingFrame, 1) == 1) return;
        try
        {
            using var holder = sender.TryAcquireLatestFrame();
            var bitmap = holder?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is null) return;

            // Copia el fotograma: el original pertenece a la cámara.
            using var copy = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8 && bitmap.BitmapAlphaMode != BitmapAlphaMode.Straight
                ? SoftwareBitmap.Copy(bitmap)
                : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

            var width = copy.PixelWidth;
            var height = copy.PixelHeight;
            // Four bytes per pixel, so a 1280×720 frame needs 1280×720×4 = 3,686,400 bytes.
            var buffer = new Windows.Storage.Streams.Buffer((uint)(width * height * 4));
            copy.CopyToBuffer(buffer);
            var pixels = buffer.ToArray();
            // The WriteableBitmap belongs to the UI thread, so drawing is queued there without
            // blocking the camera thread.
            Dispatcher.BeginInvoke(new Action(() => Show(pixels, width, height)));

            Decode(pixels, width, height);
        }
        catch { }
        finally { Interlocked.Exchange(ref _copyingFrame, 0); }
    }

    private void Show(byte[] pixels, int width, int height)
    {
        if (_closed) return;
        // A new bitmap is made only on the first frame or when the frame size changes; otherwise
        // the same bitmap is overwritten.
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            _preview.Source = _bitmap;
        }
        // The stride is width×4 bytes, the same layout as the buffer copied from the camera.
        _bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
    }

    /// <summary>Decodifica en segundo plano para no congelar la vista previa.</summary>
    private void Decode(byte[] pixels, int width, int height)
    {
        // If a decode is still running, this frame is only shown. For example, a 200 ms decode at
        // 30 fps lets about six frames pass undecoded.
        if (Interlocked.Exchange(ref _decoding, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try
            {
                var source = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
                var result = _reader.Decode(source);
                var text = result?.Text?.Trim();
                // No code, or only whitespace, leaves scanning running for the next frame.
                if (string.IsNullOrEmpty(text)) return;
                Dispatcher.BeginInvoke(new Action(() => Found(text)));
            }
            catch { }
            finally { Interlocked.Exchange(ref _decoding, 0); }
        });
    }

    private void Found(string text)
    {
        // Several decodes can queue Found before the window closes, so only the first accepted
        // code counts.
        if (_closed || Result is not null) return;
        // Any other QR only changes the status text, and the camera keeps scanning.
        if (!text.StartsWith("iris://pair", StringComparison.OrdinalIgnoreCase))
        {
            _status.Text = "Ese QR no es de IRIS. Usa el QR de «Emparejar un equipo» del panel del núcleo.";
            return;
        }
        Result = text;
        // Setting DialogResult closes a window shown with ShowDialog, which raises Closed and
        // stops the camera.
        DialogResult = true;
    }
}
