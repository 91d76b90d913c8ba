namespace Talroria.Contracts;

/// <summary>
/// Master-data "Expense Type" — the charge catalogue with its VAT + landed-cost rules.
/// </summary>
public record ExpenseTypeDto(
    Guid Id,
    string Kind,
    string Code,
    string Name,
    string? NameAr,
    string? AccountCode,
    string? AccountName,
    string? TaxCode,
    string VatRecovery,
    decimal VatRecoveryPct,
    bool AllocateToLanded,
    string? AllocBasis,
    bool IsActive
);
