/*
 * Carries an update status message with an optional percentage, null by default.
 */
namespace EggTracker.Desktop.Core.Updates;

public sealed record DesktopUpdateProgress(string Message, double? Percentage = null);
