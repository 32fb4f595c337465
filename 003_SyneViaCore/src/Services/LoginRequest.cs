/*
 * Plain request bodies exchanged between client and server, with no validation of their own. Each
 * property has a public setter and a non-null default, so a field missing from the incoming JSON
 * arrives as an empty string, zero or false rather than null.
 */
using System.Text.Json;
using SyneVia.Core.Models;
using SyneVia.Core.Platform;

namespace SyneVia.Core.Services;

/// <summary>Carries login credentials between client and server.</summary>
public sealed class LoginRequest
{
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>Carries a password change request.</summary>
public sealed class PasswordChangeRequest
{
    public string CurrentPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>Carries a folder creation request.</summary>
public sealed class FolderRequest
{
    public string Path { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

/// <summary>Carries a rename request.</summary>
public sealed class RenameRequest
{
    public string Path { get; set; } = string.Empty;
    public string NewName { get; set; } = string.Empty;
}

/// <summary>Carries a move request.</summary>
public sealed class MoveRequest
{
    public string Path { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
}

/// <summary>Carries an administrator-approved new user account.</summary>
public sealed class UserRequestCreate
{
    /// <summary>
    /// Nullable, so a request that does not refer to an earlier user request arrives as null.
    /// </summary>
    public Guid? RequestId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "user" when the body omits the role.
    /// </summary>
    public string Role { get; set; } = "user";
    /// <summary>
    /// Zero when omitted; this class does not define how it combines with QuotaUnlimited.
    /// </summary>
    public long QuotaBytes { get; set; }
    public bool QuotaUnlimited { get; set; }
}

/// <summary>Carries a path operation.</summary>
public sealed class PathRequest
{
    public string Path { get; set; } = string.Empty;
}

/// <summary>Carries a trash-item identifier.</summary>
public sealed class TrashIdRequest
{
    /// <summary>
    /// Arrives as Guid.Empty when the body omits the identifier.
    /// </summary>
    public Guid Id { get; set; }
}
