/*
 * Serves fleet customer terms and monthly fleet statements over HTTP. Map binds four routes.
 * TermsAsync reads one customer's fleet marking, discount, price list and credit terms straight
 * from the party table. StatementAsync and PdfAsync both build the statement through LoadAsync,
 * which runs every read in one reporting context and transaction. That read covers the customer,
 * the company header, the open-invoice balances and the invoices themselves, which are then split
 * into this month and brought-forward, grouped and aged. EmailAsync checks access and the address,
 * confirms the customer exists, then hands the text to SharingApi.
 */
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>Fleet accounts and statements — <c>GET /garage/customers/fleet-terms</c>,
/// <c>GET /garage/fleet-statement</c> and its PDF, <c>POST /garage/fleet-statement/email</c>.
/// A fleet account is a <c>PartyDto</c> marked by <c>extra.garageType</c> — nothing
/// of the customer's own is redefined here.</summary>
public static class GarageFleetApi
{
    /// <summary>
    /// Dapper fills this by the column aliases in TermsAsync. Discount stays a string because the
    /// JSON field is read as text with -&gt;&gt; and parsed only afterwards.
    /// </summary>
    private sealed class TermsRow
    {
        public Guid PartyId { get; set; }
        public string Code { get; set; } = "";
        public string? GarageType { get; set; }
        public string? Discount { get; set; }
        public string? PriceListCode { get; set; }
        public string? PayType { get; set; }
        public int? CreditDays { get; set; }
        public decimal? CreditLimit { get; set; }
    }

    /// <summary>
    /// Decimals comes from a left-joined currency row, so it is null when the base currency matches
    /// no currency; the statement then falls back to 2.
    /// </summary>
    private sealed class CompanyRow
    {
        public string? Name { get; set; }
        public string? NameAr { get; set; }
        public string? Phone { get; set; }
        public int? Decimals { get; set; }
    }

    /// <summary>
    /// Mobile already falls back from mobile to phone in SQL, and Email is null when blank, so
    /// callers need no further trimming.
    /// </summary>
    private sealed class PartyRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? NameAr { get; set; }
        public string? Trn { get; set; }
        public int? CreditDays { get; set; }
        public decimal? CreditLimit { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
    }

    /// <summary>
    /// Currency is trimmed in SQL so the base-currency comparison is not thrown off by padding.
    /// </summary>
    private sealed class InvoiceRow
    {
        public Guid Id { get; set; }
        public string DocNo { get; set; } = "";
        public DateTime DocDate { get; set; }
        public string? Currency { get; set; }
        public decimal Amount { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public string? Plate { get; set; }
        public string? JobNo { get; set; }
        public string? Lpo { get; set; }
        public string? ManualRef { get; set; }
    }

    /// <summary>
    /// Each route points at one public handler below; PdfAsync and StatementAsync take the same
    /// query parameters.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/customers/fleet-terms", TermsAsync);
        api.MapGet("/garage/fleet-statement", StatementAsync);
        api.MapGet("/garage/fleet-statement/pdf", PdfAsync);
        api.MapPost("/garage/fleet-statement/email", EmailAsync);
    }

    public static async Task<IResult> TermsAsync(
        string? code, Guid? partyId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        // The entitlement gate comes first; a non-null result is returned as the response before
        // any input is checked or any database work is done.
        if (GarageAccess.Gate(ent) is { } off) return off;
        // One identifier is enough. When both are sent, the query uses partyId and ignores code.
        if (string.IsNullOrWhiteSpace(code) && partyId is null)
            return GarageErrors.Validation("CUSTOMER_REQUIRED", "code or partyId is required.");

        var user = await scope.UserAsync(ct);
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The code is matched after trimming. A price list counts only if it is active, not
        // deleted, of the SALES kind and in the same company; otherwise PriceListCode is null.
        // Only CUSTOMER or BOTH parties are found here.
        var c = await conn.QuerySingleOrDefaultAsync<TermsRow?>(new CommandDefinition(
            """
            SELECT p.id AS PartyId, p.code AS Code, p.extra->>'garageType' AS GarageType, p.extra->>'fleetDiscountPct' AS Discount,
                   COALESCE(pl.code, pl.name) AS PriceListCode, p.type AS PayType, p.credit_days AS CreditDays, p.credit_limit AS CreditLimit
            FROM party p
            LEFT JOIN price_list pl ON pl.id = p.price_list_id AND pl.company_id = p.company_id
                                   AND pl.kind = 'SALES' AND pl.is_active AND NOT pl.is_deleted
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted AND p.kind IN ('CUSTOMER','BOTH')
              AND ((@PartyId::uuid IS NOT NULL AND p.id = @PartyId::uuid) OR (@PartyId::uuid IS NULL AND p.code = @Code))
            """,
            new { CompanyId = companyId, PartyId = partyId, Code = code?.Trim() }, cancellationToken: ct));
        if (c is null) return ApiErrors.NotFound("Customer not found.");

        // A customer with no fleet marking gets no discount: the estimate then matches the plain
        // invoice rather than promising one it will not give.
        var fleet = string.Equals(c.GarageType?.Trim(), "FLEET", StringComparison.OrdinalIgnoreCase);
        // The discount must parse with invariant culture and lie in (0, 100]. For a fleet customer
        // "12.5" gives 12.5, while "0", "150" or "abc" give 0. A customer that is not marked FLEET
        // always gets 0.
        var discount = fleet && decimal.TryParse(c.Discount, NumberStyles.Number, CultureInfo.InvariantCulture, out var pct) && pct is > 0 and <= 100
            ? pct : 0m;
        // The credit limit is returned only to users who can see prices; everyone else gets null
        // even when a limit is set.
        var seePrices = GarageAccess.CanSeePrices(user);

        // A blank pay type is reported as "CASH", and any other value is trimmed and upper-cased.
        // Zero or negative credit days become null.
        return Results.Ok(new GarageFleetTermsDto(
            c.PartyId, c.Code, fleet,
            c.PriceListCode, discount,
            string.IsNullOrWhiteSpace(c.PayType) ? "CASH" : c.PayType.Trim().ToUpperInvariant(),
            c.CreditDays is > 0 ? c.CreditDays : null,
            seePrices && c.CreditLimit is > 0 ? c.CreditLimit : null));
    }

    /// <summary>One period's statement for one customer: counterpart invoices grouped by
    /// LPO and then by car, each with its received-to-date figure, brought-forward balance and an
    /// ageing foot.</summary>
    public static async Task<IResult> StatementAsync(
        Guid? partyId, string? month, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null failure means the statement was not built, so it is returned in its place.
        var (dto, failed) = await LoadAsync(partyId, month, ent, db, scope, ct);
        return failed ?? Results.Ok(dto);
    }

    public static async Task<IResult> PdfAsync(
        Guid? partyId, string? month, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var (dto, failed) = await LoadAsync(partyId, month, ent, db, scope, ct);
        if (failed is not null) return failed;

        // The statement is non-null here because LoadAsync returns a null failure only together
        // with a statement.
        var pdf = FleetStatementPdf.Render(dto!);
        // Each run of characters outside letters, digits, underscore and dash becomes one dash,
        // and edge dashes are trimmed. A code "ACME Co./01" gives "ACME-Co-01", so the file is
        // named Statement-ACME-Co-01-{month}.pdf.
        var slug = Regex.Replace(dto!.PartyCode, @"[^A-Za-z0-9_-]+", "-").Trim('-');
        return Results.File(pdf, "application/pdf", $"Statement-{slug}-{dto.Month}.pdf");
    }

    /// <summary>The shared loader. Returns the statement, or the HTTP failure that stopped it — never
    /// both — so the two endpoints cannot drift apart on what "this month" means or who may read it.</summary>
    private static async Task<(GarageFleetStatementDto? Dto, IResult? Output)> LoadAsync(
        Guid? partyId, string? month, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Unlike terms, the statement accepts only partyId and never a code.
        if (GarageAccess.Gate(ent) is { } off) return (null, off);
        if (partyId is null) return (null, GarageErrors.Validation("CUSTOMER_REQUIRED", "partyId is required."));

        DateOnly? monthParam = null;
        if (!string.IsNullOrWhiteSpace(month))
        {
            // "-01" is appended so that a yyyy-MM value parses as the first day of that month. A
            // single-digit month or any extra text fails the exact format. A blank month falls
            // through to the scope's current month.
            if (!DateOnly.TryParseExact($"{month.Trim()}-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var m))
                return (null, GarageErrors.Validation("MONTH_INVALID", "month must be written yyyy-MM."));
            monthParam = m;
        }

        // A null context means the reporting scope refused or failed, and its result is passed
        // through unchanged. The context is disposed at the end of the method, and its connection
        // and transaction carry every query below.
        var (opened, failed) = await GarageReportsApi.OpenAsync("M", null, null, default, db, scope, null, ct);
        if (opened is null) return (null, failed);
        await using var ctx = opened;

        // from is the first day of the period, and to is the inclusive last day, one day before
        // the next month's first. For February in a leap year, to is the 29th.
        var from = monthParam ?? ctx.Scope.FirstOfMonth;
        var toExcl = from.AddMonths(1);
        var to = toExcl.AddDays(-1);

        // The customer is looked up only within the scope's company and must not be deleted. No
        // customer-kind filter applies here.
        var party = await ctx.Conn.QuerySingleOrDefaultAsync<PartyRow?>(new CommandDefinition(
            """
            SELECT p.id AS Id, p.code AS Code, p.name AS Name, p.name_ar AS NameAr, p.trn AS Trn, p.credit_days AS CreditDays,
                   p.credit_limit AS CreditLimit, COALESCE(NULLIF(p.mobile, ''), NULLIF(p.phone, '')) AS Mobile, NULLIF(btrim(p.email), '') AS Email
            FROM party p WHERE p.id = @PartyId AND p.company_id = @CompanyId AND NOT p.is_deleted
            """,
            new { PartyId = partyId.Value, CompanyId = ctx.CompanyId }, ctx.Tx, cancellationToken: ct));
        if (party is null) return (null, ApiErrors.NotFound("Customer not found."));

        // The company header is optional: the statement still builds if this returns null.
        var company = await ctx.Conn.QuerySingleOrDefaultAsync<CompanyRow?>(new CommandDefinition(
            "SELECT c.name AS Name, c.name_ar AS NameAr, c.address->>'phone' AS Phone, cur.decimals AS Decimals\n" +
            "FROM company c LEFT JOIN currency cur ON btrim(cur.code) = btrim(c.base_currency) AND NOT cur.is_deleted\n" +
            "WHERE c.id = @C",
            new { C = ctx.CompanyId }, ctx.Tx, cancellationToken: ct));

        // The open balance of every counterpart-posted sales invoice the user's branches may see.
        var balance = await Talroria.Edge.Domain.Garage.JobMoneyQueries.OpenGarageInvoicesAsync(
            ctx.Conn, ctx.Tx, ctx.CompanyId, ctx.AllBranches, ctx.AllowedBranchIds, ct);
        // This maps each open invoice id to its open amount. ToDictionary throws if the list
        // repeats an id. The keys also widen the invoice query below to older unpaid invoices.
        var bf = balance.ToDictionary(o => o.Item1, o => o.Item2);
        var invoiceIds = bf.Keys.ToArray();

        // The query takes every qualifying invoice dated in the period, plus any earlier one still
        // in the open set, and nothing after the period end. The job is the invoice's own
        // garage_job_id, or else the first linked job card by id. LPO and manual reference prefer
        // the invoice's value over the job's. The fixed ordering keeps the statement stable
        // between runs.
        var invoices = Dapper.SqlMapper.AsList(await ctx.Conn.QueryAsync<InvoiceRow>(new CommandDefinition(
            "SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_date AS DocDate, btrim(d.currency) AS Currency, d.taxable AS Amount,\n" +
            "       d.vat_total AS Vat, d.grand_total AS Total, v.plate_display AS Plate, jc.doc_no AS JobNo,\n" +
            "       COALESCE(NULLIF(btrim(d.lpo_no), ''), NULLIF(btrim(jc.lpo_no), '')) AS Lpo,\n" +
            "       COALESCE(NULLIF(btrim(d.manual_ref), ''), NULLIF(btrim(jc.manual_ref), '')) AS ManualRef\n" +
            "FROM doc d\n" +
            "LEFT JOIN LATERAL (SELECT COALESCE(d.garage_job_id,\n" +
            "                          (SELECT bl.source_doc_id FROM doc_source_link bl\n" +
            "                           JOIN doc jl ON jl.id = bl.source_doc_id AND jl.doc_type = 'JC' AND NOT jl.is_deleted\n" +
            "                           WHERE bl.doc_id = d.id AND NOT bl.is_deleted ORDER BY bl.source_doc_id LIMIT 1)) AS job_id) jx ON true\n" +
            "LEFT JOIN doc jc ON jc.id = jx.job_id\n" +
            "LEFT JOIN garage_vehicle v ON v.id = COALESCE(d.garage_vehicle_id, jc.garage_vehicle_id)\n" +
            "WHERE d.company_id = @CompanyId AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted\n" +
            // A job's unpaid stage invoice is owed like its invoice (the open set above holds both).
            "  AND d.party_id = @PartyId AND ((d.doc_type = 'SI' AND " + GarageSql.ReportedSiLink("d") + ") OR (d.doc_type = 'STI' AND d.garage_job_id IS NOT NULL))\n" +
            "  AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))\n" +
            // Every invoice raised in the month, plus whatever is still outstanding from before it.
            "  AND d.doc_date <= @To AND (d.doc_date >= @From OR d.id = ANY(@OpenIds))\n" +
            "ORDER BY d.doc_date, d.doc_no, d.id",
            new
            {
                CompanyId = ctx.CompanyId,
                PartyId = party.Id,
                From = from,
                To = to,
                OpenIds = invoiceIds,
                ctx.AllBranches,
                ctx.AllowedBranchIds,
            }, ctx.Tx, cancellationToken: ct)));

        // Invoices in a foreign currency are counted and then dropped, because totals are in the
        // base currency only. The count reaches the reader through ctx.Notes.
        var inFx = invoices.Count(r => !GarageOwedReports.IsBase(r.Currency, ctx.Scope.Currency));
        var rows = invoices.Where(r => GarageOwedReports.IsBase(r.Currency, ctx.Scope.Currency)).ToList();

        // Invoices from the period stay in even when fully paid. An invoice absent from the open
        // map gets 0 outstanding.
        var current = rows
            .Where(r => DateOnly.FromDateTime(r.DocDate) >= from)
            .Select(r => new FleetInvoice(
                r.Id, r.DocNo, DateOnly.FromDateTime(r.DocDate), r.Plate, r.JobNo, r.Lpo,
                r.Amount, r.Vat, r.Total, bf.GetValueOrDefault(r.Id), r.ManualRef))
            .ToList();
        // Only what is still outstanding is brought forward: a settled invoice is already out of the balance.
        var brought = rows
            .Where(r => DateOnly.FromDateTime(r.DocDate) < from)
            .Select(r => new FleetInvoice(
                r.Id, r.DocNo, DateOnly.FromDateTime(r.DocDate), r.Plate, r.JobNo, r.Lpo,
                r.Amount, r.Vat, r.Total, bf.GetValueOrDefault(r.Id), r.ManualRef))
            .Where(i => i.Outstanding > 0).ToList();

        // The unpaid part of both sets forms the closing balance and feeds the ageing buckets.
        var outstanding = brought.Concat(current.Where(i => i.Outstanding > 0)).ToList();

        // Only this period's invoices are grouped and itemised; brought-forward invoices appear
        // only as a total and a count.
        var groups = GarageFleetStatement.Group(current).Select(l => new GarageFleetLpoDto(
            l.Lpo, ToTotalsDto(l.Totals),
            l.Cars.Select(c => new GarageFleetCarDto(c.Plate, ToTotalsDto(c.Totals),
                c.Invoices.Select(ToInvoiceDto).ToList())).ToList())).ToList();
        // Ageing is measured at the earlier of today and the period end. A past month is therefore
        // aged as at its last day, and the current month as at today.
        var ageing = GarageFleetStatement.Ageing(
                outstanding.Select(i => (i.Date, i.Outstanding)), ctx.Scope.Today < to ? ctx.Scope.Today : to)
            .Select(b => new GarageFleetAgeDto(b.Bucket, b.Count, b.Amount)).ToList();

        // Plates are trimmed and upper-cased before counting, so " ab12 " and "AB12" count as one
        // car. Invoices without a plate are not counted.
        var vehicles = current.Select(i => i.Plate?.Trim().ToUpperInvariant())
            .Where(p => !string.IsNullOrEmpty(p)).Distinct().Count();

        // Credit terms of zero or less are sent as null. The SMTP readiness flag lets the client
        // decide whether to offer e-mail.
        var dto = new GarageFleetStatementDto(
            party.Id, party.Code, party.Name, party.NameAr, party.Trn,
            from.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ctx.Scope.Currency,
            party.CreditDays is > 0 ? party.CreditDays : null,
            party.CreditLimit is > 0 ? party.CreditLimit : null,
            vehicles,
            ToTotalsDto(GarageFleetStatement.Totals(current)),
            groups,
            brought.Sum(i => i.Outstanding), brought.Count, outstanding.Sum(i => i.Outstanding),
            ageing,
            ctx.Notes(inFx, false),
            company?.Decimals ?? 2,
            company?.Name, company?.NameAr, company?.Phone, party.Mobile, party.Email,
            await SharingApi.SmtpReadyAsync(ctx.Conn, ctx.CompanyId, ct));
        // The reporting transaction is committed only once the statement is fully built. Any
        // earlier return leaves it to the context's disposal.
        await ctx.Tx.CommitAsync(ct);
        return (dto, null);
    }

    /// <summary>Sends the statement e-mail to an address the user has checked on screen.</summary>
    public static async Task<IResult> EmailAsync(
        GarageFleetStatementEmailRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        SmtpSecretStore secrets, CancellationToken ct)
    {
        // This passes the same entitlement gate and "M" class check as the statement, so a user
        // who cannot read the statement cannot mail it either.
        if (GarageAccess.Gate(ent) is { } off) return off;
        var user = await scope.UserAsync(ct);
        if (await GarageReportsApi.ClassErrorAsync("M", user, scope, ct) is { } blocked) return blocked;

        // The address check is only basic: 1 to 200 characters containing '@'. The user is
        // expected to have checked it on screen.
        var to = (req.To ?? "").Trim();
        if (to.Length > 200 || to.Length == 0 || !to.Contains('@'))
            return GarageErrors.Validation("EMAIL_INVALID", "Write the customer's e-mail address.");

        var companyId = await scope.CompanyIdAsync(ct);
        var uid = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The customer must exist in the user's company and not be deleted before anything is
        // sent.
        if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                "SELECT EXISTS (SELECT 1 FROM party WHERE id = @P AND company_id = @C AND NOT is_deleted)",
                new { P = req.PartyId, C = companyId }, cancellationToken: ct)))
            return ApiErrors.NotFound("Customer not found.");

        // When SMTP is not ready, the request is refused as a conflict instead of attempting
        // delivery.
        if (!await SharingApi.SmtpReadyAsync(conn, companyId, ct))
            return ApiErrors.Conflict("SMTP_OFF", "E-mail is not set up. Open Settings > Sharing, or use your own mail app.");

        // The subject is cut to 200 characters and the body to 4000. The send is recorded against
        // the PARTY with the given id.
        return await SharingApi.SendTextEmailAsync(conn, companyId, uid, "GARAGE_FLEET_STATEMENT",
            "PARTY", req.PartyId, to, Clip(req.Subject, 200), Clip(req.Body, 4000), secrets, ct);
    }

    /// <summary>
    /// Null becomes an empty string, and the text is trimmed before cutting, so a 250-character
    /// subject with leading spaces keeps the first 200 characters after the spaces.
    /// </summary>
    internal static string Clip(string? s, int max)
    {
        var t = (s ?? "").Trim();
        return t.Length <= max ? t : t[..max];
    }

    internal static GarageFleetTotalsDto ToTotalsDto(FleetTotals t)
        => new(t.Count, t.Amount, t.Vat, t.Total, t.Received, t.Outstanding);

    /// <summary>
    /// Received is derived from the total and the outstanding amount. A negative outstanding amount
    /// is shown as 0, so an overpaid invoice reports nothing owed.
    /// </summary>
    internal static GarageFleetInvoiceDto ToInvoiceDto(FleetInvoice i)
        => new(i.Id, i.No, i.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            i.Plate, i.JobNo, i.Lpo, i.Amount, i.Vat, i.Total,
            GarageReportMath.Received(i.Total, i.Outstanding), Math.Max(i.Outstanding, 0), i.ManualRef);
}
