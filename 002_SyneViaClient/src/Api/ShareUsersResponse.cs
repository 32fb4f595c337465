/*
 * Holds the ShareUser list, the same type shares use for both parties.
 */
using System.Collections.Generic;

namespace SyneVia.Client.Api;

public sealed record ShareUsersResponse(IReadOnlyList<ShareUser> Users);
