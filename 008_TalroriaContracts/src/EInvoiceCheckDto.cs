namespace Talroria.Contracts;

/// <summary>
/// e-invoice 送信前チェック結果（1項目）。
/// OK / Warn / Ng の 3 段、件数がある場合は Count を埋める。
/// </summary>
public record EInvoiceCheckDto(
    string Key,
    string Status,
    string Title,
    string Detail,
    string? FixPath = null,
    int? Count = null);
