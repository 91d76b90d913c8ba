/*
 * Immutable record with the same six debit and credit amount columns as a row record.
 */
namespace Talroria.Contracts;

public sealed record FinTbTotalsDto(
    decimal OpeningDr,
    decimal OpeningCr,
    decimal Debit,
    decimal Credit,
    decimal ClosingDr,
    decimal ClosingCr
);
