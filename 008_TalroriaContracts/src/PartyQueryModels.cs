/*
 * Declares three immutable positional records that carry customer report rows. Dates are held as
 * strings and money as decimal, and none of the records computes anything, so balances, ageing and
 * outstanding amounts arrive already worked out.
 */
namespace Talroria.Contracts;
/// <summary>
/// Parameters from ManualRef onward have defaults, so callers can leave them out.
/// </summary>
public sealed record PartyStatementLine(
    string  Date,
    string  DocType,
    string  DocNo,
    string  RefLpo,
    string  LpoDate,
    string  Narration,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    int     AgeDays,
    string? ManualRef   = null,
    string? JobNo       = null,
    string? Plate       = null,
    string? Vin         = null,
    string  Posting     = "",
    int     PostingSeq  = 0,
    string  PostingNo   = "",
    decimal? Was        = null);

public sealed record PartyMonthlyActivity(
    string  Month,
    decimal Sales,
    decimal Returns,
    decimal Received,
    decimal Closing);

public sealed record PartyBillwiseLine(
    string  Invoice,
    string  Date,
    string  Lpo,
    string  LpoDate,
    decimal Invoiced,
    decimal Settled,
    decimal Outstanding,
    int     DaysOverdue,
    string? ManualRef = null,
    string? JobNo     = null,
    string? Plate     = null,
    string? Vin       = null);
