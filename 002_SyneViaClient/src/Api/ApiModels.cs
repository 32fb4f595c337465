namespace SyneVia.Client.Api;

/// <summary>
/// A recorded conversation as the portal browser sees it.
/// </summary>
public sealed record ValnenoStory(
    long Id,
    string? Title,
    string? Person,
    string? OwnerAlias,
    string? Narrative,
    string? Summary,
    string? Status,
    string? Error,
    DateTime? FirstAt,
    DateTime? LastAt,
    int MessageCount,
    int TotalSteps,
    int DoneSteps);

/// <summary>
/// The personal conversation archive.
/// </summary>
public sealed record ValnenoStories(
    IReadOnlyList<ValnenoStory> Stories,
    long? ReadingStoryId);

/// <summary>
/// One recognised sender inside a story preview.
/// </summary>
public sealed record ValnenoSender(string Name, int Messages);

/// <summary>
/// A quick look at a story: the message count, the time range and the senders.
/// </summary>
public sealed record ValnenoStoryPreview(
    int Messages,
    DateTime? FirstAt,
    DateTime? LastAt,
    IReadOnlyList<ValnenoSender> Senders);

/// <summary>
/// The signed-in user's cloud preferences.
/// </summary>
public sealed record Preferences(
    int PlayerVolume,
    bool PlayerMuted,
    string UploadFileTypes,
    bool ValnenoVoice);

/// <summary>
/// The API's standard error body.
/// </summary>
public sealed record ErrorEnvelope(
    string? Error,
    string? Code,
    string? CorrelationId,
    int? RetryAfterSeconds);
