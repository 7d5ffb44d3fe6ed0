/*
 * Describes an available desktop update, holding its version as a parsed Version.
 */
namespace EggTracker.Desktop.Core.Updates;

public sealed record DesktopUpdate(
    Version Version,
    Uri PackageUrl,
    string Sha256,
    long SizeBytes,
    bool Mandatory,
    string ReleaseNotes);
