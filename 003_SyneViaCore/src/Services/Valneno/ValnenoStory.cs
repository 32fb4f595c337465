/*
 * Defines an immutable, sealed record for one follow-up story: its properties are set only in an
 * object initializer, copies come from with expressions, and equality compares every property.
 */
namespace SyneVia.Core.Services.Valneno;
#pragma warning disable CS1591
/// <summary>Una historia de seguimiento.
/// Status es texto libre; por defecto "paused".
/// Person = con quién es; OwnerAlias = alias del owner al que pertenece.
/// Narrative = la historia contada. Title corto.
/// MessageCount, TotalSteps y DoneSteps son conteos de mensajes y pasos.</summary>
public sealed record ValnenoStory
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Person { get; init; } = string.Empty;
    public string OwnerAlias { get; init; } = string.Empty;
    public string Narrative { get; init; } = string.Empty;
    public string Status { get; init; } = "paused";
    /// <summary>
    /// Summary and Error stay null unless given, unlike the string properties above, which default
    /// to empty.
    /// </summary>
    public string? Summary { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Both activity times are null until set.
    /// </summary>
    public DateTime? FirstAt { get; init; }
    public DateTime? LastAt { get; init; }
    public int MessageCount { get; init; }
    public int TotalSteps { get; init; }
    public int DoneSteps { get; init; }
}
