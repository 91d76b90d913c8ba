/*
 * Records carry posting data: a bank-entry request goes in, and for both advances and bank entries
 * a result returns the posted document's id, number and total debit and credit.
 */
namespace Talroria.Contracts;

public record AdvancePostResult(Guid DocId, string DocNo, decimal TotalDebit, decimal TotalCredit);

/// <summary>
/// Only Kind must be given; Amount defaults to 0, every other field defaults to null, and Date is
/// held as a string.
/// </summary>
public record BankEntryPostRequest(
    string Kind,
    decimal Amount = 0,
    string? FromAccountCode = null,
    string? ToAccountCode = null,
    string? BankAccountCode = null,
    string? OffsetAccountCode = null,
    string? ExpenseAccountCode = null,
    string? Date = null,
    string? Ref = null,
    string? CostCenterCode = null,
    string? JobCenterCode = null,
    string? ProjectCenterCode = null,
    string? Notes = null,
    string? BranchCode = null);

public record BankEntryPostResult(Guid DocId, string DocNo, decimal TotalDebit, decimal TotalCredit);
