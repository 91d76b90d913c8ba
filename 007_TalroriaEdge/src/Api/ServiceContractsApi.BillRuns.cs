/*
 * Declares nested records for service contract billing: one bill run over a billing period, a row
 * for a failed bill registration, and the JSON input shape for a contract's service line.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text.Json;
using Dapper;
using Npgsql;
using static Talroria.Edge.Domain.ServiceContractSchedule;

#pragma warning disable CS8768
namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    private sealed partial record BillService;

    /// <summary>
    /// Only and OnlyDates default to null, so a run built without them is a regular period or
    /// closing run.
    /// </summary>
    private sealed record BillRun(BillPeriod Period, bool Closing,
        DateOnly InvoiceDate, DateOnly VisitFrom, DateOnly VisitTo,
        Guid[] Only = null, DateOnly[] OnlyDates = null)
    {
        public bool Late => Only != null;
        /// <summary>
        /// Late takes precedence over Closing: a run with Only set and Closing true reports "LATE".
        /// </summary>
        public string Kind => Late ? "LATE" : Closing ? "CLOSING" : "PERIOD";
        /// <summary>
        /// Identifies the run by its billing period's start date.
        /// </summary>
        public DateOnly Key => Period.From;
    }

    /// <summary>
    /// 請求登録が失敗したときの「要対応」行。
    /// </summary>
    public sealed record ScBillingFailure(Guid ContractId, Guid? BranchId, string ContractNo,
                            string From, string Message);
    #region JSON 入力

    /// <summary>
    /// Most fields are nullable, so properties missing from the JSON stay null; BillBasis also
    /// defaults to null when omitted.
    /// </summary>
    public sealed record ScServiceRequest(
        Guid? Id, Guid? SiteId, Guid? ItemId, string ItemCode, string Description,
        string FreqKind, int? IntervalN, string Weekdays, int? MonthDay,
        List<string>? CustomDates, string VisitTime, int? DurationMinutes,
        Guid? TeamId, decimal? MonthlyFee, decimal? VisitRate,
        List<string>? Checklist, bool? IsActive, string? BillBasis = null);
    #endregion
}
