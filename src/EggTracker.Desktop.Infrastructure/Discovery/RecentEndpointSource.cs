using EggTracker.Desktop.Core.Discovery;

namespace EggTracker.Desktop.Infrastructure.Discovery;

public sealed class RecentEndpointSource(IServerPreferenceStore preferenceStore) : IDiscoveryCandidateSource
{
    private readonly IServerPreferenceStore _preferenceStore = preferenceStore;

    public DiscoveryPhase Phase => DiscoveryPhase.RecentServer;

    public string ProgressMessage => "Проверяем последний сервер EggTracker";

    public async Task<IReadOnlyCollection<DiscoveryCandidate>> GetCandidatesAsync(CancellationToken cancellationToken)
    {
        Uri? lastServer = await _preferenceStore.GetLastServerAsync(cancellationToken).ConfigureAwait(false);
        // A single candidate of priority 0; as the first registered source, it is probed before
        // every other source.
        return lastServer is null ? [] : [new DiscoveryCandidate(lastServer, DiscoveryMethod.RecentServer, 0)];
    }
}
