namespace EggTracker.Desktop.Core.Discovery;

public interface IServerPreferenceStore
{
    /// <summary>
    /// Null when nothing usable is stored; RecentEndpointSource then offers no candidate.
    /// </summary>
    Task<Uri?> GetLastServerAsync(CancellationToken cancellationToken);

    Task SaveLastServerAsync(EggTrackerServer server, CancellationToken cancellationToken);
}
