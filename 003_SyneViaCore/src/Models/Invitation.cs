/*
 * One row of the invitations table (single-use Android sign-up codes, stored only as a hash), and
 * the result of creating one, which is the only place the plain code appears.
 */
namespace SyneVia.Core.Models;

public sealed class Invitation
{
    public Guid Id { get; set; }
    public Guid CreatedByUserId { get; set; }
    public string CreatedByUsername { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public long QuotaBytes { get; set; }
    public DateTimeOffset? UsedAt { get; set; }
    public Guid? UsedByUserId { get; set; }
    public string? UsedByUsername { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
}

public sealed class InvitationCreated
{
    public required Invitation Invitation { get; init; }
    /// <summary>Dashed display form of the plain code, e.g. ABCD-EFGH-JKMN-PQRS.</summary>
    public required string Code { get; init; }
    public required string QrPayload { get; init; }
}
