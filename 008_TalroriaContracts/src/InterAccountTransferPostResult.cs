/*
 * Holds the identifier, number and debit and credit totals of a posted document.
 */
namespace Talroria.Contracts;

public record InterAccountTransferPostResult(
    Guid DocId,
    string DocNo,
    decimal TotalDebit,
    decimal TotalCredit);
