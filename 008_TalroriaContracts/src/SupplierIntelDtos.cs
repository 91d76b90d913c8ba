/* ============================================================
 * TALRORIA.CONTRACTS - Inter-Module Types
 *
 * The four records that define cross-module contracts.
 * ============================================================ */


namespace Talroria.Contracts;

// Supplier Intelligence Dossier
public sealed record SupplierIntelRequest(
    string From,
    string To,
    int TopItems = 12);

/// <summary>
/// Any slot in Rates may be null, so readers must check each entry; record equality compares the
/// array by reference, so two rows whose rates match in separate arrays are not equal.
/// </summary>
public sealed record PriceDriftRow(
    string ItemId,
    string Item,
    decimal?[] Rates,
    decimal DriftPct,
    decimal SellDriftPct,
    bool CostUpPriceFlat);

/// <summary>
/// OnTimeMeasurable travels beside OnTimePct as its own flag, so the integer alone cannot say
/// whether it was measured.
/// </summary>
public sealed record SupplierScoreRow(
    string PartyId,
    string Supplier,
    decimal Spend,
    int OnTimePct,
    decimal ShortDamagedPct,
    int AvgCreditDays,
    int PriceIndex,
    string Rating,
    string RatingTone,
    bool OnTimeMeasurable);

/// <summary>
/// ExtraCost is stored rather than computed from LastRate and BestRate, so whoever builds the row
/// must set it.
/// </summary>
public sealed record SameItemRow(
    string Item,
    string Supplier,
    decimal LastRate,
    decimal BestRate,
    string BestSupplier,
    decimal ExtraCost);
