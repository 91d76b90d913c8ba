/*
 * Immutable request for creating a bank account: Code and Name are required, other details
 * optional, Currency defaulting to "AED".
 */
namespace Talroria.Contracts;

public record CreateBankAccountRequest(
    string Code,
    string Name,
    string? Bank = null,
    string? BranchName = null,
    string? AccountNo = null,
    string? Iban = null,
    string? Currency = "AED",
    string? GlAccountCode = null);
