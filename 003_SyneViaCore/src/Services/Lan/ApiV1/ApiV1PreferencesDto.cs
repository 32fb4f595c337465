using System.Text.Json;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>Preferencias que se expresan de forma remota: volumen y silencio
/// del reproductor, tipos de archivo admitidos en la carga y la voz.</summary>
internal sealed record ApiV1PreferencesDto(
    int PlayerVolume,
    bool PlayerMuted,
    string UploadFileTypes,
    bool ValnenoVoice);
