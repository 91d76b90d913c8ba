using System;

namespace Talroria.Contracts;

/// <summary>A payable pulled from Finance (or Inventory/HR/Project-expense) ready for cheque printing.</summary>
public record ChequePayableDto(
    string SourceType,
    Guid SourceId,
    string PartyCode,
    string Payee,
    decimal Amount,
    string Currency,
    string ChequeNo,
    string ChequeDate,
    string Bank,
    string SourceDocNo,
    string Status,
    int PrintCount,
    string LastPrintedAt,
    string Memo);

/// <summary>The amount-in-words for a cheque.</summary>
public record ChequeWordsDto(string Words, string WordsAr, string Currency, decimal Amount);

/// <summary>
/// Write to Cheque_PrintLog when a cheque is actually printed (POST /api/cheques/print-log).
/// ChequeNo is the blank manual number being printed.
/// </summary>
public record ChequePrintLogRequest(
    Guid? FormatId = null,
    string? Payee = null,
    decimal Amount = 0,
    string? Currency = null,
    string? ChequeNo = null,
    string? ChequeDate = null,
    string? SourceType = null,
    Guid? SourceId = null,
    string? SourceRef = null,
    string? Kind = null,
    string? Reason = null,
    decimal? NudgeX = null,
    decimal? NudgeY = null);

/// <summary>
/// Returned after a print-log write. IsReprint and CopyNo are set on the receiving side, so the
/// request never carries them. A client reading IsReprint should treat the cheque as printed
/// before, rather than compare CopyNo itself.
/// </summary>
public record ChequePrintLogResult(Guid Id, int CopyNo, bool IsReprint);
