using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talroria.Edge.Relay;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Client for the hosted licensing service: asks whether an activation is still the current one and
/// sends heartbeats. The activation's secret, when known, goes along as <see cref="SecretHeader"/>.
///
/// This never lets an <see cref="HttpClient"/> transport error out as itself: every transport failure
/// (DNS, refused connection, timeout, TLS) is caught and turned into <see cref="PlatformCallKind.Offline"/>.
/// </summary>
public sealed class PlatformLicenceClient
{
    public const string SecretHeader = "X-Activation-Secret";

    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(20);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _http;
    private readonly IConfiguration _configuration;

    public PlatformLicenceClient(IHttpClientFactory http, IConfiguration configuration)
    {
        _http = http;
        _configuration = configuration;
    }

    /// <summary>The hosted service's base URL.</summary>
    public Uri BaseUrl => EdgeRelayOptions.FromConfiguration(_configuration).PlatformApiBaseUrl;

    /// <summary>POST /v1/licence/current - may this activation work, and with which licence payload.</summary>
    /// <param name="body">The request body, sent as JSON.</param>
    /// <param name="activationSecret">Sent as <see cref="SecretHeader"/>, unless empty.</param>
    public async Task<PlatformCurrentResult> CurrentAsync(object body, string? activationSecret, CancellationToken ct)
    {
        var (status, code, raw, kind) = await PostAsync("/v1/licence/current", body, activationSecret, ct);
        if (kind != PlatformCallKind.Ok)
        {
            var terminal = kind switch
            {
                PlatformCallKind.Revoked => "REVOKED",
                PlatformCallKind.Released => "RELEASED",
                _ => "",
            };
            // Non-OK outcomes carry no revision or licence payload; only revoked and released get
            // a terminal status, everything else an empty one. The message prefers the problem
            // detail, then the HTTP status, and for a transport failure it is the exception type
            // name.
            return new PlatformCurrentResult(kind, terminal, 0, null, code, ProblemMessage(raw) ?? (status is { } c ? $"HTTP {(int)c}" : raw));
        }
        try
        {
            if (JsonNode.Parse(raw) is not JsonObject json)
            {
                // A body that parses but is not a JSON object is treated as offline rather than
                // rejected, so a garbled answer never ends the activation.
                return new PlatformCurrentResult(PlatformCallKind.Offline, "", 0, null, null, "unreadable answer");
            }
            // A missing status counts as ACTIVE; the value is trimmed and upper-cased so callers
            // can compare against fixed upper-case names.
            var state = (Str(json, "status") ?? "ACTIVE").Trim().ToUpperInvariant();
            // A revision that is missing or not an integer becomes 0.
            long revision = json["revision"] is JsonValue rv && rv.TryGetValue<long>(out var rev) ? rev : 0;
            var zlic = Str(json, "zlic");
            return new PlatformCurrentResult(PlatformCallKind.Ok, state, revision, zlic is { Length: > 0 } ? zlic : null, null, Str(json, "message"));
        }
        catch (JsonException)
        {
            return new PlatformCurrentResult(PlatformCallKind.Offline, "", 0, null, null, "unreadable answer");
        }
    }

    /// <summary>POST /v1/licence/heartbeat - "still running".</summary>
    /// <param name="body">The request body, sent as JSON.</param>
    public async Task<PlatformCallKind> HeartbeatAsync(object body, string? activationSecret, CancellationToken ct)
        => (await PostAsync("/v1/licence/heartbeat", body, activationSecret, ct)).Kind;

    /// <summary>Fetches <c>signingPublicKey</c> from the public operations endpoint (GET /healthz).</summary>
    public async Task<string?> SigningKeyAsync(CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(CallTimeout);
            // This GET goes out without the activation secret, and any failure (non-success
            // status, transport, timeout, bad JSON) just yields null.
            using var res = await _http.CreateClient().GetAsync(new Uri(BaseUrl, "/healthz"), cts.Token);
            if (!res.IsSuccessStatusCode)
            {
                return null;
            }
            var raw = await res.Content.ReadAsStringAsync(cts.Token);
            return JsonNode.Parse(raw) is JsonObject obj ? Str(obj, "signingPublicKey") : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the raw body so callers can pull the problem detail out of it; Status and Code are
    /// null when the request never got an answer.
    /// </summary>
    private async Task<(HttpStatusCode? Status, string? Code, string Raw, PlatformCallKind Kind)> PostAsync(string path, object body, string? activationSecret, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(CallTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUrl, path))
            {
                Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json"),
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (!string.IsNullOrWhiteSpace(activationSecret))
            {
                request.Headers.TryAddWithoutValidation(SecretHeader, activationSecret);
            }
            using var res = await _http.CreateClient().SendAsync(request, cts.Token);
            // The body is read before the status check so that error answers can be mined for
            // their problem code.
            var raw = await res.Content.ReadAsStringAsync(cts.Token);
            if (res.IsSuccessStatusCode)
            {
                return (res.StatusCode, null, raw, PlatformCallKind.Ok);
            }
            var code = ProblemCode(raw);
            // Only 403 with LICENCE_REVOKED and 404 with ACTIVATION_NOT_FOUND are terminal; a 404
            // without that code is taken to be a routing issue and counts as offline.
            var kind = (int)res.StatusCode switch
            {
                401 => PlatformCallKind.AuthRejected,
                402 => PlatformCallKind.Rejected,
                403 => code == "LICENCE_REVOKED" ? PlatformCallKind.Revoked : PlatformCallKind.Rejected,
                404 => code == "ACTIVATION_NOT_FOUND" ? PlatformCallKind.Released : PlatformCallKind.Offline,
                429 => PlatformCallKind.Offline,    // busy - treat as a transient hiccup
                >= 500 => PlatformCallKind.Offline, // public server down: kept operating
                _ => PlatformCallKind.Rejected,     // anything else - as a rejection
            };
            return (res.StatusCode, code, raw, kind);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Cancellation by the caller propagates; only a cancellation coming from our own
            // CallTimeout is turned into Offline.
            if (ct.IsCancellationRequested)
            {
                throw;
            }
            // A per-call timeout (we cancel linked tokens on CallTimeout) is just as transient as a refused
            // connection or a DNS failure.
            return (null, null, e.GetType().Name, PlatformCallKind.Offline);
        }
    }

    private static string? Str(JsonObject root, string name)
        => root[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static string? ProblemCode(string body)
    {
        try
        {
            // Problem answers may carry the code in "code" or only in "title"; "code" wins when
            // both are present.
            return JsonNode.Parse(body) is JsonObject obj ? Str(obj, "code") ?? Str(obj, "title") : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ProblemMessage(string body)
    {
        try
        {
            return JsonNode.Parse(body) is JsonObject obj ? Str(obj, "detail") ?? Str(obj, "message") : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
