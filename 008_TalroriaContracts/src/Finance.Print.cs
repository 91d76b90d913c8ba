namespace Talroria.Contracts;

/// <summary>
/// Cheque print log. One row per printed copy, with the copy number,
/// whether it is a reprint and the reason given for a reprint.
/// </summary>
public record ChequePrintLogDto(
    Guid Id,
    string Kind,
    string FormatName,
    string Payee,
    decimal Amount,
    string Currency,
    string ChequeNo,
    string ChequeDate,
    string SourceType,
    string SourceRef,
    int CopyNo,
    bool IsReprint,
    string ReprintReason,
    string PrintedBy,
    string PrintedAt);
