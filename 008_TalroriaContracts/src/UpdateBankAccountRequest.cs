/*
 * Bank account update payload, without the Code field that creation takes; Currency defaults to
 * "AED" and IsActive to true.
 */
namespace Talroria.Contracts;

public record UpdateBankAccountRequest(
    string Name,
    string? Bank = null,
    string? BranchName = null,
    string? AccountNo = null,
    string? Iban = null,
    string? Currency = "AED",
    string? GlAccountCode = null,
    bool IsActive = true);
