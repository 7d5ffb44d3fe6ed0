using System.Net;

namespace EggTracker.Desktop.Core.Discovery;

public interface INetworkEnvironment
{
    /// <summary>
    /// One entry per address; Mask is the subnet mask used to derive host and broadcast ranges.
    /// </summary>
    IReadOnlyList<LocalIpv4Network> GetActiveIpv4Networks();
}

public sealed record LocalIpv4Network(IPAddress Address, IPAddress Mask);
