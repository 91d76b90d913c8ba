/*
 * Maps three browser-facing endpoints that list, create and revoke remote links by forwarding each
 * call to the platform API. Every handler runs Gate first, so an unlicensed feature is refused
 * before any network traffic. CallPlatformAsync then resolves this installation's identity,
 * exchanges it for a platform bearer token at /v1/relay/token, and sends the real request with
 * that token. Success passes the platform's JSON straight back, or a fixed ok object for revoke.
 * Every failure becomes a validation result carrying either the platform's own detail sentence or
 * a fixed message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Configuration;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Relay;

/// <summary>
/// Edge→platform relay for browser sessions on this installation, so the
/// licence token (and host identity) never reach the browser. One endpoint
/// family: <c>/relay/remote-links</c>.
///
/// Why a relay rather than letting the browser call the platform directly: the
/// platform licence token carries the host id + device fingerprint, so handing
/// it to the browser would let a visitor impersonate this installation. Here
/// the edge obtains a platform token for itself and forwards the call.
/// </summary>
public static class RemoteLinksApi
{
    /// <summary>
    /// Web defaults mean camelCase property names on write and case-insensitive matching on read,
    /// for the token DTOs and the create payload alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void MapTalroriaRemoteLinks(this IEndpointRouteBuilder api)
    {
        api.MapGet("/relay/remote-links",   ListAsync);
        api.MapPost("/relay/remote-links",  CreateAsync);
        api.MapDelete("/relay/remote-links/{id}", RevokeAsync);
    }

    private static async Task<IResult> ListAsync(
        IConfiguration configuration,
        IEntitlements entitlements,
        IHttpClientFactory http,
        CancellationToken ct)
    {
        // Gate yields null when the feature is licensed; any non-null result ends the request
        // here.
        if (Gate(entitlements) is { } gated) return gated;
        var (body, error) = await CallPlatformAsync(configuration, entitlements, http,
            HttpMethod.Get, "/v1/remote/links", null, ct);
        // The platform body is relayed unparsed; when error is non-null the body is null, so
        // exactly one of the two is used.
        return error ?? Results.Content(body, "application/json");
    }

    private static async Task<IResult> CreateAsync(
        RemoteLinkCreateBody body,
        IConfiguration configuration,
        IEntitlements entitlements,
        IHttpClientFactory http,
        CancellationToken ct)
    {
        if (Gate(entitlements) is { } gated) return gated;
        // Only label and expiresInDays are forwarded, and Web defaults keep nulls, so an omitted
        // field is sent as JSON null.
        var payload = JsonSerializer.Serialize(new { label = body.Label, expiresInDays = body.ExpiresInDays }, JsonOptions);
        var (raw, error) = await CallPlatformAsync(configuration, entitlements, http,
            HttpMethod.Post, "/v1/remote/links", payload, ct);
        return error ?? Results.Content(raw, "application/json");
    }

    private static async Task<IResult> RevokeAsync(
        string id,
        IConfiguration configuration,
        IEntitlements entitlements,
        IHttpClientFactory http,
        CancellationToken ct)
    {
        if (Gate(entitlements) is { } gated) return gated;
        // Escaping keeps the id inside one path segment, so a slash or question mark in it cannot
        // alter the target route.
        var (_, error) = await CallPlatformAsync(configuration, entitlements, http,
            HttpMethod.Delete, "/v1/remote/links/" + Uri.EscapeDataString(id), null, ct);
        // The platform's response body is dropped; the browser always gets the same ok object on
        // success.
        return error ?? Results.Ok(new { ok = true });
    }

    /// <summary>
    /// When FeatureGate returns null, the generic licence message is used instead.
    /// </summary>
    private static IResult? Gate(IEntitlements entitlements) =>
        entitlements.Has(Feature.TalroriaRemote) ? null : ApiErrors.FeatureGate(entitlements, Feature.TalroriaRemote)
            ?? ApiErrors.Validation("Browser access is not included in the active licence.");

    /// <summary>
    /// Forwards one request to the platform with an edge-minted platform token.
    /// Returns the raw response body on success, or a
    /// friendly <see cref="IResult"/> on failure.
    /// </summary>
    internal static async Task<(string? Body, IResult? Error)> CallPlatformAsync(
        IConfiguration configuration,
        IEntitlements entitlements,
        IHttpClientFactory httpFactory,
        HttpMethod method,
        string path,
        string? jsonBody,
        CancellationToken ct)
    {
        var options = EdgeRelayOptions.FromConfiguration(configuration);
        // Identity resolution can fail with its own explanation, which is returned before any HTTP
        // call is made.
        if (!EdgeRelayIdentityResolver.TryResolve(configuration, entitlements, options, out var identity, out var blocker))
            return (null, ApiErrors.Validation(blocker + " Activate this installation with a valid licence first."));

        var http = httpFactory.CreateClient();
        // HttpClient.Timeout applies per request, so the token call and the forwarded call each
        // get up to 20 seconds.
        http.Timeout = TimeSpan.FromSeconds(20);

        try
        {
            // 1) Platform token for this edge.
            var tokenBody = JsonSerializer.Serialize(new RelayTokenRequestDto(
                identity.LicenceId, identity.ActivationId, identity.DeviceFingerprint, "edge",
                EdgeRelayCredentialStore.TryLoad(identity.LicenceId, identity.ActivationId)), JsonOptions);
            using var tokenContent = new StringContent(tokenBody, Encoding.UTF8, "application/json");
            // The leading slash resolves against the host root, discarding any path on the
            // configured base URL; the forwarded path behaves the same.
            using var tokenResponse = await http.PostAsync(new Uri(options.PlatformApiBaseUrl, "/v1/relay/token"), tokenContent, ct);
            var tokenRaw = await tokenResponse.Content.ReadAsStringAsync(ct);
            // The platform's detail text is preferred, and the status code is shown only when none
            // can be read.
            if (!tokenResponse.IsSuccessStatusCode)
                return (null, ApiErrors.Validation(ReadProblem(tokenRaw) ?? $"The licensing service declined the request ({(int)tokenResponse.StatusCode}). Check the licence is active."));
            // A body of JSON null deserializes to null and is reported as an empty token.
            var token = JsonSerializer.Deserialize<RelayTokenResponseDto>(tokenRaw, JsonOptions);
            if (token is null)
                return (null, ApiErrors.Validation("The licensing service returned an empty token."));

            // 2) The actual call, with the token in-process.
            using var request = new HttpRequestMessage(method, new Uri(options.PlatformApiBaseUrl, path));
            // The token is set only on this message, so the shared client and the token request
            // carry no bearer header.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
            // GET and DELETE pass a null body, so those requests carry no content.
            if (jsonBody is not null)
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            using var response = await http.SendAsync(request, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                return (null, ApiErrors.Validation(ReadProblem(raw) ?? $"The licensing service could not complete that ({(int)response.StatusCode})."));

            return (raw, null);
        }
        catch (HttpRequestException)
        {
            // Connection and DNS failures surface as HttpRequestException.
            return (null, ApiErrors.Validation("Talroria's licensing service cannot be reached right now. Check this PC's internet connection."));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter separates an HttpClient timeout from caller cancellation; a genuinely
            // cancelled request still propagates.
            return (null, ApiErrors.Validation("Talroria's licensing service did not answer in time. Try again in a moment."));
        }
    }

    /// <summary>ProblemDetails → the platform's own `detail` sentence, which
    /// is already written for end users.</summary>
    private static string? ReadProblem(string body)
    {
        try
        {
            // An empty or non-JSON body throws JsonException and yields null, so callers fall back
            // to their status-code message.
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Bound from the POST body; both fields are nullable, so missing properties arrive as null and are
/// forwarded as such.
/// </summary>
public sealed record RemoteLinkCreateBody(
    [property: JsonPropertyName("label")] string? Label,
    [property: JsonPropertyName("expiresInDays")] int? ExpiresInDays);
