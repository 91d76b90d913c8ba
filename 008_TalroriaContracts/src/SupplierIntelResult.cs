/*
 * Holds one supplier report as an immutable record: month labels, three row arrays, a recoverable
 * total and text fields.
 */
namespace Talroria.Contracts;

/// <summary>
/// With no JsonPropertyName attributes, serialized names come from these property names and the
/// serializer's naming policy.
/// </summary>
public sealed record SupplierIntelResult(
    string               Title,
    string               Crumb,
    string[]             Months,
    PriceDriftRow[]      Drift,
    SupplierScoreRow[]   Suppliers,
    SameItemRow[]        SameItem,
    decimal              TotalRecoverable,
    string               Insight,
    long                 Ms,
    string               Note);
