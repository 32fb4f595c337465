/*
 * One row of the user_requests table without its password hash: an administrator's queued request
 * to create an account, with its processing state (see UserRequestStatus).
 */
namespace SyneVia.Core.Models;

public sealed class UserRequest
{
    public Guid Id { get; set; }
    public Guid RequestedByUserId { get; set; }
    public string RequestedByUsername { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public UserRole Role { get; set; } = UserRole.User;
    public long QuotaBytes { get; set; }
    public bool QuotaUnlimited { get; set; }
    public string Status { get; set; } = UserRequestStatus.Pending;
    public string? Error { get; set; }
    public Guid? ResultUserId { get; set; }
    public int Attempts { get; set; }
    public string? RemoteAddress { get; set; }
    public string? CorrelationId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Spanish label for the web panel; unknown states are shown as stored.</summary>
    public string StatusLabel => Status switch
    {
        UserRequestStatus.Pending => "Pendiente",
        UserRequestStatus.Processing => "Procesando",
        UserRequestStatus.Approved => "Aprobada",
        UserRequestStatus.Rejected => "Rechazada",
        _ => Status
    };
}
