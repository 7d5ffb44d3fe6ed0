/*
 * Checks a release manifest for a newer desktop version and downloads its package with integrity
 * checks. FindUpdateAsync fetches the manifest under a time limit and validates its schema,
 * channel, platform, URL scheme, size and hash format. It returns an update only for a strictly
 * higher version, and each expected failure gives null. DownloadAsync streams the package into a
 * temporary file while hashing it and enforcing size limits. Only after the length and SHA-256
 * match does it rename the file to package.zip, and failures there throw.
 */
using System.Buffers;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using EggTracker.Desktop.Core.Updates;

namespace EggTracker.Desktop.Infrastructure.Updates;

public sealed class HttpDesktopUpdateService : IDesktopUpdateService
{
    private const int BufferSize = 81920;
    private readonly HttpClient _httpClient;
    private readonly DesktopUpdateOptions _options;

    public HttpDesktopUpdateService(HttpClient httpClient, DesktopUpdateOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    public async Task<DesktopUpdate?> FindUpdateAsync(Version currentVersion, CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels on either the caller's token or RequestTimeout (5 s by
        // default), which is the only deadline because the registered client's own timeout is
        // infinite.
        timeout.CancelAfter(_options.RequestTimeout);
        try
        {
            using HttpResponseMessage response = await _httpClient.GetAsync(_options.ManifestUri, timeout.Token);
            if (!response.IsSuccessStatusCode) return null;
            DesktopReleaseManifest? manifest = await response.Content.ReadFromJsonAsync<DesktopReleaseManifest>(timeout.Token);
            if (!TryValidate(manifest, out Version version)) return null;
            // Version compares numerically, so 1.10 beats 1.9, and an equal version such as 1.2.0
            // against 1.2.0 returns null.
            return version > currentVersion
                ? new DesktopUpdate(version, manifest!.PackageUrl, manifest.Sha256.ToUpperInvariant(),
                    manifest.SizeBytes, manifest.Mandatory, manifest.ReleaseNotes)
                : null;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or OperationCanceledException
            or JsonException)
        {
            // Because OperationCanceledException is caught, cancellation by the caller also ends
            // in null rather than an exception.
            return null;
        }
    }

    public async Task<string> DownloadAsync(
        DesktopUpdate update,
        IProgress<DesktopUpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        string workingDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Northwind Labs", "EggTracker Desktop", "Updates", update.Version.ToString());
        Directory.CreateDirectory(workingDirectory);
        string packagePath = Path.Combine(workingDirectory, "package.zip");
        string temporaryPath = packagePath + ".downloading";
        // File.Delete ignores a missing file, and removing a leftover partial download lets
        // FileMode.CreateNew succeed below.
        File.Delete(temporaryPath);

        using HttpResponseMessage response = await _httpClient.GetAsync(
            update.PackageUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // This is checked only when the server sends Content-Length; otherwise the loop's running
        // total does the bounding.
        if (response.Content.Headers.ContentLength is { } contentLength && contentLength != update.SizeBytes)
            throw new InvalidDataException("Размер пакета обновления не совпадает с manifest.");

        await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using FileStream destination = new(
            temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            BufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using IncrementalHash sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // A rented array may be longer than BufferSize, so reads are sliced to BufferSize.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        long transferred = 0;
        try
        {
            while (true)
            {
                int read = await source.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken);
                if (read == 0) break;
                transferred += read;
                // Stops before writing the chunk that overflows: with SizeBytes 1000, reads of 600
                // and 600 reach 1200 and throw.
                if (transferred > update.SizeBytes || transferred > _options.MaximumPackageBytes)
                    throw new InvalidDataException("Пакет обновления превышает допустимый размер.");
                sha256.AppendData(buffer, 0, read);
                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                // A zero expected size reports null progress instead of dividing by zero.
                progress?.Report(new DesktopUpdateProgress("Загружаем обновление",
                    update.SizeBytes == 0 ? null : transferred / (double)update.SizeBytes));
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buffer); }

        await destination.FlushAsync(cancellationToken);
        // A body that ends early, with transferred below SizeBytes, is rejected here.
        if (transferred != update.SizeBytes)
            throw new InvalidDataException("Пакет обновления загружен не полностью.");
        // ToHexString yields uppercase hex, and the case-insensitive compare still accepts a
        // lowercase expected hash.
        string actual = Convert.ToHexString(sha256.GetHashAndReset());
        if (!string.Equals(actual, update.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Контрольная сумма обновления не совпадает.");
        // package.zip appears only after size and hash both match; overwrite replaces an earlier
        // download of the same version. The file is closed first, as its FileShare.None handle
        // blocks the move on Windows.
        await destination.DisposeAsync();
        File.Move(temporaryPath, packagePath, overwrite: true);
        return packagePath;
    }

    private bool TryValidate(DesktopReleaseManifest? manifest, out Version version)
    {
        // On failure callers get version 0.0, which FindUpdateAsync does not use.
        version = new Version();
        if (manifest is null || !Version.TryParse(manifest.Version, out Version? parsedVersion)) return false;
        version = parsedVersion;
        return manifest is
        {
            // A 64-character all-hex string is the 32-byte SHA-256 digest, and the 512 MiB literal
            // below caps the size even when options allow more.
            SchemaVersion: 1,
            Channel: var channel, Platform: var platform,
            PackageUrl.Scheme: "https",
            SizeBytes: var size, Sha256.Length: 64
        }
        && string.Equals(channel, _options.Channel, StringComparison.Ordinal)
        && string.Equals(platform, _options.Platform, StringComparison.Ordinal)
        && size > 0
        && manifest.SizeBytes <= 512L * 1024 * 1024
        && manifest.SizeBytes <= _options.MaximumPackageBytes
        && manifest.Sha256.All(Uri.IsHexDigit);
    }
}
