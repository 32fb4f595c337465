/*
 * JSON contracts for the share endpoints: a share with an owner-only path, incoming and outgoing
 * lists, candidate recipients, and a create request naming a path and a recipient username.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1ShareDto(
    Guid Id,
    string Name,
    bool IsDirectory,
    string? Path,
    ApiV1ShareUserDto Owner,
    ApiV1ShareUserDto Recipient,
    DateTime CreatedAt);

internal sealed record ApiV1SharesResponse(
    IReadOnlyList<ApiV1ShareDto> Incoming,
    IReadOnlyList<ApiV1ShareDto> Outgoing);

internal sealed record ApiV1ShareUsersResponse(IReadOnlyList<ApiV1ShareUserDto> Users);

internal sealed record ApiV1CreateShareRequest(string Path, string Username);
