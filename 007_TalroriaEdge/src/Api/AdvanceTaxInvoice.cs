/*
 * Serves two read-only document endpoints that share one pattern: check the feature gate, resolve
 * the company and user, load the document head scoped to that company, check view access for its
 * type and branch, then hand the same open connection to a worker query. The summary worker
 * rebuilds what an issued sales invoice absorbed from advances by summing its own ledger legs
 * after its last reversal, converting each advance's share at that advance's own rate and deriving
 * the balance. The particulars worker reads an advance receipt with its linked order, job card and
 * vehicle, and chooses VAT or receipt wording. Both format amounts through the currency's
 * configured decimals.
 */
using System.Data;
using Dapper;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// "ما يتبقى داخل فاتورة دفعة مقدمة" — the advance payments applied to an issued sales
/// INVOICE, with the resulting balance net value derived from the invoice's OWN GL legs, and the
/// tax-invoice particulars of a customer advance receipt. Eligibility (issued SI, ADR voucher)
/// is checked server-side.
/// </summary>
internal static class AdvanceTaxInvoice
{
    /// <summary>
    /// The guid route constraint means a non-guid id never reaches either handler, so it gets no
    /// NotFound from them.
    /// </summary>
    internal static void MapTalroriaAdvanceTaxInvoice(this IEndpointRouteBuilder api)
    {
        api.MapGet("/docs/{id:guid}/advance-summary", SummaryEndpointAsync);
        api.MapGet("/docs/{id:guid}/advance-invoice", InvoiceEndpointAsync);
    }

    /// <summary>
    /// Unlike the particulars endpoint, an existing but ineligible document is not an error here:
    /// it returns 200 with the None summary.
    /// </summary>
    internal static async Task<IResult> SummaryEndpointAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Reporting) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Deleted documents and documents of another company both end as NotFound before any
        // access check runs.
        var head = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? BranchId)?>(new CommandDefinition(
            "SELECT doc_type AS DocType, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (DocsApi.RequireDocAccess(actor, head.Value.DocType, "view", head.Value.BranchId) is { } deny) return deny;

        var summary = await SummaryAsync(conn, companyId, id, ct);
        return Results.Ok(summary ?? InvoiceAdvanceSummaryDto.None);
    }

    /// <summary>
    /// Property names must match the SQL aliases in SummaryAsync for Dapper to fill them.
    /// </summary>
    private sealed class InvoiceRow
    {
        public string DocType { get; set; } = ""; public string Status { get; set; } = "";
        public decimal GrandTotal { get; set; }
        public string Currency { get; set; } = ""; public decimal FxRate { get; set; } = 1m;
    }

    /// <summary>Net (+ VAT) paid on THIS invoice (document currency), derived from its own legs. Null when
    /// the doc is not an issued SI or was not advance-backed.</summary>
    internal static async Task<InvoiceAdvanceSummaryDto?> SummaryAsync(
        NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct = default)
    {
        var head = await conn.QuerySingleOrDefaultAsync<InvoiceRow>(new CommandDefinition(
            @"SELECT doc_type AS DocType, status AS Status, grand_total AS GrandTotal, currency AS Currency, fx_rate AS FxRate
              FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
        // Only issued sales invoices qualify; drafts, cancelled invoices and every other type
        // return null, which the endpoint turns into None.
        if (head is null || head.DocType != "SI" || head.Status is not ("SUBMITTED" or "AMENDED")) return null;

        // Sums debit minus credit per advance and narration, counting only legs numbered after the
        // latest reversal on this invoice. With a reversal at entry 12, only entries from 13 on
        // count; with no reversal the COALESCE gives 0, so every leg counts.
        var rows = (await conn.QueryAsync<LegRow>(new CommandDefinition(
            @"SELECT g.against_doc_id AS AdvanceId, g.narration AS Narration, SUM(g.debit - g.credit) AS Amount
              FROM gl_entry g
              WHERE g.doc_id = @Id AND NOT g.is_deleted AND NOT g.is_reversal
                AND g.narration IN ('Advance applied', 'Advance VAT reversed')
                AND g.entry_no > COALESCE((SELECT MAX(r.entry_no) FROM gl_entry r
                                           WHERE r.doc_id = @Id AND r.is_reversal AND NOT r.is_deleted), 0)
              GROUP BY g.against_doc_id, g.narration",
            new { Id = docId }, cancellationToken: ct))).ToList();
        var netBase = rows.Where(r => r.Narration == "Advance applied").Sum(r => r.Amount);
        // Zero or a net credit means nothing was applied, so no summary is produced.
        if (netBase <= 0m) return null;   // the invoice was not advance-backed
        var vatBase = rows.Where(r => r.Narration == "Advance VAT reversed").Sum(r => r.Amount);
        var decimals = await DecimalsAsync(conn, head.Currency, ct);

        // Convert each applied leg's movement back to the invoice currency with THE RATE USED
        // THEN (the advance document's own rate), so a later rate change in the currency master
        // cannot re-derive history.
        var ids = rows.Where(r => r.AdvanceId is not null
                                    && r.Narration == "Advance applied").Select(r => r.AdvanceId!.Value).ToArray();
        // Skips the round trip when no applied leg names an advance.
        var adRates = ids.Length == 0 ? new Dictionary<Guid, decimal>()
            : (await conn.QueryAsync<(Guid Id, decimal FxRate)>(new CommandDefinition(
                "SELECT id, COALESCE(fx_rate, 1) FROM doc WHERE id = ANY(@Ids)",
                new { Ids = ids }, cancellationToken: ct)))
                .ToDictionary(x => x.Id, x => x.FxRate);
        decimal net = 0m, vat = 0m;
        foreach (var row in rows.Where(r => r.AdvanceId is not null
                                            && r.Narration == "Advance applied"))
        {
            // An advance missing from the lookup falls back to the invoice's own rate.
            var rate = adRates.TryGetValue(row.AdvanceId!.Value, out var fx) ? fx : head.FxRate;
            net += AdvanceOrderMath.ToDocument(row.Amount, rate, decimals);
            // VAT is prorated by each advance's share of the applied net. With netBase 100 and
            // vatBase 15, advances of 60 and 40 carry 9 and 6, each converted at its own rate.
            vat += AdvanceOrderMath.ToDocument(vatBase * row.Amount / netBase, rate, decimals);
        }
        // The balance comes from AdvanceOrderMath.BalanceNet using the invoice gross and the
        // converted net and VAT, so all three share the document currency.
        var balance = AdvanceOrderMath.BalanceNet(head.GrandTotal, net, vat);

        // One row per applied advance, oldest first. The source number comes from the referenced
        // order or else the garage job, and the tax-invoice number is the latest non-cancelled ATI
        // or ATP that references the advance.
        var applied = ids.Length == 0 ? new List<AppliedAdvanceDto>() : (await conn.QueryAsync<AppliedAdvanceDto>(new CommandDefinition(
            @"SELECT a.id AS DocId, a.doc_no AS DocNo, COALESCE(s.doc_no, j.doc_no) AS SourceDocNo, a.doc_date::text AS Date,
                   (SELECT t.doc_no FROM doc t WHERE t.ref_doc_id = a.id AND t.doc_type IN ('ATI', 'ATP') AND t.status <> 'CANCELLED' AND NOT t.is_deleted
                    ORDER BY t.doc_date DESC, t.doc_no DESC LIMIT 1) AS TaxInvoiceNo
            FROM doc a
            LEFT JOIN doc s ON s.id = a.ref_doc_id
            LEFT JOIN doc j ON j.id = a.garage_job_id
            WHERE a.id = ANY(@Ids) ORDER BY a.doc_date, a.doc_no",
            new { Ids = ids }, cancellationToken: ct))).ToList();
        // Builds the printable deduction line. With 2 decimals, 1234.5 prints as 1,234.50.
        var particulars = $"Less: Advance {Money(net, decimals)} / Less: VAT on advance {Money(vat, decimals)} / Balance Net Value {Money(balance, decimals)}";
        // Prefers each advance's tax-invoice number. Otherwise it uses the advance number with its
        // date in parentheses, or the bare number when the date is blank, and joins the entries
        // with commas.
        var suggestion = string.Join(", ", applied.Select(a => !string.IsNullOrEmpty(a.TaxInvoiceNo) ? a.TaxInvoiceNo : (string.IsNullOrWhiteSpace(a.Date) ? a.DocNo : a.DocNo + " (" + a.Date + ")")));
        return new InvoiceAdvanceSummaryDto(true, net, vat, balance, head.GrandTotal, head.Currency, applied, particulars, suggestion);
    }

    /// <summary>
    /// Property names must match the aliases in InvoiceParticularsAsync. The nullable fields stay
    /// null when the left joins find no order, job or vehicle.
    /// </summary>
    private sealed class AdrRow
    {
        public string DocType { get; set; } = ""; public string Status { get; set; } = "";
        public string DocDate { get; set; } = "";
        public string Currency { get; set; } = ""; public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; } public decimal Gross { get; set; }
        public string? TaxCode { get; set; } public string? ExtraJson { get; set; }
        public Guid? RefDocId { get; set; }
        public string? OrderType { get; set; }
        public string? OrderNo { get; set; } public string? OrderDate { get; set; }
        public string? JobNo { get; set; } public string? JobDate { get; set; }
        public string? Plate { get; set; }
    }

    /// <summary>The tax-invoice particulars of an advance-receipt voucher, or a validation error
    /// when the voucher is not an ADR.</summary>
    internal static async Task<IResult> InvoiceEndpointAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Gated on the VAT-returns feature, not reporting like the summary endpoint.
        if (ApiErrors.FeatureGate(ent, Feature.VatReturns) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await scope.UserAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var head = await conn.QuerySingleOrDefaultAsync<(string DocType, Guid? BranchId)?>(new CommandDefinition(
            "SELECT doc_type AS DocType, branch_id AS BranchId FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (head is null) return ApiErrors.NotFound($"Document {id} not found.");
        if (DocsApi.RequireDocAccess(actor, head.Value.DocType, "view", head.Value.BranchId) is { } deny) return deny;
        var info = await InvoiceParticularsAsync(conn, companyId, id, ct);
        // A null from the worker means the document is not an ADR, so the caller gets a validation
        // error rather than NotFound.
        return info is null ? ApiErrors.Validation("Only a customer advance receipt has advance tax invoice particulars.") : Results.Ok(info);
    }

    internal static async Task<AdvanceTaxInvoiceDto?> InvoiceParticularsAsync(
        NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct = default)
    {
        // Blank or whitespace plates become null, so the plate suffix is skipped later.
        var row = await conn.QuerySingleOrDefaultAsync<AdrRow>(new CommandDefinition(
            @"SELECT d.doc_type AS DocType, d.status AS Status, d.doc_date::text AS DocDate, d.currency AS Currency,
                     d.taxable AS Taxable, d.vat_total AS VatTotal, d.grand_total AS Gross,
                     d.extra->>'taxCode' AS TaxCode, d.extra::text AS ExtraJson, d.ref_doc_id AS RefDocId,
                     o.doc_type AS OrderType, o.doc_no AS OrderNo, o.doc_date::text AS OrderDate,
                     j.doc_no AS JobNo, j.doc_date::text AS JobDate,
                     NULLIF(btrim(v.plate_display), '') AS Plate
            FROM doc d
            LEFT JOIN doc o ON o.id = d.ref_doc_id AND NOT o.is_deleted
            LEFT JOIN doc j ON j.id = d.garage_job_id AND NOT j.is_deleted
            LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id AND NOT v.is_deleted
            WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted",
            new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
        if (row is null || row.DocType != "ADR") return null;
        var decimals = await DecimalsAsync(conn, row.Currency, ct);
        // A draft shows the split computed from the gross at the tax code's rate; any other
        // status shows the stored split.
        var rate = string.IsNullOrWhiteSpace(row.TaxCode) ? 0m : (await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT rate FROM tax_code WHERE code = @Code AND NOT is_deleted",
            new { Code = row.TaxCode }, cancellationToken: ct))) ?? 0m;
        var taxable = row.Taxable;
        var vat = row.VatTotal;
        // Only drafts are recomputed from the gross; submitted vouchers keep the figures already
        // stored.
        if (row.Status == "DRAFT")
        {
            vat = AdvanceOrderMath.VatOf(row.Gross, rate, decimals);
            taxable = AdvanceOrderMath.AssessableOf(row.Gross, rate, decimals);
        }
        // A zero-rated code still gives receipt wording, because the choice rests on the VAT
        // amount and not on whether a code exists.
        var carriesVat = vat > 0m;
        string against, particulars;
        // A linked job card takes precedence over a linked order; the generic wording applies only
        // when neither is found.
        if (row.JobNo is not null)
        {
            against = $"Advance against Job Card {row.JobNo} ({row.JobDate})" + (string.IsNullOrWhiteSpace(row.Plate) ? "" : " - " + row.Plate);
            particulars = against;
        }
        else if (row.OrderNo is not null)
        {
            var otype = row.OrderType == "SQ" ? "Sales Quotation" : "Sales Order";
            against = $"Advance against {otype} {row.OrderNo} ({row.OrderDate})";
            // Fetches up to four lines so it can tell whether more than three exist. Lines with no
            // description and no item name are dropped before the limit.
            var items = (await conn.QueryAsync<string>(new CommandDefinition(
                @"SELECT COALESCE(NULLIF(l.description, ''), i.name, '')
                  FROM doc_line l LEFT JOIN item i ON i.id = l.item_id
                  WHERE l.doc_id = @Id AND NOT l.is_deleted
                    AND COALESCE(NULLIF(l.description, ''), i.name, '') <> ''
                  ORDER BY l.line_no LIMIT 4",
                new { Id = row.RefDocId }, cancellationToken: ct))).Where(x => x.Length > 0).ToList();
            // Lines A, B, C and D give "against - A, B, C, ...", and no usable lines leave just
            // the against text.
            particulars = against + (items.Count == 0 ? "" : " - " + string.Join(", ", items.Take(3)) + (items.Count > 3 ? ", ..." : ""));
        }
        else
        {
            against = "Advance payment received on account (no job or order linked)";
            particulars = "Advance payment received";
        }
        var suggestedParticulars = carriesVat ? "TAX INVOICE (ADVANCE)" : "ADVANCE RECEIPT";
        // Chosen by the same carriesVat test as the English title.
        var suggestedParticularsAr = carriesVat ? "فاتورة ضريبية (دفعة مقدمة)" : "سند قبض دفعة مقدمة";
        // The rate is shown only when positive, trimmed by the format: 5 prints as "5%" and 7.5 as
        // "7.5%".
        var vatLine = rate <= 0m ? Money(vat, decimals) : $"{Money(vat, decimals)} ({rate:0.##}%)";
        return new AdvanceTaxInvoiceDto(carriesVat, suggestedParticulars, suggestedParticularsAr,
            carriesVat ? "Tax Invoice No" : "Receipt No",
            row.TaxCode, rate, taxable, vat, row.Gross, row.Currency, row.DocDate,
            against, particulars, vatLine, ChequeDetails.Describe(row.ExtraJson));
    }

    /// <summary>
    /// An unknown or deleted currency falls back to 2 decimals before MoneyMath.NormalizeDecimals
    /// applies.
    /// </summary>
    private static async Task<int> DecimalsAsync(NpgsqlConnection conn, string currency, CancellationToken ct)
        => MoneyMath.NormalizeDecimals(await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE code = @Code AND NOT is_deleted", new { Code = currency }, cancellationToken: ct)) ?? 2);

    /// <summary>
    /// Always uses invariant grouping and a dot separator. With 0 decimals, any trailing dot is
    /// trimmed, so 1234.7 prints as 1,235.
    /// </summary>
    private static string Money(decimal v, int decimals)
        => v.ToString("#,##0." + new string('0', Math.Max(0, decimals)), System.Globalization.CultureInfo.InvariantCulture).TrimEnd('.');

    /// <summary>
    /// One row per advance and narration pair; Amount is the grouped debit minus credit, so a
    /// positive value means a net debit on this invoice.
    /// </summary>
    private sealed class LegRow
    {
        public Guid? AdvanceId { get; set; }
        public string Narration { get; set; } = "";
        public decimal Amount { get; set; }
    }
}

/// <summary>
/// Filled by Dapper from the applied-advances query in SummaryAsync, so property names must keep
/// matching that query's aliases.
/// </summary>
public sealed class AppliedAdvanceDto
{
    public Guid DocId { get; set; }
    public string DocNo { get; set; } = "";   // advance document number
    public string? SourceDocNo { get; set; }  // source order or job card number
    public string? Date { get; set; }         // advance voucher date
    public string? TaxInvoiceNo { get; set; } // suggested "deduct from" reference
}
