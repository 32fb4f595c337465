/*
 * Holds the transport and upload rules applied to incoming requests. It lets loopback clients use
 * plain HTTP and sends everyone else through HTTPS and LanHttp.IsAllowedClient. It recognises
 * avatar uploads and chunked upload requests by method and path alone.
 */
using Microsoft.AspNetCore.Http;
using System.Net;

namespace SyneVia.Core.Services.Lan.ApiV1;

internal static class ApiV1Policy
{
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes, which is 5 MiB.
    /// </summary>
    public const long MaxAvatarBytes = 5L * 1024L * 1024L;

    public static bool IsLoopback(IPAddress? address)
    {
        if (address is null)
        {
            return false;
        }

        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        return IPAddress.IsLoopback(address);
    }

    // Loopback is always allowed; any other client must use HTTPS and be an allowed client.
    public static bool IsTransportAllowed(IPAddress? address, bool isHttps,
        IPAddress? localAddress = null, bool allowInternet = false)
        => IsLoopback(address) || (isHttps && LanHttp.IsAllowedClient(address, localAddress, allowInternet));

    public static bool IsAvatarUpload(HttpContext context)
        => HttpMethods.IsPut(context.Request.Method)
           && string.Equals((context.Request.Path.Value ?? string.Empty).TrimEnd('/'), "/api/v1/avatar",
               StringComparison.OrdinalIgnoreCase);

    public static bool IsChunkUpload(HttpContext context)
    {
        if (!HttpMethods.IsPatch(context.Request.Method)) return false;
        // Empty segments are dropped, so doubled or trailing slashes still give four segments. The
        // query string is not part of Path.
        var segments = (context.Request.Path.Value ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Only PATCH /api/v1/uploads/{guid} matches. An extra segment or a last segment that is
        // not a GUID fails.
        return segments.Length == 4
               && string.Equals(segments[0], "api", StringComparison.OrdinalIgnoreCase)
               && string.Equals(segments[1], "v1", StringComparison.OrdinalIgnoreCase)
               && string.Equals(segments[2], "uploads", StringComparison.OrdinalIgnoreCase)
               && Guid.TryParse(segments[3], out _);
    }
}
