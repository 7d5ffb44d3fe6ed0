using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using EggTracker.Desktop.Core.Discovery;
using EggTracker.Desktop.Core.Updates;
using EggTracker.Desktop.Infrastructure.Updates;
using Microsoft.Extensions.DependencyInjection;

namespace EggTracker.Desktop.Tests;

public sealed class PreferenceAndUpdateTests
{
    [Fact]
    public async Task SavedServerComesBackNormalizedAndAMissingOrMalformedFileGivesNull()
    {
        using ServiceProvider provider = StubServices.Build();
        IServerPreferenceStore store = provider.GetRequiredService<IServerPreferenceStore>();
        await store.SaveLastServerAsync(new EggTrackerServer(new Uri("https://198.51.100.1/eggs?tab=1#top"),
            "lorrotro", "Южная фабрика", DiscoveryMethod.LocalDns, TimeSpan.Zero, DateTimeOffset.UtcNow), default);
        Assert.Equal(new Uri("https://198.51.100.1/eggs/"), await store.GetLastServerAsync(default));

        File.WriteAllText(StubServices.DataPath("settings.json"), "{\"LastServer\":");
        Assert.Null(await store.GetLastServerAsync(default));
        File.Delete(StubServices.DataPath("settings.json"));
        Assert.Null(await store.GetLastServerAsync(default));
    }

    [Fact]
    public async Task FindsTheStubsNewerReleaseOnly()
    {
        using ServiceProvider provider = StubServices.Build();
        IDesktopUpdateService updates = provider.GetRequiredService<IDesktopUpdateService>();

        DesktopUpdate? update = await updates.FindUpdateAsync(new Version(1, 0, 0), default);

        Assert.Equal(new Uri("https://198.51.100.1/desktop/v1/packages/package.zip"), update?.PackageUrl);
        Assert.Null(await updates.FindUpdateAsync(update!.Version, default));
    }

    [Theory]
    [InlineData("stable", "https", 64, true)]
    [InlineData("beta", "https", 64, false)]
    [InlineData("stable", "http", 64, false)]
    [InlineData("stable", "https", 63, false)]
    [InlineData(null, "https", 64, false)]
    public async Task FindUpdateRefusesAManifestThatBreaksItsRules(string? channel, string scheme, int hashLength, bool found)
    {
        // A null channel stands for a body that isn't JSON at all.
        string body = channel is null ? "<html>Сервис обновлений недоступен</html>" : JsonSerializer.Serialize(new DesktopReleaseManifest(
            1, channel, "win-x64", "9.0.0", DateTimeOffset.UtcNow, new Uri($"{scheme}://198.51.100.1/package.zip"),
            new string('A', hashLength), 1, false, ""));
        using ServiceProvider provider = StubServices.Build(services => services
            .AddHttpClient<IDesktopUpdateService, HttpDesktopUpdateService>()
            .ConfigurePrimaryHttpMessageHandler(() => new FixedResponse(HttpStatusCode.OK, body)));

        DesktopUpdate? update = await provider.GetRequiredService<IDesktopUpdateService>().FindUpdateAsync(new Version(1, 0), default);

        Assert.Equal(found, update is not null);
    }

    [Fact]
    public async Task DownloadStoresTheVerifiedPackage()
    {
        using ServiceProvider provider = StubServices.Build();
        IDesktopUpdateService updates = provider.GetRequiredService<IDesktopUpdateService>();
        DesktopUpdate update = (await updates.FindUpdateAsync(new Version(1, 0), default))!;
        List<DesktopUpdateProgress> reports = [];

        string path = await updates.DownloadAsync(update, new Collector<DesktopUpdateProgress>(reports), default);

        Assert.Equal(StubServices.DataPath("Updates", update.Version.ToString(), "package.zip"), path);
        Assert.Equal(update.Sha256, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))));
        Assert.Equal(1, reports[^1].Percentage);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public async Task DownloadRefusesAWrongHashOrSizeAndLeavesNoPackage(int extraBytes)
    {
        using ServiceProvider provider = StubServices.Build();
        IDesktopUpdateService updates = provider.GetRequiredService<IDesktopUpdateService>();
        DesktopUpdate update = (await updates.FindUpdateAsync(new Version(1, 0), default))!;
        DesktopUpdate wrong = update with
        {
            Version = new Version(9, 9, extraBytes),
            Sha256 = extraBytes == 0 ? new string('0', 64) : update.Sha256,
            SizeBytes = update.SizeBytes + extraBytes
        };

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(wrong, null, default));

        Assert.False(File.Exists(StubServices.DataPath("Updates", wrong.Version.ToString(), "package.zip")));
    }
}
