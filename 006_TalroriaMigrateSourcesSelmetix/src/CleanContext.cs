namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>Everything the pure cleaning function needs, pre-materialised from the source.</summary>
public sealed class CleanContext
{
    public string ReceivableCode { get; init; } = "1200";
    /// <summary>fallback ledger code for header discounts.</summary>
    public string DiscountAllowedFallback { get; init; } = "6860";
    public required ISet<long> MigratedParties { get; init; }
    /// <summary>ledger group ids of the receivable customers</summary>
    public ISet<long> CustomerGroupIds { get; init; } = new HashSet<long> { SourceData.DebtorsGroup };
    public required IReadOnlyDictionary<long, LedgerInfo> Ledgers { get; init; } = new Dictionary<long, LedgerInfo>();
    /// <summary>source ids of the items that were migrated</summary>
    public required ISet<long> MigratedItems { get; init; }
    /// <summary>ledger ids that were migrated as accounts</summary>
    public required ISet<long> MigratedAccounts { get; init; }
    public IReadOnlyDictionary<long, string> ItemCodes { get; init; } = new Dictionary<long, string>();
    public IReadOnlyDictionary<long, string> CustomerCodes { get; init; }
    /// <summary>unit code by source UnitId</summary>
    public IReadOnlyDictionary<long, string> UnitCodes { get; init; } = new Dictionary<long, string>();
    public DateOnly MinDate { get; init; } = new(2016, 12, 1);
    /// <summary>
    /// Read from the local clock once per instance, so a context built before midnight keeps that
    /// day as its upper bound.
    /// </summary>
    public DateOnly MaxDate { get; init; } = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>sane issuance dates by IssuenceId</summary>
    public SortedList<long, DateOnly> SaneDatesByNumber { get; init; } = new();
    /// <summary>
    /// (item × unit) pairs known on the target; null when not provided.
    /// </summary>
    public ISet<(long Item, long Unit)>? ProductUnits { get; init; }
    public decimal Tolerance { get; init; } = 0.01m;
}
