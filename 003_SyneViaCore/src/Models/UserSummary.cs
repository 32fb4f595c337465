/*
 * A user with the storage and activity figures shown in the admin account list.
 */
namespace SyneVia.Core.Models;

public sealed record UserSummary(User User, long UsedBytes, int FileCount, DateTimeOffset? LastActivityAt)
{
    public bool Unlimited => User.Unlimited;
}
