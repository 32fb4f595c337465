/*
 * String constants for backup status; Unverified is stored as the text "Completed", not as its own
 * name.
 */
namespace SyneVia.Core.Models;

public static class BackupStatus
{
    public const string Verified = "Verified";
    public const string Unverified = "Completed";
    public const string Damaged = "Damaged";
    public const string Failed = "Failed";
}
