/*
 * Describes the trash listing reply, with entries carrying deletion and expiry times, and a reply
 * wrapping one file item.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Client.Api;

/// <summary>
/// ゴミ箱の 1 件。OriginalPath は削除前のパス、ExpiresAt は保持期限。
/// </summary>
public sealed record TrashItem(
    Guid Id,
    string Name,
    string OriginalPath,
    bool IsDirectory,
    long Size,
    DateTime DeletedAt,
    DateTime ExpiresAt);

/// <summary>
/// Carries storage totals together with the listed entries.
/// </summary>
public sealed record TrashResponse(
    IReadOnlyList<TrashItem> Items,
    long TrashBytes,
    long UsedBytes,
    long QuotaBytes);

/// <summary>
/// Wraps a single FileItem as a reply.
/// </summary>
public sealed record ItemResponse(FileItem Item);
