namespace EggTracker.Desktop.Core.Discovery;

/// <summary>
/// The discovery phase that a progress report belongs to: one per candidate source.
/// </summary>
public enum DiscoveryPhase
{
    RecentServer,
    KnownEndpoint,
    LocalDns,
    UdpBroadcast,
    SubnetScan
}
