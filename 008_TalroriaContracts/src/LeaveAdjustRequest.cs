/*
 * Adjusts one employee's leave of one type in one year by Days; the employee is named by code, not
 * Guid.
 */
namespace Talroria.Contracts;

public record LeaveAdjustRequest(
    string EmployeeCode,
    Guid LeaveTypeId,
    int Year,
    decimal Days,
    string? Note = null
);
