/*
 * Builds a deterministic GUID from a SHA-256 hash of the machine name and the data directory, so
 * no state needs storing.
 */
using System.Security.Cryptography;
using System.Text;
using SyneVia.Core.Platform;

namespace SyneVia.Core.Services;

/// <summary>
/// Identidad estable de un servidor SYNEVIA, pensada para que un cliente
/// pueda agrupar varias IPs (WiFi, Ethernet, Tailscale) hacia el mismo
/// almacenamiento. Se deriva de datos que no cambian con la red: el equipo y
/// el directorio de datos. Determinista (sin estado que persistir).
/// </summary>
internal static class LanIdentity
{
    public static Guid ComputeServerId(IrisPaths paths)
    {
        // Upper-casing the path makes C:\Data and c:\data give the same id.
        var material = "SYNEVIA|" + Environment.MachineName + "|" +
                       paths.DataDirectory.ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // Takes 16 of the 32 hash bytes, then overwrites only the version and variant bits.
        var guid = hash[..16];
        guid[7] = (byte)((guid[7] & 0x0F) | 0x50); // version 5
        guid[8] = (byte)((guid[8] & 0x3F) | 0x80); // variant
        return new Guid(guid);
    }
}
