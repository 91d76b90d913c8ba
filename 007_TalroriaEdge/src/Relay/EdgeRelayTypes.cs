using System.Text.Json.Serialization;

namespace Talroria.Edge.Relay;

/// <summary>Who this install is to the relay: its licence, activation and machine fingerprint
/// (EdgeRelayIdentityResolver).</summary>
internal sealed record EdgeRelayIdentity(string LicenceId, string ActivationId, string DeviceFingerprint);

/// <summary>What the relay connection looks like right now (EdgeRelayState keeps one, relay/status
/// answers it).</summary>
public sealed record EdgeRelayStatusDto(
    bool Enabled,
    string State,
    string? LastError,
    string? PlatformApiBaseUrl,
    string? LocalBaseUrl,
    string? Audience,
    string? DeviceFingerprint,
    string[] AllowedPathPrefixes,
    string? RelayUrl,
    DateTimeOffset? TokenExpiresAt,
    DateTimeOffset? ConnectedAt,
    DateTimeOffset? DisconnectedAt,
    long MessagesReceived,
    long MessagesForwarded,
    long? LastLatencyMs)
{
    public static EdgeRelayStatusDto Disabled(string reason) =>
        new(false, "disabled", reason, null, null, null, null, [], null, null, null, null, 0, 0, null);
}

/// <summary>One line of the mobile-pairing readiness list.</summary>
public sealed record MobilePairingReadinessCheckDto(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("message")] string Message);
