namespace Talroria.Contracts;

/// <summary>
/// <c>POST /api/accounting/amortization-schedules</c>. Requests a deferral /
/// prepayment plan; server splits the total evenly across <see cref="Periods"/>
/// (residual on the final period up to 0.01 tolerance) and — when
/// <see cref="Activate"/> is true — activates the schedule inline.
/// <para>
/// <see cref="Kind"/> is full-word enum string (<c>PPE_DEPRECIATION</c> |
/// <c>PREPAID_EXPENSE</c> | <c>DEFERRED_INCOME</c>) — no dense integer so
/// future additions (e.g. <c>INTANGIBLE_AMORTIZATION</c>) don't need
/// a client recompile.
/// </para>
/// </summary>
public record AmortizationScheduleCreateRequest(
    string Kind,
    string Description,
    decimal TotalAmount,
    string BalanceSheetAccountCode,
    string PlAccountCode,
    string StartDate,            // ISO yyyy-MM-dd
    string EndDate,              // ISO yyyy-MM-dd
    int Periods,
    string Frequency = "MONTHLY",    // ONCE | MONTHLY | QUARTERLY | SEMIANNUAL | ANNUAL
    string Method = "STRAIGHT_PERIOD",// STRAIGHT_PERIOD | CUSTOM
    string PostingMode = "MANUAL",   // AUTO | MANUAL
    string? SourceDocNo = null,
    string? CostCenterCode = null,
    string? JobCenterCode = null,
    string? ProjectCenterCode = null,
    string? NarrationTemplate = null,
    bool Activate = true,
    string? BranchCode = null);

/// <summary>
/// One period's posting slot inside an amortization schedule. Responses from
/// <c>AmortizationScheduleResponse</c> carry an array of these so the UI can
/// show the full plan even when only some periods have been posted.
/// </summary>
public record AmortizationLineDto(
    Guid Id,
    int PeriodNo,            // 1-based; PeriodNo=1 is the first period after StartDate
    string PeriodLabel,      // "YYYY-MM" for monthly, "YYYY-Qn" for quarterly, etc.
    string PeriodDate,       // ISO yyyy-MM-dd — the scheduled posting date
    decimal Amount,
    string Status,           // PENDING | POSTED | SKIPPED | CANCELLED
    Guid? PostedDocId,
    string? PostedDocNo,
    string? PostedAt);       // ISO timestamp; null while PENDING
