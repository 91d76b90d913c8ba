/*
 * Immutable record holding one cheque slip's party, bank, amount, currency and status, with every
 * date and timestamp carried as a string.
 */
namespace Talroria.Contracts;

public record PdcSlipDto(
    Guid Id,
    string Direction,
    string Status,
    string CompanyName,
    string PartyCode,
    string PartyName,
    string ChequeNo,
    string Bank,
    string ChequeDate,
    decimal Amount,
    string Currency,
    string AmountInWords,
    string SourceDocNo,
    string ClearanceDocNo,
    string EntryDate,
    string DepositedAt,
    string ClearedAt,
    string BouncedAt,
    string Notes);
