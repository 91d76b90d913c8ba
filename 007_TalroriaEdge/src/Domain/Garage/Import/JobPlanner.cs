/*
 * Plans legacy JOB rows and builds the write model for each job together with its lines. Plan
 * first groups every JOB_LINE row under its job and hashes the job plus those lines. It then
 * rejects on key, job number, date and vehicle checks, in that order. Otherwise it runs Build to
 * collect warnings and either returns the existing map hit or plans a CREATE. Build turns the
 * cells into a LegacyJobWrite: dates, amounts, a lifecycle from LegacyJobState, a display label, a
 * payment status, and at most MaxLines line bodies. JobLinePlanner shares LineNoOf and MaxLines,
 * so both planners agree on which lines count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Talroria.Edge.Domain.Garage.Import;

public sealed record LegacyLineWrite(
    int LineNo, string LineSource, string? ItemType,
    string Description, decimal? Qty, decimal? Rate, decimal? Amount);

public sealed class JobPlanner : IEntityPlanner
{
    /// <summary>
    /// Shared by Build's line loop and JobLinePlanner's per-job count.
    /// </summary>
    public const int MaxLines = 200;

    public string Entity => "JOB";

    public ImportPlanResult Plan(ImportPlanInput input)
    {
        var resolver      = new RefResolver(input);
        var linesByJob    = LinesByJob(input.RowsOf("JOB_LINE"));
        var planned       = new List<PlannedRow>();
        var seenKeys      = new HashSet<string>(StringComparer.Ordinal);

        foreach (var r in input.RowsOf(Entity).OrderBy(r => r.RowNo))
        {
            var lines = linesByJob.TryGetValue(r.SourceKey, out var g) ? g : [];
            // Computed before any check, so even rejected rows carry a hash built from the job row
            // and its lines in LinesByJob order.
            var jobHash = MapHashOf(r, lines);

            if (ImportPlanner.KeyProblem(r, seenKeys) is { } keyProblem)
            { planned.Add(keyProblem with { MapHash = jobHash }); continue; }

            if (ImportCells.Clean(ImportCells.Get(r.Cells, "job_no"), 60, out _) is null)
            { planned.Add(ImportPlanner.Row(r, "REJECT", "OLD_ID_REQUIRED",        mapHash: jobHash)); continue; }
            if (ImportCells.ParseDate(ImportCells.Get(r.Cells, "job_date")) is null)
            { planned.Add(ImportPlanner.Row(r, "REJECT", "DATE_INVALID",           mapHash: jobHash)); continue; }
            // A missing vehicle rejects the job, while a missing customer below only adds a
            // warning.
            if (!resolver.Vehicle(ImportCells.Get(r.Cells, "old_vehicle_id")))
            { planned.Add(ImportPlanner.Row(r, "REJECT", "VEHICLE_NOT_IMPORTED",   mapHash: jobHash)); continue; }

            // Build runs before the map lookup so that a map hit still gets current warnings.
            var work = Build(r.Cells, lines, input.Settings.Cutover, out var w);
            if (!resolver.Party(ImportCells.Get(r.Cells, "old_customer_id")).Resolved) w.Add("CUSTOMER_NOT_IMPORTED");

            var mapHit = ImportPlanner.MapHit(input, r, Entity, "history", jobHash);
            // Distinct is needed because Txt can add TEXT_TRUNCATED once per field and LINE_EMPTY
            // is added once per empty line.
            if (mapHit is not null)
            { planned.Add(mapHit with { Warnings = w.Distinct().ToList() }); continue; }   // never re-edit human corrections

            planned.Add(ImportPlanner.Row(r, "CREATE", "NEW_RECORD", w, mapHash: jobHash));
        }
        return new ImportPlanResult(planned, []);
    }

    /// <summary>Job-order lines joined under their job (source_record_id = old_job_id), line-number order
    /// with the insertion order as a deterministic tiebreak (non-unique or malformed line numbers).</summary>
    public static Dictionary<string, List<StagedRow>> LinesByJob(IEnumerable<StagedRow> lineRows) =>
        lineRows
            .Where(r => ImportCells.Get(r.Cells, "old_job_id") is not null)
            .GroupBy(r => ImportCells.Get(r.Cells, "old_job_id")!.Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                          g => g.OrderBy(r => LineNoOf(r) ?? int.MaxValue).ThenBy(r => r.RowNo).ToList(),
                          StringComparer.Ordinal);

    /// <summary>
    /// A change to any line's content hash, or to the order of the lines, can change the job's
    /// hash.
    /// </summary>
    public static string MapHashOf(StagedRow job, IEnumerable<StagedRow> lines) =>
        ImportRowHash.Combine(job.ContentHash, lines.Select(l => l.ContentHash));

    public static int? LineNoOf(StagedRow r)
    {
        var n = ImportCells.ParseDecimal(ImportCells.Get(r.Cells, "line_no"));
        // Accepts only whole numbers from 1 to 1,000,000, which keeps the int cast in range: "3"
        // gives 3, while "2.5", "0" and "1000001" give null.
        return n is { } d && d == decimal.Truncate(d) && d >= 1 && d <= 1_000_000 ? (int)d : null;
    }

    public static LegacyJobWrite Build(IReadOnlyDictionary<string, string> cells,
        IReadOnlyList<StagedRow> lineRows, DateOnly? cutover, out List<string> warnings)
    {
        // The out parameter cannot be used inside the local function Txt, so warnings and Txt
        // share this local list instead.
        var warns = new List<string>();
        warnings = warns;
        // Plan rejects rows with an unparseable date before calling Build, so the default date
        // appears only when Build is called directly.
        var date = ImportCells.ParseDate(ImportCells.Get(cells, "job_date")) ?? default;
        // With a cutover of 2020-06-30, a job dated 2020-07-01 is warned about but still built.
        if (cutover is { } c && date > c) warnings.Add("DATE_AFTER_CUTOVER");

        string? Txt(string col, int max, bool multiline = false)
        {
            var s = ImportCells.Clean(ImportCells.Get(cells, col), max, out var trunc, multiline);
            if (trunc) warns.Add("TEXT_TRUNCATED");
            return s;
        }

        var oldStatus = ImportCells.Clean(ImportCells.Get(cells, "status_text"), 60, out _) ?? "";
        var invoiceNos    = Txt("invoice_nos", 500);
        var invoiceNet    = ImportCells.ParseDecimal(ImportCells.Get(cells, "invoice_net"));
        var invoiceVat    = ImportCells.ParseDecimal(ImportCells.Get(cells, "invoice_vat"));
        var invoiceTotal  = ImportCells.ParseDecimal(ImportCells.Get(cells, "invoice_total"));
        // Checked only when all three amounts parse. For example, 100 + 5 against a total of
        // 105.04 passes, but against 105.10 it warns.
        if (invoiceNet is { } n && invoiceVat is { } vat && invoiceTotal is { } tot &&
            Math.Abs(n + vat - tot) > 0.05m) warnings.Add("TOTALS_DONT_ADD");

        // A job counts as invoiced if it has any invoice number or a total above zero.
        var hasInvoice = invoiceNos is not null || (invoiceTotal is > 0m);
        // A blank is_active means active, and a blank is_in_garage means out of the garage. A job
        // with neither field and no invoice therefore classifies as Closed.
        var isActive   = ImportCells.ParseBool(ImportCells.Get(cells, "is_active")) ?? true;
        var inGarage   = ImportCells.ParseBool(ImportCells.Get(cells, "is_in_garage")) ?? false;
        var lifecycle  = LegacyJobState.Classify(isActive, inGarage, hasInvoice, oldStatus);
        var label      = LegacyStatusMap.Display(oldStatus, lifecycle, out var unmapped);

        var odoText = ImportCells.Get(cells, "odometer_text");
        var odo = ImportCells.ParseOdometer(odoText);
        if (odoText is not null && odo is null) warnings.Add("ODO_UNREADABLE");

        // line bodies (cap 200, referenced JOB_LINE rows only)
        var lines = new List<LegacyLineWrite>();
        var truncated = false;
        foreach (var l in lineRows)
        {
            var desc = ImportCells.Clean(ImportCells.Get(l.Cells, "description"), 300, out _);
            // The empty-line warning comes before the line-number check, so a blank line with a
            // bad number still warns.
            if (desc is null) { warnings.Add("LINE_EMPTY"); continue; }
            if (JobPlanner.LineNoOf(l) is not { } lineNo) continue;        // planner rejects; classifier: prevented
            // Only lines that get past the empty, number and cap checks are kept, so the flag is
            // set once 200 lines have already been kept and another valid line arrives.
            if (lines.Count >= MaxLines) { truncated = true; continue; }
            // Input is ordered by line number, then row number, so the earliest source row keeps a
            // repeated line number.
            if (lines.Any(x => x.LineNo == lineNo)) continue;            // duplicate → first wins
            // Any line_source other than JOB_ORDER, including a blank, is stored as INVOICE; an
            // unknown item type becomes null.
            var src  = (ImportCells.Get(l.Cells, "line_source") ?? "").Trim().ToUpperInvariant() switch
                { "JOB_ORDER" => "JOB_ORDER", _ => "INVOICE" };
            var item = (ImportCells.Get(l.Cells, "item_type") ?? "").Trim().ToUpperInvariant() switch
                { "PART" => "PART", "SERVICE" => "SERVICE", _ => null };
            lines.Add(new LegacyLineWrite(lineNo, src, item, desc,
                ImportCells.ParseDecimal(ImportCells.Get(l.Cells, "qty")),
                ImportCells.ParseDecimal(ImportCells.Get(l.Cells, "rate")),
                ImportCells.ParseDecimal(ImportCells.Get(l.Cells, "amount"))));
        }
        if (truncated) warnings.Add("LINES_TRUNCATED");

        var paid   = (ImportCells.Get(cells, "paid_status") ?? "").Trim().ToUpperInvariant();
        // For example, a job with no invoice is NOT_INVOICED whatever paid_status says, and an
        // invoiced job with "settled" becomes UNKNOWN.
        var billSt = !hasInvoice ? "NOT_INVOICED"
                   : paid is "PAID" or "PART_PAID" or "UNPAID" ? paid : "UNKNOWN";

        // A blank old status is stored as "-", and the unmapped flag from LegacyStatusMap is what
        // fills IsRepeatWork.
        return new LegacyJobWrite(
            LegacyNo: ImportCells.Clean(ImportCells.Get(cells, "job_no"), 60, out _) ?? "",
            VisitDate: date,
            VehicleInAt: ImportCells.ParseInstant(ImportCells.Get(cells, "vehicle_in_at")),
            DeliveredAt: ImportCells.ParseInstant(ImportCells.Get(cells, "delivered_at")),
            PartyName: Txt("customer_name", 200)!,
            InsurerName: Txt("insurer_name", 200),
            ClaimNo: Txt("claim_no", 60), LpoNo: Txt("lpo_no", 60),
            PoliceReport: Txt("police_report", 60), AdvisorName: Txt("advisor_name", 80),
            Odometer: odo, FuelText: Txt("fuel_text", 40),
            Complaints: Txt("complaints", 4000, multiline: true),
            Recommendations: Txt("recommendations", 4000, multiline: true),
            WorkSummary: LegacyWorkSummary.Build(lines.Select(x => x.Description)),
            OldStatus: oldStatus.Length == 0 ? "-" : oldStatus, StateGroup: lifecycle,
            IsRepeatWork: unmapped, DisplayStatus: label,
            OnHold: ImportCells.ParseBool(ImportCells.Get(cells, "on_hold")) ?? false,
            VehicleInGarage: inGarage,
            InvoiceNos: invoiceNos, AmountNet: invoiceNet, AmountVat: invoiceVat, AmountTotal: invoiceTotal,
            EstimatedAmount: ImportCells.ParseDecimal(ImportCells.Get(cells, "estimated_amount")),
            ApprovedAmount: ImportCells.ParseDecimal(ImportCells.Get(cells, "approved_amount")),
            PaymentStatus: billSt, Lines: lines, LinesTruncated: truncated);
    }
}
