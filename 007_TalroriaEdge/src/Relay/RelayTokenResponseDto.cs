/*
 * Relay token response: an access token, the time it expires, and the relay address to connect to.
 */
using System.Text.Json.Serialization;

namespace Talroria.Edge.Relay;

internal sealed record RelayTokenResponseDto(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("relayUrl")] Uri RelayUrl);
