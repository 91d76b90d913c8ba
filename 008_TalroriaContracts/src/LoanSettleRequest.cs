/*
 * Every field may be left out; PaidVia then defaults to CASH and the others to null.
 */
namespace Talroria.Contracts;

public record LoanSettleRequest(
    string?  PaidVia         = "CASH",
    string?  BankAccountCode = null,
    string?  Date            = null,
    string?  Note            = null
);
