/*
 * Builds one job-board row from a card's header, line states, unbilled gross and invoice facts.
 * ToRow works out the stage and the local dates first. It then finds the pending approvals and
 * totals, and last the money status and the attention flag, and passes them all to the JobBoardRow
 * constructor. Stored timestamps are read as UTC instants and turned into dates on the report
 * scope's calendar, so day counts and overdue figures follow the scope.
 */
namespace Talroria.Edge.Domain.Garage;

public static partial class GarageJobBoard
{
    /// <summary>
    /// One board row from a job's header, its line states, the gross of its open billable lines and its
    /// invoices. A cancelled card reads as CANCELLED whatever state it was left in; amounts in another
    /// currency than the company's are flagged, not summed.
    /// </summary>
    private static JobBoardRow ToRow(HeaderRow h, IReadOnlyList<ServiceLineState> states, decimal unbilled,
        JobMoneyFacts money, GarageReportScope scope)
    {
        var cancelled = h.DocStatus == "CANCELLED";
        var stateCode = cancelled ? FsmJobCard.Cancelled : h.WorkflowState ?? "";
        var terminal = cancelled || h.WorkflowTerminal;
        // A cancelled card is checked first, then DELIVERED, then WORK_DONE or INVOICED, which
        // count as ready; any other terminal state is StageOther, and the rest are open.
        var stage = cancelled ? StageCancelled
            : stateCode == FsmJobCard.Delivered ? StageDelivered
            : stateCode is FsmJobCard.WorkDone or FsmJobCard.Invoiced ? StageReady
            : terminal ? StageOther : StageOpen;

        // The stored value's Kind is set to UTC, not converted, before the scope maps it to a
        // local date; a null stays null.
        DateOnly? Day(DateTime? at) =>
            at is { } v ? scope.LocalDate(new DateTimeOffset(DateTime.SpecifyKind(v, DateTimeKind.Utc))) : null;
        var date = DateOnly.FromDateTime(h.DocDate);
        var receivedAt = ParseInstant(h.ReceivedAt);
        var receivedOn = receivedAt is { } r ? scope.LocalDate(r) : date;
        var promisedAt = ParseInstant(h.PromisedAt);
        DateOnly? promisedOn = promisedAt is { } p ? scope.LocalDate(p) : null;
        var deliveredOn = Day(h.DeliveredAt);
        // Elapsed days run to delivery, or else to cancellation, or else to today, so a card that
        // is still open keeps ageing.
        var endOn = deliveredOn ?? Day(h.CancelledAt) ?? scope.Today;

        // Lines issued to the customer and not yet answered.
        var pending = states.Where(s => s.IsJobCardLine && s.IssueState == "ISSUED"
                                        && s.Decision is not ("APPROVED" or "DECLINED" or "WITHDRAWN" or "DIRECT")).ToList();
        var extraPending = pending.Count(s => s.Origin == "EXTRA_QUOTED");
        var totals = JobHubTotals.Core(states, h.FirstRevisionTotal);

        var warranty = h.ComebackCovered == "WARRANTY";
        // A null currency never equals the scope currency, so such a job is marked foreign.
        var foreign = !string.Equals(h.Currency?.Trim(), scope.Currency, StringComparison.OrdinalIgnoreCase);
        var invoices = money.Invoices;
        // Only invoices in the company currency are summed into invoiced; the others are passed on
        // as a count, invoices.Count minus home.Count.
        var home = invoices.Where(i => string.Equals(i.Currency.Trim(), scope.Currency, StringComparison.OrdinalIgnoreCase)).ToList();
        var invoiced = JobMoneyQueries.Billed(home).Sum(i => i.GrandTotal);
        var outstanding = money.CustomerOutstanding + money.InsurerOutstanding;
        // With no invoices, a job that has value and no warranty cover reads as not invoiced, and
        // otherwise as none. With invoices, the status comes from the customer and insurer
        // outstanding combined and from whether any invoice has a settlement.
        var moneyStatus = invoices.Count == 0
            ? (totals.JobValue > 0m && !warranty ? MoneyNotInvoiced : MoneyNone)
            : JobMoneyQueries.PaymentStatus("SUBMITTED", outstanding, invoices.Any(i => i.HasSettlement));

        var flag = GarageJobFlag.Resolve(new JobFlagInput(terminal, stateCode, promisedOn, h.HoldNote, extraPending,
            h.EstimateIssuedAt is { } issued ? new DateTimeOffset(DateTime.SpecifyKind(issued, DateTimeKind.Utc)) : null,
            h.ClaimId is not null, h.LpoNo), scope.Clock);

        return new JobBoardRow(
            h.JobId, h.CentreCode ?? h.DocNoFull, h.DocNoFull, date, h.DocStatus,
            stateCode, h.StateName ?? stateCode, stage, GarageJobTile.KeyOf(stateCode, h.DocStatus) ?? "", terminal, !terminal,
            h.PartyId, h.PartyCode ?? "", h.PartyName ?? "", h.PartyPhone,
            h.AssetId, h.Plate, GarageReportMath.VehicleText(h.Make, h.Model, h.Year) ?? "", h.Vin,
            h.AdvisorId, h.AdvisorName, h.BranchId,
            h.ClaimId is not null, h.InsurerName, h.ClaimNo, h.LpoNo,
            receivedAt, receivedOn,
            promisedAt, promisedOn,
            Day(h.CompletedAt), Day(h.InvoicedAt), deliveredOn,
            Math.Max(0, GarageReportMath.DaysBetween(receivedOn, endOn)),
            terminal ? null : GarageReportMath.OverdueDays(promisedOn, scope.Today),
            !terminal && GarageReportMath.DueToday(promisedOn, scope.Today), flag,
            pending.Count, extraPending,
            totals.Estimated, totals.Approved, totals.JobValue, warranty ? null : unbilled,
            invoiced, money.CustomerOutstanding, money.InsurerOutstanding, outstanding, moneyStatus,
            invoices.Count - home.Count, invoices,
            h.Currency?.Trim() ?? "", foreign,
            PendingAmount: pending.Sum(s => s.Line.LineTotal),
            ZeroBill: warranty);
    }
}
