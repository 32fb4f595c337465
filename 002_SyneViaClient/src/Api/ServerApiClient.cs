using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using SyneVia.Client;
using SyneVia.Core.Models;

namespace SyneVia.Client.Api;

/// <summary>Collection of items returned by the server.</summary>
public sealed record ItemsResponse(IReadOnlyList<FileItem> Items);

/// <summary>A group of duplicate files (same content), as returned by the server's "Find duplicates".</summary>
public sealed record DuplicateGroup(bool Exact, long Size, long WastedBytes, IReadOnlyList<FileItem> Items);

/// <summary>Cleanup result — reclaimable space, duplicate groups and "your largest files".</summary>
public sealed record CleanupResponse(long ReclaimableBytes, IReadOnlyList<DuplicateGroup> Duplicates, IReadOnlyList<FileItem> Largest);

/// <summary>A guest share link, as returned by the server.</summary>
public sealed record GuestLink(Guid Id, string Name, string Path, long Size, string Url,
    bool HasPassword, DateTime CreatedAt, DateTime ExpiresAt, int Downloads);

/// <summary>Collection of guest share links.</summary>
public sealed record GuestLinksResponse(IReadOnlyList<GuestLink> Links);

/// <summary>
/// A user returned by the server — id and identity only. Strictly non-sensitive data: what's
/// needed to pick a share assignee.
/// </summary>
public sealed record ShareUser(Guid Id, string Username, string DisplayName, bool HasAvatar, string ProfileColor)
{
    /// <summary>Name shown in the interface: display name, or the account name when it doesn't have one.</summary>
    public string Name => string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName;
}
