using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using SyneVia.Core.Platform;
using SyneVia.Core.Services;
using Microsoft.AspNetCore.Http;

namespace SyneVia.Core.Services.Lan;

/// <summary>
/// Helpers HTTP/LAN: IP del cliente, deteccion de red local y carga de
/// recursos web incrustados.
/// </summary>
public static class LanHttp
{
    /// <summary>Clave en <see cref="HttpContext.Items"/> que marca una solicitud
    /// retransmitida por la entrada HTTPS publica opcional del embebedor.</summary>
    public const string ProxiedItemKey = "iris.lan.proxied";

    /// <summary>
    /// Used only for text in logs and messages. Returns desconocido when the connection has no
    /// remote address.
    /// </summary>
    public static string GetRemoteAddress(HttpContext context)
        => context.Connection.RemoteIpAddress is { } ip
            ? (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString()
            : "desconocido";

    /// <summary>
    /// Adopta la IP real del cliente cuando la solicitud llega por una entrada retransmisora
    /// (la entrada HTTPS publica opcional del embebedor) que escucha en loopback.
    ///
    /// Solo se confia en las cabeceras si la conexion viene de loopback. La IP del
    /// cliente se toma del ultimo valor de X-Forwarded-For; si X-Forwarded-Proto
    /// indica https, el esquema de la solicitud pasa a https.
    /// </summary>
    public static bool ApplyLocalProxyHeaders(HttpContext context)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote is null)
            return false;

        if (remote.IsIPv4MappedToIPv6)
            remote = remote.MapToIPv4();

        // La franja de confianza es el loopback: solo este proceso aporta cabeceras.
        if (!IPAddress.IsLoopback(remote))
            return false;

        // If the header is missing, or its last value is not an IP address, the request keeps the
        // loopback address and false is returned.
        var forwardedFor = LastHeaderValue(context.Request.Headers["X-Forwarded-For"].ToString());
        if (forwardedFor is null || !IPAddress.TryParse(forwardedFor, out var client))
            return false;

        // Overwrites the connection address, so everything later in the pipeline, including
        // IsAllowedClient, judges the forwarded client rather than loopback.
        context.Connection.RemoteIpAddress = client.IsIPv4MappedToIPv6 ? client.MapToIPv4() : client;

        if (string.Equals(LastHeaderValue(context.Request.Headers["X-Forwarded-Proto"].ToString()), Uri.UriSchemeHttps,
                StringComparison.OrdinalIgnoreCase))
            context.Request.Scheme = Uri.UriSchemeHttps;

        // The Items flag lets later code recognise relayed requests even though RemoteIpAddress no
        // longer shows loopback.
        context.Items[ProxiedItemKey] = true;
        return true;
    }

    /// <summary>Ultimo valor de un encabezado concatenado por comas.</summary>
    private static string? LastHeaderValue(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
            return null;
        var parts = header.Split(',');
        var value = parts[^1].Trim();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Con la opcion de Internet desactivada (por defecto) solo LAN y Tailscale.
    /// </summary>
    public static bool IsAllowedClient(IPAddress? remote, IPAddress? local, bool allowInternet)
        => allowInternet || IsAllowedClient(remote, local);

    /// <summary>
    /// A peer in the Tailscale range is accepted only when it reached a local address in the same
    /// range. A 100.64/10 source arriving on another interface is refused.
    /// </summary>
    public static bool IsAllowedClient(IPAddress? remote, IPAddress? local)
        => IsPrivateAddress(remote)
           || (IsTailscaleAddress(remote) && IsTailscaleAddress(local));

    public static bool IsTailscaleAddress(IPAddress? address)
    {
        if (address is null)
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork)
            return false;

        var b = address.GetAddressBytes();
        return b[0] == 100 && (b[1] & 0b1100_0000) == 0b0100_0000; // 100.64.0.0/10 = 100.64-127.x.x
    }

    public static bool IsPrivateAddress(IPAddress? address)
    {
        if (address is null)
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        // Loopback counts as private, so requests from this machine are allowed.
        if (IPAddress.IsLoopback(address))
            return true;

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            // Covers 10/8, 172.16/12, 192.168/16, link-local 169.254/16 and 127/8.
            return b[0] == 10 ||
                   (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168) ||
                   (b[0] == 169 && b[1] == 254) ||
                   b[0] == 127;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal)
                return true;
            // Unique local addresses (fc00::/7) are matched on the text form, which starts with fc
            // or fd.
            var s = address.ToString();
            return s.StartsWith("fc", StringComparison.OrdinalIgnoreCase) ||
                   s.StartsWith("fd", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    public static string? GetLanIpAddress()
    {
        try
        {
            // Candidates are ordered to prefer an interface with an IPv4 gateway, then the lowest
            // interface index. With no candidates the result is null.
            var candidates = new List<(string ip, bool isDefault, int priority)>();

            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                if (IsVirtualInterface(nic.Name))
                    continue;

                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    var ip = addr.Address.ToString();
                    // 169.254 addresses are accepted as private clients but are never offered as
                    // the server address.
                    if (!IsPrivateAddress(addr.Address) || IsLinkLocal(addr.Address))
                        continue;

                    var priority = 1000;
                    try
                    {
                        // If the index cannot be read, priority keeps the default of 1000.
                        priority = nic.GetIPProperties().GetIPv4Properties()?.Index ?? 1000;
                    }
                    catch { }

                    var isDefault = false;
                    try
                    {
                        isDefault = nic.GetIPProperties().GatewayAddresses
                            .Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                   && !g.Address.Equals(IPAddress.Any));
                    }
                    catch { }

                    candidates.Add((ip, isDefault, priority));
                }
            }

            return candidates
                .OrderByDescending(x => x.isDefault)
                .ThenBy(x => x.priority)
                .Select(x => x.ip)
                .FirstOrDefault();
        }
        catch
        {
            // Any enumeration failure yields null, which LanHost turns into 127.0.0.1.
            return null;
        }
    }

    private static bool IsLinkLocal(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return b.Length == 4 && b[0] == 169 && b[1] == 254;
    }

    private static bool IsVirtualInterface(string name)
    {
        // On Windows no interface is excluded by name.
        if (OperatingSystem.IsWindows())
            return false;
        var lower = name.ToLowerInvariant();
        return lower.StartsWith("docker") ||
               lower.StartsWith("veth") ||
               lower.StartsWith("br-") ||
               lower.StartsWith("virbr") ||
               lower.StartsWith("tun") ||
               lower.StartsWith("tap") ||
               lower.StartsWith("cni") ||
               lower.StartsWith("flannel") ||
               lower.StartsWith("calico") ||
               lower.StartsWith("weave") ||
               lower == "lo";
    }

    public static byte[] LoadAssetBytes(string name)
    {
        var assembly = typeof(LanHttp).Assembly;
        var suffix = $".LanWeb.{name}";
        // Resource names carry a namespace prefix, so the match is a case-insensitive suffix:
        // app.js matches any resource ending in .LanWeb.app.js. If several resources match, the
        // first one listed wins.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(x => x.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException("Recurso web no encontrado: " + name);
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException("Recurso web no encontrado: " + name);
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    public static string LoadAsset(string name)
    {
        var assembly = typeof(LanHttp).Assembly;
        var suffix = $".LanWeb.{name}";
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(x => x.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException("Recurso web no encontrado: " + name);
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException("Recurso web no encontrado: " + name);
        // Text assets are decoded as UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
