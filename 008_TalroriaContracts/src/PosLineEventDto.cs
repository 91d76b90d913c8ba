using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>One cashier action on a POS line (price override / discount
/// / void / reprint). The client mints ClientEventId so a retried sync never
/// double-records.</summary>
public record PosLineEventDto(
    Guid ClientEventId,
    string EventType,
    string? ItemCode = null,
    string? ItemName = null,
    decimal? Qty = null,
    decimal? OldValue = null,
    decimal? NewValue = null,
    string? ReasonCode = null,
    string? ReasonText = null,
    Guid? ApprovalId = null,
    string? Reference = null,
    string? OccurredAt = null);

/// <summary>Request body for syncing queued POS line events; Terminal
/// identifies the device.</summary>
public record PosEventsRequest(List<PosLineEventDto> Events, Guid? ShiftId = null, string? Terminal = null);

/// <summary>
/// Recorded counts new events; AlreadyRecorded counts events whose ClientEventId was already
/// stored, so a retried sync can report zero recorded without failing.
/// </summary>
public record PosEventsResult(int Recorded, int AlreadyRecorded);

/// <summary>A manager approving a cashier action, authenticated by
/// ManagerUsername + ManagerPin.</summary>
public record PosApprovalRequest(
    string Action,
    string ManagerUsername,
    string ManagerPin,
    Guid? ShiftId = null,
    string? Terminal = null);
