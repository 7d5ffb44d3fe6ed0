// Stand-in for an EggTracker server and its update host, for tests and tries inside
// stubs/isolated-network, which starts it and passes the settings under Stub. It answers discovery
// over HTTP (GET /api/discovery) and UDP, and serves one release manifest computed from the package
// file, and that file.
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using EggTracker.Desktop.Core.Discovery;
using EggTracker.Desktop.Core.Updates;

WebApplication app = WebApplication.Create(args);
IConfiguration stub = app.Configuration.GetSection("Stub");
string packagePath = stub["PackagePath"]!;
byte[] package = File.ReadAllBytes(packagePath);
string packageSha256 = Convert.ToHexString(SHA256.HashData(package));
byte[] Announce(string baseUrl) => EggTrackerDiscoveryProtocol.SerializeResponse(
    new DiscoveryAnnouncement(EggTrackerDiscoveryProtocol.Protocol, baseUrl, stub["FactoryId"], stub["FactoryName"]));

app.MapGet("/api/discovery", (HttpRequest request) =>
    Results.Bytes(Announce($"{request.Scheme}://{request.Host}/"), "application/json"));
app.MapGet("/desktop/v1/releases/latest", () => new DesktopReleaseManifest(
    1, stub["Channel"]!, stub["Platform"]!, stub["Version"]!, File.GetLastWriteTimeUtc(packagePath),
    new Uri(new Uri(stub["BaseUrl"]!), "desktop/v1/packages/package.zip"),
    packageSha256, package.Length, false, "Стенд EggTracker"));
app.MapGet("/desktop/v1/packages/package.zip", () => Results.File(package, "application/zip"));

_ = Task.Run(async () =>
{
    using UdpClient udpClient = new(32123);
    while (true)
    {
        UdpReceiveResult request = await udpClient.ReceiveAsync();
        if (Encoding.ASCII.GetString(request.Buffer) == EggTrackerDiscoveryProtocol.Request)
            await udpClient.SendAsync(Announce(stub["BaseUrl"]!), request.RemoteEndPoint);
    }
});

app.Run();
