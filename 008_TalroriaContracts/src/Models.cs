/*
 * Declares two immutable records for amortization data: a whole schedule with its nested lines,
 * and a flat entry for one period's amount.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Dates are held as strings. Record equality compares Lines by reference, not by content.
/// </summary>
public record AmortizationScheduleDto(
    Guid Id,
    string ScheduleNo,
    string Kind,
    string Description,
    string Status,
    decimal TotalAmount,
    decimal AmortizedAmount,
    decimal Balance,
    string StartDate,
    string EndDate,
    int Periods,
    string Frequency,
    string Method,
    string PostingMode,
    string BalanceSheetAccountCode,
    string BalanceSheetAccountName,
    string PlAccountCode,
    string PlAccountName,
    string CostCenterCode,
    string SourceDocNo,
    string NextPostDate,
    List<AmortizationLineDto> Lines);

/// <summary>
/// Holds ScheduleId together with copies of schedule fields and account codes, so each entry reads
/// on its own.
/// </summary>
public record AmortizationDueDto(
    Guid LineId,
    Guid ScheduleId,
    string ScheduleNo,
    string Kind,
    string Description,
    string PeriodLabel,
    string PeriodDate,
    decimal Amount,
    decimal BalanceAfter,
    string PlAccountCode,
    string PlAccountName,
    string BsAccountCode,
    string BsAccountName,
    string Status);
