/*
 * Immutable records holding a dated balance sheet, with account rows grouped by class plus totals.
 */
namespace Talroria.Contracts;

public record BsRowDto(string AccountCode, string AccountName, decimal Balance);

public record BalanceSheetDto(
    string AsOf,
    List<BsRowDto> Assets,
    List<BsRowDto> Liabilities,
    List<BsRowDto> Equity,
    decimal RetainedEarnings,
    decimal TotalAssets,
    decimal TotalLiabilitiesEquity);
