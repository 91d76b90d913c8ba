namespace Talroria.Edge.Api;

using System.Data;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Infrastructure;
using Talroria.Edge.Security;

/// <summary>
/// The Party Statement report (spec/functional-spec.md §22.4): one customer (or supplier) — the
/// famous schedule-of-account artifact a Tally user has reconciled by for thirty years. Reads
/// existing data only — no new tables, no posting, no numbering.
///
/// The report is pure reads through the reader's own scope (spec §4.6): receivables off the gross
/// mirror of the control-account ledger — SI minus SR−CN minus RV for AR; PI minus PR minus PV
/// for AP. The ledger stays the single writer (playbook §2). Bill-wise balances pair what each
/// invoice left on the control account against this control account's entries that name the
/// invoice in against_doc_id, so a tender taken at the till never shows as owing.
///
/// Grants: the statement spans every branch, so only all-branch users may run it.
///
/// Spec deltas, noted: the bill-wise "Last Purchase Date" / "PO No." are not in the money schema,
/// and inferring them from sibling invoices would lie, so the row carries the invoice's latest
/// LPO reference instead (LPO No., blank when the invoice has none); lines are paginated by
/// the print substrate rather than pre-chunked at 28 per page.
/// </summary>
internal static class PartyStatementApi
{
    /// <summary>The party statement: the statement's "outstanding" is the open-items reader's signed bill-wise figure, so "still owing" and a payment screen never disagree on a bill.</summary>
    public static async Task<IResult> PartyStatementAsync(
        string party, string? from, string? to, string? kind,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The feature gate runs before any input validation, so an unentitled caller gets the gate
        // error even with bad parameters.
        var gated = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gated is not null) return gated;
        if (string.IsNullOrWhiteSpace(party)) return ApiErrors.Validation("party code is required.");
        // Both dates are required and must be exactly yyyy-MM-dd; a null or blank value fails
        // parsing.
        if (!TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // — The AR/AP mirror, stated once, exactly channels.md §2 step 2.5.
        var ap = string.Equals((kind ?? "AR").Trim(), "AP", StringComparison.OrdinalIgnoreCase);
        // Every piece of SQL text chosen here comes from fixed literals keyed on ap, never from
        // the request, so splicing them into the queries below adds no caller-controlled text.
        var control = ap ? "Payable" : "Receivable";
        var grossType = ap ? "PI" : "SI";
        var returnTypes = ap ? new[] { "PR" } : new[] { "SR", "CN" };
        var receiptType = ap ? "PV" : "RV";
        // sign expresses the balance on the party's natural side: debit-positive for receivables,
        // credit-positive for payables.
        var sign = ap ? "g.credit - g.debit" : "g.debit - g.credit";
        // recv is the side that reduces the balance (credit for AR, debit for AP); grossSide is
        // the side an invoice raises.
        var recv = ap ? "g.debit" : "g.credit";
        var grossSide = ap ? "g.credit" : "g.debit";

        // The company id is resolved before the connection opens and scopes every query below.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // §8.2: branch-scoped users are refused — the report spans every branch.
        var user = await scope.UserAsync(ct);
        // A null user passes this check; only a known user lacking all-branch access is refused.
        if (user is not null && !user.AllBranches)
            return Results.Json(
                new ApiError("PERMISSION_DENIED",
                    "Party statement is a company-wide AR/AP report. It is available only to all-branch users."),
                statusCode: StatusCodes.Status403Forbidden);

        // — The party.
        var partyRow = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition(
            "SELECT id AS Id, code AS Code, name AS Name, COALESCE(credit_limit,0) AS CreditLimit FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
            new { CompanyId = companyId, Code = party.Trim() }, cancellationToken: ct));
        // The party code is trimmed for the lookup; soft-deleted parties are treated as not found.
        if (partyRow is null) return ApiErrors.Validation($"party '{party}' not found.");
        // Dates go to SQL as ISO text and are cast with ::date in each query, so the parsed values
        // and the SQL comparison agree regardless of server culture.
        var args = new { CompanyId = companyId, PartyId = partyRow.Id, From = Iso(fromDate), To = Iso(toDate), Control = control };

        // — Opening balance, and the ledger lines of the range.
        var opening = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(SUM(" + sign + "), 0)\r\n" +
            "FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id\r\n" +
            "WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = @Control\r\n" +
            "  AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date < @From::date",
            args, cancellationToken: ct));

        // The window SUM orders by the same keys as the query, so each row's RunNet is the net of
        // every line up to and including it; entry_no and row_version break ties within one
        // document and date.
        var ledgerRows = (await conn.QueryAsync<LedgerRow>(new CommandDefinition(
            "SELECT d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo,\r\n" +
            "       COALESCE(NULLIF(d.lpo_no, ''), ref.doc_no, '') AS RefLpo,\r\n" +
            "       CASE WHEN NULLIF(d.lpo_no, '') IS NOT NULL THEN d.lpo_date::text END AS LpoDate,\r\n" +
            "       COALESCE(NULLIF(g.narration, ''), NULLIF(d.notes, ''), '') AS Narration,\r\n" +
            "       g.debit AS Debit, g.credit AS Credit,\r\n" +
            "       SUM(g.debit - g.credit) OVER (ORDER BY d.doc_date, d.doc_no, g.entry_no, g.row_version) AS RunNet,\r\n" +
            "       (talroria_local_today() - COALESCE(d.due_date, d.doc_date)) AS AgeDays,\r\n" +
            "       COALESCE(NULLIF(btrim(d.manual_ref), ''), NULLIF(btrim(ref.manual_ref), '')) AS ManualRef\r\n" +
            "FROM gl_entry g\r\n" +
            "JOIN doc d ON d.id = g.doc_id\r\n" +
            "JOIN account a ON a.id = g.account_id\r\n" +
            "LEFT JOIN doc ref ON ref.id = d.ref_doc_id\r\n" +
            "WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = @Control\r\n" +
            "  AND NOT g.is_deleted AND NOT d.is_deleted\r\n" +
            "  AND d.doc_date BETWEEN @From::date AND @To::date\r\n" +
            "ORDER BY d.doc_date, d.doc_no, g.entry_no, g.row_version",
            args, cancellationToken: ct))).AsList();

        var openSign = ap ? -1m : 1m;
        // RunNet is always debit minus credit; for AP it is negated so the balance stays
        // credit-positive like the opening. Example: opening 500 payable, a 200 credit gives
        // RunNet -200, so the balance is 500 + (-1)(-200) = 700.
        var lines = ledgerRows.Select(r => new PartyStatementLine(
            r.Date, r.DocType, r.DocNo, r.RefLpo, r.LpoDate, r.Narration, r.Debit, r.Credit,
            opening + openSign * r.RunNet, r.AgeDays, r.ManualRef)).ToArray();
        // With no lines in range the closing equals the opening; otherwise it is the last line's
        // running balance.
        var closing = lines.Length == 0 ? opening : lines[^1].Balance;

        // — Monthly close summary.
        var activityRows = (await conn.QueryAsync<ActivityRow>(new CommandDefinition(
            "SELECT to_char(d.doc_date, 'YYYY-MM') AS Ym,\r\n" +
            $"       SUM(CASE WHEN d.doc_type = @GrossType THEN {grossSide} ELSE 0 END) AS Sales,\r\n" +
            $"       SUM(CASE WHEN d.doc_type = ANY(@ReturnTypes) THEN {recv} ELSE 0 END) AS Returns,\r\n" +
            $"       SUM(CASE WHEN d.doc_type = @ReceiptType THEN {recv} ELSE 0 END) AS Received\r\n" +
            "FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id\r\n" +
            "WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = @Control\r\n" +
            "  AND NOT g.is_deleted AND NOT d.is_deleted\r\n" +
            "  AND d.doc_date BETWEEN @From::date AND @To::date\r\n" +
            "GROUP BY to_char(d.doc_date, 'YYYY-MM')\r\n" +
            "ORDER BY Ym",
            new { args.CompanyId, args.PartyId, args.From, args.To, args.Control,
                GrossType = grossType, ReturnTypes = returnTypes, ReceiptType = receiptType },
            cancellationToken: ct))).AsList();
        var runClose = opening;
        // runClose is mutated inside the projection, so each month's close carries the previous
        // one forward; ToArray must run once, in Ym order, or the running figure drifts. Returns
        // is negated for display but still subtracted as a positive amount.
        var monthly = activityRows.Select(a => new PartyMonthlyActivity(
            a.Ym, a.Sales, -a.Returns, a.Received, runClose += a.Sales - a.Returns - a.Received)).ToArray();

        // — Bill-wise balances as of the close: every gross invoice not wholly settled. `posted` is
        //   what the invoice itself left on the control account — a tender at the counter or an
        //   applied advance never touched it — so the bill-wise balance is the open-items reader's
        //   signed figure (payment-allocation.md), the "still owing" total
        //   and a payment screen agreeing on the money; `Invoiced` keeps the face.
        var billwiseRows = (await conn.QueryAsync<BillwiseRow>(new CommandDefinition(
            $"WITH inv AS (\r\n" +
            $"  -- Talroria Garage logic fix: \"posted\" = what the invoice itself left on the control account (a tender at the counter or\r\n" +
            $"  -- an applied advance never reached it) — the open-items reader's figure; the face stays the Invoiced column.\r\n" +
            $"  SELECT d.id, d.doc_no, d.doc_date, d.due_date, d.grand_total, d.lpo_no, d.lpo_date, d.manual_ref,\r\n" +
            $"         COALESCE((SELECT SUM(CASE WHEN @Ap THEN g0.credit - g0.debit ELSE g0.debit - g0.credit END)\r\n" +
            $"                   FROM gl_entry g0 JOIN account a0 ON a0.id = g0.account_id\r\n" +
            $"                   WHERE g0.doc_id = d.id AND a0.account_type = @Control AND NOT g0.is_deleted), 0) AS posted\r\n" +
            $"  FROM doc d\r\n" +
            $"  WHERE d.company_id = @CompanyId AND d.party_id = @PartyId AND d.doc_type = @GrossType\r\n" +
            $"    AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND d.doc_date <= @To::date\r\n" +
            $"),\r\n" +
            $"alloc AS (\r\n" +
            $"  SELECT g.against_doc_id AS inv_id, SUM({recv} - CASE WHEN @Ap THEN g.credit ELSE g.debit END) AS applied\r\n" +
            $"  FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc sd ON sd.id = g.doc_id\r\n" +
            $"  WHERE g.against_doc_id IS NOT NULL AND a.account_type = @Control AND NOT g.is_deleted\r\n" +
            $"    AND sd.doc_date <= @To::date\r\n" +
            $"  GROUP BY g.against_doc_id\r\n" +
            $")\r\n" +
            $"SELECT inv.doc_no AS Invoice, inv.doc_date::text AS Date, COALESCE(inv.lpo_no,'') AS Lpo,\r\n" +
            $"       CASE WHEN NULLIF(inv.lpo_no, '') IS NOT NULL THEN inv.lpo_date::text END AS LpoDate,\r\n" +
            $"       inv.grand_total AS Invoiced, inv.grand_total - inv.posted + COALESCE(al.applied, 0) AS Settled,\r\n" +
            $"       inv.posted - COALESCE(al.applied, 0) AS Outstanding,\r\n" +
            $"       (@To::date - COALESCE(inv.due_date, inv.doc_date)) AS DaysOverdue,\r\n" +
            $"       NULLIF(btrim(inv.manual_ref), '') AS ManualRef\r\n" +
            $"FROM inv LEFT JOIN alloc al ON al.inv_id = inv.id\r\n" +
            $"WHERE inv.posted - COALESCE(al.applied, 0) > 0.005\r\n" +
            $"ORDER BY inv.doc_date, inv.doc_no",
            new { args.CompanyId, args.PartyId, args.Control, args.To, GrossType = grossType, Ap = ap },
            cancellationToken: ct))).AsList();
        // Only bills past their due date (or invoice date when none) as of the To date count; a
        // bill due exactly on To has zero days and is excluded.
        var overdue = billwiseRows.Where(b => b.DaysOverdue > 0).Sum(b => b.Outstanding);

        // — Gross profit over the range: turnover less cost of sales off the stamped cost lines.
        var gpYtd = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(SUM((CASE WHEN d.doc_type = ANY(@ReturnTypes) THEN -1 ELSE 1 END)\r\n" +
            "         * ((l.line_total - l.vat_amt) - COALESCE(l.cost_at_post,0) * (l.qty * l.factor))), 0)\r\n" +
            "FROM doc_line l JOIN doc d ON d.id = l.doc_id\r\n" +
            "WHERE d.company_id = @CompanyId AND d.party_id = @PartyId\r\n" +
            "  AND d.doc_type IN (@GrossType, 'POS', 'SR')\r\n" +
            "  AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted\r\n" +
            "  AND d.doc_date BETWEEN @From::date AND @To::date",
            new { args.CompanyId, args.PartyId, args.From, args.To, GrossType = grossType, ReturnTypes = returnTypes },
            cancellationToken: ct));

        // — Payment behaviour: average days to settle and the on-time share, over invoices with
        //   settlements through the close, each dated by its latest settling document.
        var pay = await conn.QuerySingleOrDefaultAsync<PayRow>(new CommandDefinition(
            "WITH s AS (\r\n" +
            "  SELECT inv.doc_date AS inv_date, COALESCE(inv.due_date, inv.doc_date) AS due,\r\n" +
            "         MAX(sd.doc_date) AS settled_date\r\n" +
            "  FROM doc inv\r\n" +
            "  JOIN gl_entry g ON g.against_doc_id = inv.id\r\n" +
            "  JOIN account a ON a.id = g.account_id AND a.account_type = @Control\r\n" +
            "  JOIN doc sd ON sd.id = g.doc_id\r\n" +
            "  WHERE inv.company_id = @CompanyId AND inv.party_id = @PartyId AND inv.doc_type = @GrossType\r\n" +
            "    AND NOT g.is_deleted AND inv.doc_date <= @To::date AND sd.doc_date <= @To::date\r\n" +
            "  GROUP BY inv.id, inv.doc_date, inv.due_date\r\n" +
            ")\r\n" +
            "SELECT COALESCE(ROUND(AVG(settled_date - inv_date)), 0)::int AS AvgDays,\r\n" +
            "       COALESCE(ROUND(100.0 * COUNT(*) FILTER (WHERE settled_date <= due) / NULLIF(COUNT(*),0)), 0)::int AS OnTimePct\r\n" +
            "FROM s",
            new { args.CompanyId, args.PartyId, args.Control, args.To, GrossType = grossType },
            cancellationToken: ct)) ?? new PayRow();

        // — Cheques returned unpaid for this party: bounced post-dated cheques in this direction
        //   — 0 on a drawee who never bounced.
        var dishonoured = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM pdc\r\n" +
            "WHERE company_id = @CompanyId AND party_id = @PartyId AND status = 'BOUNCED'\r\n" +
            "  AND direction = @Dir AND NOT is_deleted",
            new { args.CompanyId, args.PartyId, Dir = ap ? "ISSUED" : "RECEIVED" }, cancellationToken: ct));

        var creditLimit = partyRow.CreditLimit;
        // A zero or negative limit means no limit, so usage reports 0 rather than dividing by
        // zero. Example: closing 7,500 against a 10,000 limit gives 75.00. A credit balance gives
        // a negative share.
        var creditUsedPct = creditLimit > 0m ? MoneyMath.Round2(closing / creditLimit * 100m) : 0m;

        var result = new PartyStatementResult(
            partyRow.Code, partyRow.Name, ap ? "AP" : "AR", ap ? "Trade Payables" : "Trade Receivables",
            opening, closing, overdue, creditLimit, creditUsedPct,
            pay.AvgDays, pay.OnTimePct, dishonoured, gpYtd, lines, monthly,
            billwiseRows.Select(b => new PartyBillwiseLine(
                b.Invoice, b.Date, b.Lpo, b.LpoDate, b.Invoiced, b.Settled, b.Outstanding, b.DaysOverdue, b.ManualRef)).ToArray());
        return Results.Ok(result);
    }

    /// <summary>
    /// A null value is parsed as an empty string, which fails, so a missing date is rejected rather
    /// than defaulted.
    /// </summary>
    private static bool TryDate(string? raw, out DateOnly value) =>
        DateOnly.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value);

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    // — Local row shapes: column aliases pin them to Dapper.
    private sealed class PartyRow { public Guid Id { get; set; } public string Code { get; set; } = ""; public string Name { get; set; } = ""; public decimal CreditLimit { get; set; } }
    private sealed class LedgerRow
    {
        public string Date { get; set; } = ""; public string DocType { get; set; } = ""; public string DocNo { get; set; } = "";
        public string RefLpo { get; set; } = ""; public string? LpoDate { get; set; } public string Narration { get; set; } = "";
        public decimal Debit { get; set; } public decimal Credit { get; set; } public decimal RunNet { get; set; } public int AgeDays { get; set; }
        public string? ManualRef { get; set; }
    }
    private sealed class ActivityRow { public string Ym { get; set; } = ""; public decimal Sales { get; set; } public decimal Returns { get; set; } public decimal Received { get; set; } }
    private sealed class BillwiseRow
    {
        public string Invoice { get; set; } = ""; public string Date { get; set; } = ""; public string Lpo { get; set; } = "";
        public string? LpoDate { get; set; } public decimal Invoiced { get; set; } public decimal Settled { get; set; }
        public decimal Outstanding { get; set; } public int DaysOverdue { get; set; }
        public string? ManualRef { get; set; }
    }
    private sealed class PayRow { public int AvgDays { get; set; } public int OnTimePct { get; set; } }
}
