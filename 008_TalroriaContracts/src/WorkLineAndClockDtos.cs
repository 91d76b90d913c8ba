/*
 * Defines two positional records that only hold a work line's and a technician clock's values,
 * with no logic or validation.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Record equality compares Assignees by list reference, so equal contents in different lists are
/// unequal; omitted trailing members default to null.
/// </summary>
public record WorkLineDto(
    Guid LineKey,
    Guid DocId,
    string DocType,
    string DocNo,
    int LineNo,
    string ItemCode,
    string Description,
    string Qty,
    string Uom,
    string Decision,
    bool Billable,
    string State,
    List<WorkAssigneeDto> Assignees,
    decimal SoldHours,
    decimal ClockedHours,
    bool? PartsTaken = null,
    string? Available = null,
    string? ReservedElsewhere = null,
    bool? Short = null,
    string? Outcome = null,
    string? IssuedAtBilling = null,
    string? IssuedAtBillingBy = null);

public record WorkClockDto(
    Guid TechnicianId,
    string Name,
    string Skill,
    string State,
    Guid? JobId,
    string? JobNo,
    Guid? LineKey,
    string? LineLabel,
    string? Since,
    decimal RunningHours,
    decimal TodayHours,
    string? IdleSince,
    bool Stale,
    int OpenLines);
