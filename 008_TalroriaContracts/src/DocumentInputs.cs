namespace Talroria.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// A document line's component, as supplied by a client. Identified by its item's
/// parts-book code.
/// </summary>
public record DocLineComponentInput(string? ItemCode = null, decimal? Qty = null, string? UomCode = null, bool? PrintOnInvoice = null);

/// <summary>
/// One resolved component of a document line — stands alone for the response DTO.
/// Identified by the item's parts-book code.
/// </summary>
public record DocLineComponentDto(
    string ItemCode,
    string ItemName,
    decimal Qty,
    string? Uom,
    bool PrintOnInvoice,
    bool IsDefault = true);

/// <summary>
/// Request body for an expense-type lookup record.
/// </summary>
public record ExpenseTypeRequest(
    string? Kind = null,
    string? Code = null,
    string? Name = null,
    string? NameAr = null,
    string? AccountCode = null,
    string? TaxCode = null,
    string? VatRecovery = null,
    decimal? VatRecoveryPct = null,
    bool? AllocateToLanded = null,
    string? AllocBasis = null,
    bool? IsActive = null);

/// <summary>
/// Optional caller-supplied provenance for a migration-imported document.
/// </summary>
public record MigrationStamp(
    string? DocNo = null,
    Dictionary<string, string>? AccountOverrides = null);

/// <summary>
/// Input for the advance-VAT preview: the advance amount and its tax code.
/// </summary>
public record AdvanceVatPreviewRequest(decimal Amount, string? TaxCode);
