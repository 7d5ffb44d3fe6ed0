/*
 * Progress snapshot: phase, message, and candidate and probed counts that default to zero.
 */
namespace EggTracker.Desktop.Core.Discovery;

public sealed record DiscoveryProgress(
    DiscoveryPhase Phase,
    string Message,
    int CandidateCount = 0,
    int ProbedCount = 0);
