using System.Globalization;
using System.Security.Cryptography;

namespace Talroria.Edge.Domain;

// ---------------------------------------------------------------------------
// Bank statement reconciliation — pure logic
// ---------------------------------------------------------------------------
// The Edge ingests a bank statement export (CSV or MT940), normalizes it to
// BankStatementLine rows, and auto-suggests the deposit date for the billing
// cycle's BankSettlements. The rows land as approval proposals on the BankFeed
// aggregate — the shared proposal system applies the operator's decisions.
// Everything here is deterministic and side-effect-free: the Program layer owns
// the database access; this file owns the rules.
// ---------------------------------------------------------------------------

/// <summary>
/// One parsed statement export. From and To take each line's value date, falling back to its
/// booking date, the same precedence ImportKey uses. Lines with neither date are skipped, and when
/// no line has a date (or Lines is empty) both return null rather than throwing. Lines must not be
/// null.
/// </summary>
public sealed record BankStatementFile(
    string Format,               // "csv" | "mt940"
    string? StatementRef,        // MT940 :20:/:25: — null for CSV
    string? AccountNo,
    string? Currency,
    decimal? Opening,            // statement opening balance (MT940 :60F:)
    decimal? Closing,            // statement closing balance (MT940 :62F:) — the DRIFT check target
    List<BankStatementLine> Lines)
{
    /// <summary>Earliest value (or booking) date among the lines.</summary>
    public DateOnly? From => Lines.Select(l => l.ValueDate ?? l.BookingDate).Where(d => d.HasValue).Min();

    /// <summary>Latest value (or booking) date among the lines.</summary>
    public DateOnly? To => Lines.Select(l => l.ValueDate ?? l.BookingDate).Where(d => d.HasValue).Max();
}

/// <summary>
/// A billing settlement that a statement line could be matched to. StatementRef is optional, so a
/// candidate may carry no bank reference at all.
/// </summary>
public sealed record BankSettlementCandidate(
    Guid SettlementId, string SettlementNo, DateOnly Date, decimal Net, string? StatementRef);

/// <summary>
/// The proposal made for one statement line, which the operator approves. SettlementIds is a list,
/// so one line can point at more than one settlement.
/// </summary>
public sealed record BankMatchResult(
    int LineNo,                  // the statement line the proposal is about
    string Status,               // AUTO_MATCH | SUGGESTED | DUPLICATE | TRANSFER | UNMATCHED
    string? Rule,                // which 5.1 rule decided — null for UNMATCHED
    IReadOnlyList<Guid> SettlementIds);
