/*
 * Maps the JSON fields of a desktop release description onto a record for System.Text.Json, with
 * each property name set explicitly in camelCase.
 */
using System.Text.Json.Serialization;

namespace EggTracker.Desktop.Core.Updates;

/// <summary>
/// Version stays a string here, unlike the Version type in DesktopUpdate; Sha256 and SizeBytes
/// describe the package at PackageUrl.
/// </summary>
public sealed record DesktopReleaseManifest(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("publishedAtUtc")] DateTimeOffset PublishedAtUtc,
    [property: JsonPropertyName("packageUrl")] Uri PackageUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("sizeBytes")] long SizeBytes,
    [property: JsonPropertyName("mandatory")] bool Mandatory,
    [property: JsonPropertyName("releaseNotes")] string ReleaseNotes);
