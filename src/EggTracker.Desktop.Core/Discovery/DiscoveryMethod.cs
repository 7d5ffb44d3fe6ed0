namespace EggTracker.Desktop.Core.Discovery;

/// <summary>
/// The candidate source that found a server, in the order discovery runs the sources.
/// </summary>
public enum DiscoveryMethod
{
    RecentServer,
    KnownEndpoint,
    LocalDns,
    UdpBroadcast,
    SubnetScan
}
