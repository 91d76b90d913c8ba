/*
 * Record carrying preview rows with decimal in and out totals.
 */
namespace Talroria.Contracts;

/// <summary>
/// Record equality compares Rows by list reference, not by contents.
/// </summary>
public record StockAdjustPreviewDto(
    List<StockAdjustPreviewRow> Rows,
    decimal TotalIn,
    decimal TotalOut);
