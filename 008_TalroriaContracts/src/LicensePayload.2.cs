/*
 * Defines the license data as immutable positional records for System.Text.Json. Each property's
 * JSON key is fixed in camelCase by JsonPropertyName, which takes precedence over any serializer
 * naming policy. LicensePayload holds one LicenseBindings record, so its three binding values
 * serialize as a nested object under the "bindings" key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>The signed license. <see cref="Bindings"/> ties it to an activation,
/// a set of device fingerprints and a portal tenant.</summary>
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
    [property: JsonPropertyName("partnerId")] string PartnerId);

/// <summary>
/// DeviceFingerprints is an array, so one license can list several device fingerprints; the record
/// itself sets no count or uniqueness rule on them.
/// </summary>
public sealed record LicenseBindings(
    [property: JsonPropertyName("activationId")] string ActivationId,
    [property: JsonPropertyName("deviceFingerprints")] string[] DeviceFingerprints,
    [property: JsonPropertyName("portalTenant")] string PortalTenant);
