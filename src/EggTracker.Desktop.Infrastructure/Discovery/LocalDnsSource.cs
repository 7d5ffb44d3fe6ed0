using System.Net;
using System.Net.Sockets;
using EggTracker.Desktop.Core.Discovery;

namespace EggTracker.Desktop.Infrastructure.Discovery;

public sealed class LocalDnsSource : IDiscoveryCandidateSource
{
    private const string HostName = "eggtracker";

    public DiscoveryPhase Phase => DiscoveryPhase.LocalDns;

    public string ProgressMessage => "Ищем сервер EggTracker по имени в DNS";

    public async Task<IReadOnlyCollection<DiscoveryCandidate>> GetCandidatesAsync(CancellationToken cancellationToken)
    {
        // A name that doesn't resolve gives no candidates.
        try
        {
            // Only the existence of an address matters. The candidates carry the name itself, so
            // the HTTP client resolves it again, and cancellation is not caught.
            if ((await Dns.GetHostAddressesAsync(HostName, cancellationToken).ConfigureAwait(false)).Length == 0) return [];
        }
        catch (SocketException)
        {
            return [];
        }

        // HTTPS has priority 0 and HTTP 1, so an HTTPS answer sorts ahead of an HTTP one.
        return
        [
            new DiscoveryCandidate(new Uri($"https://{HostName}/"), DiscoveryMethod.LocalDns, 0),
            new DiscoveryCandidate(new Uri($"http://{HostName}/"), DiscoveryMethod.LocalDns, 1)
        ];
    }
}
