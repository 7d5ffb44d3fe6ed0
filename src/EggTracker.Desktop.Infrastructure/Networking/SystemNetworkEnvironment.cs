using System.Net.NetworkInformation;
using System.Net.Sockets;
using EggTracker.Desktop.Core.Discovery;

namespace EggTracker.Desktop.Infrastructure.Networking;

/// <summary>
/// Loopback interfaces are left out; an interface with several IPv4 addresses yields one network
/// per address.
/// </summary>
public sealed class SystemNetworkEnvironment : INetworkEnvironment
{
    /// <summary>
    /// The IPv4 address and mask of each interface that is up and isn't loopback.
    /// </summary>
    public IReadOnlyList<LocalIpv4Network> GetActiveIpv4Networks() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up
                && networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
            .Where(unicast => unicast.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(unicast => new LocalIpv4Network(unicast.Address, unicast.IPv4Mask))
            .ToArray();
}
