using System.Text.Json.Serialization;

namespace Talroria.Edge.Relay;

// Chunked response back to the portal: the sidecar slices one logical response
// and the chunks are carried in order.
internal sealed record RelayHttpChunk(
    [property: JsonPropertyName("correlationId")] string CorrelationId,
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("bodyBase64")] string BodyBase64);

/// <summary>
/// chunkRawBytes must be positive: zero divides by zero and a negative value never advances the
/// loop.
/// </summary>
internal static class RelayChunks
{
    public static List<string> Split(byte[] body, int chunkRawBytes)
    {
        // Always at least one part: an empty body still yields one empty chunk.
        var parts = new List<string>(Math.Max(1, (body.Length + chunkRawBytes - 1) / chunkRawBytes));
        for (var offset = 0; offset < body.Length; offset += chunkRawBytes)
        {
            // For example, 10 bytes in chunks of 4 gives parts of 4, 4 and 2 bytes, each
            // base64-encoded separately.
            var count = Math.Min(chunkRawBytes, body.Length - offset);
            parts.Add(Convert.ToBase64String(body, offset, count));
        }
        // An empty body skips the loop, so one empty chunk is added to keep at least one chunk per
        // response.
        if (parts.Count == 0) parts.Add("");
        return parts;
    }
}
