/*
 * Probes a health URL and turns the outcome into a HealthProbeResult. A non-success status fails
 * with its code. A success status passes only when the JSON body's root carries ok set to true.
 * Any exception, including a timeout or cancellation, fails with no status code and the
 * exception's message.
 */
using System.Net.Security;

namespace Talroria.Edge.Update;

/// <summary>
/// Checks a real URL. A 200 alone is not enough — the body must carry <c>"ok":true</c>.
/// </summary>
public sealed class HttpHealthProbe : IHealthProbe
{
    private readonly ILogger<HttpHealthProbe> _log;
    private readonly HttpClient _client;

    public HttpHealthProbe(ILogger<HttpHealthProbe> log)
    {
        _log = log;

        // Loopback, self-signed: certificate errors are tolerated only for loopback hosts.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (message, _, _, errors) =>
                errors == SslPolicyErrors.None || message.RequestUri is { IsLoopback: true }
        };

        // One client serves every call on this instance. The 10-second timeout bounds each
        // GetAsync, and exceeding it throws into the catch in CheckAsync.
        _client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<HealthProbeResult> CheckAsync(string healthUrl, CancellationToken ct)
    {
        try
        {
            using var resp = await _client.GetAsync(healthUrl, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
                return new HealthProbeResult(false, (int)resp.StatusCode, $"HTTP {(int)resp.StatusCode}");

            var okBody = BodySaysOk(body);
            return new HealthProbeResult(okBody, (int)resp.StatusCode,
                okBody ? "ok" : "healthz did not report ok:true");
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Health probe to {Url} failed", healthUrl);
            // The status is null here, so callers can tell a transport failure from an HTTP error
            // status.
            return new HealthProbeResult(false, null, ex.Message);
        }
    }

    private static bool BodySaysOk(string body)
    {
        try
        {
            // Unparseable text fails. A root that is not an object makes TryGetProperty throw,
            // which also fails. An ok value of any kind other than JSON true, such as "true" or 1,
            // yields false.
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("ok", out var ok)
                && ok.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }
}
