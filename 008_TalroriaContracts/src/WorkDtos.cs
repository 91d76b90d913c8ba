/*
 * Declares two positional records that carry work-line and technician-clock data, with init-only
 * properties and value-based equality.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts
{
    /// <summary>
    /// The four parts-related parameters at the end default to null, so callers can omit them.
    /// </summary>
    public record WorkLineDto(Guid LineKey, Guid DocId, string DocType, string DocNo, int LineNo, string ItemCode, string Description, string Qty, string Uom, string Decision, bool Billable, string State, List<WorkAssigneeDto> Assignees, decimal SoldHours, decimal ClockedHours, bool? PartsTaken = null, string? Available = null, string? ReservedElsewhere = null, bool? Short = null);
    /// <summary>
    /// Since and IdleSince are nullable strings rather than date types.
    /// </summary>
    public record WorkClockDto(Guid TechnicianId, string Name, string Skill, string State, Guid? JobId, string? JobNo, Guid? LineKey, string? LineLabel, string? Since, decimal RunningHours, decimal TodayHours, string? IdleSince, bool Stale, int OpenLines);
}
