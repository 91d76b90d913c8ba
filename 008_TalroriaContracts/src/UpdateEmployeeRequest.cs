/*
 * Immutable records that carry employee update requests and advance data, with dates held as
 * strings and related entities given as codes. They hold data only and perform no validation.
 */
namespace Talroria.Contracts;

/// <summary>
/// Only Name is required. Omitted pay figures default to zero and IsActive defaults to true, so a
/// caller that leaves them out sends those values.
/// </summary>
public record UpdateEmployeeRequest(
    string Name, string? NameAr = null,
    string? BranchCode = null, string? DepartmentCode = null, string? DesignationCode = null,
    string? MohrePersonCode = null, string? EmiratesId = null, string? EmiratesIdExpiry = null,
    string? PassportNo = null, string? PassportExpiry = null, string? VisaExpiry = null,
    string? LabourCardExpiry = null, string? Iban = null,
    decimal Basic = 0, decimal HousingAllowance = 0, decimal TransportAllowance = 0, decimal OtherAllowance = 0,
    string? JoinedOn = null, string? AppUsername = null, bool IsActive = true);

public record EmployeeAdvanceSummaryDto(decimal Issued, decimal Balance, int Count);

/// <summary>
/// Kind, PausedUntil and EmployeeId default to null, so positional callers may omit them.
/// </summary>
public record EmployeeAdvanceDto(
    Guid Id, string EmployeeCode, string EmployeeName, string AdvanceDate, decimal Amount, string? PaidVia, string? Reason,
    string? RecoveryStart, decimal MonthlyRecovery, int Installments, decimal Balance, string? DocNo,
    string? Kind = null, string? PausedUntil = null, string? EmployeeId = null);
