using EggTracker.Desktop.Core.Discovery;
using EggTracker.Desktop.Core.Factories;

namespace EggTracker.Desktop.Infrastructure.Discovery;

public sealed class KnownEndpointSource(FactoryCatalog factoryCatalog) : IDiscoveryCandidateSource
{
    private readonly FactoryCatalog _factoryCatalog = factoryCatalog;

    public DiscoveryPhase Phase => DiscoveryPhase.KnownEndpoint;

    public string ProgressMessage => "Проверяем известные адреса фабрик";

    /// <summary>
    /// The endpoint's index is its priority, so a factory's HTTPS addresses rank before its HTTP ones.
    /// </summary>
    public Task<IReadOnlyCollection<DiscoveryCandidate>> GetCandidatesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyCollection<DiscoveryCandidate>>(_factoryCatalog.Factories
            .SelectMany(factory => factory.KnownEndpoints.Select((endpoint, index) => new DiscoveryCandidate(
                endpoint, DiscoveryMethod.KnownEndpoint, index, factory.Id, factory.DisplayName)))
            .ToArray());
}
