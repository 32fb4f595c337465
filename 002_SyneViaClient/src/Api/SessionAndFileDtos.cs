/*
 * Positional records that nest into one another: MeResponse bundles the user, server, session and
 * transfer policy, while FileListResponse wraps breadcrumbs and FileItem entries together with
 * paging values.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Client.Api;

public sealed record MeResponse(UserDto User, ServerRef Server, SessionDto Session, TransferPolicy Transfers);

public sealed record SessionsResponse(IReadOnlyList<SessionDto> Items);

public sealed record Breadcrumb(string Name, string Path);

public sealed record FileItem(
    string Name,
    string Path,
    bool IsDirectory,
    long Size,
    string Category,
    string Mime,
    DateTime ModifiedAt,
    bool HasThumbnail,
    string Sha256,
    bool IsFavorite = false);

public sealed record FileListResponse(
    string CurrentPath,
    IReadOnlyList<Breadcrumb> Breadcrumbs,
    IReadOnlyList<FileItem> Items,
    int Total,
    int Offset,
    int Limit,
    bool HasMore);

public sealed record CategoryStat(long Bytes, int Count);

public sealed record ServerDisk(string Level, long FreeBytes, long TotalBytes);
