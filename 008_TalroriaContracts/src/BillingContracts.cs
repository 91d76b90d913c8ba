/*
 * Declares two positional records carrying job billing data: one per document line, one per
 * document with its totals.
 */
using System;

namespace Talroria.Contracts;
/// <summary>
/// Qty and ConsumedQty are required, but pricing fields may be null.
/// </summary>
public record JobBillingLineDto(Guid LineId, Guid SourceDocId, string SourceDocType, string SourceDocNo, int LineNo, string ItemCode, string Description, decimal Qty, decimal? Rate, decimal? DiscPct, decimal? VatAmt, decimal? LineTotal, decimal ConsumedQty, int? RevisionNo, string Origin, string State, bool Billable);
/// <summary>
/// Date is held as a string, and PartyName defaults to null when omitted.
/// </summary>
public record JobBillingDocDto(Guid DocId, string DocNo, string DocType, string Status, string Date, decimal? GrandTotal, decimal? Outstanding, string? PartyName = null);
