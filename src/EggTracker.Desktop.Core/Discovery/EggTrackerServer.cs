/*
 * A discovered server: its address, factory identity, discovery method, probe latency and UTC
 * discovery time.
 */
using System;

namespace EggTracker.Desktop.Core.Discovery;

public sealed record EggTrackerServer(
    Uri BaseUri,
    string? FactoryId,
    string? FactoryName,
    DiscoveryMethod DiscoveryMethod,
    TimeSpan ProbeLatency,
    DateTimeOffset DiscoveredAtUtc);
