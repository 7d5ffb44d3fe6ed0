/*
 * Finds EggTracker servers on the local network by sending a UDP discovery request and collecting
 * replies during a fixed time window. One socket sends the ASCII request to loopback, to the
 * limited broadcast address and to each active IPv4 network's directed broadcast address. It then
 * listens on that same socket until the window elapses or the caller cancels. Valid replies become
 * candidates keyed by normalized URL, so repeated announcements collapse into one.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EggTracker.Desktop.Core.Discovery;

namespace EggTracker.Desktop.Infrastructure.Discovery;

public sealed class UdpBroadcastSource(
    INetworkEnvironment networkEnvironment,
    DiscoveryOptions options)
    : IDiscoveryCandidateSource
{
    private readonly INetworkEnvironment _networkEnvironment = networkEnvironment;
    private readonly DiscoveryOptions _options = options;

    public DiscoveryPhase Phase => DiscoveryPhase.UdpBroadcast;

    public string ProgressMessage => "Запрашиваем сервер EggTracker в сети";

    public async Task<IReadOnlyCollection<DiscoveryCandidate>> GetCandidatesAsync(CancellationToken cancellationToken)
    {
        using UdpClient udpClient = new(AddressFamily.InterNetwork)
        {
            EnableBroadcast = true
        };

        // Port 0 lets the OS choose an ephemeral port, and replies return to this same socket.
        udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

        byte[] request = Encoding.ASCII.GetBytes(EggTrackerDiscoveryProtocol.Request);
        // A set, so a network broadcast address equal to one already present is sent only once.
        HashSet<IPAddress> targets =
        [
            IPAddress.Loopback,
            IPAddress.Broadcast
        ];

        foreach (LocalIpv4Network network in _networkEnvironment.GetActiveIpv4Networks())
        {
            targets.Add(GetBroadcastAddress(network.Address, network.Mask));
        }

        foreach (IPAddress target in targets)
        {
            // A failed send to one target is ignored so the remaining targets still receive the
            // request.
            try
            {
                await udpClient.SendAsync(request, new IPEndPoint(target, _options.UdpPort), cancellationToken).ConfigureAwait(false);
            }
            catch (SocketException)
            {
            }
        }

        using CancellationTokenSource windowCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The window bounds the receive loop, and the linked token also ends it early when the
        // caller cancels.
        windowCancellation.CancelAfter(_options.BroadcastWindow);

        Dictionary<string, DiscoveryCandidate> candidates = new(StringComparer.OrdinalIgnoreCase);

        while (!windowCancellation.IsCancellationRequested)
        {
            try
            {
                UdpReceiveResult receiveResult = await udpClient.ReceiveAsync(windowCancellation.Token).ConfigureAwait(false);

                // Replies that fail to parse or whose base URL is not absolute are skipped without
                // ending the loop.
                if (!EggTrackerDiscoveryProtocol.TryParseResponse(receiveResult.Buffer, out DiscoveryAnnouncement? announcement)
                    || announcement is null
                    || !Uri.TryCreate(announcement.BaseUrl, UriKind.Absolute, out Uri? baseUri))
                {
                    continue;
                }

                Uri normalizedUri = EndpointUri.Normalize(baseUri);
                // A later announcement for the same normalized URL replaces the earlier one.
                candidates[normalizedUri.AbsoluteUri] = new DiscoveryCandidate(
                    normalizedUri,
                    DiscoveryMethod.UdpBroadcast,
                    Priority: 0,
                    ExpectedFactoryId: announcement.FactoryId,
                    ExpectedFactoryName: announcement.FactoryName);
            }
            catch (OperationCanceledException) when (windowCancellation.IsCancellationRequested)
            {
                // Cancellation from either the window or the caller ends listening and returns
                // what was collected.
                break;
            }
            catch (SocketException)
            {
                // A socket error stops listening, but candidates gathered so far are still
                // returned.
                break;
            }
        }

        return candidates.Values.ToArray();
    }

    private static IPAddress GetBroadcastAddress(IPAddress address, IPAddress mask)
    {
        byte[] addressBytes = address.GetAddressBytes();
        byte[] maskBytes = mask.GetAddressBytes();
        byte[] broadcastBytes = new byte[addressBytes.Length];

        for (int index = 0; index < broadcastBytes.Length; index++)
        {
            broadcastBytes[index] = (byte)(addressBytes[index] | ~maskBytes[index]);
        }

        return new IPAddress(broadcastBytes);
    }
}
