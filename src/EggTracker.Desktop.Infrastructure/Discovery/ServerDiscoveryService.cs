using EggTracker.Desktop.Core.Discovery;

namespace EggTracker.Desktop.Infrastructure.Discovery;

public sealed class ServerDiscoveryService(
    IEnumerable<IDiscoveryCandidateSource> sources,
    IEndpointProbe endpointProbe,
    DiscoveryOptions options)
    : IServerDiscoveryService
{
    /// <summary>
    /// Copied once, so each source's array index is the stable SourceIndex used when sorting.
    /// </summary>
    private readonly IDiscoveryCandidateSource[] _sources = sources.ToArray();
    private readonly IEndpointProbe _endpointProbe = endpointProbe;
    private readonly DiscoveryOptions _options = options;

    /// <summary>
    /// Runs the sources in order and probes each normalized address once, for the first source that
    /// names it; servers come back in source order, then by Priority, then by ProbeLatency.
    /// </summary>
    public async Task<IReadOnlyList<EggTrackerServer>> DiscoverAsync(
        IProgress<DiscoveryProgress>? progress,
        CancellationToken cancellationToken)
    {
        HashSet<string> probedAddresses = new(StringComparer.OrdinalIgnoreCase);
        List<(int SourceIndex, int Priority, EggTrackerServer Server)> found = [];

        for (int sourceIndex = 0; sourceIndex < _sources.Length; sourceIndex++)
        {
            IDiscoveryCandidateSource source = _sources[sourceIndex];
            progress?.Report(new DiscoveryProgress(source.Phase, source.ProgressMessage));
            DiscoveryCandidate[] candidates = (await source.GetCandidatesAsync(cancellationToken).ConfigureAwait(false))
                .Select(candidate => candidate with { BaseUri = EndpointUri.Normalize(candidate.BaseUri) })
                .Where(candidate => probedAddresses.Add(candidate.BaseUri.AbsoluteUri))
                .ToArray();
            // Changed only under the lock, so reported counts rise by one with no gaps or repeats.
            int probedCount = 0;

            // Probes within one source run in parallel up to MaxConcurrentProbes; the next source
            // starts only after all of them finish.
            await Parallel.ForEachAsync(
                candidates,
                new ParallelOptions { MaxDegreeOfParallelism = _options.MaxConcurrentProbes, CancellationToken = cancellationToken },
                async (candidate, token) =>
                {
                    EggTrackerServer? server = await _endpointProbe.ProbeAsync(candidate, token).ConfigureAwait(false);
                    // The lock guards both found and probedCount, which concurrent probe callbacks
                    // update.
                    lock (found)
                    {
                        if (server is not null) found.Add((sourceIndex, candidate.Priority, server));
                        progress?.Report(new DiscoveryProgress(
                            source.Phase, source.ProgressMessage, candidates.Length, ++probedCount));
                    }
                }).ConfigureAwait(false);
        }

        // Sorting afterwards removes the arbitrary completion order of the parallel probes.
        return found
            .OrderBy(entry => entry.SourceIndex)
            .ThenBy(entry => entry.Priority)
            .ThenBy(entry => entry.Server.ProbeLatency)
            .Select(entry => entry.Server)
            .ToArray();
    }
}
