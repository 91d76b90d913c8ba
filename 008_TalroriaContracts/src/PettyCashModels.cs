using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Petty cash advance row with its float and employee.
/// </summary>
public record PettyCashAdvanceDto(
    Guid Id, string FloatCode, string FloatName,
    string EmployeeCode, string EmployeeName,
    string AdvanceDate, decimal Amount, decimal Balance,
    string Purpose, string DocNo, string Status);

/// <summary>
/// List with summary for advances.
/// </summary>
public record PettyCashAdvanceListDto(
    EmployeeAdvanceSummaryDto Summary,
    List<PettyCashAdvanceDto> Rows);

/// <summary>
/// Request to post an advance.
/// </summary>
public record EmployeeAdvancePostRequest(
    string EmployeeCode,
    decimal Amount,
    string PaidVia = "CASH",
    string? Date = null,
    string? BankAccountCode = null,
    string? Reason = null,
    string? RecoveryStart = null,
    decimal MonthlyRecovery = 0,
    int Installments = 0,
    string? Kind = null);

/// <summary>
/// Response to posting an advance.
/// </summary>
public record EmployeeAdvancePostResult(Guid Id, Guid DocId, string DocNo);
