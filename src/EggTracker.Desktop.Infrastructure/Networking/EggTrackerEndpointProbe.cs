using System.Diagnostics;
using EggTracker.Desktop.Core.Discovery;

namespace EggTracker.Desktop.Infrastructure.Networking;

public sealed class EggTrackerEndpointProbe(HttpClient httpClient, DiscoveryOptions options) : IEndpointProbe
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly DiscoveryOptions _options = options;

    /// <summary>
    /// Reads the announcement at api/discovery under the candidate's address; a failed request, a
    /// timeout, a non-success status or any other body gives null, while the caller's own
    /// cancellation propagates.
    /// </summary>
    public async Task<EggTrackerServer?> ProbeAsync(DiscoveryCandidate candidate, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Each probe gets EndpointTimeout, since the HttpClient itself has no timeout.
        timeout.CancelAfter(_options.EndpointTimeout);
        // Started before the request, so ProbeLatency includes connecting and reading the whole
        // body.
        Stopwatch stopwatch = Stopwatch.StartNew();
        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(
                new Uri(candidate.BaseUri, "api/discovery"), timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            // The body is read under the same timeout as the headers.
            byte[] body = await response.Content.ReadAsByteArrayAsync(timeout.Token).ConfigureAwait(false);
            if (!EggTrackerDiscoveryProtocol.TryParseResponse(body, out DiscoveryAnnouncement? announcement)
                || announcement is null)
            {
                return null;
            }

            // The server's own announcement wins; the candidate's expected id and name fill only
            // null fields.
            return new EggTrackerServer(
                candidate.BaseUri,
                announcement.FactoryId ?? candidate.ExpectedFactoryId,
                announcement.FactoryName ?? candidate.ExpectedFactoryName,
                candidate.Method,
                stopwatch.Elapsed,
                DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Both exception types are caught only while the caller's token is not cancelled;
            // after caller cancellation either one propagates.
            return null;
        }
    }
}
