/*
 * Data contracts for bank reconciliation: one summary record holding book, cleared and
 * unreconciled debit, credit and balance totals plus a count, and one row record per
 * general-ledger entry.
 */
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

// ═══════════════════════════════════════════════════════════════
// Label Encoder
// ═══════════════════════════════════════════════════════════════

// ═══════════════════════════════════════════════════════════════
// Bank Reconciliation Summary + Rows
// ═══════════════════════════════════════════════════════════════

public record BankReconSummaryDto(
    decimal BookDebit,
    decimal BookCredit,
    decimal BookBalance,
    decimal ClearedDebit,
    decimal ClearedCredit,
    decimal ClearedBalance,
    decimal UnreconciledDebit,
    decimal UnreconciledCredit,
    decimal UnreconciledBalance,
    int Count);

/// <summary>
/// Each row pairs a ledger entry with its source document and carries dates as strings; AccountType
/// is the only defaulted parameter, so callers may omit it.
/// </summary>
public record BankReconRowDto(
    Guid GlEntryId,
    Guid DocId,
    string DocNo,
    string Type,
    string Date,
    string AccountCode,
    string AccountName,
    string BankAccountCode,
    string? PartyCode,
    string? PartyName,
    string? RefNo,
    string Narration,
    decimal Debit,
    decimal Credit,
    decimal Amount,
    bool IsCleared,
    string? StatementDate,
    string? StatementRef,
    string? Notes,
    string? AccountType = null);
