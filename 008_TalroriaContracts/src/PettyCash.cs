namespace Talroria.Contracts;

// S.5 — Employee Advance ("petty cash") contracts.

/// <summary>
/// Result of /accounts/employee-advance/list: the closing-position summary plus
/// the float's issued/settled rows.
/// </summary>
public record EmployeeAdvanceListDto(EmployeeAdvanceSummaryDto Summary, List<EmployeeAdvanceDto> Rows);

/// <summary>
/// Issue cash to an employee from a float.
/// </summary>
/// <param name="FloatCode">Imprest/float account code (e.g. 1110-0001-IMP).</param>
/// <param name="EmployeeCode">Employee/client code (EPS-####).</param>
/// <param name="Amount">Cash issued.</param>
/// <param name="Date">Posting date YYYY-MM-DD (optional).</param>
/// <param name="Purpose">Memo for the journal line (optional).</param>
public record PettyCashAdvanceIssueRequest(
    string FloatCode,
    string EmployeeCode,
    decimal Amount,
    string? Date = null,
    string? Purpose = null);

/// <summary>The issued advance: its row id + the posted JV document.</summary>
public record PettyCashAdvanceIssueResult(Guid Id, Guid DocId, string DocNo);

/// <summary>One settlement line: debit an account, optionally costed to a job centre.</summary>
public record PettyCashSettleLine(
    string AccountCode,
    decimal Amount,
    string? Narration = null,
    string? JobCenterCode = null);

/// <summary>
/// Settle (part of) an advance by its row id, with one or more settlement lines,
/// an optional date and optional notes.
/// </summary>
public record PettyCashSettleRequest(
    List<PettyCashSettleLine> Lines,
    string? Date = null,
    string? Notes = null);

/// <summary>Settlement result: the settlement JV + remaining balance.</summary>
public record PettyCashSettleResult(
    Guid AdvanceId,
    Guid DocId,
    string DocNo,
    decimal Settled,
    decimal RemainingBalance,
    bool FullySettled);
