namespace SyneVia.Core.Services.IrisBot;

/// <summary>Estado resumido para destacarlo en la cabecera del panel.</summary>
public sealed record IrisBotStatus(
    /// <summary>Hay Token y Guild IDs: se puede ejecutar.</summary>
    bool Configured,
    /// <summary>El indicador sirve y responde a /health.</summary>
    bool PanelOnline,
    /// <summary>Motivo corto si el indicador no está verde.</summary>
    string? Problem);
