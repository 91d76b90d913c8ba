/*
 * Carries a matrix report to and from JSON as an immutable record, with each property mapped to a
 * fixed camelCase key.
 */
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// Rows and Ratios share the MatrixRow shape.
/// </summary>
public sealed record MatrixResult(
    [property: JsonPropertyName("reportKey")] string ReportKey,
    [property: JsonPropertyName("title")]     string Title,
    [property: JsonPropertyName("crumb")]     string Crumb,
    [property: JsonPropertyName("columns")]   MatrixColumn[] Columns,
    [property: JsonPropertyName("rows")]      MatrixRow[] Rows,
    [property: JsonPropertyName("ratios")]    MatrixRow[] Ratios,
    [property: JsonPropertyName("meta")]      MatrixMeta Meta);
