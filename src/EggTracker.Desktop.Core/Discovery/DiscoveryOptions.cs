/*
 * Init-only discovery settings with defaults: 24 concurrent probes, 900 ms endpoint timeout and
 * broadcast window, 140 ms TCP connect timeout, UDP port 32123.
 */
using System;

namespace EggTracker.Desktop.Core.Discovery;

public sealed record DiscoveryOptions
{
    public int MaxConcurrentProbes { get; init; } = 24;
    public TimeSpan EndpointTimeout { get; init; } = TimeSpan.FromMilliseconds(900);
    public TimeSpan BroadcastWindow { get; init; } = TimeSpan.FromMilliseconds(900);
    public TimeSpan TcpConnectTimeout { get; init; } = TimeSpan.FromMilliseconds(140);
    public int UdpPort { get; init; } = 32123;
}
