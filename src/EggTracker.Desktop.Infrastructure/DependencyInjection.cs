/*
 * Registers the desktop infrastructure in a service collection: the discovery and update options
 * (default instances when none are passed), the production factory catalog, the network
 * environment and the JSON preference store as singletons. It also registers two typed
 * HttpClients, five discovery candidate sources and the discovery service. The returned collection
 * allows chaining.
 */
using EggTracker.Desktop.Core.Discovery;
using EggTracker.Desktop.Core.Factories;
using EggTracker.Desktop.Core.Updates;
using EggTracker.Desktop.Infrastructure.Discovery;
using EggTracker.Desktop.Infrastructure.Networking;
using EggTracker.Desktop.Infrastructure.Persistence;
using EggTracker.Desktop.Infrastructure.Updates;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http;
using System.Threading;

namespace EggTracker.Desktop.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddEggTrackerDesktopInfrastructure(
        this IServiceCollection services,
        DiscoveryOptions? options = null,
        DesktopUpdateOptions? updateOptions = null)
    {
        // A null argument registers a default-constructed instance, so consumers can always
        // resolve the options type.
        services.AddSingleton(options ?? new DiscoveryOptions());
        services.AddSingleton(updateOptions ?? new DesktopUpdateOptions());
        services.AddSingleton(FactoryCatalog.Production);
        services.AddSingleton<INetworkEnvironment, SystemNetworkEnvironment>();
        services.AddSingleton<IServerPreferenceStore, JsonServerPreferenceStore>();

        // Both typed clients set an infinite HttpClient timeout, and the update service applies
        // its own deadline through a cancellable token.
        services.AddHttpClient<IEndpointProbe, EggTrackerEndpointProbe>(client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("EggTracker-Desktop/1.0");
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
        {
            AllowAutoRedirect = true
        });

        // All registrations of one interface are kept, and injecting
        // IEnumerable<IDiscoveryCandidateSource> yields them in this order.
        services.AddSingleton<IDiscoveryCandidateSource, RecentEndpointSource>();
        services.AddSingleton<IDiscoveryCandidateSource, KnownEndpointSource>();
        services.AddSingleton<IDiscoveryCandidateSource, LocalDnsSource>();
        services.AddSingleton<IDiscoveryCandidateSource, UdpBroadcastSource>();
        services.AddSingleton<IDiscoveryCandidateSource, SubnetScanSource>();

        services.AddSingleton<IServerDiscoveryService, ServerDiscoveryService>();
        services.AddHttpClient<IDesktopUpdateService, HttpDesktopUpdateService>(client =>
        {
            client.Timeout = Timeout.InfiniteTimeSpan;
            client.DefaultRequestHeaders.UserAgent.ParseAdd("EggTracker-Desktop/1.0");
        });
        return services;
    }
}
