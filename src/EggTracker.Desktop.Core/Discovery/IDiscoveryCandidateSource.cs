namespace EggTracker.Desktop.Core.Discovery;

public interface IDiscoveryCandidateSource
{
    DiscoveryPhase Phase { get; }

    string ProgressMessage { get; }

    /// <summary>
    /// An empty collection means the phase has nothing to probe; probing itself is done by the
    /// caller.
    /// </summary>
    Task<IReadOnlyCollection<DiscoveryCandidate>> GetCandidatesAsync(CancellationToken cancellationToken);
}
