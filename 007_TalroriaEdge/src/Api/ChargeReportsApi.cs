/*
 * Serves two read-only report endpoints, landed cost and advance invoices, for the caller's
 * company. Each checks a feature entitlement, validates its query arguments before opening a
 * connection, then runs a main Dapper query. A second query keyed by the main rows' ids runs only
 * when the main query returned rows. Its results are grouped into a dictionary and merged into
 * each main row in C#, and report totals are summed over the merged rows. TryDate and Unit are
 * helpers shared by both reports.
 */
using System.Linq;
using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>Report surface: landed cost (import/local purchase charges) and advance invoices.</summary>
internal static class ChargeReportsApi
{
    /// <summary>
    /// One purchase line with at least one live charge allocation. Qty is quantity times factor,
    /// and ValueBefore is the VAT-exclusive line total converted at the document's fx rate and
    /// rounded to 4 places.
    /// </summary>
    private sealed class LandedRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string? SupplierCode { get; set; }
        public string? SupplierName { get; set; }
        public Guid LineId { get; set; }
        public int LineNo { get; set; }
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal ValueBefore { get; set; }
    }

    /// <summary>
    /// One charge allocation against a target line, carrying the identity, date and supplier of the
    /// document that raised the charge.
    /// </summary>
    private sealed class LandedAllocRow
    {
        public Guid TargetLineId { get; set; }
        public string? TypeCode { get; set; }
        public string? TypeName { get; set; }
        public string Basis { get; set; } = "VALUE";
        public decimal Amount { get; set; }
        public decimal CogsAmount { get; set; }
        public string ChargeDocNo { get; set; } = "";
        public string ChargeDocDate { get; set; } = "";
        public string? ChargeSupplierName { get; set; }
        public Guid ChargeDocId { get; set; }
    }

    public static async Task<IResult> LandedCostAsync(string? from, string? to, string? supplier, string? item,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.ImportCharges) is { } gate) return gate;
        // A blank bound is not an error: TryDate returns true with null, and the SQL's IS NULL
        // checks then drop that bound. Only malformed text fails.
        if (!TryDate(from, out var fromDate) || !TryDate(to, out var toDate))
            return ApiErrors.Validation("from / to must be dates (YYYY-MM-DD).");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The EXISTS clause keeps only lines that have a non-deleted allocation. Supplier and item
        // each match either the code exactly, case-insensitively, or a substring of the name.
        const string lineSql = @"SELECT d.id AS DocId, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, p.code AS SupplierCode, p.name AS SupplierName,
       l.id AS LineId, l.line_no AS LineNo, i.code AS ItemCode, i.name AS ItemName, l.qty * l.factor AS Qty,
       round((l.line_total - l.vat_amt) * d.fx_rate, 4) AS ValueBefore
FROM doc d
JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
JOIN item i ON i.id = l.item_id
LEFT JOIN party p ON p.id = d.party_id
WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
  AND EXISTS (SELECT 1 FROM doc_charge_alloc a WHERE a.target_line_id = l.id AND NOT a.is_deleted)
  AND (@From::date IS NULL OR d.doc_date >= @From::date) AND (@To::date IS NULL OR d.doc_date <= @To::date)
  AND (@Supplier::text IS NULL OR upper(p.code) = upper(@Supplier) OR p.name ILIKE '%' || @Supplier || '%')
  AND (@Item::text IS NULL OR upper(i.code) = upper(@Item) OR i.name ILIKE '%' || @Item || '%')
ORDER BY d.doc_date, d.doc_no, l.line_no";

        // Blank supplier or item filters are passed as null so their SQL conditions switch off.
        var lines = (await conn.QueryAsync<LandedRow>(new CommandDefinition(lineSql, new
        {
            CompanyId = companyId, From = fromDate, To = toDate,
            Supplier = string.IsNullOrWhiteSpace(supplier) ? null : supplier.Trim(),
            Item = string.IsNullOrWhiteSpace(item) ? null : item.Trim()
        }, cancellationToken: ct))).AsList();
        // The allocation query is skipped when there are no lines, because there are no ids to
        // match. Its ORDER BY fixes each line's charge list order, since GroupBy keeps source
        // order within each group.
        var allocs = lines.Count == 0
            ? new List<LandedAllocRow>()
            : (await conn.QueryAsync<LandedAllocRow>(new CommandDefinition(@"SELECT a.target_line_id AS TargetLineId, t.code AS TypeCode, t.name AS TypeName, a.basis AS Basis, a.amount AS Amount, a.cogs_amount AS CogsAmount,
       cd.doc_no AS ChargeDocNo, to_char(cd.doc_date, 'YYYY-MM-DD') AS ChargeDocDate, cp.name AS ChargeSupplierName, cd.id AS ChargeDocId
FROM doc_charge_alloc a
JOIN doc cd ON cd.id = a.doc_id
LEFT JOIN party cp ON cp.id = cd.party_id
LEFT JOIN expense_type t ON t.id = a.expense_type_id
WHERE a.company_id = @CompanyId AND NOT a.is_deleted AND a.target_line_id = ANY(@Lines)
ORDER BY cd.doc_date, cd.doc_no, t.code",
                new { CompanyId = companyId, Lines = lines.Select(l => l.LineId).ToArray() }, cancellationToken: ct))).AsList();
        var byLine = allocs.GroupBy(a => a.TargetLineId).ToDictionary(g => g.Key, g => g.ToList());

        var rows = new List<LandedCostLineDto>();
        foreach (var l in lines)
        {
            // A line with no matching allocations falls back to an empty list, giving zero charges
            // and after equal to before.
            var charges = byLine.TryGetValue(l.LineId, out var ca) ? ca : new List<LandedAllocRow>();
            var chargeValue = charges.Sum(a => a.Amount);
            var toCogs = charges.Sum(a => a.CogsAmount);
            // All allocated amounts are added to the value, including the part reported as
            // CogsAmount, which is only reported and not subtracted. Example: ValueBefore 1000
            // with charges 120 and 30 gives after 1150, and with Qty 10 the unit cost goes from
            // 100 to 115.
            var after = l.ValueBefore + chargeValue;
            rows.Add(new(l.DocId, l.DocNo, l.Date, l.SupplierCode, l.SupplierName,
                l.LineNo, l.ItemCode, l.ItemName, l.Qty, l.ValueBefore, Unit(l.ValueBefore, l.Qty),
                chargeValue, toCogs, after, Unit(after, l.Qty),
                charges.Select(a => new LandedCostChargeDto(a.TypeCode, a.TypeName, a.Basis, a.Amount, a.CogsAmount,
                    a.ChargeDocNo, a.ChargeDocDate, a.ChargeSupplierName, a.ChargeDocId)).ToList()));
        }
        // Report totals are summed over exactly the rows returned.
        return Results.Ok(new LandedCostReportDto(rows, rows.Sum(r => r.ValueBefore), rows.Sum(r => r.Charges),
            rows.Sum(r => r.ToCostOfSales), rows.Sum(r => r.ValueAfter)));
    }

    /// <summary>
    /// Net is the advance's own posting to advance accounts, and Remaining is Net less what other
    /// documents later moved against it.
    /// </summary>
    private sealed class AdvanceRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string Type { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string Currency { get; set; } = "";
        public decimal Gross { get; set; }
        public decimal FxRate { get; set; }
        public decimal Net { get; set; }
        public decimal Vat { get; set; }
        public decimal Remaining { get; set; }
        public Guid? TaxInvoiceId { get; set; }
        public string? TaxInvoiceNo { get; set; }
        public string? TaxInvoiceStatus { get; set; }
        public string? SourceDocNo { get; set; }
        public string? PartyTrn { get; set; }
    }

    /// <summary>
    /// One other document's net movement against an advance, already aggregated per advance and
    /// document.
    /// </summary>
    private sealed class ApplicationRow
    {
        public Guid AdvanceId { get; set; }
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Date { get; set; } = "";
        public decimal Net { get; set; }
    }

    public static async Task<IResult> AdvanceInvoicesAsync(string? kind, string? state, string? from, string? to, string? q,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AdvancePayments) is { } gate) return gate;
        // kind defaults to ALL and is upper-cased, so lowercase input is accepted.
        var k = string.IsNullOrWhiteSpace(kind) ? "ALL" : kind.Trim().ToUpperInvariant();
        if (k is not ("ALL" or "CUSTOMER" or "SUPPLIER")) return ApiErrors.Validation("kind must be CUSTOMER, SUPPLIER or ALL.");
        // The state filter is checked here but applied later in C#, because a row's state is
        // derived from its amounts rather than stored.
        var st = string.IsNullOrWhiteSpace(state) ? null : state.Trim().ToUpperInvariant();
        if (st is not (null or "OPEN" or "PARTIAL" or "APPLIED" or "REFUNDED" or "CANCELLED"))
            return ApiErrors.Validation("state must be OPEN, PARTIAL, APPLIED, REFUNDED or CANCELLED.");
        if (!TryDate(from, out var fromDate) || !TryDate(to, out var toDate))
            return ApiErrors.Validation("from / to must be dates (YYYY-MM-DD).");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The ti lateral picks a single ATI/ATP document referencing the advance, preferring a
        // non-cancelled one, then the latest. own signs movements so a customer advance's credit
        // counts as positive and a supplier advance's debit counts as positive. used applies the
        // opposite sign to other documents' movements against the advance, so Remaining is own
        // minus used. Results are newest first, capped at 1000.
        const string advSql = @"SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS Type, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.status AS Status,
       p.code AS PartyCode, p.name AS PartyName, d.currency AS Currency, d.grand_total AS Gross, d.fx_rate AS FxRate,
       COALESCE(own.net, 0) AS Net,
       COALESCE(vat.vat, 0) AS Vat,
       COALESCE(own.net, 0) - COALESCE(used.net, 0) AS Remaining,
       ti.id AS TaxInvoiceId, ti.doc_no AS TaxInvoiceNo, ti.status AS TaxInvoiceStatus, src.doc_no AS SourceDocNo, p.trn AS PartyTrn
FROM doc d
LEFT JOIN party p ON p.id = d.party_id
LEFT JOIN doc src ON src.id = d.ref_doc_id AND NOT src.is_deleted
LEFT JOIN LATERAL (
    SELECT t.id, t.doc_no, t.status FROM doc t
    WHERE t.ref_doc_id = d.id AND t.doc_type IN ('ATI', 'ATP') AND NOT t.is_deleted
    ORDER BY (t.status <> 'CANCELLED') DESC, t.doc_date DESC LIMIT 1) ti ON true
LEFT JOIN LATERAL (
    SELECT SUM(CASE WHEN a.account_type = 'CustomerAdvance' THEN g.credit - g.debit ELSE g.debit - g.credit END) AS net
    FROM gl_entry g JOIN account a ON a.id = g.account_id
    WHERE g.doc_id = d.id AND a.account_type IN ('CustomerAdvance', 'SupplierAdvance') AND NOT g.is_deleted) own ON true
LEFT JOIN LATERAL (
    SELECT SUM(CASE WHEN a.account_type = 'CustomerAdvance' THEN g.debit - g.credit ELSE g.credit - g.debit END) AS net
    FROM gl_entry g JOIN account a ON a.id = g.account_id
    WHERE g.against_doc_id = d.id AND g.doc_id <> d.id AND a.account_type IN ('CustomerAdvance', 'SupplierAdvance') AND NOT g.is_deleted) used ON true
LEFT JOIN LATERAL (
    SELECT SUM(v.vat) AS vat FROM vat_entry v WHERE v.doc_id = d.id AND NOT v.is_deleted) vat ON true
WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.doc_type IN ('ADR', 'ADP')
  AND d.status IN ('SUBMITTED', 'AMENDED', 'CANCELLED')
  AND (@Kind = 'ALL' OR (@Kind = 'CUSTOMER' AND d.doc_type = 'ADR') OR (@Kind = 'SUPPLIER' AND d.doc_type = 'ADP'))
  AND (@From::date IS NULL OR d.doc_date >= @From::date) AND (@To::date IS NULL OR d.doc_date <= @To::date)
  AND (@Q::text IS NULL OR d.doc_no ILIKE '%' || @Q || '%' OR p.name ILIKE '%' || @Q || '%' OR p.code ILIKE '%' || @Q || '%' OR ti.doc_no ILIKE '%' || @Q || '%' OR src.doc_no ILIKE '%' || @Q || '%')
ORDER BY d.doc_date DESC, d.doc_no DESC
LIMIT 1000";

        var advances = (await conn.QueryAsync<AdvanceRow>(new CommandDefinition(advSql, new
        {
            CompanyId = companyId, Kind = k, From = fromDate, To = toDate,
            Q = string.IsNullOrWhiteSpace(q) ? null : q.Trim()
        }, cancellationToken: ct))).AsList();

        // Uses the same signing as the used lateral but only for submitted or amended documents.
        // HAVING drops documents whose movements net to zero.
        const string appSql = @"SELECT g.against_doc_id AS AdvanceId, d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType, to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
       SUM(CASE WHEN a.account_type = 'CustomerAdvance' THEN g.debit - g.credit ELSE g.credit - g.debit END) AS Net
FROM gl_entry g
JOIN account a ON a.id = g.account_id
JOIN doc d ON d.id = g.doc_id AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
WHERE g.company_id = @CompanyId AND g.against_doc_id = ANY(@Advances) AND g.doc_id <> g.against_doc_id
  AND a.account_type IN ('CustomerAdvance', 'SupplierAdvance') AND NOT g.is_deleted
GROUP BY g.against_doc_id, d.id, d.doc_no, d.doc_type, d.doc_date
HAVING SUM(CASE WHEN a.account_type = 'CustomerAdvance' THEN g.debit - g.credit ELSE g.credit - g.debit END) <> 0
ORDER BY d.doc_date, d.doc_no";

        // Skipped when no advances were found, since there are no ids to match.
        var applications = advances.Count == 0
            ? new List<ApplicationRow>()
            : (await conn.QueryAsync<ApplicationRow>(new CommandDefinition(appSql,
                new { CompanyId = companyId, Advances = advances.Select(a => a.DocId).ToArray() }, cancellationToken: ct))).AsList();
        var appsByAdvance = applications.GroupBy(a => a.AdvanceId).ToDictionary(g => g.Key, g => g.ToList());

        var rows = new List<AdvanceInvoiceDto>();
        foreach (var ap in advances)
        {
            // Cancelled advances still produce a row, but every amount on it is forced to zero.
            var cancelled = ap.Status == "CANCELLED";
            var net = cancelled ? 0 : ap.Net;
            var vat = cancelled ? 0 : ap.Vat;
            var apps = appsByAdvance.TryGetValue(ap.DocId, out var aa) ? aa : new List<ApplicationRow>();
            // Refunds are the applications from ACN or ADN documents. Applied is total usage (Net
            // minus Remaining) less refunds, floored at zero. Example: Net 1000, Remaining 300 and
            // an ACN of 200 give refunded 200, applied 500, unapplied 300.
            var refunded = cancelled ? 0 : apps.Where(x => x.DocType is "ACN" or "ADN").Sum(x => x.Net);
            var applied = cancelled ? 0 : Math.Max(0, ap.Net - ap.Remaining - refunded);
            var unapplied = cancelled ? 0 : Math.Max(0, ap.Remaining);
            // VAT is split pro rata to net and rounded to 2 places. With vat 50 and net 1000,
            // applied 500 gives 25 and refunded 200 gives 10. A zero net avoids division and
            // yields zero.
            var vatApplied = net == 0 ? 0 : Math.Round(vat * applied / net, 2, MidpointRounding.AwayFromZero);
            var vatRefunded = net == 0 ? 0 : Math.Round(vat * refunded / net, 2, MidpointRounding.AwayFromZero);
            // Separate rounding could push the two parts above the total VAT, so applied VAT is
            // reduced to what is left after refunds.
            if (vatApplied + vatRefunded > vat) vatApplied = vat - vatRefunded;
            // Checks run in order: cancelled, then nothing used (OPEN), then something still
            // unapplied (PARTIAL), then anything applied (APPLIED), else fully refunded
            // (REFUNDED). The example above yields PARTIAL.
            var rowState = cancelled ? "CANCELLED" : applied <= 0 && refunded <= 0 ? "OPEN" : unapplied > 0 ? "PARTIAL" : applied > 0 ? "APPLIED" : "REFUNDED";
            // Filtered rows are skipped before being added, so they are also left out of the
            // totals.
            if (st != null && st != rowState) continue;
            var appVat = new List<decimal>();
            var vatSum = 0m;
            // Each application except the last gets its own rounded pro rata share. The last takes
            // the remainder, so the parts sum exactly to vatApplied plus vatRefunded. Example: vat
            // 50, net 1000 and applications 300, 200 and 200 give 15, 10, then 35 minus 25 = 10.
            for (var i = 0; i < apps.Count; i++)
            {
                var part = i == apps.Count - 1
                    ? vatApplied + vatRefunded - vatSum
                    : (net == 0 ? 0 : Math.Round(vat * apps[i].Net / net, 2, MidpointRounding.AwayFromZero));
                appVat.Add(part);
                vatSum += part;
            }
            // Kind is CUSTOMER for ADR and SUPPLIER for any other type. Unapplied VAT is whatever
            // VAT is left after the applied and refunded parts.
            rows.Add(new(ap.DocId, ap.DocNo, ap.Type, ap.Type == "ADR" ? "CUSTOMER" : "SUPPLIER", ap.Date, ap.Status,
                ap.PartyCode, ap.PartyName, ap.Currency, ap.Gross, net, vat, applied, unapplied, vatApplied, vat - vatApplied - vatRefunded, rowState,
                apps.Select((x, n) => new AdvanceApplicationDto(x.DocId, x.DocNo, x.DocType, x.Date, x.Net, appVat[n])).ToList(),
                refunded, vatRefunded, ap.TaxInvoiceId, ap.TaxInvoiceNo, ap.TaxInvoiceStatus, ap.SourceDocNo, ap.PartyTrn));
        }
        // Cancelled rows are listed but excluded from every total. The gross total is rebuilt as
        // Net plus Vat rather than taken from the document's grand total.
        var live = rows.Where(r => r.State != "CANCELLED").ToList();
        return Results.Ok(new AdvanceInvoiceListDto(rows,
            live.Sum(r => r.Net + r.Vat), live.Sum(r => r.Vat),
            live.Sum(r => r.Applied), live.Sum(r => r.Unapplied), live.Sum(r => r.VatUnapplied),
            live.Sum(r => r.Refunded + r.VatRefunded)));
    }

    /// <summary>
    /// A zero quantity yields 0 rather than dividing by zero. Otherwise the result is rounded to 4
    /// places, away from zero.
    /// </summary>
    private static decimal Unit(decimal value, decimal qty) => qty == 0 ? 0 : Math.Round(value / qty, 4, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns true with a null date for blank input. A value is accepted only if it parses exactly
    /// as yyyy-MM-dd after trimming, so a single-digit month fails.
    /// </summary>
    private static bool TryDate(string? v, out DateOnly? date)
    {
        date = null;
        if (string.IsNullOrWhiteSpace(v)) return true;
        if (!DateOnly.TryParseExact(v.Trim(), "yyyy-MM-dd", out var d)) return false;
        date = d;
        return true;
    }
}
