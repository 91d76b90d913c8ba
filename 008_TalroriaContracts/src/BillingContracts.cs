using System;

namespace Talroria.Contracts;
/// <summary>
/// One billing line drawn from a source document. Qty is the line quantity and ConsumedQty how much
/// of it is already used; pricing fields may be null.
/// </summary>
public record JobBillingLineDto(Guid LineId, Guid SourceDocId, string SourceDocType, string SourceDocNo, int LineNo, string ItemCode, string Description, decimal Qty, decimal? Rate, decimal? DiscPct, decimal? VatAmt, decimal? LineTotal, decimal ConsumedQty, int? RevisionNo, string Origin, string State, bool Billable);
public record JobBillingDocDto(Guid DocId, string DocNo, string DocType, string Status, string Date, decimal? GrandTotal, decimal? Outstanding, string? PartyName = null);
/// <summary>
/// An advance payment on the job. WillApply defaults to false, and NotAppliedReason can carry why
/// it is not offset.
/// </summary>
public record JobAdvanceDto(Guid DocId, string DocNo, string Date, string Status, decimal? Gross, decimal? VatTotal, decimal? NetPosted, decimal? NetApplied, bool WillApply = false, string? NotAppliedReason = null);
