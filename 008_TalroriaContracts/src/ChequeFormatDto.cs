/*
 * Carries one cheque print layout as plain data: page and font size, X/Y positions for each
 * printed field, flags choosing which fields appear, and offset values.
 */
namespace Talroria.Contracts;

/// <summary>
/// Positional record, so equality compares every member by value and callers must pass arguments in
/// this exact order.
/// </summary>
public record ChequeFormatDto(
    Guid Id,
    string Name,
    string? BankAccountCode,
    string? BankAccountName,
    decimal PageWidthMm, decimal PageHeightMm, decimal FontSizePt,
    decimal PayeeX, decimal PayeeY,
    decimal DateX, decimal DateY, decimal DateBoxMm,
    decimal FiguresX, decimal FiguresY,
    decimal Words1X, decimal Words1Y,
    decimal Words2X, decimal Words2Y,
    decimal AcPayeeX, decimal AcPayeeY, string? AcPayeeText,
    decimal MemoX, decimal MemoY,
    bool CapsWords, bool ShowPayee, bool ShowDate, bool ShowFigures,
    bool ShowWords, bool ShowAcPayee, bool ShowMemo,
    decimal NudgeX, decimal NudgeY, bool IsDefault,
    bool? IsActive, string? Notes);
