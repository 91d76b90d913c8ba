/*
 * Shapes of the JSON messages the relay delivers, mapped to camelCase names. Payload stays a raw
 * JsonElement so its contents can be read later according to type or kind.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talroria.Edge.Relay;

internal sealed record RelayIncomingMessage(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("from")] RelayPeer? From,
    [property: JsonPropertyName("messageId")] string? MessageId,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("payload")] JsonElement Payload);

internal sealed record RelayPeer(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("audience")] string Audience);
