/*
 * Relay token request body: the resolved licence, activation and fingerprint identity plus a
 * requested audience, with an optional activation secret defaulting to null.
 */
using System.Text.Json.Serialization;

namespace Talroria.Edge.Relay;

internal sealed record RelayTokenRequestDto(
    [property: JsonPropertyName("licenceId")] string LicenceId,
    [property: JsonPropertyName("activationId")] string ActivationId,
    [property: JsonPropertyName("deviceFingerprint")] string DeviceFingerprint,
    [property: JsonPropertyName("requestedAudience")] string RequestedAudience,
    [property: JsonPropertyName("activationSecret")] string? ActivationSecret = null);
