/*
 * Valneno's voice on this PC through the Windows speech APIs: SpeakAsync reads a text aloud (a new
 * text cuts the one being read), Stop silences it, ListenAsync takes one spoken phrase.
 */
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;

namespace SyneVia.Client.Services;

public static class ValnenoVoice
{
    private static MediaPlayer? _player;

    public static async Task SpeakAsync(string text)
    {
        try
        {
            Stop();
            using var synthesizer = new SpeechSynthesizer();
            var stream = await synthesizer.SynthesizeTextToStreamAsync(text);
            var player = new MediaPlayer { Source = MediaSource.CreateFromStream(stream, stream.ContentType) };
            _player = player;
            player.Play();
        }
        catch
        {
            // Sin voz en este equipo: el texto ya está en pantalla.
        }
    }

    public static void Stop()
    {
        var player = Interlocked.Exchange(ref _player, null);
        if (player is null) return;
        player.Pause();
        player.Dispose();
    }

    /// <summary>Lo que se oyó, o null si no se entendió nada.</summary>
    public static async Task<string?> ListenAsync()
    {
        using var recognizer = new SpeechRecognizer();
        await recognizer.CompileConstraintsAsync();
        var result = await recognizer.RecognizeAsync();
        return result.Status == SpeechRecognitionResultStatus.Success ? result.Text : null;
    }

    /// <summary>
    /// 0x80045509 is Windows' "speech privacy policy not accepted"; anything else is shown as a
    /// microphone problem.
    /// </summary>
    public static string ListenProblem(Exception exception) => exception.HResult == unchecked((int)0x80045509)
        ? "Para hablarme, activa el reconocimiento de voz en línea en Configuración de Windows › Privacidad › Voz."
        : "No pude oírte: revisa que el micrófono esté conectado y permitido. (" + exception.Message + ")";
}
