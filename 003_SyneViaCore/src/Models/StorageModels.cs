/*
 * Enumerations and string constants for file categories, legacy seed outcomes, user request states
 * and user roles; the request states are lowercase strings.
 */
using System.Text.Json;

namespace SyneVia.Core.Models;

public enum FileCategory
{
    Photos,
    Videos,
    Documents,
    Audio,
    Archives,
    Other,
}

public enum LegacySeedOutcome
{
    NotPresent,
    PasswordChanged,
    KeptAsOnlyAdmin,
    Removed,
    Blocked,
}

public static class UserRequestStatus
{
    public const string Pending = "pending";
    public const string Processing = "processing";
    public const string Approved = "approved";
    public const string Rejected = "rejected";
}

public enum UserRole
{
    Admin,
    User,
}
