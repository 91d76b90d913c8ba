/*
 * Immutable records report whether a job can be released, with amounts, blocker strings, party,
 * vehicle, workflow and credit details, and any release already recorded, plus default customer
 * credit terms.
 */
namespace Talroria.Contracts;

/// <summary>
/// ReleasedAt is carried as text, not as a date type.
/// </summary>
public record JobReleaseSummaryDto(
    Guid ReleaseId,
    string GatePassNo,
    string ReleasedAt,
    bool IsOverride);

/// <summary>
/// Members after AmountsHidden have defaults, so callers may omit them; omitted amounts stay null,
/// flags false and counts zero.
/// </summary>
public record JobReleaseCheckDto(
    Guid JobId,
    string JobNo,

    bool CanRelease,
    bool NeedsOverride,

    decimal? Outstanding,
    decimal? InsurerOutstanding,
    bool InsurerShareExempt,
    int UnbilledLineCount,
    int DraftInvoiceCount,
    List<string> Blockers,

    JobReleaseSummaryDto? ExistingRelease,

    bool AmountsHidden,

    Guid? PartyId = null,
    string? PartyCode = null,
    string? PartyName = null,
    string? PlateText = null,
    decimal? OdometerIn = null,
    string? FuelLevelIn = null,

    List<string>? OutstandingInvoiceNos = null,

    string? WorkflowState = null,
    string? WorkflowStateName = null,

    bool OnAccount = false,
    decimal? CreditLimit = null,
    decimal? CreditOpenBalance = null,
    int OverdueInvoiceCount = 0);

public record CustomerTermsDto(
    decimal DefaultCreditLimit,
    int DefaultCreditDays,
    int OverdueGraceDays);
