using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace Talroria.Edge.Relay;

/// <summary>
/// Proof that a request reached the edge through the relay, not directly.
/// <para>
/// The header carries a secret the edge created, generated in memory at startup
/// and never persisted, so a restart rotates it.
/// </para>
/// </summary>
public static class RelayCaller
{
    /// <summary>Carries the edge's secret on requests the relay forwards.</summary>
    public const string AuthHeader = "X-Talroria-Relay-Auth";

    /// <summary>The original client's IP, as forwarded by the relay.</summary>
    public const string ClientIpHeader = "X-Talroria-Client-Ip";

    /// <summary>Set on requests the relay carried.</summary>
    public const string ViaRelayItem = "talroria.via-relay";

    /// <summary>
    /// The edge's own secret. Freshly random per process and never written anywhere.
    /// </summary>
    internal static string Secret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Constant-time comparison against the secret.</summary>
    internal static bool IsTrusted(string? presented)
    {
        // Null or empty never matches, so a request without the header is never treated as
        // relayed.
        if (string.IsNullOrEmpty(presented)) return false;
        var a = Encoding.ASCII.GetBytes(presented);
        var b = Encoding.ASCII.GetBytes(Secret);
        // Both sides are hex, so ASCII bytes keep the lengths comparable. The length check is
        // needed because FixedTimeEquals returns false on different lengths, and comparing lengths
        // first only reveals the length.
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    /// <summary>
    /// True for a request that reached this edge through the relay.
    /// </summary>
    public static bool IsViaRelay(HttpContext context) => context.Items.ContainsKey(ViaRelayItem);
}

/// <summary>
/// Marks a request as arriving through the relay, and ONLY when it presents the secret.
/// <para>
/// Both headers are read and then stripped, whatever the caller claims. When the
/// secret matches, the request is marked and the forwarded
/// <see cref="RelayCaller.ClientIpHeader"/> becomes the remote IP.
/// </para>
/// </summary>
public sealed class RelayCallerMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context)
    {
        var headers = context.Request.Headers;
        var presented = headers[RelayCaller.AuthHeader].ToString();
        var ip = headers[RelayCaller.ClientIpHeader].ToString();

        // Stripped in every case, so later code never sees a forwarded IP or the secret, whether
        // or not the secret matched.
        headers.Remove(RelayCaller.AuthHeader);
        headers.Remove(RelayCaller.ClientIpHeader);

        if (RelayCaller.IsTrusted(presented))
        {
            context.Items[RelayCaller.ViaRelayItem] = true;
            // An IP that fails to parse leaves the socket address in place while the request stays
            // marked as relayed.
            if (System.Net.IPAddress.TryParse(ip, out var remote))
                context.Connection.RemoteIpAddress = remote;
        }

        // The request always continues; the middleware only marks it and never rejects it.
        return next(context);
    }
}
