/*
 * Declares the JSON records for mobile pairing: a request naming who asked for a challenge, the
 * challenge response, and a public payload that repeats the response's fields and adds a mode and
 * an edge URL.
 */
using System;
using System.Text.Json.Serialization;

namespace Talroria.Edge.Relay;

/// <summary>
/// Unlike the response record, PlatformUrl is held here as a plain string, so deserializing it does
/// not parse it as a URI.
/// </summary>
public sealed record MobilePairingPayload(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("edgeUrl")] string EdgeUrl,
    [property: JsonPropertyName("platformUrl")] string PlatformUrl,
    [property: JsonPropertyName("pairingId")] string PairingId,
    [property: JsonPropertyName("pairingSecret")] string PairingSecret,
    [property: JsonPropertyName("edgeDeviceId")] string EdgeDeviceId,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

/// <summary>
/// The wire object has a single requestedBy field.
/// </summary>
internal sealed record MobilePairingChallengeRequestDto(
    [property: JsonPropertyName("requestedBy")] string RequestedBy);

/// <summary>
/// The JsonPropertyName attributes fix the camelCase wire names, whatever naming policy the
/// serializer options set.
/// </summary>
internal sealed record MobilePairingChallengeResponseDto(
    [property: JsonPropertyName("pairingId")] string PairingId,
    [property: JsonPropertyName("pairingSecret")] string PairingSecret,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("platformUrl")] Uri PlatformUrl,
    [property: JsonPropertyName("edgeDeviceId")] string EdgeDeviceId);
