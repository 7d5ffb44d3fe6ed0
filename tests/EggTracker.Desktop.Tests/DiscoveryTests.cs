using System.Net;
using System.Text;
using EggTracker.Desktop.Core.Discovery;
using EggTracker.Desktop.Infrastructure.Networking;
using Microsoft.Extensions.DependencyInjection;

namespace EggTracker.Desktop.Tests;

public sealed class DiscoveryTests
{
    private static readonly EggTrackerServer Saved =
        new(StubServices.Address, null, null, DiscoveryMethod.KnownEndpoint, TimeSpan.Zero, DateTimeOffset.UtcNow);

    [Fact]
    public async Task EachSourceYieldsTheStubAndDiscoveryReturnsItsServersOnce()
    {
        using ServiceProvider provider = StubServices.Build();
        await provider.GetRequiredService<IServerPreferenceStore>().SaveLastServerAsync(Saved, default);
        foreach (IDiscoveryCandidateSource source in provider.GetServices<IDiscoveryCandidateSource>())
        {
            Assert.Contains(await source.GetCandidatesAsync(default), candidate => candidate.BaseUri.Host is "198.51.100.1" or "eggtracker");
        }

        List<DiscoveryProgress> reports = [];
        IReadOnlyList<EggTrackerServer> servers = await provider.GetRequiredService<IServerDiscoveryService>()
            .DiscoverAsync(new Collector<DiscoveryProgress>(reports), default);

        Assert.Equal(Enum.GetValues<DiscoveryPhase>(), reports.Select(report => report.Phase).Distinct());
        Assert.Contains(reports, report => report.ProbedCount == report.CandidateCount && report.CandidateCount > 0);
        // The recent server's address is probed once, for the first source that names it.
        Assert.Equal(
            ["https://198.51.100.1/", "http://198.51.100.1/", "https://eggtracker/", "http://eggtracker/"],
            servers.Select(server => server.BaseUri.AbsoluteUri));
        Assert.Equal(DiscoveryMethod.RecentServer, servers[0].DiscoveryMethod);
        Assert.All(servers, server => Assert.Equal(("lorrotro", "Южная фабрика"), (server.FactoryId, server.FactoryName)));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, """{"protocol":"eggtracker-discovery-v1","baseUrl":"https://198.51.100.1/"}""", "lorrotro")]
    [InlineData(HttpStatusCode.NotFound, """{"protocol":"eggtracker-discovery-v1","baseUrl":"https://198.51.100.1/"}""", null)]
    [InlineData(HttpStatusCode.OK, "<html>EggTracker</html>", null)]
    public async Task ProbeTakesTheCandidatesFactoryOnlyForAnAnnouncement(HttpStatusCode status, string body, string? factoryId)
    {
        using ServiceProvider provider = StubServices.Build(services => services
            .AddHttpClient<IEndpointProbe, EggTrackerEndpointProbe>()
            .ConfigurePrimaryHttpMessageHandler(() => new FixedResponse(status, body)));

        EggTrackerServer? server = await provider.GetRequiredService<IEndpointProbe>().ProbeAsync(
            new DiscoveryCandidate(StubServices.Address, DiscoveryMethod.KnownEndpoint, 0, "lorrotro", "Южная фабрика"), default);

        Assert.Equal(factoryId, server?.FactoryId);
    }

    [Fact]
    public async Task ProbeOfASilentAddressTimesOutToNullButTheCallersCancellationPropagates()
    {
        using ServiceProvider provider = StubServices.Build();
        IEndpointProbe probe = provider.GetRequiredService<IEndpointProbe>();
        DiscoveryCandidate silent = new(new Uri("https://198.51.100.2/"), DiscoveryMethod.SubnetScan, 0);

        Assert.Null(await probe.ProbeAsync(silent, default));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => probe.ProbeAsync(silent, new CancellationToken(true)));
    }

    [Fact]
    public void ValidUdpReplyIsParsedAndNormalized()
    {
        Assert.True(EggTrackerDiscoveryProtocol.TryParseResponse(
            """{"protocol":"eggtracker-discovery-v1","baseUrl":"https://eggtracker/app?tab=1","factoryId":"lorrotro"}"""u8,
            out DiscoveryAnnouncement? announcement));
        Assert.Equal(new DiscoveryAnnouncement(EggTrackerDiscoveryProtocol.Protocol, "https://eggtracker/app/", "lorrotro", null), announcement);
    }

    [Theory]
    [InlineData("""{"protocol":"eggtracker-discovery-v2","baseUrl":"https://eggtracker/"}""")]
    [InlineData("""{"protocol":"eggtracker-discovery-v1","baseUrl":"ftp://eggtracker/"}""")]
    [InlineData("""{"protocol":"eggtracker-discovery-v1","baseUrl":""")]
    public void OtherUdpRepliesAreRefused(string payload) =>
        Assert.False(EggTrackerDiscoveryProtocol.TryParseResponse(Encoding.UTF8.GetBytes(payload), out _));
}
