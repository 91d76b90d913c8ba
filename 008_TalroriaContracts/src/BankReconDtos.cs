/*
 * Immutable positional records that together form one reconciliation listing: a summary plus its
 * rows.
 */
namespace Talroria.Contracts;

public record BankReconSummaryDto(
    decimal BookDebit, decimal BookCredit, decimal BookBalance,
    decimal ClearedDebit, decimal ClearedCredit, decimal ClearedBalance,
    decimal UnreconciledDebit, decimal UnreconciledCredit, decimal UnreconciledBalance,
    int Count);

/// <summary>
/// Dates are strings, not DateTime; the last four parameters default to false or null, so callers
/// may omit them.
/// </summary>
public record BankReconRowDto(
    Guid GlEntryId, Guid DocId, string DocNo, string Type, string Date,
    string AccountCode, string AccountName, string BankAccountCode,
    string PartyCode, string PartyName,
    string? RefNo, string? Narration,
    decimal Debit, decimal Credit, decimal Amount,
    bool IsCleared, string? StatementDate, string? StatementRef, string? Notes,
    bool IsReversal = false, string? DocStatus = null,
    string? AccountType = null,
    string? PaymentMode = null);

/// <summary>
/// Record equality compares Rows by list reference, not contents.
/// </summary>
public record BankReconListDto(
    BankReconSummaryDto Summary,
    List<BankReconRowDto> Rows);
