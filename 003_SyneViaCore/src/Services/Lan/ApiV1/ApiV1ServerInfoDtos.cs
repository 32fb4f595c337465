/*
 * Immutable positional records shape the server's replies, and the server-info record nests the
 * encryption and limits records, so one instance carries the whole answer.
 */
namespace SyneVia.Core.Services.Lan.ApiV1;

internal sealed record ApiV1ServerInfoResponse(
    string Name,
    Guid ServerId,
    string ApiVersion,
    string ServerVersion,
    string MinAppVersion,
    string Status,
    ApiV1TlsInfo Tls,
    IReadOnlyList<string> Capabilities,
    ApiV1Limits Limits,
    DateTime ServerTime);

internal sealed record ApiV1WakeTargetResponse(
    string MacAddress,
    string IpAddress,
    string SubnetMask,
    string Broadcast);

internal sealed record ApiV1TlsInfo(
    bool Enabled,
    string FingerprintSha256);

/// <summary>
/// The body and upload byte limits are long, while the depth, length, rate and chunk sizes are int.
/// </summary>
internal sealed record ApiV1Limits(
    long MaxJsonBodyBytes,
    int MaxJsonDepth,
    int MaxUrlLength,
    int HealthRateLimitPerMinute,
    int ServerInfoRateLimitPerMinute,
    long MaxUploadBytes,
    int PreferredChunkBytes,
    int MaxChunkBytes);
