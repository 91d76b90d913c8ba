/*
 * Positional records with value equality carry these shapes, and dates travel as plain strings
 * rather than DateTime, so nothing here parses or checks them.
 */
namespace Talroria.Contracts;

public record LeaveRequestDto(
    Guid Id,
    string EmployeeCode,
    string EmployeeName,
    Guid LeaveTypeId,
    string LeaveTypeCode,
    string LeaveTypeName,
    bool IsPaid,
    string FromDate,
    string ToDate,
    decimal Days,
    string Status,
    string? Reason,
    string? DecisionNote,
    string? LeaveTypeNameAr = null);

/// <summary>
/// Days and Reason default to null, so a caller needs only the employee code, leave type and dates.
/// </summary>
public record LeaveRequestSaveRequest(
    string EmployeeCode,
    Guid LeaveTypeId,
    string FromDate,
    string ToDate,
    decimal? Days = null,
    string? Reason = null);

public record LeaveDecisionRequest(string? Note = null);
