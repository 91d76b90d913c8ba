/*
 * Carries one payroll adjustment to save; omitted optional values default to null.
 */
namespace Talroria.Contracts;

public record AdjustmentSaveRequest(string EmployeeCode, string Period, string Kind,
    Guid? PayHeadId = null, decimal? Qty = null, decimal? Rate = null, decimal? Amount = null, string? Reason = null);
