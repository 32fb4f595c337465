/*
 * Snapshot of the LAN listener taken by LanHost.GetStatus: whether it runs, the address and port
 * it answers on and how many sessions are active.
 */
namespace SyneVia.Core.Models;

public sealed class ServerStatus
{
    public bool IsRunning { get; init; }
    public string IpAddress { get; init; } = string.Empty;
    public int Port { get; init; }
    public int ActiveSessions { get; init; }
}
