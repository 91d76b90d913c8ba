/*
 * Declares two immutable positional records that carry billing data: one per line of a source
 * document and one per billing document.
 */
namespace Talroria.Contracts;

/// <summary>
/// Callers may omit the trailing parameters, leaving OpenQty at 0 and OpenTotal, PayerPartyId and
/// PayerName null.
/// </summary>
public record JobBillingLineDto(
   Guid LineId,
   Guid SourceDocId,
   string SourceDocType,
   string SourceDocNo,
   int LineNo,
   string? ItemCode,
   string Description,
   decimal Qty,
   decimal? Rate,
   decimal? DiscPct,
   decimal? VatAmt,
   decimal? LineTotal,
   decimal ConsumedQty,
   int? RevisionNo,
   string? Origin,
   string? State,
   bool Billable,
   decimal OpenQty = 0,
   decimal? OpenTotal = null,
   Guid? PayerPartyId = null,
   string? PayerName = null);

/// <summary>
/// Date is a string, and Billed stays null unless supplied.
/// </summary>
public record JobBillingDocDto(
    Guid DocId,
    string DocNo,
    string DocType,
    string Status,
    string Date,
    decimal? GrandTotal,
    decimal? Outstanding,
    string? PartyName = null,
    Guid? PartyId = null,
    List<JobBilledLineDto>? Billed = null);
