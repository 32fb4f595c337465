/*
 * Picks one physical, wired Ethernet adapter and turns it into a Wake-on-LAN target made of its
 * MAC, IPv4 address, mask and directed broadcast. ReadSystemAdapters snapshots each system
 * interface as a NetworkAdapterInfo. Resolve filters those snapshots with IsPhysicalEthernet,
 * takes each survivor's first address that passes IsUsable, and ranks the candidates. Broadcast
 * and FormatMac then render the winner as strings. Resolve takes plain records, so it can also run
 * on snapshots that were not read from the system.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SyneVia.Core.Services.Lan;

/// <summary>Una dirección IPv4 asignada a un adaptador junto con su máscara de subred.</summary>
public sealed record NetworkAdapterAddress(IPAddress Address, IPAddress Mask);

/// <summary>Objetivo de Wake-on-LAN ya resuelto: la MAC formateada, la dirección IPv4,
/// la máscara y la difusión dirigida de la red del adaptador elegido.</summary>
public sealed record WakeTarget(string MacAddress, string IpAddress, string SubnetMask, string Broadcast);

/// <summary>Instantánea inmutable de un adaptador sobre la que se decide. La construye la lectura del sistema.</summary>
public sealed record NetworkAdapterInfo(
    string Name,
    string Description,
    NetworkInterfaceType Type,
    OperationalStatus Status,
    byte[] MacAddress,
    IReadOnlyList<NetworkAdapterAddress> IPv4Addresses,
    bool HasDefaultGateway);

/// <summary>Selecciona, entre los adaptadores de la máquina, el Ethernet físico cuya
/// difusión dirigida sirve de objetivo para Wake-on-LAN.</summary>
public static class WakeTargetResolver
{
    /// <summary>Lee los adaptadores del sistema y elige el objetivo. Loopback, virtuales y de enlace caído
    /// quedan fuera antes de contar IPv4.</summary>
    public static WakeTarget? ResolveFromSystem() => Resolve(ReadSystemAdapters());

    /// <summary>
    /// Adapters with an IPv4 default gateway rank first, and ties are broken by name ignoring case,
    /// so "eth1" with a gateway beats "eth0" without one. An adapter qualifies only if one of its
    /// addresses passes IsUsable, and the first such address is used.
    /// </summary>
    public static WakeTarget? Resolve(IEnumerable<NetworkAdapterInfo> adapters)
    {
        (NetworkAdapterInfo Adapter, NetworkAdapterAddress? Address) winner = adapters
            .Where(IsPhysicalEthernet)
            .Select(adapter => (adapter, Address: adapter.IPv4Addresses.FirstOrDefault(IsUsable)))
            .Where(candidate => candidate.Address is not null)
            .OrderByDescending(candidate => candidate.adapter.HasDefaultGateway)
            .ThenBy(candidate => candidate.adapter.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // FirstOrDefault on an empty sequence yields a default tuple with both fields null, so
        // this check turns "no candidate" into a null result.
        if (winner.Adapter is null || winner.Address is null) return null;
        return new WakeTarget(
            FormatMac(winner.Adapter.MacAddress),
            winner.Address.Address.ToString(),
            winner.Address.Mask.ToString(),
            Broadcast(winner.Address.Address, winner.Address.Mask).ToString());
    }

    // Fragmentos de nombre y descripción que delatan adaptadores virtuales.
    private static readonly string[] VirtualKeywords =
    [
        "virtual", "hyper-v", "vethernet", "vmware", "virtualbox", "vbox", "docker", "wsl",
        "tap-", "tap adapter", "tunnel", "vpn", "wireguard", "tailscale", "zerotier", "openvpn",
        "wintun", "npcap", "loopback", "bluetooth", "wan miniport", "kernel debug", "teredo",
        "isatap", "6to4", "ip-https", "wi-fi direct", "hamachi", "radmin",
    ];

    // Tipos que cuentan como Ethernet cableado; cualquier otro se descarta.
    private static readonly HashSet<NetworkInterfaceType> EthernetTypes = new()
    {
        NetworkInterfaceType.Ethernet,
        NetworkInterfaceType.Ethernet3Megabit,
        NetworkInterfaceType.FastEthernetT,
        NetworkInterfaceType.FastEthernetFx,
        NetworkInterfaceType.GigabitEthernet,
    };

    /// <summary>
    /// The checks run cheapest first: link up, Ethernet type, MAC shape, the locally administered
    /// bit, and the keyword scan last.
    /// </summary>
    public static bool IsPhysicalEthernet(NetworkAdapterInfo adapter)
    {
        if (adapter.Status != OperationalStatus.Up) return false;
        if (!EthernetTypes.Contains(adapter.Type)) return false;
        byte[] mac = adapter.MacAddress;
        // A MAC that is not six bytes, or is all zeros, cannot be the target of a magic packet.
        if (mac.Length != 6 || mac.All(b => b == 0)) return false;
        // MAC administrada localmente (bit 0x02), propia de adaptadores virtuales
        if ((mac[0] & 0x02) != 0) return false;
        // Name and description are joined and lowercased so one substring match in either rejects
        // the adapter, e.g. "vEthernet (WSL)" matches "vethernet".
        string searchText = (adapter.Name + " " + adapter.Description).ToLowerInvariant();
        return !VirtualKeywords.Any(searchText.Contains);
    }

    public static IPAddress Broadcast(IPAddress address, IPAddress mask)
    {
        byte[] addr = address.GetAddressBytes();
        byte[] msk = mask.GetAddressBytes();
        if (addr.Length != 4 || msk.Length != 4) throw new ArgumentException("Solo IPv4.");
        var broadcast = new byte[4];
        // Applying ~ to a byte yields an int, and the cast keeps only the low eight bits.
        for (int i = 0; i < 4; i++) broadcast[i] = (byte)(addr[i] | ~msk[i]);
        return new IPAddress(broadcast);
    }

    /// <summary>
    /// Writes each byte as two uppercase hex digits joined by colons, e.g. 00:1A:2B:3C:4D:5E.
    /// </summary>
    public static string FormatMac(byte[] mac) => string.Join(":", mac.Select(b => b.ToString("X2")));

    private static bool IsUsable(NetworkAdapterAddress address)
    {
        if (address.Address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] a = address.Address.GetAddressBytes();
        if (a[0] == 127 || a[0] == 169 && a[1] == 254 || address.Address.Equals(IPAddress.Any)) return false;
        byte[] m = address.Mask.GetAddressBytes();
        // Las máscaras /31 y /32 quedan fuera: no tienen difusión dirigida útil
        return m.Length == 4 && !(m[3] > 252);
    }

    /// <summary>
    /// IPv4 unicast entries without a mask are dropped before the snapshot is built.
    /// </summary>
    private static IReadOnlyList<NetworkAdapterInfo> ReadSystemAdapters()
    {
        var list = new List<NetworkAdapterInfo>();
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            // An adapter whose properties throw NetworkInformationException is skipped, so the
            // list can hold fewer adapters than the system reports.
            try
            {
                IPInterfaceProperties properties = adapter.GetIPProperties();
                List<NetworkAdapterAddress> addresses = properties.UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && u.IPv4Mask is not null)
                    .Select(u => new NetworkAdapterAddress(u.Address, u.IPv4Mask!))
                    .ToList();
                bool gateway = properties.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                list.Add(new NetworkAdapterInfo(
                    adapter.Name, adapter.Description, adapter.NetworkInterfaceType, adapter.OperationalStatus,
                    adapter.GetPhysicalAddress().GetAddressBytes(), addresses, gateway));
            }
            catch (NetworkInformationException)
            {
                // Adaptador recién desaparecido o sin permisos para leer sus propiedades.
            }
        }
        return list;
    }
}
