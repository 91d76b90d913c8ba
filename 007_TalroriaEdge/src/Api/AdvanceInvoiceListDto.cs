/*
 * Bundles advance invoice rows with decimal totals for gross, VAT, applied, unapplied and refunded
 * amounts.
 */
using System.Collections.Generic;

namespace Talroria.Edge.Api;

/// <summary>
/// TotalRefunded defaults to zero, so constructor calls may omit it.
/// </summary>
public record AdvanceInvoiceListDto(
    List<AdvanceInvoiceDto> Rows,
    decimal TotalGross,
    decimal TotalVat,
    decimal TotalApplied,
    decimal TotalUnapplied,
    decimal TotalVatUnapplied,
    decimal TotalRefunded = 0m);
