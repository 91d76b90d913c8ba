/*
 * Records describing a claim's excess split into net, VAT, rounding and gross amounts, the
 * requests to raise excess and insurer invoices, and the draft document those requests return.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record ExcessSplitDto(
    decimal Amount,
    string? Mode,
    string? TaxCode,
    decimal TaxRate,
    decimal Net,
    decimal Vat,
    decimal Rounding,
    decimal Gross
);

public record GarageExcessInvoiceRequest(Guid? PartyId = null, string? DocDate = null, string? Remarks = null);

public record GarageInsurerInvoiceRequest(string To = "SI", bool Rebuild = false, string? DocDate = null);

/// <summary>
/// Skipped stays null unless skipped lines are supplied.
/// </summary>
public record GarageDraftResult(Guid DocId, string DocNo, bool Reused, List<JobConvertSkippedLineDto>? Skipped = null);
