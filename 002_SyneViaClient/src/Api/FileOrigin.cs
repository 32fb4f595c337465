/*
 * Describes where a stored file came from, including device, original path and links.
 */
namespace SyneVia.Client.Api;

public sealed record FileOrigin(
    string Source,
    string Device,
    string OriginalPath,
    DateTime? OriginalModifiedAt,
    string DownloadUrl,
    string ReferrerUrl,
    string Address,
    string App);
