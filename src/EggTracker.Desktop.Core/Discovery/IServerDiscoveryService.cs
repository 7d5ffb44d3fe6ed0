namespace EggTracker.Desktop.Core.Discovery;

public interface IServerDiscoveryService
{
    /// <summary>
    /// progress may be null; an empty list means no candidate answered as a server.
    /// </summary>
    Task<IReadOnlyList<EggTrackerServer>> DiscoverAsync(IProgress<DiscoveryProgress>? progress, CancellationToken cancellationToken);
}
