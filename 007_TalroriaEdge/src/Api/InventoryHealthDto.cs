/*
 * Immutable positional records that shape an inventory health report, nesting expiry, negative
 * stock and rule settings inside one response object.
 */
using System.Text.Json.Serialization;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Generated record equality compares the list members by reference, so equal contents held in
/// separate lists still differ.
/// </summary>
public sealed record InventoryHealthDto(
    OpsPeriod Period,
    string Currency,
    int Decimals,
    InvAnalysis Analysis,
    IReadOnlyList<InvTrendPoint> Trend,
    InvShrinkage Shrinkage,
    InvExpiry Expiry,
    IReadOnlyList<InvNegativePosition> NegativePositions,
    IReadOnlyList<string> Assessment,
    InvRules Rules,
    IReadOnlyList<OpsUnavailable> Unavailable);

/// <summary>
/// Counts and values are stored beside Batches, not computed from it.
/// </summary>
public sealed record InvExpiry(
    int TrackedItems, int ExpiredBatches, decimal ExpiredValue,
    int NearExpiryBatches, decimal NearExpiryValue,
    IReadOnlyList<InvBatch> Batches);

public sealed record InvNegativePosition(
    Guid ItemId, string Code, string Name, string Warehouse, decimal Qty);

public sealed record InvRules(
    string Abc, string LostSales,
    int SlowDays, int DeadDays, int CoverLimitDays, int ExpiryWarnDays);
