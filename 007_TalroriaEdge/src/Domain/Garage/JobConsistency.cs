namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// A finding from the job-card cross-document consistency check: a cancelled job still billed,
/// a release that found nothing outstanding, or parts on a job that left no material cost.
/// </summary>
public sealed record JobConsistencyFinding(
    string Code,
    string Severity,
    string Message,
    string? DocNo = null,
    IReadOnlyList<string>? Args = null);


/// <summary>
/// The raw facts for one job card. Keeping the rules pure (no database access) makes them
/// exhaustively testable.
/// </summary>
public sealed record JobConsistencyFacts(
    string DocStatus, string State,
    int LiveInvoices, bool FullyInvoiced, int UnbilledLines,
    decimal CustomerOutstanding, bool Released, bool ReleaseOverride, decimal AdvanceLeft,
    IReadOnlyList<string> AdvanceNos,
    IReadOnlyList<string> MaterialsAfterRelease,
    IReadOnlyList<string> LiveDocsOnCancelledJob,
    IReadOnlyList<string> DocsWithoutLedger,
    IReadOnlyList<string> AdvancesNotLiability,
    IReadOnlyList<string> MaterialsOffJobCost,
    // Warranty facts carry the money side for the warranty checks.
    bool Warranty = false, decimal ApprovedValue = 0m,    // authorised value
    int BillableLines = 0,                                // non-warranty lines
    decimal InvoicedValue = 0m,                           // live invoice total
    bool CompareInvoiced = false,                         // an approval exists
    decimal Overpaid = 0m,                                // settled beyond InvoicedValue
    IReadOnlyList<string>? AdvancesOverApplied = null,    // an applied total beyond its advance's own balance
    int UnapprovedBilledLines = 0,                        // work-order lines invoiced without being approved
    decimal CounterValue = 0m,                            // the settlement exposure on a warranty job
    IReadOnlyList<string>? WarrantyPartsNotIssued = null, // a part line with no matching issue line
    IReadOnlyList<string>? UnknownCostItems = null);      // a cost-bearing line on an item the master no longer names
