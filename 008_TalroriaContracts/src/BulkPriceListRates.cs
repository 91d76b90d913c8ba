namespace Talroria.Contracts;

/// <summary>
/// Bulk markup/markdown over a price list.
///
///   1) Scope the matching ITEM_PRICE or ITEM_GROUP_DISCOUNT rows (ALL /
///      ITEM_GROUP / SINGLE_ITEM).
///   2) Apply a PERCENT or AMOUNT adjustment to each matched row.
///   3) When CreateMissing is true, scoped items lacking a rate get a new rate.
/// </summary>
public record BulkPriceListRatesRequest(
    string PriceListCode,
    string Source                = "ITEM_PRICE",   // ITEM_PRICE | ITEM_GROUP_DISCOUNT
    string ScopeKind             = "ALL",          // ALL | ITEM_GROUP | SINGLE_ITEM
    string? ScopeCode            = null,           // GroupCode / ItemCode per ScopeKind
    string AdjustmentKind        = "PERCENT",      // PERCENT | AMOUNT
    decimal AdjustmentValue      = 0m,             // percent (e.g. 5.0) or amount (80.00)
    string? UomCode              = null,           // null = all units; ITEM_PRICE only
    decimal MinQty               = 0m,             // ITEM_PRICE break; 0 = unqualified
    string? ValidFrom            = null,           // yyyy-MM-dd
    bool CreateMissing           = true);

/// <summary>
/// Outcome of one BulkPriceListRatesRequest, keyed by its PriceListCode. The three counts are
/// separate ints and nothing in this type ties them together, so callers should not assume Matched
/// equals Upserted plus Skipped.
/// </summary>
public record BulkPriceListRatesResult(
    string PriceListCode,
    int Matched,
    int Upserted,
    int Skipped);
