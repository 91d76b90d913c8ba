/*
 * A positional record carrying one account's code, name and six debit and credit amounts.
 */
namespace Talroria.Contracts;

public record TbRowDto
(
    string AccountCode,
    string AccountName,
    decimal OpeningDebit,
    decimal OpeningCredit,
    decimal PeriodDebit,
    decimal PeriodCredit,
    decimal Debit,
    decimal Credit
);
