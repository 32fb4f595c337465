/*
 * Records for the Valneno story endpoints: a stored story, the story list with the caller's running
 * story, and the preview of an exported chat (message count, time range and senders).
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1ValnenoStoryDto(
    long Id, string Title, string Person, string OwnerAlias, string Narrative, string? Summary, string Status, string? Error,
    DateTime? FirstAt, DateTime? LastAt, int MessageCount, int TotalSteps, int DoneSteps);

internal sealed record ApiV1ValnenoStoriesResponse(IReadOnlyList<ApiV1ValnenoStoryDto> Stories, long? ReadingStoryId);

internal sealed record ApiV1ValnenoStoryPreviewRequest(IReadOnlyList<string>? Paths);

internal sealed record ApiV1ValnenoSenderDto(string Name, int Messages);

internal sealed record ApiV1ValnenoStoryPreviewDto(int Messages, DateTime? FirstAt, DateTime? LastAt, IReadOnlyList<ApiV1ValnenoSenderDto> Senders);
