/*
 * Defines the JSON shapes used when pairing a mobile app with the relay: the bodies it reads for
 * redeem and complete, the QR payload, the completion response with nested auth and license parts,
 * and a readiness snapshot. System.Text.Json maps each property through its explicit camelCase
 * name, so a wire name changes only where its attribute changes. The internal readiness record
 * extends the public one with server-side option and identity references, which JsonIgnore keeps
 * out of the output. The QR cache record carries no JSON names at all.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;

namespace Talroria.Edge.Relay;

/// <summary>
/// Both fields are nullable because a client may leave one out; System.Text.Json then passes null
/// to the constructor instead of failing, so callers must check each value before use.
/// </summary>
public sealed record MobilePairingRedeemRequest(
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("otp")] string? Otp);

/// <summary>
/// Same nullable pattern as the redeem body, naming the pairing and device in string form with no
/// format enforced here.
/// </summary>
public sealed record MobilePairingCompleteRequest(
    [property: JsonPropertyName("pairingId")] string? PairingId,
    [property: JsonPropertyName("deviceId")] string? DeviceId);

/// <summary>
/// ExpiresAt is a DateTimeOffset, so System.Text.Json writes it as an ISO 8601 string with its
/// offset. The relay key and name may be null, but the token, relay id and capability list are
/// non-nullable.
/// </summary>
public sealed record MobilePairingQrPayloadDto(
    [property: JsonPropertyName("pairingToken")] string PairingToken,
    [property: JsonPropertyName("relayId")] string RelayId,
    [property: JsonPropertyName("allowedCapabilities")] IReadOnlyList<string> AllowedCapabilities,
    [property: JsonPropertyName("relayPublicKey")] string? RelayPublicKey,
    [property: JsonPropertyName("relayName")] string? RelayName,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);

/// <summary>
/// ExpiresInSeconds is a relative lifetime in whole seconds, not an absolute time.
/// </summary>
public sealed record MobilePairingCompleteAuthDto(
    [property: JsonPropertyName("jwt")] string Jwt,
    [property: JsonPropertyName("expiresInSeconds")] int ExpiresInSeconds);

/// <summary>
/// Unlike the QR expiry, the two timestamps here are plain nullable strings, so they are written
/// exactly as supplied without any date parsing or formatting.
/// </summary>
public sealed record MobilePairingCompleteLicenseDto(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("maxSeats")] int MaxSeats,
    [property: JsonPropertyName("activeSeats")] int ActiveSeats,
    [property: JsonPropertyName("seatsRemaining")] int SeatsRemaining,
    [property: JsonPropertyName("lastValidatedAt")] string? LastValidatedAt,
    [property: JsonPropertyName("gracePeriodEndsAt")] string? GracePeriodEndsAt,
    [property: JsonPropertyName("offlineJwt")] string? OfflineJwt);

/// <summary>
/// BrokerUrl is a single nullable entry next to the BrokerUrls list, and the client gets both. The
/// three receptionist parameters default to null so callers can leave them out, and C# requires
/// them to stay after every required parameter.
/// </summary>
public sealed record MobilePairingCompleteResponseDto(
    [property: JsonPropertyName("relayId")] string RelayId,
    [property: JsonPropertyName("brokerUrl")] string? BrokerUrl,
    [property: JsonPropertyName("brokerUrls")] IReadOnlyList<string> BrokerUrls,
    [property: JsonPropertyName("deveui")] string? DevEUI,
    [property: JsonPropertyName("deviceLabel")] string? DeviceLabel,
    [property: JsonPropertyName("localHost")] string LocalHost,
    [property: JsonPropertyName("localPort")] int LocalPort,
    [property: JsonPropertyName("connectSecret")] string ConnectSecret,
    [property: JsonPropertyName("cryptoKdf")] string CryptoKdf,
    [property: JsonPropertyName("auth")] MobilePairingCompleteAuthDto Auth,
    [property: JsonPropertyName("license")] MobilePairingCompleteLicenseDto License,
    [property: JsonPropertyName("receptionistO3E")] bool? ReceptionistO3E = null,
    [property: JsonPropertyName("receptionistO3EPath")] string? ReceptionistO3EPath = null,
    [property: JsonPropertyName("receptionistO3ENodeId")] string? ReceptionistO3ENodeId = null);

/// <summary>
/// Internal with no JSON names, and unlike the QR DTO its RelayPublicKey is non-nullable, so a
/// cached entry always holds a key string.
/// </summary>
internal sealed record MobilePairingQrCache(
    string PairingToken,
    string RelayPublicKey,
    DateTimeOffset ExpiresAt);

/// <summary>
/// Not sealed, so the internal readiness record can derive from it.
/// </summary>
public record MobilePairingReadinessDto(
    bool CanGenerate,
    bool CanAttemptGenerate,
    string? Issue,
    string? NextAction,
    bool MobileLicensed,
    bool WebLicensed,
    int MobileSeatLimit,
    int MobileSeatsInUse,
    int MobileSeatsRemaining,
    string LicenseState,
    bool SettingEnabled,
    string? SettingSource,
    bool IdentityResolved,
    string? IdentityProblem,
    string ConnectionState,
    string? LastError,
    DateTimeOffset? ConnectedAt,
    DateTimeOffset? TokenExpiresAt,
    string? PlatformApiBaseUrl,
    IReadOnlyList<MobilePairingReadinessCheckDto> Checks)
{
    /// <summary>
    /// Declaring each property explicitly and initializing it from the same-named parameter
    /// replaces the property the record would otherwise generate, which lets the JSON name sit
    /// directly on it. All twenty follow this pattern.
    /// </summary>
    [JsonPropertyName("canGenerate")]
    public bool CanGenerate { get; init; } = CanGenerate;

    [JsonPropertyName("canAttemptGenerate")]
    public bool CanAttemptGenerate { get; init; } = CanAttemptGenerate;

    [JsonPropertyName("issue")]
    public string? Issue { get; init; } = Issue;

    [JsonPropertyName("nextAction")]
    public string? NextAction { get; init; } = NextAction;

    [JsonPropertyName("mobileLicensed")]
    public bool MobileLicensed { get; init; } = MobileLicensed;

    [JsonPropertyName("webLicensed")]
    public bool WebLicensed { get; init; } = WebLicensed;

    [JsonPropertyName("mobileSeatLimit")]
    public int MobileSeatLimit { get; init; } = MobileSeatLimit;

    [JsonPropertyName("mobileSeatsInUse")]
    public int MobileSeatsInUse { get; init; } = MobileSeatsInUse;

    [JsonPropertyName("mobileSeatsRemaining")]
    public int MobileSeatsRemaining { get; init; } = MobileSeatsRemaining;

    [JsonPropertyName("licenseState")]
    public string LicenseState { get; init; } = LicenseState;

    [JsonPropertyName("settingEnabled")]
    public bool SettingEnabled { get; init; } = SettingEnabled;

    [JsonPropertyName("settingSource")]
    public string? SettingSource { get; init; } = SettingSource;

    [JsonPropertyName("identityResolved")]
    public bool IdentityResolved { get; init; } = IdentityResolved;

    [JsonPropertyName("identityProblem")]
    public string? IdentityProblem { get; init; } = IdentityProblem;

    [JsonPropertyName("connectionState")]
    public string ConnectionState { get; init; } = ConnectionState;

    [JsonPropertyName("lastError")]
    public string? LastError { get; init; } = LastError;

    [JsonPropertyName("connectedAt")]
    public DateTimeOffset? ConnectedAt { get; init; } = ConnectedAt;

    [JsonPropertyName("tokenExpiresAt")]
    public DateTimeOffset? TokenExpiresAt { get; init; } = TokenExpiresAt;

    [JsonPropertyName("platformApiBaseUrl")]
    public string? PlatformApiBaseUrl { get; init; } = PlatformApiBaseUrl;

    [JsonPropertyName("checks")]
    public IReadOnlyList<MobilePairingReadinessCheckDto> Checks { get; init; } = Checks;
}

/// <summary>
/// Server-only mobile readiness snapshot. Adds option and identity references
/// to the DTO above; these are never serialized.
/// </summary>
internal sealed record MobilePairingReadinessInternal(
    bool CanGenerate,
    bool CanAttemptGenerate,
    string? Issue,
    string? NextAction,
    bool MobileLicensed,
    bool WebLicensed,
    int MobileSeatLimit,
    int MobileSeatsInUse,
    int MobileSeatsRemaining,
    string LicenseState,
    bool SettingEnabled,
    string? SettingSource,
    bool IdentityResolved,
    string? IdentityProblem,
    string ConnectionState,
    string? LastError,
    DateTimeOffset? ConnectedAt,
    DateTimeOffset? TokenExpiresAt,
    string? PlatformApiBaseUrl,
    IReadOnlyList<MobilePairingReadinessCheckDto> Checks,
    EdgeRelayOptions Options,
    EdgeRelayIdentity? Identity) : MobilePairingReadinessDto(
        CanGenerate,
        CanAttemptGenerate,
        Issue,
        NextAction,
        MobileLicensed,
        WebLicensed,
        MobileSeatLimit,
        MobileSeatsInUse,
        MobileSeatsRemaining,
        LicenseState,
        SettingEnabled,
        SettingSource,
        IdentityResolved,
        IdentityProblem,
        ConnectionState,
        LastError,
        ConnectedAt,
        TokenExpiresAt,
        PlatformApiBaseUrl,
        Checks)
{
    /// <summary>
    /// JsonIgnore holds even when the value is serialized as its runtime type, where these two
    /// properties would otherwise be picked up; the twenty shared values go to the base constructor
    /// and reuse its properties.
    /// </summary>
    [JsonIgnore]
    public EdgeRelayOptions Options { get; init; } = Options;

    [JsonIgnore]
    public EdgeRelayIdentity? Identity { get; init; } = Identity;
}
