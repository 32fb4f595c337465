/*
 * Immutable positional records with value equality that shape API payloads: a paged activity
 * listing that pairs its items with total, offset, limit and a has-more flag, a trash listing that
 * pairs its items with three byte counts, and three request bodies that name a target path.
 * Nothing here checks its values.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

// Tiny record-only types shared by the v1 API surface. Cross-cutting (used by Trash
// VMs, Activity VMs, Folder/Rename/Move VMs) so they live here rather than being
// nested in any one VM file.

// Trash metadata used by LanApiServerV1.GetTrashAsync to project the response.
internal sealed record ApiV1TrashItemDto(
    Guid Id,
    string Name,
    string OriginalPath,
    bool IsDirectory,
    long Size,
    DateTime DeletedAt,
    DateTime ExpiresAt);

// Activity-log entry projection — entry-side of ApiV1ActivityResponse.
internal sealed record ApiV1ActivityItem(
    string Action,
    string? Details,
    DateTime CreatedAt);

// Activity-log page response — paging metadata + items.
internal sealed record ApiV1ActivityResponse(
    IReadOnlyList<ApiV1ActivityItem> Items,
    int Total,
    int Offset,
    int Limit,
    bool HasMore);

// Trash-listing response — items + storage-usage characterization.
internal sealed record ApiV1TrashResponse(
    IReadOnlyList<ApiV1TrashItemDto> Items,
    long TrashBytes,
    long UsedBytes,
    long QuotaBytes);

// ─── Mutation request DTOs ──────────────────────────────────
//
// Each mutation endpoint binds a typed request body. Using named parameter types instead
// of OpenAPI 3.1's structural-array trick keeps the schemas self-documenting and lets
// SyneViaClient generate clean call sites. The corresponding response shapes are the
// entry types the list endpoints already declare.

internal sealed record ApiV1FolderRequest(string Path, string? Name);
/// <summary>
/// Both strings are declared non-nullable, unlike the optional Name on ApiV1FolderRequest.
/// </summary>
internal sealed record ApiV1RenameRequest(string Path, string NewName);
/// <summary>
/// Two move requests with equal Path and Destination strings compare equal under record value
/// equality.
/// </summary>
internal sealed record ApiV1MoveRequest(string Path, string Destination);
