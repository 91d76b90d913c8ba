/*
 * Immutable record for one row: its grouping, code and name, plus opening, period and closing
 * amounts, each split into debit and credit.
 */
namespace Talroria.Contracts;

public sealed record FinTbRowDto(
    string RootGroup,
    string Group,
    string GroupCode,
    string Code,
    string Name,
    decimal OpeningDr,
    decimal OpeningCr,
    decimal Debit,
    decimal Credit,
    decimal ClosingDr,
    decimal ClosingCr
);
