/*
 * One address to probe, with its discovery method, priority and an optional expected factory
 * identity.
 */
using System;

namespace EggTracker.Desktop.Core.Discovery;

public sealed record DiscoveryCandidate(
    Uri BaseUri,
    DiscoveryMethod Method,
    int Priority,
    string? ExpectedFactoryId = null,
    string? ExpectedFactoryName = null);
