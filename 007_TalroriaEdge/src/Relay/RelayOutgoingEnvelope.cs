/*
 * Defines the JSON wire records for relaying HTTP exchanges: an envelope addressed to a device or
 * audience wraps a raw JSON payload, requests can carry acceptChunks, responses carry a Base64
 * body plus an optional chunk count, and chunk records pair a correlation id with an index and a
 * Base64 slice. RelayChunks.Split produces those slices from a raw body.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talroria.Edge.Relay;

internal sealed record RelayOutgoingEnvelope(
    [property: JsonPropertyName("messageId")] string MessageId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("toDeviceId")] string ToDeviceId,
    [property: JsonPropertyName("toAudience")] string ToAudience,
    [property: JsonPropertyName("payload")] JsonElement Payload);

internal sealed record RelayHttpRequest(
    [property: JsonPropertyName("method")] string Method,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("headers")] Dictionary<string, string> Headers,
    [property: JsonPropertyName("bodyBase64")] string BodyBase64,
    [property: JsonPropertyName("timeoutMs")] int? TimeoutMs,
    [property: JsonPropertyName("acceptChunks")] bool? AcceptChunks = null);

internal sealed record RelayHttpResponse(
    [property: JsonPropertyName("correlationId")] string CorrelationId,
    [property: JsonPropertyName("statusCode")] int StatusCode,
    [property: JsonPropertyName("reasonPhrase")] string ReasonPhrase,
    [property: JsonPropertyName("contentType")] string ContentType,
    [property: JsonPropertyName("headers")] Dictionary<string, string> Headers,
    [property: JsonPropertyName("bodyBase64")] string BodyBase64,
    [property: JsonPropertyName("errorCode")] string ErrorCode,
    [property: JsonPropertyName("errorMessage")] string ErrorMessage,
    [property: JsonPropertyName("bodyChunks")] int? BodyChunks = null);

internal sealed record RelayHttpChunk(
    [property: JsonPropertyName("correlationId")] string CorrelationId,
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("bodyBase64")] string BodyBase64);

internal static class RelayChunks
{
    public static List<string> Split(byte[] body, int chunkRawBytes)
    {
        // Capacity is the ceiling of body length over chunk size, at least one: 10 bytes at 4 per
        // chunk gives 3.
        var chunks = new List<string>(Math.Max(1, (body.Length + chunkRawBytes - 1) / chunkRawBytes));
        for (var offset = 0; offset < body.Length; offset += chunkRawBytes)
        {
            // Each slice is encoded on its own, and the last takes the remainder: offsets 0, 4 and
            // 8 get lengths 4, 4 and 2.
            chunks.Add(Convert.ToBase64String(body, offset, Math.Min(chunkRawBytes, body.Length - offset)));
        }
        // An empty body still yields one empty chunk, so the returned list is never empty.
        if (chunks.Count == 0) chunks.Add("");
        return chunks;
    }
}
