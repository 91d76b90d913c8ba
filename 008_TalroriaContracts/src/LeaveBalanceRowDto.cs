/*
 * One record per employee and leave type, carrying entitled, adjusted, taken and pending amounts
 * beside a balance, all as decimals.
 */
namespace Talroria.Contracts;

public record LeaveBalanceRowDto(
    Guid EmployeeId,
    string EmployeeCode,
    string EmployeeName,
    Guid LeaveTypeId,
    string LeaveTypeCode,
    string LeaveTypeName,
    bool IsPaid,
    decimal Entitled,
    decimal Adjusted,
    decimal Taken,
    decimal Pending,
    decimal Balance,
    string? LeaveTypeNameAr = null
);
