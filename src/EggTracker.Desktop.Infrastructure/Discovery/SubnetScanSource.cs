using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using EggTracker.Desktop.Core.Discovery;

namespace EggTracker.Desktop.Infrastructure.Discovery;

/// <summary>
/// Finds hosts on each local IPv4 network that accept a TCP connection on 443 or 80.
/// </summary>
public sealed class SubnetScanSource(
    INetworkEnvironment networkEnvironment,
    DiscoveryOptions options)
    : IDiscoveryCandidateSource
{
    private readonly INetworkEnvironment _networkEnvironment = networkEnvironment;
    private readonly DiscoveryOptions _options = options;

    public DiscoveryPhase Phase => DiscoveryPhase.SubnetScan;

    public string ProgressMessage => "Сканируем локальную сеть";

    /// <summary>
    /// An open 443 gives an https candidate of priority 0, an open 80 an http one of priority 1.
    /// </summary>
    public async Task<IReadOnlyCollection<DiscoveryCandidate>> GetCandidatesAsync(CancellationToken cancellationToken)
    {
        // Distinct drops hosts shared by two interfaces on one subnet, and each host yields two
        // targets: 443, then 80.
        IEnumerable<(IPAddress Host, int Port)> targets = _networkEnvironment.GetActiveIpv4Networks()
            .SelectMany(GetHostAddresses)
            .Distinct()
            .SelectMany(host => new[] { (host, 443), (host, 80) });
        // ConcurrentBag accepts adds from the parallel tasks; candidate order is therefore
        // arbitrary.
        ConcurrentBag<DiscoveryCandidate> candidates = [];

        await Parallel.ForEachAsync(
            targets,
            new ParallelOptions { MaxDegreeOfParallelism = _options.MaxConcurrentProbes, CancellationToken = cancellationToken },
            async (target, token) =>
            {
                if (await IsOpenAsync(target.Host, target.Port, token).ConfigureAwait(false))
                {
                    candidates.Add(target.Port == 443
                        ? new DiscoveryCandidate(new Uri($"https://{target.Host}/"), DiscoveryMethod.SubnetScan, 0)
                        : new DiscoveryCandidate(new Uri($"http://{target.Host}/"), DiscoveryMethod.SubnetScan, 1));
                }
            }).ConfigureAwait(false);

        return candidates.ToArray();
    }

    private async Task<bool> IsOpenAsync(IPAddress host, int port, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each connect gets its own TcpConnectTimeout, linked to the caller's token.
        timeout.CancelAfter(_options.TcpConnectTimeout);
        using TcpClient client = new(AddressFamily.InterNetwork);
        try
        {
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (
            exception is SocketException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Both exception types are caught only while the caller's token is not cancelled, so a
            // timeout counts as closed but caller cancellation propagates.
            return false;
        }
    }

    /// <summary>
    /// The network's host addresses; a network larger than a /24 is narrowed to the /24 around the
    /// machine's own address.
    /// </summary>
    private static IEnumerable<IPAddress> GetHostAddresses(LocalIpv4Network network)
    {
        uint mask = Math.Max(BinaryPrimitives.ReadUInt32BigEndian(network.Mask.GetAddressBytes()), 0xFFFFFF00);
        uint first = BinaryPrimitives.ReadUInt32BigEndian(network.Address.GetAddressBytes()) & mask;
        // Skips the network address (first) and the broadcast address (first | ~mask); a /24 gives
        // 254 hosts and 508 connect attempts.
        for (uint host = first + 1; host < (first | ~mask); host++)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, host);
            yield return new IPAddress(bytes);
        }
    }
}
