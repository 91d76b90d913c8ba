/*
 * Works out warranty cover for garage items on sales invoices. Period holds an item's months, days
 * and km; EndsOn and DaysLeft turn it into an end date and a day count; Text and Line turn it into
 * English or Arabic words. InvoiceLineAsync reads one invoice's lines with Dapper and passes them
 * through Line to build the printed sentence. CoverAsync reads a vehicle's invoices that are tied
 * to job cards, keeps the covers still in force and maps them to WarrantyCoverDto, while
 * EarlierJobsAsync lists the vehicle's job cards with their latest invoice number. Every query
 * runs on the caller's connection and optional transaction.
 */
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>Garage line warranty (months / days / km), read from item.warranty_months and item.extra->'garage'. Months take precedence over days
/// for the end date; a km-only cover is kept for <see cref="KmOnlyLookbackDays"/> days after the invoice. Printed on the invoice and listed per vehicle.</summary>
public static class GarageWarranty
{
    /// <summary>
    /// CoverAsync keeps a cover that has km but no months or days while the invoice date plus this
    /// many days is today or later.
    /// </summary>
    public const int KmOnlyLookbackDays = 730;

    /// <summary>
    /// Any of the three values may be null. Zero and negative values are treated the same as null.
    /// </summary>
    public sealed record Period(int? Months, int? Days, int? Km)
    {
        /// <summary>
        /// Lifted comparisons on null give false, so Period(null, 0, null) has Any false, while
        /// Period(0, 15, null) has both Any and HasDate true.
        /// </summary>
        public bool Any => Months > 0 || Days > 0 || Km > 0;
        public bool HasDate => Months > 0 || Days > 0;
    }

    /// <summary>An item's cover from its stored months, days and km; null when none of them is positive.</summary>
    public static Period? FromRef(int? months, int? days, int? km) =>
        new Period(months, days, km) is { Any: true } p ? p : null;

    /// <summary>
    /// Months win over days, so Period(6, 30, 3000) ends six months after start and its 30 days are
    /// ignored. A km-only period returns null, and callers then fall back on KmOnlyLookbackDays.
    /// </summary>
    public static DateOnly? EndsOn(DateOnly start, Period p)
        => p.Months is > 0 ? start.AddMonths(p.Months.Value) : p.Days is > 0 ? start.AddDays(p.Days.Value) : null;

    /// <summary>
    /// Subtracts DayNumber values, so an end date 10 days ahead gives 10, the end day itself gives
    /// 0, and a past end date gives a negative number.
    /// </summary>
    public static int DaysLeft(DateOnly today, DateOnly endsOn) => endsOn.DayNumber - today.DayNumber;

    /// <summary>One coverage in words: "6 months / 3,000 km"; Arabic: "<n> شهر/أشهر/شهرًا" or "<n> يوم/أيام/يومًا", then "<n> كم".</summary>
    public static string Text(Period p, bool arabic = false)
    {
        var bits = new List<string>();
        // The day count is shown only when there are no positive months, matching EndsOn. Arabic
        // picks one of three word forms by count: 1, 2 to 10, or more than 10.
        if (p.Months is > 0 and var m) bits.Add(arabic ? m + " " + (m == 1 ? "شهر" : m <= 10 ? "أشهر" : "شهرًا") : $"{m} month{(m == 1 ? "" : "s")}");
        else if (p.Days is > 0 and var d) bits.Add(arabic ? d + " " + (d == 1 ? "يوم" : d <= 10 ? "أيام" : "يومًا") : $"{d} day{(d == 1 ? "" : "s")}");
        // Km is grouped with invariant-culture "N0", so 3000 prints as "3,000" in both languages.
        if (p.Km is > 0 and var k) bits.Add(arabic ? k.ToString("N0", CultureInfo.InvariantCulture) + " كم" : k.ToString("N0", CultureInfo.InvariantCulture) + " km");
        // A period with nothing positive joins an empty list and returns "".
        return string.Join(" / ", bits);
    }

    /// <summary>"Warranty: <name> <coverage>" line for an invoice, distinct entries de-duplicated in line order; "" when none.</summary>
    public static string Line(IEnumerable<(string Name, Period P)> items, bool arabic = false)
    {
        // The key is the trimmed name plus its coverage text, compared ignoring case. The same
        // item on two lines is printed once, but one name with two different covers is printed
        // twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var (name, p) in items)
        {
            // Lines with no positive cover or a blank name are skipped, so their names never reach
            // the output.
            if (!p.Any || string.IsNullOrWhiteSpace(name)) continue;
            var t = name.Trim() + " " + Text(p, arabic);
            if (seen.Add(t)) list.Add(t);
        }
        return list.Count == 0 ? "" : (arabic ? "الضمان: " : "Warranty: ") + string.Join(" · ", list);
    }

    /// <summary>Warranty line for a saved invoice, in the document language (Arabic item name when present).</summary>
    public static async Task<string> InvoiceLineAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid docId, bool arabic, CancellationToken ct)
    {
        // A non-blank line description overrides the item name. warranty_months of 0 becomes null.
        // Days and km are read only when the JSON value is a number, and the ::numeric::int cast
        // rounds fractions, so 12.6 becomes 13. Lines with qty of 0 or less are left out.
        const string sql = @"SELECT COALESCE(NULLIF(btrim(l.description), ''), i.name) AS Name, i.name_ar AS NameAr, NULLIF(i.warranty_months, 0)::int AS Months,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'warrantyDays') = 'number' THEN (i.extra->'garage'->>'warrantyDays')::numeric::int END AS Days,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'warrantyKm') = 'number' THEN (i.extra->'garage'->>'warrantyKm')::numeric::int END AS Km
FROM doc_line l JOIN item i ON i.id = l.item_id
WHERE l.doc_id = @DocId AND NOT l.is_deleted AND l.qty > 0
ORDER BY l.line_no";
        var rows = await conn.QueryAsync<LineRow>(new CommandDefinition(sql, new { DocId = docId }, transaction: tx, cancellationToken: ct));
        // In Arabic mode, the item's Arabic name replaces the line name even when the line has its
        // own description, but only if the Arabic name is not blank.
        return Line(rows.Select(r => (arabic && !string.IsNullOrWhiteSpace(r.NameAr) ? r.NameAr! : r.Name,
            new Period(r.Months, r.Days, r.Km))), arabic);
    }

    /// <summary>
    /// Dapper fills these properties by matching the query's column aliases.
    /// </summary>
    private sealed class LineRow
    {
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public int? Months { get; set; }
        public int? Days { get; set; }
        public int? Km { get; set; }
    }

    /// <summary>Coverages earned by this vehicle's invoiced job cards, newest first, still inside their date limit.</summary>
    public static async Task<List<WarrantyCoverDto>> CoverAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid vehicleId, DateOnly today, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, int max, CancellationToken ct)
    {
        // The invoice must be a submitted or amended SI whose job card belongs to the same company
        // and vehicle. Only lines with unconsumed quantity and an item that has some positive
        // cover are read. The 200-row cap applies before the date check, so expired rows also
        // count toward it.
        const string sql = @"SELECT inv.id AS InvoiceId, inv.doc_no AS InvoiceNo, inv.doc_date AS InvoiceDate, j.id AS JobId, j.doc_no AS JobNo,
       i.code AS ItemCode, i.name AS ItemName, NULLIF(i.warranty_months, 0)::int AS Months,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'warrantyDays') = 'number' THEN (i.extra->'garage'->>'warrantyDays')::numeric::int END AS Days,
       CASE WHEN jsonb_typeof(i.extra->'garage'->'warrantyKm') = 'number' THEN (i.extra->'garage'->>'warrantyKm')::numeric::int END AS Km
FROM doc inv
JOIN doc j ON j.id = inv.garage_job_id AND j.company_id = inv.company_id AND j.doc_type = 'JC' AND j.status IN ('SUBMITTED', 'AMENDED') AND NOT j.is_deleted
JOIN doc_line l ON l.doc_id = inv.id AND NOT l.is_deleted AND l.qty - l.consumed_qty > 0
JOIN item i ON i.id = l.item_id AND NOT i.is_deleted
WHERE inv.company_id = @CompanyId AND inv.doc_type = 'SI' AND inv.status IN ('SUBMITTED', 'AMENDED') AND NOT inv.is_deleted
  AND j.garage_vehicle_id = @VehicleId
  AND (@AllBranches OR inv.branch_id = ANY(@Allowed))
  AND (COALESCE(i.warranty_months, 0) > 0
       OR (jsonb_typeof(i.extra->'garage'->'warrantyDays') = 'number' AND (i.extra->'garage'->>'warrantyDays')::numeric > 0)
       OR (jsonb_typeof(i.extra->'garage'->'warrantyKm') = 'number' AND (i.extra->'garage'->>'warrantyKm')::numeric > 0))
ORDER BY inv.doc_date DESC, inv.doc_no DESC, l.line_no
LIMIT 200";
        // The branch ids are passed as an array for ANY(@Allowed), and @AllBranches skips that
        // test.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(sql, new
        {
            CompanyId = companyId, VehicleId = vehicleId, AllBranches = allBranches, Allowed = allowedBranchIds.ToArray(),
        }, transaction: tx, cancellationToken: ct));
        var list = new List<WarrantyCoverDto>();
        var seen = new HashSet<(Guid, string)>();
        foreach (var r in rows)
        {
            var p = new Period(r.Months, r.Days, r.Km);
            // The invoice date is read as a DateTime and cut to its date part before any date
            // math.
            var invoiceDate = DateOnly.FromDateTime(r.InvoiceDate);
            var ends = EndsOn(invoiceDate, p);
            // Dated covers are kept through their end day inclusive. Km-only covers are kept while
            // the invoice is at most 730 days old.
            if (!(ends.HasValue ? ends.Value >= today : invoiceDate.AddDays(KmOnlyLookbackDays) >= today)) continue;
            // Only the first row per invoice and item code is kept. Because of the ORDER BY, that
            // is the lowest line number.
            if (!seen.Add((r.InvoiceId, r.ItemCode))) continue;
            // The coverage text here is always English, and km is also passed as a raw number.
            list.Add(new WarrantyCoverDto(r.JobId, GarageJobList.JobNoOf(r.JobNo), r.InvoiceId, GarageWorkReader.BaseNo(r.InvoiceNo), invoiceDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                r.ItemCode, r.ItemName, Text(p), ends?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), ends.HasValue ? DaysLeft(today, ends.Value) : null, r.Km));
            // The check runs after each add, so a max of 0 or less still returns one entry if any
            // row qualifies.
            if (list.Count >= max) break;
        }
        return list;
    }

    private sealed class Row
    {
        public Guid InvoiceId { get; set; }
        public string InvoiceNo { get; set; } = "";
        public DateTime InvoiceDate { get; set; }
        public Guid JobId { get; set; }
        public string JobNo { get; set; } = "";
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public int? Months { get; set; }
        public int? Days { get; set; }
        public int? Km { get; set; }
    }

    /// <summary>Earlier job cards on a vehicle, newest first, limited to the allowed branches unless all branches are allowed.</summary>
    public static async Task<List<EarlierJobDto>> EarlierJobsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid vehicleId, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, int max, CancellationToken ct)
    {
        // The subquery picks the newest submitted or amended invoice for each job, or null if
        // there is none. A null workflow_state passes the CANCELLED filter through COALESCE, and
        // @Max limits the rows inside SQL.
        const string sql = @"SELECT j.id AS JobId, j.doc_no AS JobNo, j.doc_date AS Date, j.workflow_state AS StateCode, NULLIF(btrim(j.extra->>'complaints'), '') AS Complaints,
       (SELECT inv.doc_no FROM doc inv
        WHERE inv.company_id = j.company_id AND inv.garage_job_id = j.id AND inv.doc_type = 'SI' AND inv.status IN ('SUBMITTED', 'AMENDED') AND NOT inv.is_deleted
        ORDER BY inv.doc_date DESC, inv.doc_no DESC LIMIT 1) AS InvoiceNo
FROM doc j
WHERE j.company_id = @CompanyId AND j.garage_vehicle_id = @VehicleId AND j.doc_type = 'JC' AND j.status IN ('SUBMITTED', 'AMENDED') AND NOT j.is_deleted
  AND COALESCE(j.workflow_state, '') <> 'CANCELLED'
  AND (@AllBranches OR j.branch_id = ANY(@Allowed))
ORDER BY j.doc_date DESC, j.doc_no DESC
LIMIT @Max";
        var rows = await conn.QueryAsync<EarlierRow>(new CommandDefinition(sql, new
        {
            CompanyId = companyId, VehicleId = vehicleId, AllBranches = allBranches, Allowed = allowedBranchIds.ToArray(), Max = max,
        }, transaction: tx, cancellationToken: ct));
        // A missing invoice number stays null and is not passed to BaseNo. The job date is
        // formatted as invariant yyyy-MM-dd.
        return rows.Select(r => new EarlierJobDto(r.JobId, GarageJobList.JobNoOf(r.JobNo), DateOnly.FromDateTime(r.Date).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            r.InvoiceNo == null ? null : GarageWorkReader.BaseNo(r.InvoiceNo), r.Complaints, r.StateCode)).ToList();
    }

    private sealed class EarlierRow
    {
        public Guid JobId { get; set; }
        public string JobNo { get; set; } = "";
        public DateTime Date { get; set; }
        public string? InvoiceNo { get; set; }
        public string? Complaints { get; set; }
        public string? StateCode { get; set; }
    }
}

/// <summary>A garage job card with its vehicle, customer, bay and completion date.</summary>
public sealed record WorkJob(
    Guid JobId, string JobNo,
    string Plate, string Make, string Model,
    Guid? PartyId, string PartyName, string Bay, DateOnly CompletedOn);
