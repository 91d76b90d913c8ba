/*
 * One payroll adjustment record, where pay head, quantity and rate may be null.
 */
using System;

namespace Talroria.Contracts;

public record AdjustmentDto(
    Guid Id, string EmployeeCode, string EmployeeName, string Period,
    string Kind, Guid? PayHeadId, string? HeadName, decimal? Qty, decimal? Rate, decimal Amount,
    string Reason, bool Applied);
