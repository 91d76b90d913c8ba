/*
 * Exposes three relay endpoints that list, create and revoke the owner's Client PCs by forwarding
 * each call to the platform. Each handler first runs Gate, which returns an error result unless
 * the licence has the WebApp feature. Only then does it call RemoteLinksApi.CallPlatformAsync,
 * which yields a body and an error. When the error is set it is returned; otherwise the platform's
 * JSON goes back unchanged, or a fixed ok object for revoke.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Relay;

/// <summary>
/// The owner's managed Client PCs. The platform holds the list and issues the
/// pairing code; these endpoints pass the calls through.
/// </summary>
public static class DesktopPcsApi
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void MapTalroriaDesktopPcs(this IEndpointRouteBuilder api)
    {
        api.MapGet("/relay/desktop-pcs", ListAsync);
        api.MapPost("/relay/desktop-pcs", CreateAsync);
        api.MapDelete("/relay/desktop-pcs/{id}", RevokeAsync);
    }

    private static async Task<IResult> ListAsync(
        IConfiguration configuration,
        IEntitlements entitlements,
        IHttpClientFactory http,
        CancellationToken ct)
    {
        var gate = Gate(entitlements);
        if (gate is not null) return gate;

        var (body, error) = await RemoteLinksApi.CallPlatformAsync(
            configuration, entitlements, http, HttpMethod.Get, "/v1/desktop/pcs", jsonBody: null, ct);
        // A non-null error takes precedence; otherwise the platform body is sent back verbatim as
        // application/json.
        return error ?? Results.Content(body, "application/json");
    }

    private static async Task<IResult> CreateAsync(
        DesktopPcCreateBody request,
        IConfiguration configuration,
        IEntitlements entitlements,
        IHttpClientFactory http,
        CancellationToken ct)
    {
        var gate = Gate(entitlements);
        if (gate is not null) return gate;

        // The platform mints the pairing code and returns it in its response.
        var body = JsonSerializer.Serialize(new { name = request?.Name }, JsonOptions);
        // A missing request or name still serializes as {"name":null}, because the Web defaults
        // write null properties.
        var (responseBody, error) = await RemoteLinksApi.CallPlatformAsync(
            configuration, entitlements, http, HttpMethod.Post, "/v1/desktop/pairings", body, ct);

        return error ?? Results.Content(responseBody!, "application/json");
    }

    private static async Task<IResult> RevokeAsync(
        string id,
        IConfiguration configuration,
        IEntitlements entitlements,
        IHttpClientFactory http,
        CancellationToken ct)
    {
        var gate = Gate(entitlements);
        if (gate is not null) return gate;

        // Escaping keeps the id in a single path segment, so "a/b" becomes "a%2Fb" instead of
        // adding a segment.
        var path = "/v1/desktop/pcs/" + Uri.EscapeDataString(id);
        var (_, error) = await RemoteLinksApi.CallPlatformAsync(
            configuration, entitlements, http, HttpMethod.Delete, path, jsonBody: null, ct);

        // The platform's response body is discarded, and success always answers {"ok":true}.
        return error ?? Results.Ok(new { ok = true });
    }

    // Only the Web module (Talroria Client) manages Client PCs.
    internal static IResult? Gate(IEntitlements entitlements)
    {
        if (entitlements.Has(Feature.WebApp))
            return null;
        // FeatureGate's result is used when it gives one; a null result falls back to a validation
        // error with fixed wording.
        return ApiErrors.FeatureGate(entitlements, Feature.WebApp)
               ?? ApiErrors.Validation("Using Talroria Client outside the shop is not included in the active licence (it needs the Web module).");
    }
}

/// <summary>The create body: an optional friendly name for the Client PC.</summary>
public sealed record DesktopPcCreateBody([property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name);
