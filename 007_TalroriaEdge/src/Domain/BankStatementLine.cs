using Talroria.Contracts;

namespace Talroria.Edge.Domain;

/// <summary>
/// One line of a bank statement, already in company terms: a positive amount is a credit to the account, a
/// negative one a debit.
/// </summary>
public sealed record BankStatementLine(
    int LineNo,
    DateOnly? ValueDate,
    DateOnly? BookingDate,
    decimal Amount,
    string? Reference,
    string? Description,
    decimal? Balance);
