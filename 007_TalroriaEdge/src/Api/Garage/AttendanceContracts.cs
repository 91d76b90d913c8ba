/*
 * Immutable records that carry attendance data out of the API: the result of a clock action, a
 * per-date board of employee rows, and timesheet rows with per-employee totals. They hold no
 * logic. Dates and times travel as strings and durations as whole minutes, so formatting and
 * summing happen where the records are built.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Pairs the recorded clock event with an AttendanceMeDto, so a single response returns both.
/// </summary>
public sealed record AttendanceClockResult(AttendanceEventDto Event, AttendanceMeDto Me);

/// <summary>One employee's position on the shop-floor board.</summary>
public sealed record AttendanceBoardRowDto(
    Guid EmployeeId, string EmployeeName, string Role, string State, string Since,
    string FirstIn, string LastOut, int WorkedMinutes, int BreakMinutes, IReadOnlyList<string> Flags);

/// <summary>The shop-floor status board for a business-local date.</summary>
public sealed record AttendanceBoardDto(string Date, IReadOnlyList<AttendanceBoardRowDto> Rows);

/// <summary>One employee-day of the admin timesheet.</summary>
public sealed record AttendanceTimesheetRowDto(
    Guid EmployeeId, string EmployeeName, string Date, string FirstIn, string LastOut,
    int WorkedMinutes, int BreakMinutes, IReadOnlyList<string> Flags);

/// <summary>One employee's totals over a timesheet range.</summary>
public sealed record AttendanceTimesheetTotalDto(
    Guid EmployeeId, string EmployeeName, int Days, int WorkedMinutes, int BreakMinutes);
