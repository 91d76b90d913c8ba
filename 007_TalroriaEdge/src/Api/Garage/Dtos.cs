/*
 * Defines immutable records that fix the JSON shape of a cloud snapshot. CloudSnapshot nests the
 * line items, totals and consent texts alongside shop, estimate and vehicle values, and CloudLogo
 * pairs a MIME type with encoded content. Each record is positional, so every field is set through
 * its constructor and compared by value.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

// Plain nested values for the cloud snapshot:
//   CloudLine, CloudTotals, CloudConsent, CloudSnapshot, CloudLogo.
// [JsonPropertyName] is set explicitly on every member so the serializer
// contract is locked even if the global naming policy ever changes.

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Qty, Rate, Vat and Total are strings, so the JSON carries them as text exactly as the caller
/// formatted them, not as JSON numbers.
/// </summary>
public sealed record CloudLine(
    [property: JsonPropertyName("key")]         string Key,
    [property: JsonPropertyName("no")]          int    No,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("qty")]         string Qty,
    [property: JsonPropertyName("uom")]         string Uom,
    [property: JsonPropertyName("rate")]        string Rate,
    [property: JsonPropertyName("vat")]         string Vat,
    [property: JsonPropertyName("total")]       string Total,
    [property: JsonPropertyName("hash")]        string Hash);

public sealed record CloudTotals(
    [property: JsonPropertyName("taxable")] string Taxable,
    [property: JsonPropertyName("vat")]     string Vat,
    [property: JsonPropertyName("total")]   string Total);

public sealed record CloudConsent(
    [property: JsonPropertyName("textId")] string TextId,
    [property: JsonPropertyName("textEn")] string TextEn,
    [property: JsonPropertyName("textAr")] string TextAr);

/// <summary>
/// Decimals travels beside the string amounts in Lines and Totals, and nothing here checks that the
/// two agree.
/// </summary>
public sealed record CloudSnapshot(
    [property: JsonPropertyName("shop")]         CloudShop      Shop,
    [property: JsonPropertyName("estimate")]     CloudEstimate  Estimate,
    [property: JsonPropertyName("vehicle")]      CloudVehicle   Vehicle,
    [property: JsonPropertyName("currency")]     string         Currency,
    [property: JsonPropertyName("decimals")]     int            Decimals,
    [property: JsonPropertyName("lines")]        List<CloudLine> Lines,
    [property: JsonPropertyName("totals")]       CloudTotals    Totals,
    [property: JsonPropertyName("consent")]      CloudConsent   Consent);

/// <summary>
/// Base64 holds already-encoded text, which the serializer writes unchanged as a JSON string.
/// </summary>
public sealed record CloudLogo(
    [property: JsonPropertyName("mime")]   string Mime,
    [property: JsonPropertyName("base64")] string Base64);
