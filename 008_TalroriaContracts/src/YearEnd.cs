/*
 * Immutable record types carrying year-end close data: each close with its net result, retained
 * earnings account, close and reversal audit fields and documents, plus the retained earnings
 * setting and period override entries.
 */
namespace Talroria.Contracts;

public record YearEndCloseDto(Guid Id, Guid FiscalYearId, string YearName, string CloseDate,
    string Status, decimal NetResult, string? RetainedEarningsCode, string? RetainedEarningsName,
    string? Notes, string? ClosedAt, string? ClosedBy, string? ReversedAt, string? ReversedBy,
    string? ReverseReason, IReadOnlyList<YearEndDocDto> Documents);

public record YearEndSettingsDto(string? RetainedEarningsAccountCode, string? RetainedEarningsAccountName);
/// <summary>
/// The account code defaults to null, so a request created with no arguments sends no code.
/// </summary>
public record YearEndSettingsSaveRequest(string? RetainedEarningsAccountCode = null);

public record PeriodOverrideDto(Guid Id, string CreatedAt, string? DocType, string? DocTypeName,
    string? DocNo, Guid? DocId, string? DocDate, string? FiscalYear, string Action, string? Reason, string? User);
