using Talroria.Contracts;

namespace Talroria.Migrate;

/// <summary>Result of a periods run: output lines and counts.</summary>
/// <param name="YearsClosed">Number of years closed.</param>
/// <param name="PeriodsFiled">Number of periods filed.</param>
public sealed record PeriodsResult(IReadOnlyList<string> Lines, int YearsClosed, int PeriodsFiled);

/// <summary>Summary of one replay run.</summary>
public sealed class ReplaySummary
{
    /// <summary>All source documents considered.</summary>
    public int Source { get; set; }
    /// <summary>Synced in an earlier run (then not touched in Selmetix).</summary>
    public int AlreadyDone { get; set; }
    /// <summary>Clean documents (eligible for posting, pass or create).</summary>
    public int Clean { get; set; }
    /// <summary>Created in Talroria in this run.</summary>
    public int Created { get; set; }
    /// <summary>Proposed but not written (audit).</summary>
    public int Queued { get; set; }
    /// <summary>Source documents not proposed (rejection, line selection, or a new note without data).</summary>
    public int Skipped { get; set; }
    /// <summary>Follow-up queue entries planned (discounts).</summary>
    public int FollowUps { get; set; }
    /// <summary>Grand total of clean Invoice documents.</summary>
    public decimal CleanTotal { get; set; }

    /// <summary>Held documents by reason (Code + first line of the issue).</summary>
    public SortedDictionary<string, int> QueuedByReason { get; } = new();
    /// <summary>Issues of all source documents by Code.</summary>
    public SortedDictionary<string, int> IssueCounts { get; } = new();
    /// <summary>Queued documents per year (date of the document).</summary>
    public SortedDictionary<int, int> QueuedByYear { get; } = new();
}

/// <summary>Evaluation of one source document: dispositions, issues and mappings.</summary>
public sealed class ReplayEval
{
    /// <summary>Area: purchase, sales, discount, opening, service, costs.</summary>
    public string Type { get; init; } = "";
    /// <summary>Target Talroria document type.</summary>
    public string TalroriaDocType { get; set; } = "";
    /// <summary>Source table name in Selmetix.</summary>
    public string SourceTable { get; init; } = "";
    /// <summary>Key within source (string).</summary>
    public string SourceId { get; init; } = "";
    /// <summary>Source number (or derived).</summary>
    public string Number { get; init; } = "";
    /// <summary>Party name (customer/supplier or description).</summary>
    public string PartyName { get; init; } = "";
    /// <summary>Document date; null when unknown.</summary>
    public DateTime? Date { get; init; }
    /// <summary>Gross total (inc. VAT) for reconciliation.</summary>
    public decimal Amount { get; init; }

    /// <summary>Resulting disposition.</summary>
    public Disposition Disposition { get; set; }
    /// <summary>Mapped Talroria document (clean, pass or queued).</summary>
    public DocSubmitRequest? Request { get; set; }
    /// <summary>Proposed patch for create-and-queue.</summary>
    public DocSubmitRequest? Proposed { get; set; }
    /// <summary>What would be appended to the Talroria note.</summary>
    public string? ProposedNote { get; set; }
    /// <summary>With <see cref="Disposition.Skipped"/>: why nothing is proposed.</summary>
    public string? SkipReason { get; set; }
    /// <summary>With a discount: the planned follow-up queue entry.</summary>
    public DocSubmitRequest? FollowUp { get; set; }
    /// <summary>Source table of the discount follow-up.</summary>
    public string? FollowUpTable => SourceTable + "_discount";

    /// <summary>Raw source data for follow-up replay.</summary>
    public object? Source { get; set; }
    /// <summary>Path of the Talroria service call for this document.</summary>
    public string? ActionPath { get; set; }
    /// <summary>Whether allocated amounts are clamped.</summary>
    public bool ClampAllocations { get; set; }

    /// <summary>Body of the Talroria service call; see <see cref="ActionPath"/>.</summary>
    public object? ActionBody { get; set; }
    /// <summary>Issues found.</summary>
    public List<Issue> Issues { get; } = new();
    /// <summary>Non-blocking notes (traffic light).</summary>
    public List<string> Notes { get; } = new();
    /// <summary>Code of the first issue (for summary grouping); empty when there are none.</summary>
    public string PrimaryCode => Issues.Count > 0 ? Issues[0].Code : "";

    /// <summary>Dedup hash of the source document.</summary>
    public string Hash { get; set; } = "";

    /// <summary>
    /// Only records an issue and leaves Disposition unchanged. Issues are kept in call order, so
    /// the first Reject decides PrimaryCode and with it the summary grouping. Duplicates are not
    /// filtered, so the same code rejected twice appears twice.
    /// </summary>
    public void Reject(string code, string text) => Issues.Add(new(code, text));
}

/// <summary>One source document to replay, with its sort keys and evaluation.</summary>
public sealed record ReplayItem(string Type, string SourceTable, string SourceId, DateTime? SortDate,
    int TypeOrder, long SortNo, Func<ReplayEval> Evaluate);

/// <summary>Issue with code and display text.</summary>
public sealed record Issue(string Code, string Text);
