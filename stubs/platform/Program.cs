// STAND-IN, not the real service: a small in-memory replacement for the Talroria platform API
// (Talroria:Relay:PlatformApiBaseUrl for the Edge, TALRORIA_PLATFORM_URL for the desktop shell),
// which is a hosted server that cannot be had on this machine. It keeps only what it is told
// while it runs (nothing is written to disk) and serves the routes the Edge's Relay/Licensing code
// and ClientCore's HttpDesktopPlatformApi call:
//   GET  /healthz                            operations check; publishes NO licence signing key
//   POST /v1/licence/activate|current|heartbeat  always refused (403): this stand-in issues no licences
//   POST /v1/relay/token                     always refused (403): with no licence activated, it knows no licence identity
//   GET/POST /v1/remote/links, DELETE /v1/remote/links/{id}          (relay token)
//   GET /v1/desktop/pcs, POST /v1/desktop/pairings, DELETE /v1/desktop/pcs/{id}  (relay token)
//   POST /v1/desktop/pairings/redeem         one-use pairing code -> PC credential
//   POST /v1/desktop/session                 PC credential (Bearer) -> short-lived session URL
// Start: dotnet run --project stubs/platform -- --urls http://127.0.0.1:5180
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace Talroria.PlatformStub;

public sealed class PlatformStubProgram
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var store = new PlatformStore(
            app.Configuration["Stub:ShopName"] ?? "Talroria shop",
            TimeSpan.FromMinutes(app.Configuration.GetValue("Stub:PairingCodeMinutes", 15)));
        Map(app, store);
        app.Run();
    }

    internal static void Map(WebApplication app, PlatformStore store)
    {
        app.MapGet("/healthz", () => Results.Ok(new { ok = true, service = "platform-stand-in" }));

        // Licence routes: always refused.
        foreach (var path in new[] { "/v1/licence/activate", "/v1/licence/current", "/v1/licence/heartbeat" })
        {
            app.MapPost(path, () => Problem(403, "LICENCE_REFUSED",
                "This stand-in platform issues and confirms no licences; activation is refused."));
        }

        // Relay token: refused too, since no licence this stand-in knows was ever activated.
        app.MapPost("/v1/relay/token", () => Problem(403, "LICENCE_REFUSED",
            "This stand-in platform activates no licence, so it knows no licence identity to issue a relay token for."));

        app.MapGet("/v1/remote/links", (HttpRequest r) =>
            WithShop(r, store, shop => Results.Ok(store.Links.Values.Where(l => l.Shop == shop)
                .Select(l => new { l.Id, l.Label, l.Url, l.ExpiresAt }))));
        app.MapPost("/v1/remote/links", (RemoteLinkBody body, HttpRequest r) => WithShop(r, store, shop =>
        {
            var id = NewId();
            var link = new RemoteLink(id, shop, body?.Label, BaseUrl(r) + "/r/" + id,
                DateTimeOffset.UtcNow.AddDays(Math.Clamp(body?.ExpiresInDays ?? 7, 1, 365)));
            store.Links[id] = link;
            return Results.Ok(new { link.Id, link.Label, link.Url, link.ExpiresAt });
        }));
        app.MapDelete("/v1/remote/links/{id}", (string id, HttpRequest r) => WithShop(r, store, shop =>
            store.Links.TryGetValue(id, out var l) && l.Shop == shop && store.Links.TryRemove(id, out _)
                ? Results.NoContent()
                : Problem(404, "REMOTE_LINK_NOT_FOUND", "No such link.")));

        app.MapGet("/v1/desktop/pcs", (HttpRequest r) =>
            WithShop(r, store, shop => Results.Ok(store.Pcs.Values.Where(p => p.Shop == shop)
                .Select(p => new { id = p.Id, name = p.Name, deviceName = p.DeviceName, appVersion = p.AppVersion, pairedAt = p.PairedAt }))));
        app.MapPost("/v1/desktop/pairings", (PairingCreateBody body, HttpRequest r) => WithShop(r, store, shop =>
        {
            var pairing = store.NewPairing(shop, body?.Name);
            return Results.Ok(new { code = pairing.Code, name = pairing.Name, expiresAt = pairing.ExpiresAt });
        }));
        app.MapDelete("/v1/desktop/pcs/{id}", (string id, HttpRequest r) => WithShop(r, store, shop =>
            store.Pcs.TryGetValue(id, out var pc) && pc.Shop == shop && store.Pcs.TryRemove(id, out _)
                ? Results.NoContent()
                : Problem(404, "DESKTOP_PC_NOT_FOUND", "No such desktop PC.")));

        app.MapPost("/v1/desktop/pairings/redeem", (RedeemBody body, HttpRequest r) =>
        {
            var pc = store.Redeem(body?.Code, body?.DeviceKey, body?.DeviceName, body?.AppVersion);
            if (pc is null)
                return Problem(400, "DESKTOP_PAIRING_INVALID", "That pairing code is not valid, has expired or was already used.");
            var baseUrl = BaseUrl(r);
            return Results.Ok(new { pcId = pc.Id, credential = pc.Credential, shopName = store.ShopName, platformUrl = baseUrl, remoteUrl = baseUrl + "/r/pc/" + pc.Id });
        });

        app.MapPost("/v1/desktop/session", (SessionBody body, HttpRequest r) =>
        {
            var pc = store.PcByCredential(Bearer(r));
            if (pc is null)
                return Problem(401, "DESKTOP_CREDENTIAL_INVALID", "This PC is not paired with any shop.");
            var next = string.IsNullOrWhiteSpace(body?.Next) || !body.Next.StartsWith('/') ? "/" : body.Next;
            var session = NewId();
            return Results.Ok(new
            {
                openUrl = BaseUrl(r) + "/r/pc/" + pc.Id + "/" + session + "?next=" + Uri.EscapeDataString(next),
                expiresAt = DateTimeOffset.UtcNow.AddMinutes(10),
            });
        });
    }

    private static IResult WithShop(HttpRequest request, PlatformStore store, Func<string, IResult> action)
    {
        var shop = store.ShopByRelayToken(Bearer(request));
        return shop is null ? Problem(401, "RELAY_TOKEN_INVALID", "The relay token is missing or expired.") : action(shop);
    }

    private static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    private static string BaseUrl(HttpRequest request) => request.Scheme + "://" + request.Host.Value;

    private static IResult Problem(int status, string code, string detail) =>
        Results.Json(new { code, detail }, statusCode: status, contentType: "application/problem+json");

    internal static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
}

internal sealed record RemoteLinkBody(string? Label, int? ExpiresInDays);
internal sealed record PairingCreateBody(string? Name);
internal sealed record RedeemBody(string? Code, string? DeviceKey, string? DeviceName, string? AppVersion);
internal sealed record SessionBody(string? Next);
internal sealed record RemoteLink(string Id, string Shop, string? Label, string Url, DateTimeOffset ExpiresAt);
internal sealed record Pairing(string Code, string Shop, string? Name, DateTimeOffset ExpiresAt);
internal sealed record DesktopPc(string Id, string Shop, string? Name, string Credential, string DeviceKey, string? DeviceName, string? AppVersion, DateTimeOffset PairedAt);

/// <summary>Everything the stand-in has been told, in memory only.</summary>
internal sealed class PlatformStore(string shopName, TimeSpan pairingLifetime)
{
    private readonly ConcurrentDictionary<string, (string Shop, DateTimeOffset ExpiresAt)> _relayTokens = new();
    private readonly ConcurrentDictionary<string, Pairing> _pairings = new();
    public ConcurrentDictionary<string, RemoteLink> Links { get; } = new();
    public ConcurrentDictionary<string, DesktopPc> Pcs { get; } = new();
    public string ShopName => shopName;

    public (string Token, DateTimeOffset ExpiresAt) IssueRelayToken(string licenceId)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var expires = DateTimeOffset.UtcNow.AddHours(1);
        _relayTokens[token] = (licenceId, expires);
        return (token, expires);
    }

    public string? ShopByRelayToken(string? token) =>
        token is not null && _relayTokens.TryGetValue(token, out var t) && t.ExpiresAt > DateTimeOffset.UtcNow ? t.Shop : null;

    public Pairing NewPairing(string shop, string? name)
    {
        // XXXXX-XXXXX from an alphabet without look-alike characters, as the pairing page's box expects.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var chars = new char[10];
        for (var i = 0; i < chars.Length; i++) chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
        var code = new string(chars, 0, 5) + "-" + new string(chars, 5, 5);
        var pairing = new Pairing(code, shop, string.IsNullOrWhiteSpace(name) ? null : name.Trim(), DateTimeOffset.UtcNow + pairingLifetime);
        _pairings[code] = pairing;
        return pairing;
    }

    public DesktopPc? Redeem(string? code, string? deviceKey, string? deviceName, string? appVersion)
    {
        var key = (code ?? "").Trim().ToUpperInvariant();
        // One use only: the code is removed whether or not it has expired.
        if (string.IsNullOrWhiteSpace(deviceKey) || !_pairings.TryRemove(key, out var pairing) || pairing.ExpiresAt <= DateTimeOffset.UtcNow)
            return null;
        var pc = new DesktopPc(PlatformStubProgram.NewId(), pairing.Shop, pairing.Name ?? deviceName,
            Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), deviceKey, deviceName, appVersion, DateTimeOffset.UtcNow);
        Pcs[pc.Id] = pc;
        return pc;
    }

    public DesktopPc? PcByCredential(string? credential) =>
        credential is null ? null : Pcs.Values.FirstOrDefault(p => CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(p.Credential), System.Text.Encoding.UTF8.GetBytes(credential)));
}
