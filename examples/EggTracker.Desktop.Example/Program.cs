// Starts the library as the desktop client would: finds servers, remembers the first one, and finds,
// downloads and verifies a release newer than the given version.
using EggTracker.Desktop.Core.Discovery;
using EggTracker.Desktop.Core.Factories;
using EggTracker.Desktop.Core.Updates;
using EggTracker.Desktop.Infrastructure;
using EggTracker.Desktop.Infrastructure.Updates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

if (args.Length is < 2 or 3 or 4
    || !Version.TryParse(args[0], out Version? currentVersion)
    || !Uri.TryCreate(args[1], UriKind.Absolute, out Uri? manifestUri))
{
    Console.Error.WriteLine("Использование: EggTracker.Desktop.Example ВЕРСИЯ АДРЕС_MANIFEST [ID_ФАБРИКИ НАЗВАНИЕ АДРЕС...]");
    return 2;
}

ServiceCollection services = new();
services.AddEggTrackerDesktopInfrastructure(updateOptions: new DesktopUpdateOptions { ManifestUri = manifestUri });
if (args.Length > 4)
{
    // The given factory replaces the production catalogue, so that discovery can be pointed at this machine.
    services.Replace(ServiceDescriptor.Singleton(new FactoryCatalog(
        [new FactoryDefinition(args[2], args[3], args[4..].Select(address => new Uri(address)).ToArray())])));
}

using ServiceProvider provider = services.BuildServiceProvider();

IReadOnlyList<EggTrackerServer> servers = await provider.GetRequiredService<IServerDiscoveryService>().DiscoverAsync(
    new ConsoleProgress<DiscoveryProgress>(progress =>
        Console.WriteLine($"[{progress.Phase}] {progress.Message}: проверено {progress.ProbedCount} из {progress.CandidateCount}")),
    default);
foreach (EggTrackerServer server in servers)
{
    Console.WriteLine($"Найден сервер {server.BaseUri}: {server.FactoryId} «{server.FactoryName}», "
        + $"{server.DiscoveryMethod}, {server.ProbeLatency.TotalMilliseconds:F0} мс");
}

if (servers.Count == 0)
{
    Console.WriteLine("Сервер EggTracker не найден.");
}
else
{
    IServerPreferenceStore preferenceStore = provider.GetRequiredService<IServerPreferenceStore>();
    await preferenceStore.SaveLastServerAsync(servers[0], default);
    Console.WriteLine($"Последний сервер: {await preferenceStore.GetLastServerAsync(default)}");
}

IDesktopUpdateService updateService = provider.GetRequiredService<IDesktopUpdateService>();
DesktopUpdate? update = await updateService.FindUpdateAsync(currentVersion, default);
if (update is null)
{
    Console.WriteLine($"Обновлений новее {currentVersion} нет.");
    return 0;
}

Console.WriteLine($"Доступна версия {update.Version}: {update.ReleaseNotes}");
string packagePath = await updateService.DownloadAsync(
    update,
    new ConsoleProgress<DesktopUpdateProgress>(progress => Console.WriteLine($"{progress.Message}: {progress.Percentage:P0}")),
    default);
Console.WriteLine($"Пакет обновления проверен: {packagePath}");
return 0;

/// <summary>
/// Prints each report as it comes, in order, where Progress&lt;T&gt; would post it to the thread pool.
/// </summary>
internal sealed class ConsoleProgress<T>(Action<T> print) : IProgress<T>
{
    public void Report(T value) => print(value);
}
