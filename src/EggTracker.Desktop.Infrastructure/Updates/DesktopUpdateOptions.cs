/*
 * Holds the update manifest location and the limits that HttpDesktopUpdateService checks against.
 */
namespace EggTracker.Desktop.Infrastructure.Updates;

public sealed class DesktopUpdateOptions
{
    public Uri ManifestUri { get; init; } =
        new("https://updates.example/desktop/v1/releases/latest?channel=stable&platform=win-x64");

    public string Channel { get; init; } = "stable";
    public string Platform { get; init; } = "win-x64";
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 512 MiB, that is 536,870,912 bytes.
    /// </summary>
    public long MaximumPackageBytes { get; init; } = 512L * 1024 * 1024;
}
