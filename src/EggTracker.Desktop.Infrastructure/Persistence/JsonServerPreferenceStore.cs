/*
 * Persists the last chosen server as a small JSON settings file under the user's local application
 * data folder. Reading is forgiving: a missing, unreadable or malformed file, or a stored value
 * that is not an absolute URI, yields null. Writing goes to a uniquely named temporary file that
 * is then moved over the settings file, so a failed write does not replace the existing file.
 */
using System.Text.Json;
using EggTracker.Desktop.Core.Discovery;

namespace EggTracker.Desktop.Infrastructure.Persistence;

public sealed class JsonServerPreferenceStore : IServerPreferenceStore
{
    private readonly string _settingsPath;

    public JsonServerPreferenceStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Northwind Labs",
            "EggTracker Desktop",
            "settings.json"))
    {
    }

    /// <summary>
    /// Accepts any settings path, while the public constructor passes the per-user default.
    /// </summary>
    internal JsonServerPreferenceStore(string settingsPath)
    {
        _settingsPath = settingsPath;
    }

    public async Task<Uri?> GetLastServerAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_settingsPath)) return null;
        try
        {
            await using FileStream stream = File.OpenRead(_settingsPath);
            DesktopSettings? settings = await JsonSerializer.DeserializeAsync<DesktopSettings>(
                stream, cancellationToken: cancellationToken).ConfigureAwait(false);
            return Uri.TryCreate(settings?.LastServer, UriKind.Absolute, out Uri? server)
                ? EndpointUri.Normalize(server) : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public async Task SaveLastServerAsync(EggTrackerServer server, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(
            Path.GetDirectoryName(_settingsPath)
            ?? throw new InvalidOperationException("Settings path has no directory."));
        // The GUID suffix keeps concurrent saves from sharing one temporary file, and keeping it
        // beside the target makes the final move stay within one folder.
        string temporaryPath = $"{_settingsPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (FileStream stream = File.Create(temporaryPath))
            {
                DesktopSettings settings = new(server.BaseUri.AbsoluteUri, server.FactoryId, server.FactoryName);
                await JsonSerializer.SerializeAsync(stream, settings, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            File.Move(temporaryPath, _settingsPath, overwrite: true);
        }
        finally
        {
            // This only has work after a failure, because a successful move leaves nothing at the
            // temporary path.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// FactoryId and FactoryName are written, but GetLastServerAsync reads only LastServer.
    /// </summary>
    private sealed record DesktopSettings(string LastServer, string FactoryId, string FactoryName);
}
