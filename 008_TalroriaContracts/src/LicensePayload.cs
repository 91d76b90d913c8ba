/*
 * Defines the JSON shape of a license as immutable positional records, with each property pinned
 * to a camelCase wire name by JsonPropertyName so that renaming a C# member does not change the
 * serialized form. LicensePayload nests a LicenseBindings object under "bindings".
 */
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Every parameter except RequestNonce is required by the constructor. Record equality compares
/// Limits, Features and Packs by reference, so two payloads with identical contents but separate
/// collections are not equal.
/// </summary>
public sealed record LicensePayload(
    [property: JsonPropertyName("licenseId")] string LicenseId,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("edition")] string Edition,
    [property: JsonPropertyName("customerId")] string CustomerId,
    [property: JsonPropertyName("customerName")] string CustomerName,
    [property: JsonPropertyName("country")] string Country,
    [property: JsonPropertyName("issuedAt")] DateTimeOffset IssuedAt,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("graceDays")] int GraceDays,
    [property: JsonPropertyName("limits")] Dictionary<string, int> Limits,
    [property: JsonPropertyName("features")] string[] Features,
    [property: JsonPropertyName("packs")] string[] Packs,
    [property: JsonPropertyName("bindings")] LicenseBindings Bindings,
    [property: JsonPropertyName("partnerId")] string PartnerId,
    // Omitted from the wire format when null.
    [property: JsonPropertyName("requestNonce"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? RequestNonce = null);

/// <summary>
/// DeviceFingerprints is an array, so it is compared by reference in record equality.
/// </summary>
public sealed record LicenseBindings(
    [property: JsonPropertyName("activationId")] string ActivationId,
    [property: JsonPropertyName("deviceFingerprints")] string[] DeviceFingerprints,
    [property: JsonPropertyName("portalTenant")] string PortalTenant);
