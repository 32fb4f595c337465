/*
 * Share records grouped as incoming and outgoing lists, each naming the item, its owner and
 * recipient.
 */
using System;
using System.Collections.Generic;

namespace SyneVia.Client.Api;

public sealed record ShareDto(Guid Id, string Name, bool IsDirectory, string Path, ShareUser Owner, ShareUser Recipient, DateTime CreatedAt);
public sealed record SharesResponse(IReadOnlyList<ShareDto> Incoming, IReadOnlyList<ShareDto> Outgoing);
