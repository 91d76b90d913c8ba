/*
 * Immutable records for amortization requests and results: posting due lines, cancelling, and a
 * prepaid and deferred register report with totals.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// Both members default to null, so a request can be built with no arguments; AsOf is held as
    /// text, not a date.
    /// </summary>
    public record AmortizationPostDueRequest(List<Guid>? LineIds = null, string? AsOf = null);
    public record AmortizationCancelRequest(string? Reason = null, bool ReversePosted = false);

    public record AmortizationPostedDto(Guid LineId, Guid DocId, string DocNo, decimal Amount);
    public record AmortizationPostDueResult(int PostedCount, decimal PostedAmount, List<AmortizationPostedDto> Rows);

    public record PrepaidRegisterSummaryDto(
        decimal PrepaidTotal,
        decimal PrepaidAmortized,
        decimal PrepaidBalance,
        decimal DeferredTotal,
        decimal DeferredAmortized,
        decimal DeferredBalance,
        int Count);

    public record PrepaidRegisterDto(string AsOf, PrepaidRegisterSummaryDto Summary, List<AmortizationScheduleDto> Rows);
}
