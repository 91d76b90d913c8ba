namespace Talroria.Contracts;

/// <summary>Request to create a bank or cash account. <see cref="GlAccountCode"/> names the ledger account it
/// maps to. <see cref="Swift"/>, <see cref="ShowOnCustomerDocuments"/>, <see cref="PrintOrder"/> and
/// <see cref="PrintLabel"/> are optional.</summary>
public record CreateBankAccountRequest(
    string Code, string Name, string? Bank = null, string? BranchName = null,
    string? AccountNo = null, string? Iban = null, string Currency = "AED",
    string? GlAccountCode = null, bool IsActive = true,
    string? Swift = null, bool? ShowOnCustomerDocuments = null, int? PrintOrder = null, string? PrintLabel = null);

/// <summary>Request to update an existing bank or cash account; the code is not part of the update.</summary>
public record UpdateBankAccountRequest(
    string Name, string? Bank = null, string? BranchName = null,
    string? AccountNo = null, string? Iban = null, string Currency = "AED",
    string? GlAccountCode = null, bool IsActive = true,
    string? Swift = null, bool? ShowOnCustomerDocuments = null, int? PrintOrder = null, string? PrintLabel = null);
