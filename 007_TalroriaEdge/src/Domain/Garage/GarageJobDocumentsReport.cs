namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The figures of one document on a job, as the report counts them.
/// </summary>
public sealed record JobDocumentFigures(
    Guid DocId, string Notes, decimal GrandTotal, decimal Paid, decimal CentreExpense);

/// <summary>
/// One entry of the job summary: an amount or a percentage under a key, flagged when it is a cost figure.
/// </summary>
public sealed record JobSummaryLine(string Key, decimal? Amount, decimal? Pct, bool IsCost);

/// <summary>
/// The report's roles and maths as data, with no I/O, so the summary, the per-document rows and the
/// cost set share one rule each.
/// </summary>
public static class GarageJobDocumentsReport
{
    // ----- the rows' roles ------------------------------------
    public const string JobCard = "Job card";
    /// <summary>
    /// These role strings are both the text shown on each row and the members of CostRoles.
    /// Renaming one changes what is displayed and whether the role counts as cost.
    /// </summary>
    public const string ExtraWork = "Extra work";
    public const string Proforma = "Proforma";
    public const string Invoice = "Invoice";
    public const string CreditNote = "Credit note";
    public const string Advance = "Advance";
    public const string Receipt = "Receipt";
    public const string Purchase = "Purchase";
    public const string Subwork = "Sub-work";
    public const string Materials = "Materials issued";
    public const string Expense = "Expense";
    /// <summary>
    /// Journal is RoleOf's fallback and belongs to CostRoles, so any document with an unrecognised
    /// type and reader kind is counted as cost.
    /// </summary>
    public const string Journal = "Journal";

    /// <summary>A document's role. <c>readerKind</c> is checked before <c>docType</c>; when it names no role, the document
    /// type decides, and anything else is a journal.</summary>
    public static string RoleOf(string docType, string readerKind) =>
        readerKind switch
        {
            "PURCHASE" => Purchase,
            "SUBWORK" => Subwork,
            "EXPENSE" => Expense,
            "MATERIALS" => Materials,
            "ADVANCE" => Advance,
            "INVOICE" => Invoice,
            "PROFORMA" => Proforma,
            "ADDITIONAL" => ExtraWork,
            _ => docType switch
            {
                "JC" => JobCard,
                "SR" or "CN" => CreditNote,
                "RV" => Receipt,
                "PV" => Expense,
                "PR" => Purchase,
                _ => Journal
            }
        };

    // ----- what a document is worth ------------------------------
    /// <summary>
    /// What a document counts as: a job card, an invoice, a return, a credit note, an AWV and a proforma count their
    /// grand total; a purchase invoice its grand total, or the centre expense where that total is zero; a receipt and an
    /// advance what was paid; an adjustment the reader's total; anything else its centre expense.
    /// </summary>
    public static decimal AmountOf(string docType, JobDocumentFigures f, decimal? readerTotal) =>
        docType switch
        {
            "JC"
                or "SI"
                or "SR"
                or "CN"
                or "AWV"
                or "PFI" => f.GrandTotal,
            "PI" =>
                f.GrandTotal != 0m ? f.GrandTotal : f.CentreExpense,
            "RV" or "ADR" => f.Paid,
            "ADJ" => readerTotal ?? 0m,
            _ => f.CentreExpense
        };

    // ----- the booked profit and loss -------------------------
    /// <summary>
    /// The key of the booked margin under <b><c>basis</c></b>: estimated, before labour, or the plain margin.
    /// </summary>
    public static string MarginKey(string basis) => basis switch
    {
        "ESTIMATED" => "MARGIN_PCT_ESTIMATED",
        "BEFORE_LABOUR" => "MARGIN_PCT_BEFORE_LABOUR",
        _ => "MARGIN_PCT"
    };

    /// <summary>A document's place in the report's order: the job card first, every other document after it.</summary>
    public static int Rank(string docType) => docType == "JC" ? 0 : 1;

    // ----- the cost side ----------------------------------------------------
    /// <summary>The roles that buy in goods or pay out.</summary>
    public static readonly IReadOnlySet<string> CostRoles = new HashSet<string>(StringComparer.Ordinal)
        { Purchase, Subwork, Materials, Expense, Journal };

    /// <summary>The summary's entries, in the order the tab shows them: the job value, what was invoiced, the advance
    /// taken, and what is still <b>owed</b> by the customer and the insurer together; then, for those who may see cost,
    /// the booked profit and loss.</summary>
    public static IReadOnlyList<JobSummaryLine> Summary(
        decimal? jobValue,
        decimal invoiced,
        decimal advanceTaken,
        JobMoneyFacts owed,
        JobMargin pnl,
        bool canSeeCost)
    {
        // Every user sees these four entries. JOB_VALUE is passed through even when null.
        // STILL_OWED adds the customer's and the insurer's outstanding amounts, so 300 and 1,200
        // give 1,500.
        var lines = new List<JobSummaryLine>
        {
            new("JOB_VALUE", jobValue, null, false),
            new("INVOICED", invoiced, null, false),
            new("ADVANCE_TAKEN", advanceTaken, null, false),
            new("STILL_OWED", owed.CustomerOutstanding + owed.InsurerOutstanding, null, false)
        };
        // Without canSeeCost the list has exactly four entries and pnl is never read.
        if (canSeeCost)
        {
            // The margin entry keeps its value in Pct with a null Amount. Its key follows
            // pnl.Basis through MarginKey, so readers must look it up under the key for that
            // basis.
            lines.AddRange(
            [
                new JobSummaryLine("REVENUE", pnl.Revenue, null, true),
                new JobSummaryLine("LABOUR_COST", pnl.LabourCost, null, true),
                new JobSummaryLine("COST", pnl.TotalCost, null, true),
                new JobSummaryLine("PROFIT", pnl.Profit, null, true),
                new JobSummaryLine(MarginKey(pnl.Basis), null, pnl.MarginPct, true)
            ]);
        }

        // List order is the display order, and callers receive the list typed as read-only.
        return lines;
    }
}
