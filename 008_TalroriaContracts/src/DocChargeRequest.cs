/*
 * Defines the request for adding one charge to a document as a positional record, so two requests
 * with equal values compare as equal.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only TypeCode and Amount are required; every other parameter defaults to null, so callers may
/// leave it out.
/// </summary>
public record DocChargeRequest(
    string TypeCode,
    decimal Amount,
    string? Description = null,
    string? TaxCode = null,
    string? Payer = null,
    bool? Capitalise = null,
    string? Basis = null,
    decimal? RecoverablePct = null,
    string? SupplierCode = null,
    string? SupplierInvoiceNo = null,
    string? SupplierInvoiceDate = null,
    string? Date = null,
    string? Currency = null,
    decimal? FxRate = null,
    string? PayModeCode = null,
    string? Key = null,
    // VAT-return category code for the RCM box this charge belongs to.
    string? RcmCategoryCode = null
);
