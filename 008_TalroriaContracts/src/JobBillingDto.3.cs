/*
 * Immutable positional record that carries one job's billing view as data, with no behaviour of
 * its own.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Record equality compares the lists by reference, not by content. The last four parameters
/// default to null, so callers may leave them out.
/// </summary>
public record JobBillingDto(
    Guid JobId,
    string JobNo,
    string JobCenterCode,
    Guid? PartyId,
    string PartyCode,
    string PartyName,
    Guid? AssetId,
    string Currency,
    string FlowStatus,
    List<JobBillingLineDto> Lines,
    List<JobBillingDocDto> Documents,
    List<JobAdvanceDto> Advances,
    decimal? Outstanding,
    int UnbilledLineCount,
    JobReleaseSummaryDto Release,
    bool AmountsHidden,
    string? BlockedCode = null,
    string? BlockedReason = null,
    decimal? InvoicedTotal = null,
    decimal? ReceivedTotal = null);
