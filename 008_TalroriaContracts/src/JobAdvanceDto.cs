using System;

namespace Talroria.Contracts;

// Moved here from BillingContracts.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

/// <summary>
/// An advance payment on the job. WillApply defaults to false, and NotAppliedReason can carry why
/// it is not offset.
/// </summary>
public record JobAdvanceDto(Guid DocId, string DocNo, string Date, string Status, decimal? Gross, decimal? VatTotal, decimal? NetPosted, decimal? NetApplied, bool WillApply = false, string? NotAppliedReason = null);
