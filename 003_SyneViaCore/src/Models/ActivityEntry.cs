/*
 * One row of the activity table as read back by the activity service, joined to the user name.
 */
namespace SyneVia.Core.Models;

public sealed class ActivityEntry
{
    public long Id { get; set; }
    public Guid? UserId { get; set; }
    public string? Username { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? Details { get; set; }
    public string? RemoteAddress { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string Level { get; set; } = "INFO";
    public string? Component { get; set; }
    public string? Operation { get; set; }
    public string? Exception { get; set; }
    public string? StackTrace { get; set; }
    public string? CorrelationId { get; set; }
}
