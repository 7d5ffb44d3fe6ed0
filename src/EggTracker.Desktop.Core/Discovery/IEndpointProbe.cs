namespace EggTracker.Desktop.Core.Discovery;

public interface IEndpointProbe
{
    /// <summary>
    /// Returns null when no EggTracker server answers at the candidate's address.
    /// </summary>
    Task<EggTrackerServer?> ProbeAsync(DiscoveryCandidate candidate, CancellationToken cancellationToken);
}
