/*
 * Declares immutable positional records for request bodies; every member is nullable, so each
 * value may be null when read.
 */
using System.Collections.Generic;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1ValnenoStoryCreateRequest(
    IReadOnlyList<string>? Paths,
    string? Title,
    string? Person,
    string? Me,
    string? Other,
    string? Narrative,
    bool? Start);

internal sealed record ApiV1ValnenoStoryUpdateRequest(
    string? Narrative);
