/*
 * Reads and writes UDP discovery announcement payloads as JSON, using the same serializer settings
 * in both directions. A payload is accepted only if it deserializes, carries the exact protocol
 * tag, and has an absolute http or https base URL. That URL is then normalized. Malformed JSON
 * returns false instead of propagating the exception.
 */
using System;
using System.Text.Json;

namespace EggTracker.Desktop.Core.Discovery;

/// <summary>
/// UDP advertisement protocol for EggTracker desktop discovery.
/// </summary>
public static class EggTrackerDiscoveryProtocol
{
    public const string Request = "EGGTRACKER_DISCOVER_V1";
    public const string Protocol = "eggtracker-discovery-v1";

    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    public static bool TryParseResponse(ReadOnlySpan<byte> payload, out DiscoveryAnnouncement? announcement)
    {
        announcement = null;

        try
        {
            var candidate = JsonSerializer.Deserialize<DiscoveryAnnouncement>(payload, JsonOptions);

            // A payload of JSON null deserializes to null, and the ordinal comparison makes the
            // tag case-sensitive.
            if (candidate is null || !string.Equals(candidate.Protocol, Protocol, StringComparison.Ordinal))
            {
                return false;
            }

            // Relative URLs, other schemes and a null BaseUrl all fail here.
            if (!Uri.TryCreate(candidate.BaseUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            {
                return false;
            }

            // Only BaseUrl is rewritten, and the factory fields are kept as received.
            announcement = candidate with { BaseUrl = EndpointUri.Normalize(uri).AbsoluteUri };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static byte[] SerializeResponse(DiscoveryAnnouncement announcement) => JsonSerializer.SerializeToUtf8Bytes(announcement, JsonOptions);
}

public sealed record DiscoveryAnnouncement(
    string Protocol,
    string BaseUrl,
    string? FactoryId,
    string? FactoryName);
