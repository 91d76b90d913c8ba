/*
 * Plain records describe a taxable journal: a request with a voucher type and optional lines, and
 * a result giving the created document's id, number and debit and credit totals.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only AccountCode is required, and every amount is nullable, so an unset Debit or Credit stays
/// null rather than zero.
/// </summary>
public record TaxableJournalLine(
    string AccountCode,
    string? PartyCode = null,
    string? Trn = null,
    string? CostCenterCode = null,
    string? JobCenterCode = null,
    string? ProjectCenterCode = null,
    string? TaxCode = null,
    string? VatDirection = null,
    decimal? TaxableBase = null,
    decimal? Vat = null,
    decimal? Debit = null,
    decimal? Credit = null,
    string? Narration = null
);

public record TaxableJournalRequest(
    string VoucherType,
    List<TaxableJournalLine>? Lines = null,
    string? PartyCode = null,
    string? Date = null,
    string? SupplierInvoiceNo = null,
    string? SupplierInvoiceDate = null,
    bool Recurring = false,
    string? AutoReverseDate = null,
    string? Notes = null,
    string? BranchCode = null
);

public record TaxableJournalResult(
    Guid DocId,
    string DocNo,
    decimal TotalDebit,
    decimal TotalCredit
);
