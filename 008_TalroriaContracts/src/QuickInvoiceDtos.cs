/*
 * Immutable records carry quick-invoice list data: one row per document holding party, vehicle,
 * photo-count and amount fields, plus a paged wrapper for those rows.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record QuickInvoiceRowDto(Guid DocId, string DocNo, string Date, string Status, Guid? PartyId, string PartyName, Guid? AssetId, string PlateDisplay, string? Make, string? Model, decimal? OdometerIn, string? Complaint, string? AdvisorName, int PhotoCount, decimal? GrandTotal, decimal? Outstanding, string PaymentStatus);


/// <summary>
/// Currency, AmountsHidden and AsAt are stored once here, beside the page, rather than on each row.
/// </summary>
public record QuickInvoiceListDto(PagedResult<QuickInvoiceRowDto> Page, string Currency, bool AmountsHidden, string AsAt);
