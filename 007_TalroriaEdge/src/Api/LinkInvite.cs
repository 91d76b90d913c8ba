/*
 * Defines immutable records describing an advance invoice and the documents it was applied to; the
 * refund, tax-invoice, source and party fields at the end default to zero or null, so callers may
 * omit them.
 */
using System.Text.Json.Serialization;

namespace Talroria.Edge.Api;

/// <summary>
/// Record equality compares Applications by list reference, not by its contents.
/// </summary>
public record AdvanceInvoiceDto(
    Guid DocId,
    string DocNo,
    string Type,
    string Kind,
    string Date,
    string Status,
    string PartyCode,
    string PartyName,
    string Currency,
    decimal Gross,
    decimal Net,
    decimal Vat,
    decimal Applied,
    decimal Unapplied,
    decimal VatApplied,
    decimal VatUnapplied,
    string State,
    List<AdvanceApplicationDto> Applications,
    decimal Refunded     = 0,
    decimal VatRefunded  = 0,
    Guid?   TaxInvoiceId = null,
    string? TaxInvoiceNo = null,
    string? TaxInvoiceStatus = null,
    string? SourceDocNo = null,
    string? PartyTrn = null
);

/// <summary>
/// One document the advance was applied to, with its own net and VAT.
/// </summary>
public record AdvanceApplicationDto(
    Guid   DocId,
    string DocNo,
    string DocType,
    string Date,
    decimal Net,
    decimal Vat
);
