/*
 * Declares one immutable positional record that System.Text.Json serializes, with most properties
 * given explicit JSON names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talroria.Edge.Domain;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, where the serializer
/// reads it. AsOf, Currency, Decimals and Days have none, so they keep their C# names unless the
/// options set a naming policy.
/// </summary>
public sealed record ReceivablesHealthDto(
    string AsOf,
    string Currency,
    int Decimals,
    int Days,
    [property: JsonPropertyName("tiles")]            List<MgmtTile> Tiles,
    [property: JsonPropertyName("receivables")]      AgeingSide Receivables,
    [property: JsonPropertyName("payables")]         AgeingSide Payables,
    [property: JsonPropertyName("trend")]            List<TrendPoint> Trend,
    [property: JsonPropertyName("collection")]       CollectionStats Collection,
    [property: JsonPropertyName("creditBreaches")]   List<CreditBreach> CreditBreaches,
    [property: JsonPropertyName("creditBreachCount")] int? CreditBreachCount,
    [property: JsonPropertyName("payers")]           List<PayerTrend> Payers,
    [property: JsonPropertyName("avgDaysLate")]      decimal? AvgDaysLate,
    [property: JsonPropertyName("findings")]         List<MgmtFinding> Findings,
    [property: JsonPropertyName("unavailable")]      List<string> Unavailable,
    [property: JsonPropertyName("ms")]               long Ms
);
