/*
 * Immutable records that carry the chat companion's data across the version-one interface: an
 * incoming chat message with its source, the reply, stored memories and requests to add one, and
 * the companion's state.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Core.Services.Lan.ApiV1;

// === Valneno ===
internal sealed record ApiV1ValnenoChatRequest(string Message, string Source);

internal sealed record ApiV1ValnenoReplyDto(
    string Text,
    string Mood,
    IReadOnlyList<string> Actions,
    bool Asleep);

internal sealed record ApiV1ValnenoMemoryDto(
    long Id,
    string Kind,
    string Content,
    DateTime CreatedAt);

internal sealed record ApiV1ValnenoMemoriesResponse(IReadOnlyList<ApiV1ValnenoMemoryDto> Memories);

internal sealed record ApiV1ValnenoMemoryRequest(string Content);

/// <summary>
/// ReadingStoryId is nullable, so a state can be sent with no story id at all.
/// </summary>
internal sealed record ApiV1ValnenoStateDto(
    bool Awake,
    int IdleMinutes,
    string Brain,
    long? ReadingStoryId);
