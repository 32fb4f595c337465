/*
 * JSON bodies of the library routes: the favourite toggle request, the favourites list, and the
 * cleanup report with its duplicate groups and largest files. Shapes match the client's
 * ItemsResponse, DuplicateGroup and CleanupResponse records.
 */
using System.Collections.Generic;

namespace SyneVia.Core.Services.Lan.ApiV1;

/// <summary>Both fields may be missing; the handler reads a null Favorite as true.</summary>
internal sealed record ApiV1FavoriteRequest(string? Path, bool? Favorite);

internal sealed record ApiV1ItemsResponse(IReadOnlyList<ApiV1FileItem> Items);

internal sealed record ApiV1DuplicateGroupDto(bool Exact, long Size, long WastedBytes, IReadOnlyList<ApiV1FileItem> Items);

internal sealed record ApiV1CleanupResponse(
    long ReclaimableBytes,
    IReadOnlyList<ApiV1DuplicateGroupDto> Duplicates,
    IReadOnlyList<ApiV1FileItem> Largest);
