using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talroria.Edge.Api;

/// <summary>
/// Executes an IResult IN-PROCESS (no HTTP server round-trip) and captures the status code
/// and the JSON body. This is how the self-test reads the response of its own sygma-path
/// routes — bodies like `Results.Json(svc.GetAllAreas(...))` that can't be reflected.
/// </summary>
internal static class ResultCapture
{
    // A minimal service provider with the generic framework machinery result executors
    // resolve internally (JsonResultExecutor needs an ILoggerFactory).
    private static readonly IServiceProvider Services =
        new Microsoft.Extensions.DependencyInjection.ServiceCollection()
            .AddLogging()
            .AddOptions()
            .BuildServiceProvider();

    /// <summary>
    /// Writes the result into a disposable in-memory Response body via the real executor
    /// (JsonResultExecutor for Results.Json — so serializer options AND the handler's
    /// JsonSerializerContext are preserve exactly as the HTTP pipeline would produce them),
    /// then reads it back as a JsonNode. Body is null if the result wasn't JSON.
    /// </summary>
    public static async Task<(int Status, JsonNode? Body)> RunAsync(IResult result, CancellationToken ct)
    {
        // The context is built per call, so no response state is shared between runs;
        // RequestServices must be set for the executor to resolve its logger.
        var http = new DefaultHttpContext { RequestServices = Services };
        // Passing the token through lets a cancelled self-test stop the executor while it writes.
        http.RequestAborted = ct;
        var ms = new MemoryStream();
        try
        {
            // Swapping the body before ExecuteAsync is what routes the output into memory instead
            // of a network stream.
            http.Response.Body = ms;
            await result.ExecuteAsync(http);
            // Rewind before parsing, otherwise the reader starts at the end and sees no bytes.
            ms.Position = 0;
            JsonNode? body = null;
            // An empty body or a non-JSON body both yield a null Body, while the status code is
            // still returned.
            try { if (ms.Length > 0) body = JsonNode.Parse(ms); }
            catch (JsonException) { /* not JSON */ }
            return (http.Response.StatusCode, body);
        }
        finally
        {
            // Always release the MemoryStream. A thrown result/test must not leak the in-memory
            // Response body. (DefaultHttpContext has no Dispose, but the stream does.)
            await ms.DisposeAsync();
        }
    }
}
