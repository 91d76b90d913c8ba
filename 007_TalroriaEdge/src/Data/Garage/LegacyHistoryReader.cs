/*
 * Reads a company's legacy garage history from PostgreSQL through Dapper and shapes it into the
 * yard view's DTOs. ListLightAsync returns a short per-vehicle list, and LoadAsync fills in full
 * visits with their lines for a given set of ids. LoadForVehicleAsync joins the two: it lists
 * every visit, loads details only for the requested page, and computes totals over the whole list.
 * OpenJobsAsync builds a worklist for one import batch. Price fields, and optionally insurance
 * fields, are set to null in memory according to the caller's flags, and every query filters on
 * company id and the deleted flag.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage.Import;

namespace Talroria.Edge.Data.Garage;

/// <summary>Reads the immutable legacy history for the yard view: header + ordered lines.</summary>
public sealed record LegacyLight(Guid Id, DateOnly VisitDate, string StateGroup, Guid? PartyId, decimal? AmountTotal, string Currency, bool HasInsurer = false);

public static class LegacyHistoryReader
{
    /// <summary>
    /// Shared column list with no WHERE clause, so callers append their own filter. The aliases
    /// match HeaderRow's property names, which is how Dapper maps each column.
    /// </summary>
    private const string HeaderSelect = """
SELECT h.id AS Id, h.legacy_no AS LegacyNo, h.visit_date AS VisitDate, h.delivered_at AS DeliveredAt, h.old_status AS OldStatus,
       h.state_group AS StateGroup, h.is_repeat_work AS IsRepeatWork, h.on_hold AS OnHold, h.vehicle_in_garage AS VehicleInGarage,
       h.party_id AS PartyId, h.party_name AS PartyName, h.insurer_name AS InsurerName, h.claim_no AS ClaimNo, h.lpo_no AS LpoNo,
       h.police_report AS PoliceReport, h.advisor_name AS AdvisorName, h.odometer AS Odometer, h.fuel_text AS FuelText,
       h.complaints AS Complaints, h.recommendations AS Recommendations, h.work_summary AS WorkSummary, h.invoice_nos AS InvoiceNos,
       h.currency AS Currency, h.amount_net AS AmountNet, h.amount_vat AS AmountVat, h.amount_total AS AmountTotal,
       h.estimated_amount AS EstimatedAmount, h.payment_status AS PaymentStatus, h.plate_display AS PlateDisplay
FROM garage_history_legacy h
""";

    /// <summary>All (non-deleted) visits for one vehicle — header + label only, no lines.</summary>
    public static async Task<List<LegacyLight>> ListLightAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid vehicleId, bool includeCancelled, CancellationToken ct)
    {
        // When @Cancelled is true the OR is satisfied and CANCELLED rows are kept. Sorting on id
        // after visit_date gives a fixed order for visits on the same day, so paging over this
        // list is stable.
        const string sql = """
SELECT h.id AS Id, h.visit_date AS VisitDate, h.state_group AS StateGroup, h.party_id AS PartyId, h.amount_total AS AmountTotal,
       h.currency AS Currency, (h.insurer_party_id IS NOT NULL OR h.insurer_name IS NOT NULL) AS HasInsurer
FROM garage_history_legacy h
WHERE h.company_id = @C AND h.garage_vehicle_id = @V AND NOT h.is_deleted AND (@Cancelled OR h.state_group <> 'CANCELLED')
ORDER BY h.visit_date DESC, h.id DESC
""";
        var rows = await conn.QueryAsync<LightRow>(new CommandDefinition(
            sql, new { C = companyId, V = vehicleId, Cancelled = includeCancelled }, tx, cancellationToken: ct));
        // The visit date arrives as a DateTime and any time part is dropped when it is converted
        // to DateOnly.
        return rows.Select(r => new LegacyLight(r.Id, DateOnly.FromDateTime(r.VisitDate), r.StateGroup, r.PartyId, r.AmountTotal, r.Currency, r.HasInsurer)).ToList();
    }

    public static async Task<List<LegacyVisitDto>> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, IReadOnlyList<Guid> ids, bool canSeePrices, CancellationToken ct, bool canSeeInsurance = true)
    {
        // An empty id list returns at once and no query is sent.
        if (ids.Count == 0) return [];

        // Ids that are unknown, deleted, or belong to another company produce no header, so they
        // are missing from this dictionary.
        var headers = (await conn.QueryAsync<HeaderRow>(new CommandDefinition(
            HeaderSelect + " WHERE h.company_id = @C AND h.id = ANY(@Ids) AND NOT h.is_deleted",
            new { C = companyId, Ids = ids.ToArray() }, tx, cancellationToken: ct))).ToDictionary(h => h.Id);

        // A single query fetches the lines for every requested header. Ordering by header and then
        // line_no means each lookup group keeps line_no order.
        var lines = await conn.QueryAsync<LineRow>(new CommandDefinition("""
SELECT l.garage_history_legacy_id AS HeaderId, l.line_no AS LineNo, l.line_source AS LineSource, l.item_type AS ItemType,
       l.description AS Description, l.qty AS Qty, l.rate AS Rate, l.amount AS Amount
FROM garage_history_legacy_line l
WHERE l.company_id = @C AND l.garage_history_legacy_id = ANY(@Ids) AND NOT l.is_deleted
ORDER BY l.garage_history_legacy_id, l.line_no
""", new { C = companyId, Ids = ids.ToArray() }, tx, cancellationToken: ct));
        var byHeader = lines.ToLookup(l => l.HeaderId);
        // The final DTO argument is true when a visit has at least this many lines, for example
        // 200 gives true and 199 gives false.
        const int lineCap = 200;

        var out_ = new List<LegacyVisitDto>();
        // Results follow the caller's id order rather than the SQL order. Ids without a header are
        // skipped, so the result can be shorter than ids.
        foreach (var id in ids)
        {
            if (!headers.TryGetValue(id, out var h)) continue;
            // Only the display text is used here and the out value is discarded.
            var display = LegacyStatusMap.Display(h.OldStatus, h.StateGroup, out _);
            // Quantity is always kept, while rate and amount become null when prices are hidden.
            var dlines = byHeader[id].Select(l => new LegacyLineDto(
                l.LineNo, l.LineSource, l.ItemType, l.Description, l.Qty,
                canSeePrices ? l.Rate : null, canSeePrices ? l.Amount : null)).ToList();
            // Insurance fields are nulled unless canSeeInsurance is set, and payment status is
            // hidden along with the amounts. DeliveredAt is formatted only when it has a value.
            out_.Add(new LegacyVisitDto(
                h.Id, h.LegacyNo, Iso(h.VisitDate), h.DeliveredAt is { } d ? Iso(d) : null, display, h.OldStatus, h.StateGroup,
                h.IsRepeatWork, h.OnHold, h.VehicleInGarage,
                h.PartyId, h.PartyName,
                canSeeInsurance ? h.InsurerName : null, canSeeInsurance ? h.ClaimNo : null,
                canSeeInsurance ? h.LpoNo : null, canSeeInsurance ? h.PoliceReport : null,
                h.AdvisorName, h.Odometer, h.FuelText, h.Complaints, h.Recommendations,
                h.WorkSummary, h.InvoiceNos,
                h.Currency, canSeePrices ? h.AmountNet : null, canSeePrices ? h.AmountVat : null, canSeePrices ? h.AmountTotal : null,
                canSeePrices ? h.PaymentStatus : null, AmountsHidden: !canSeePrices, dlines, dlines.Count >= lineCap));
        }
        return out_;
    }

    /// <summary>
    /// The page number is 1-based. For example, page 2 with size 20 skips 20 visits and takes the
    /// next 20. A page past the end gives an empty visit list, but counts and totals still cover
    /// every visit.
    /// </summary>
    public static async Task<LegacyHistoryDto?> LoadForVehicleAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid vehicleId, bool canSeePrices, int page, int size, CancellationToken ct, bool canSeeInsurance = true)
    {
        // Cancelled visits are included so that the count and the date range cover the full
        // history.
        var all = await ListLightAsync(conn, tx, companyId, vehicleId, includeCancelled: true, ct);
        // ExecuteScalar yields null when there is no company row or the column is null, and then
        // "AED" is used.
        var baseCurrency = (await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @C", new { C = companyId }, tx, cancellationToken: ct)) ?? "AED");
        var pageIds = all.Skip((page - 1) * size).Take(size).Select(v => v.Id).ToList();
        var visits = await LoadAsync(conn, tx, companyId, pageIds, canSeePrices, ct, canSeeInsurance);
        // The base currency is trimmed before it is passed to the totals helper. The helper's
        // second result is not used.
        var (sum, _) = LegacyHistoryTotals.Sum(all.Select(v => (v.StateGroup, v.Currency, v.AmountTotal)), baseCurrency.Trim());
        // The CLOSED and OPEN counts match the state group exactly. The first and last visit dates
        // are null when the vehicle has no visits, and the sum is null when prices are hidden.
        return new LegacyHistoryDto(vehicleId, visits, all.Count,
            all.Count(v => v.StateGroup == "CLOSED"), all.Count(v => v.StateGroup == "OPEN"),
            canSeePrices ? sum : null, all.Count == 0 ? null : ImportCells.Iso(all.Min(v => v.VisitDate)),
            all.Count == 0 ? null : ImportCells.Iso(all.Max(v => v.VisitDate)),
            AmountsHidden: !canSeePrices);
    }

    /// <summary>
    /// The reconciliation worklist for a finished payload import: OPEN legacy
    /// jobs plus anything batch-flagged as being in the garage — those must be checked by hand.
    /// </summary>
    public static async Task<List<LegacyOpenJobDto>> OpenJobsAsync(
        NpgsqlConnection conn, Guid companyId, Guid batchId, bool canSeePrices, CancellationToken ct)
    {
        // This query runs without a transaction. It selects OPEN jobs, plus any job flagged as in
        // the garage that is not cancelled, so a closed job still in the garage appears. Rows are
        // listed oldest first, with ties broken by legacy number.
        var rows = await conn.QueryAsync<HeaderRow>(new CommandDefinition(HeaderSelect + """
 WHERE h.company_id = @C AND h.garage_import_batch_id = @B AND NOT h.is_deleted
   AND (h.state_group = 'OPEN' OR (h.vehicle_in_garage AND h.state_group <> 'CANCELLED'))
 ORDER BY h.visit_date, h.legacy_no
""", new { C = companyId, B = batchId }, cancellationToken: ct));
        // The worklist shows the estimated amount instead of the invoiced totals, and it is hidden
        // when prices are hidden.
        return rows.Select(h => new LegacyOpenJobDto(
            h.LegacyNo, Iso(h.VisitDate), h.PlateDisplay, h.PartyName, h.Complaints,
            canSeePrices ? h.EstimatedAmount : null, h.OldStatus,
            LegacyStatusMap.Display(h.OldStatus, h.StateGroup, out _), h.VehicleInGarage,
            AmountsHidden: !canSeePrices)).ToList();
    }

    /// <summary>
    /// Using the invariant culture keeps the yyyy-MM-dd text independent of the thread's culture
    /// and calendar.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Dapper target for the light query. The strings default to empty so they are non-null before
    /// mapping.
    /// </summary>
    private sealed class LightRow
    {
        public Guid Id { get; set; }
        public DateTime VisitDate { get; set; }
        public string StateGroup { get; set; } = "";
        public Guid? PartyId { get; set; }
        public decimal? AmountTotal { get; set; }
        public string Currency { get; set; } = "";
        public bool HasInsurer { get; set; }
    }

    /// <summary>
    /// Dapper target for HeaderSelect, with one property per alias.
    /// </summary>
    private sealed class HeaderRow
    {
        public Guid Id { get; set; }
        public string LegacyNo { get; set; } = "";
        public DateTime VisitDate { get; set; }
        public DateTime? DeliveredAt { get; set; }
        public string OldStatus { get; set; } = "";
        public string StateGroup { get; set; } = "";
        public bool IsRepeatWork { get; set; }
        public bool OnHold { get; set; }
        public bool VehicleInGarage { get; set; }
        public Guid? PartyId { get; set; }
        public string? PartyName { get; set; }
        public string? InsurerName { get; set; }
        public string? ClaimNo { get; set; }
        public string? LpoNo { get; set; }
        public string? PoliceReport { get; set; }
        public string? AdvisorName { get; set; }
        public decimal? Odometer { get; set; }
        public string? FuelText { get; set; }
        public string? Complaints { get; set; }
        public string? Recommendations { get; set; }
        public string? WorkSummary { get; set; }
        public string? InvoiceNos { get; set; }
        public string Currency { get; set; } = "";
        public decimal? AmountNet { get; set; }
        public decimal? AmountVat { get; set; }
        public decimal? AmountTotal { get; set; }
        public decimal? EstimatedAmount { get; set; }
        public string PaymentStatus { get; set; } = "";
        public string? PlateDisplay { get; set; }
    }

    /// <summary>
    /// Dapper target for the line query. HeaderId is the key used to group lines under their visit.
    /// </summary>
    private sealed class LineRow
    {
        public Guid HeaderId { get; set; }
        public int LineNo { get; set; }
        public string LineSource { get; set; } = "";
        public string? ItemType { get; set; }
        public string Description { get; set; } = "";
        public decimal? Qty { get; set; }
        public decimal? Rate { get; set; }
        public decimal? Amount { get; set; }
    }
}
