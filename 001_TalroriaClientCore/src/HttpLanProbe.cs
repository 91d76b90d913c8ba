using System.Net.Http.Json;
using System.Text.Json;

namespace Talroria.ClientCore;

/// <summary>The production probe: GET /healthz with a short timeout and check
/// the answer really says ok (a wrong program on the port answers something else).</summary>
public sealed class HttpLanProbe : ILanProbe
{
    private readonly HttpClient _http;

    public HttpLanProbe(HttpClient? http = null, TimeSpan? timeout = null)
    {
        // A caller-supplied client keeps its own timeout; the 3-second default applies only to a
        // client made here.
        _http = http ?? new HttpClient();
        if (http is null)
        {
            _http.Timeout = timeout ?? TimeSpan.FromSeconds(3);
        }
    }

    public async Task<bool> IsReachableAsync(string baseUrl, CancellationToken ct)
    {
        try
        {
            using var response = await _http.GetAsync(baseUrl.TrimEnd('/') + "/healthz", ct);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var body = await response.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // Only {"ok": true} counts; "ok": "true", 1 or a non-object body all mean unreachable.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ok", out var ok)
                && ok.ValueKind == JsonValueKind.True;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation from the caller propagates; one caused by the client timeout falls to
            // the catch below and reads as unreachable.
            throw;
        }
        catch
        {
            // Timeouts, refused connections, DNS failures: all "not here".
            return false;
        }
    }
}
