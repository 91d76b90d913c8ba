namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The facts the declarative job rules read, pulled into one snapshot so the rules themselves
/// stay pure and testable.
/// </summary>
public sealed record JobRuleFacts(
    /// <summary>The job document status.</summary>
    string DocStatus,
    /// <summary>The job's current workflow state.</summary>
    string State,
    /// <summary>A live customer invoice exists.</summary>
    bool HasLiveInvoice = false,
    /// <summary>The posted invoices cover the job's whole billable work.</summary>
    bool FullyInvoiced = false,
    /// <summary>The outstanding balance an unclosed invoice still owes; null when unknown.</summary>
    decimal? Outstanding = null,
    /// <summary>The locked-edit gate is up.</summary>
    bool Locked = true,
    /// <summary>Open customer estimates the job still awaits answers on; null when not known.</summary>
    int? PendingAnswers = null,
    /// <summary>A delivery approval exists — the stock may leave.</summary>
    bool Released = false,
    /// <summary>Billable approved work exists on the job.</summary>
    bool ApprovedWork = false,
    /// <summary>A live invoice exists while the job's work is not billed.</summary>
    bool OtherInvoice = false,
    /// <summary>Nothing is left to bill on the job.</summary>
    bool NothingToBill = false,
    /// <summary>The job is warranty comeback work.</summary>
    bool Warranty = false);
