namespace EggTracker.Desktop.Core.Updates;

public interface IDesktopUpdateService
{
    Task<DesktopUpdate?> FindUpdateAsync(Version currentVersion, CancellationToken cancellationToken);

    /// <summary>
    /// Returns the path of the package file once its size and hash have been checked.
    /// </summary>
    Task<string> DownloadAsync(
        DesktopUpdate update,
        IProgress<DesktopUpdateProgress>? progress,
        CancellationToken cancellationToken);
}
