/*
 * Defines immutable records that carry a point-of-sale performance report through the API, with a
 * nested attention record that holds a list of cashiers alongside a rule and numeric thresholds.
 */
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Each positional parameter becomes an init-only property, and record equality compares lists by
/// reference.
/// </summary>
public sealed record PosPerformanceDto(
    OpsPeriod Period, string Currency, int Decimals, PosKpis Kpis,
    string Granularity,
    IReadOnlyList<PosTrendPoint> Trend, IReadOnlyList<PosHourRow> ByHour,
    IReadOnlyList<PosTerminalRow> ByTerminal, IReadOnlyList<PosCashierRow> ByCashier,
    IReadOnlyList<PosTender> PaymentMix,
    PosAudit Audit, PosCashControl Cash, PosPromotions Promotions, PosExchanges Exchanges,
    PosAttention Attention, IReadOnlyList<string> Assessment, IReadOnlyList<OpsUnavailable> Unavailable);

/// <summary>
/// Rule is nullable, but every numeric threshold must always be given.
/// </summary>
public sealed record PosAttention(
    IReadOnlyList<CashierAttention> Cashiers,
    string? Rule, int MinReceipts, int MinEvents, decimal Multiple,
    int MinShortShifts, decimal ShopEventsPer100);
