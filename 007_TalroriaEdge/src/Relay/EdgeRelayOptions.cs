/*
 * Builds the relay's settings from the "Talroria:Relay" configuration section, turning each raw
 * string into a typed value through small helpers that fall back to a default on missing or
 * unparsable input. Text values are trimmed and blanks become null, lists are split on commas and
 * de-duplicated, and numbers are clamped into fixed ranges. When no local address is configured,
 * it is derived from the host's bind URLs.
 */
using Microsoft.Extensions.Configuration;

namespace Talroria.Edge.Relay;

public sealed record EdgeRelayOptions
{
    /// <summary>
    /// Defaults to false, and FromConfiguration turns it on only for "true" or "1".
    /// </summary>
    public bool Enabled { get; init; }

    /// <summary>Talroria platform API used by the relay.</summary>
    public Uri PlatformApiBaseUrl { get; init; } = new("https://api.talroria.example");

    /// <summary>Local web UI URL on this edge, usually Talroria's Kestrel endpoint.</summary>
    public Uri LocalBaseUrl { get; init; } = new("http://127.0.0.1:8543");

    public string Audience { get; init; } = "edge";
    public string? LicenceId { get; init; }
    public string? ActivationId { get; init; }
    public string? DeviceFingerprint { get; init; }

    public string[] AllowedMethods { get; init; } = ["GET", "POST", "PUT", "PATCH", "DELETE"];

    /// <summary>
    /// Path prefixes allowed to be proxied through the relay. The default allows every path.
    /// </summary>
    public string[] AllowedPathPrefixes { get; init; } = ["/"];

    public int MaxRequestBytes { get; init; } = 512 * 1024;
    public int MaxResponseBytes { get; init; } = 2 * 1024 * 1024;
    public TimeSpan LocalRequestTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan ReconnectMinDelay { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan ReconnectMaxDelay { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Reads the "Talroria:Relay" section; missing keys keep the same defaults as the property
    /// initialisers.
    /// </summary>
    public static EdgeRelayOptions FromConfiguration(IConfiguration configuration)
    {
        var s = configuration.GetSection("Talroria:Relay");
        return new EdgeRelayOptions
        {
            Enabled = ReadBool(s["Enabled"]),
            PlatformApiBaseUrl = ReadUri(s["PlatformApiBaseUrl"], new Uri("https://api.talroria.example")),
            LocalBaseUrl = ReadUri(s["LocalBaseUrl"], GuessLocalBaseUrl(configuration)),
            Audience = Clean(s["Audience"]) ?? "edge",
            LicenceId = Clean(s["LicenceId"]),
            ActivationId = Clean(s["ActivationId"]),
            DeviceFingerprint = Clean(s["DeviceFingerprint"]),
            AllowedMethods = ReadCsv(s["AllowedMethods"], ["GET", "POST", "PUT", "PATCH", "DELETE"])
                .Select(x => x.ToUpperInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToArray(),
            AllowedPathPrefixes = ReadCsv(s["AllowedPathPrefixes"], ["/"])
                .Select(NormalizePrefix)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            MaxRequestBytes = ReadInt(s["MaxRequestBytes"], 512 * 1024, 16 * 1024, 2 * 1024 * 1024),
            MaxResponseBytes = ReadInt(s["MaxResponseBytes"], 2 * 1024 * 1024, 64 * 1024, 10 * 1024 * 1024),
            LocalRequestTimeout = TimeSpan.FromSeconds(ReadInt(s["LocalRequestTimeoutSeconds"], 60, 5, 300)),
            ReconnectMinDelay = TimeSpan.FromSeconds(ReadInt(s["ReconnectMinDelaySeconds"], 5, 1, 60)),
            ReconnectMaxDelay = TimeSpan.FromSeconds(ReadInt(s["ReconnectMaxDelaySeconds"], 120, 5, 600)),
        };
    }

    /// <summary>
    /// Only "true" in any case or exactly "1" count as enabled; null, "yes" or "0" all give false.
    /// </summary>
    private static bool ReadBool(string? value)
        => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "1", StringComparison.Ordinal);

    /// <summary>
    /// Returns null for null, empty or whitespace-only input, so callers can apply defaults with
    /// ??.
    /// </summary>
    private static string? Clean(string? value)
    {
        var x = value?.Trim();
        return string.IsNullOrWhiteSpace(x) ? null : x;
    }

    private static Uri ReadUri(string? value, Uri fallback)
        => Uri.TryCreate(Clean(value), UriKind.Absolute, out var uri) ? uri : fallback;

    private static string[] ReadCsv(string? value, string[] fallback)
        => string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Missing or invalid text returns the fallback without clamping; valid numbers are clamped to
    /// the range min to max.
    /// </summary>
    private static int ReadInt(string? value, int fallback, int min, int max)
        => int.TryParse(value, out var number) ? Math.Max(min, Math.Min(max, number)) : fallback;

    private static string NormalizePrefix(string value)
    {
        var x = string.IsNullOrWhiteSpace(value) ? "/" : value.Trim();
        if (!x.StartsWith('/')) x = "/" + x;
        return x;
    }

    private static Uri GuessLocalBaseUrl(IConfiguration configuration)
    {
        var raw = configuration["Talroria:BindUrl"] ?? configuration["urls"] ?? "http://0.0.0.0:8543";
        foreach (var part in raw.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!Uri.TryCreate(part.Replace("*", "localhost").Replace("+", "localhost"), UriKind.Absolute, out var uri)) continue;
            var b = new UriBuilder(uri);
            b.Host = uri.Host is "0.0.0.0" or "localhost" ? System.Net.IPAddress.Loopback.ToString() : uri.Host;
            return b.Uri;
        }
        // Reached only when no entry parses as an absolute URI.
        return new Uri("http://127.0.0.1:8543");
    }
}
