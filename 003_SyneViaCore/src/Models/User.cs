/*
 * One row of the users table. Stored columns are plain settable properties; the derived flags
 * (IsAdmin, IsPending, Unlimited, FullName, ...) are computed from them and never stored.
 */
namespace SyneVia.Core.Models;

public sealed class User
{
    public Guid Id { get; set; }
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>Argon2id encoded hash; empty when the row was read without it.</summary>
    public string PasswordHash { get; set; } = string.Empty;
    public UserRole Role { get; set; } = UserRole.User;
    public bool IsActive { get; set; } = true;
    public long QuotaBytes { get; set; }
    public bool QuotaUnlimited { get; set; }
    public bool UploadSuspended { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastLoginAt { get; set; }
    public string? AvatarFile { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public string ProfileColor { get; set; } = string.Empty;
    /// <summary>'active', 'pending' (awaiting approval) or 'blocked'.</summary>
    public string Status { get; set; } = "active";
    public DateTimeOffset? ProfileCompletedAt { get; set; }
    public string? Email { get; set; }
    public DateTimeOffset? EmailVerifiedAt { get; set; }
    public bool EmailVerificationRequired { get; set; }

    public bool IsAdmin => Role == UserRole.Admin;
    public string AccountRole => IsAdmin ? "admin" : "user";
    public bool IsPending => string.Equals(Status, "pending", StringComparison.OrdinalIgnoreCase);
    public bool IsBlocked => string.Equals(Status, "blocked", StringComparison.OrdinalIgnoreCase);
    /// <summary>The CLI stores "no limit" as long.MaxValue, so that counts as unlimited too.</summary>
    public bool Unlimited => QuotaUnlimited || QuotaBytes == long.MaxValue;
    public bool ProfileCompleted => ProfileCompletedAt is not null;
    public bool HasVerifiedEmail => !string.IsNullOrWhiteSpace(Email) && EmailVerifiedAt is not null;

    /// <summary>First and last name joined; falls back to the display name, then the username.</summary>
    public string FullName
    {
        get
        {
            var full = $"{FirstName} {LastName}".Trim();
            if (full.Length > 0) return full;
            return string.IsNullOrWhiteSpace(DisplayName) ? Username : DisplayName;
        }
    }
}
