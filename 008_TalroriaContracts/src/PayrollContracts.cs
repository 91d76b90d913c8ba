/*
 * Positional records describe payroll data: a run carries period, status, totals, headcount,
 * optional approval and payment document references, and its payslips; a list wraps runs.
 */
namespace Talroria.Contracts;

/// <summary>
/// Lines is optional and is null when omitted, so readers must handle a missing list.
/// </summary>
public record PayslipDto(Guid Id, string EmployeeCode, string EmployeeName, decimal Gross, decimal Deductions, decimal Net, bool WpsIncluded, string? MohrePersonCode, string? Iban,
    List<PayslipLineDto>? Lines = null);
public record PayrollRunDto(Guid Id, string Period, string Status, decimal Gross, decimal Deductions, decimal Net, int Headcount, Guid? ApprovalDocId, string? ApprovalDocNo, Guid? PaymentDocId, string? PaymentDocNo, List<PayslipDto> Payslips);
public record PayrollRunListDto(List<PayrollRunDto> Rows);
