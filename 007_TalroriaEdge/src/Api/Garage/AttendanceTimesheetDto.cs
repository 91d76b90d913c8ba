using System.Collections.Generic;

namespace Talroria.Edge.Api.Garage;

/// <summary>Resolved shifts in a date range, with their rows and totals.</summary>
public sealed record AttendanceTimesheetDto(
    string                         From,
    string                         To,
    IReadOnlyList<AttendanceTimesheetRowDto> Rows,
    IReadOnlyList<AttendanceTimesheetTotalDto> Totals);
