/*
 * Sends the platform's two calls, pairing-code redeem and session creation, as JSON POSTs and
 * turns every outcome into either a deserialized result or a PlatformApiException. Both public
 * methods build a request and pass it to one shared sender. That sender maps transport failures to
 * a transient NO_CONNECTION error and unreadable success bodies to BAD_RESPONSE, and for error
 * statuses it prefers the problem body's own code and detail. Only the session call carries the
 * stored credential, as a bearer token.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Talroria.ClientCore;

/// <summary>
/// <see cref="IDesktopPlatformApi"/> over the platform's public HTTP API: the code redeem and the
/// session mint. Problem bodies are parsed defensively and turned into <see
/// cref="PlatformApiException"/> so the pairing screen can show the platform's own wording.
/// </summary>
public sealed class HttpDesktopPlatformApi : IDesktopPlatformApi
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public HttpDesktopPlatformApi(HttpClient? http = null)
    {
        _http = http ?? new HttpClient();
        // Only a client created here gets the 15-second timeout; a caller-supplied client keeps
        // its own settings.
        if (http is null) _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public async Task<PairedPc> RedeemAsync(string platformUrl, string code, string deviceKey, string deviceName, string appVersion, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Combine(platformUrl, "/v1/desktop/pairings/redeem"))
        {
            Content = JsonContent.Create(new RedeemBody(code, deviceKey, deviceName, appVersion), options: Json),
        };
        return await SendAsync<PairedPc>(request, ct);
    }

    public async Task<RemoteSession> CreateSessionAsync(DesktopRemoteState state, string next, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Combine(state.PlatformUrl, "/v1/desktop/session"))
        {
            Content = JsonContent.Create(new SessionBody(next), options: Json),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", state.Credential);
        return await SendAsync<RemoteSession>(request, ct);
    }

    private static string Combine(string baseUrl, string path) => baseUrl.TrimEnd('/') + path;

    private async Task<T> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancellation the caller asked for is rethrown as is; an HttpClient timeout also
            // surfaces as a cancellation exception, but with the caller's token not cancelled it
            // falls through to the next handler and becomes NO_CONNECTION.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // DNS, refused connection, proxy/cert failure or timeout: reported as a transient
            // connection problem instead of crashing.
            throw new PlatformApiException(0, "NO_CONNECTION",
                "Talroria could not be reached. Check this PC's internet connection and try again.", transient: true);
        }

        using (response)
        {
            // The body is read before the status check because both the success parse and the
            // problem parse need it.
            var body = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var parsed = JsonSerializer.Deserialize<T>(body, Json);
                    // A body of JSON null deserializes to null and, like a JsonException, ends in
                    // the transient BAD_RESPONSE error.
                    if (parsed is not null) return parsed;
                }
                catch (JsonException) { }
                throw new PlatformApiException((int)response.StatusCode, "BAD_RESPONSE",
                    "The Talroria service sent an answer this app cannot read.", transient: true);
            }

            var (code, detail) = ReadProblem(body);
            // 5xx and 408 count as transient; e.g. a 404 with no problem code gives code
            // "HTTP_404", the "refused" message and transient false.
            var busy = (int)response.StatusCode >= 500 || response.StatusCode == System.Net.HttpStatusCode.RequestTimeout;
            throw new PlatformApiException((int)response.StatusCode, code ?? $"HTTP_{(int)response.StatusCode}",
                detail ?? (busy ? "The Talroria service is not answering properly right now. Try again in a minute."
                                : "The Talroria service refused the request."), busy);
        }
    }

    /// <summary>Problem bodies carry <c>code</c>/<c>title</c> and <c>detail</c>/<c>message</c>; tolerate either shape.</summary>
    private static (string? Code, string? Detail) ReadProblem(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            string? Pick(string name) =>
                doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty(name, out var element) &&
                element.ValueKind == JsonValueKind.String
                    ? element.GetString()
                    : null;
            // "code" wins over "title" and "detail" over "message"; non-string values and a
            // non-object root all yield null.
            return (Pick("code") ?? Pick("title"), Pick("detail") ?? Pick("message"));
        }
        catch (JsonException)
        {
            // Non-JSON bodies, including an empty one, fall back to the generic code and message.
            return (null, null);
        }
    }

    private sealed record RedeemBody(string Code, string DeviceKey, string DeviceName, string AppVersion);

    private sealed record SessionBody(string Next);
}
