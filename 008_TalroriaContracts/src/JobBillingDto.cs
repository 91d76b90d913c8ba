/*
 * Declares one positional record that carries a job's billing snapshot; its last six parameters
 * have defaults, so callers can leave them out from the end.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// The generated equality compares the List members by reference, so two instances whose lines hold
/// equal contents in separate lists are not equal.
/// </summary>
public record JobBillingDto(
    Guid JobId, string JobNo, string JobCenterCode,
    Guid? PartyId, string? PartyCode, string? PartyName, Guid? AssetId, string Currency,
    string FlowStatus, List<JobBillingLineDto> Lines, List<JobBillingDocDto> Documents,
    List<JobAdvanceDto> Advances,
    decimal? Outstanding,
    int UnbilledLineCount,
    JobReleaseSummaryDto Release,
    bool AmountsHidden,
    string? BlockedCode = null,
    string? BlockedReason = null,
    decimal? InvoicedTotal = null,
    decimal? ReceivedTotal = null,
    decimal? UnbilledAmount = null,
    bool PayerSplit = false);
