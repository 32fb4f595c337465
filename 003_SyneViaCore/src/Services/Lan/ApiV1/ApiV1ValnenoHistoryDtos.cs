/*
 * Records for a chat history reply: a message list, each flagged as from the user or not, plus
 * Brain, BrainProblem and Awake.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1ValnenoMessageDto(long Id, bool FromUser, string Text, string? Source, string? Mood, DateTime CreatedAt);

internal sealed record ApiV1ValnenoHistoryResponse(IReadOnlyList<ApiV1ValnenoMessageDto> Messages, string Brain, string BrainProblem, bool Awake);
