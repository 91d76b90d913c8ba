/*
 * Serves the party control-account statement. PartyStatementAsync checks the feature gate, the
 * inputs and the caller's branch scope, resolves the party code to its row and then calls
 * ComputeAsync. ComputeAsync runs a series of queries on one open connection: opening balance,
 * window ledger, monthly movement, billwise open items, advances, gross profit, payment timing and
 * bounced cheques. All of them are scoped by company, party and the ISO window taken from one
 * shared argument object. The ledger rows pass through the amend-trail shaper, and the running
 * balance is built in C# from the opening figure. The closing balance from that loop then bounds
 * the overdue figure and drives credit utilisation.
 */
namespace Talroria.Edge.Api;

using System.Data;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using MyMoney = Talroria.Edge.Domain.MoneyMath;

/// <summary>
/// The control-account statement for one party. It reads the party's control
/// and advance accounts and computes, from ledger rows:
///   • Opening  – balance on dates before <c>from</c>, restricted to this party;
///     the closing when the window has no rows.
///   • Running balance per line – debit-positive for AR, credit-positive for AP,
///     so the final row gives the closing figure.
///   • Total overdue – the overdue open gross plus the signed advance balance,
///     less the open credits, floored at zero and capped at the closing balance.
/// Read-only.
/// </summary>
internal static class PartyStatementApi
{
    /// <summary>The party statement as JSON; available only to all-branch users.</summary>
    public static async Task<IResult> PartyStatementAsync(
        string party, string from, string to, string? kind, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct, string? history = null)
    {
        // Reports are feature-gated before any database read.
        if (ApiErrors.FeatureGate(ent, Feature.Reports) is { } gate) return gate;

        // Input checks run after the feature gate but before the company or the connection is
        // resolved, so a malformed request costs no database work.
        if (string.IsNullOrWhiteSpace(party))
            return ApiErrors.Validation("party code is required.");
        // TryDate accepts only the exact yyyy-MM-dd pattern after trimming, so a single-digit
        // month or day, or a trailing time, is rejected here. The order of the two dates is not
        // checked; a from later than to yields an empty window with closing equal to opening.
        if (!TryDate(from, out var fromDate)) return ApiErrors.Validation("from must be a YYYY-MM-DD date.");
        if (!TryDate(to, out var toDate)) return ApiErrors.Validation("to must be a YYYY-MM-DD date.");

        // Only a trimmed, case-insensitive "AP" selects the payable side. A missing kind, or any
        // other value, falls back to the receivable (AR) statement.
        var ap = (kind ?? "AR").Trim().Equals("AP", StringComparison.OrdinalIgnoreCase);

        // The company id is resolved from the request scope and scopes every later query. The
        // connection is disposed when the method returns through await using.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A company-wide report: branch-restricted users are refused.
        var user = await scope.UserAsync(ct);
        // A null user is not refused here; only a known user without all-branch access gets the
        // 403.
        if (user is not null && !user.EffectiveAllBranches)
            return Results.Json(new ApiError("PERMISSION_DENIED",
                "Party statement is a company-wide AR/AP report. It is available only to all-branch users.", null, null),
                statusCode: 403);

        // Resolve the party to its id + metadata (one parameterised lookup).
        var p = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition(
            "SELECT id AS Id, code AS Code, name AS Name, COALESCE(credit_limit,0) AS CreditLimit " +
            "FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
            new { CompanyId = companyId, Code = party.Trim() }, cancellationToken: ct));
        // An unknown or soft-deleted party code is reported as a validation error, not as a
        // separate not-found status.
        if (p is null) return ApiErrors.Validation($"party '{party}' not found.");

        // AmendTrail.Wants turns the optional history query value into the flag that later decides
        // how amended rows are shaped.
        var result = await ComputeAsync(conn, companyId, p.Id, p.Code, p.Name, p.CreditLimit, fromDate, toDate, ap, ct,
            Reports.AmendTrail.Wants(history));
        return Results.Ok(result);
    }

    /// <summary>
    /// The statement figures for one party over a window, without the request
    /// checks of the endpoint.
    /// </summary>
    internal static async Task<PartyStatementResult> ComputeAsync(
        NpgsqlConnection conn, Guid companyId, Guid partyId, string partyCode, string partyName,
        decimal creditLimit, DateOnly fromDate, DateOnly toDate, bool ap, CancellationToken ct,
        bool history = false)
    {
        // These per-side values are picked only from fixed literals and are later concatenated
        // into SQL text. The sign expression makes the party's normal side positive: an AR debit
        // of 100 adds +100, and an AP credit of 100 also adds +100.
        var control = ap ? "Payable" : "Receivable";
        var grossType = ap ? "PI" : "SI";
        var returnTypes = ap ? new[] { "PR" } : new[] { "SR", "CN" };
        var receiptType = ap ? "PV" : "RV";
        var sign = ap ? "g.credit - g.debit" : "g.debit - g.credit";
        // recv is the settlement side and grossSide the billing side. The monthly query uses each
        // to offset reversal rows of the other group.
        var recv = ap ? "g.debit" : "g.credit";
        var grossSide = ap ? "g.credit" : "g.debit";
        var p = new PartyRow { Id = partyId, Code = partyCode, Name = partyName, CreditLimit = creditLimit };

        // Opening = balance on this party's control and advance accounts on dates
        // before the window (deleted rows excluded).
        var advance = ap ? "SupplierAdvance" : "CustomerAdvance";
        // Types covers both the control and the advance account, so opening, ledger and monthly
        // figures include advance postings. The dates are sent as ISO strings and cast with ::date
        // inside the SQL.
        var args = new
        {
            CompanyId = companyId, PartyId = p.Id, From = Iso(fromDate), To = Iso(toDate),
            Control = control, Types = new[] { control, advance },
        };
        // The strict d.doc_date < @From comparison keeps rows dated on the first day of the window
        // out of the opening; they appear as ledger lines instead.
        var opening = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(SUM(" + sign + "), 0)\r\n" +
            "FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id\r\n" +
            "WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = ANY(@Types)\r\n" +
            "  AND NOT g.is_deleted AND NOT d.is_deleted AND d.doc_date < @From::date",
            args, cancellationToken: ct));

        // Lines in the window, oldest→latest. RunNet = running raw net (debit - credit)
        // in date order, including the row itself.
        // AgeDays = days from the due date (or doc date) to the company's local today;
        // positive values mean the bill is past due.
        var ledger = (await conn.QueryAsync<LedgerRow>(new CommandDefinition(
                "SELECT g.id AS GlId, d.doc_date::text AS Date, d.doc_type AS DocType, d.doc_no AS DocNo,\r\n" +
                "       COALESCE(NULLIF(d.lpo_no, ''), ref.doc_no, '') AS RefLpo,\r\n" +
                "       CASE WHEN NULLIF(d.lpo_no, '') IS NOT NULL THEN d.lpo_date::text END AS LpoDate,\r\n" +
                $"       COALESCE(NULLIF({DocTypeNames.NarrationSql("g.narration")}, ''), NULLIF(d.notes, ''), '') AS Narration,\r\n" +
                "       g.debit AS Debit, g.credit AS Credit,\r\n" +
                "       SUM(g.debit - g.credit) OVER (ORDER BY d.doc_date, d.doc_no, d.id, g.entry_no, g.row_version) AS RunNet,\r\n" +
                "       (talroria_local_today(@CompanyId) - COALESCE(d.due_date, d.doc_date)) AS AgeDays,\r\n" +
                "       COALESCE(NULLIF(btrim(d.manual_ref), ''), NULLIF(btrim(ref.manual_ref), '')) AS ManualRef,\r\n" +
                "       d.id AS DocId, g.posted_at AS PostedAt, g.is_reversal AS IsReversal, g.account_id::text AS AccountKey\r\n" +
                "FROM gl_entry g\r\n" +
                "JOIN doc d ON d.id = g.doc_id\r\n" +
                "JOIN account a ON a.id = g.account_id\r\n" +
                "LEFT JOIN doc ref ON ref.id = d.ref_doc_id\r\n" +
                "WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = ANY(@Types)\r\n" +
                "  AND NOT g.is_deleted AND NOT d.is_deleted\r\n" +
                "  AND d.doc_date BETWEEN @From::date AND @To::date\r\n" +
                "ORDER BY d.doc_date, d.doc_no, d.id, g.entry_no, g.row_version",
                args, cancellationToken: ct))).ToList();

        // Amend trail shaping over the raw ledger rows.
        var lineRefs = await Api.Garage.GarageDocRefs.ForEntriesAsync(
            conn, companyId, ledger.Select(r => r.GlId), ct);
        // The trail is built in ledger order with the same count, so the index it.Row returned by
        // Shape can be used directly on the ledger list.
        var trail = ledger.Select(r => new Reports.AmendTrail.Row(
            r.DocId, r.PostedAt, r.IsReversal, r.AccountKey, r.Debit - r.Credit, 0m)).ToList();
        // Document data for every trail document is loaded in one call before shaping, because
        // Shape needs it alongside the rows.
        var docs = await Reports.AmendTrail.LoadAsync(conn, trail.Select(r => r.DocId), ct);

        // Running balance is debit − credit for AR and its negation for AP. For example, an AP
        // opening of 500 followed by a credit of 200 gives 500 + (−1)(0 − 200) = 700.
        var openSign = ap ? -1m : 1m;
        var running = opening;
        var lines = new List<PartyStatementLine>(ledger.Count);
        // Shape decides which rows appear and in what order, and which are collapsed. Its output,
        // not the raw ledger, therefore defines the statement lines.
        foreach (var it in Reports.AmendTrail.Shape(trail, docs, history))
        {
            var r = ledger[it.Row];
            // A collapsed row shows zero debit and credit and leaves the running balance
            // unchanged. Its former amount is reported only through WasA.
            var (debit, credit) = it.Collapsed ? (0m, 0m) : (r.Debit, r.Credit);
            running += openSign * (debit - credit);
            lines.Add(new PartyStatementLine(
                Date: r.Date, DocType: r.DocType, DocNo: r.DocNo, RefLpo: r.RefLpo, LpoDate: r.LpoDate, Narration: r.Narration,
                Debit: debit, Credit: credit, Balance: running, AgeDays: r.AgeDays,
                ManualRef: r.ManualRef, JobNo: Garage.GarageDocRefs.Of(lineRefs, r.GlId).JobNo, Plate: Garage.GarageDocRefs.Of(lineRefs, r.GlId).Plate, Vin: Garage.GarageDocRefs.Of(lineRefs, r.GlId).Vin,
                Posting: it.Posting, PostingSeq: it.Seq, PostingNo: it.No,
                Was: it.Collapsed ? it.WasA : null));
        }

        // The closing is the running balance of the last shaped line; with no lines in the window
        // it equals the opening.
        var closing = lines.Count == 0 ? opening : lines[^1].Balance;

        // Monthly movement — billings (including opening JVs), returns and
        // receipts/payments; reversal rows net against their own group.
        var monthly = (await conn.QueryAsync<ActivityRow>(new CommandDefinition(
                $"SELECT to_char(d.doc_date, 'YYYY-MM') AS Ym,\r\n" +
                $"       SUM(CASE WHEN d.doc_type = @GrossType OR (d.doc_type = 'JV' AND d.extra->>'source' = 'OPENING') THEN {grossSide} - CASE WHEN g.is_reversal THEN {recv} ELSE 0 END ELSE 0 END) AS Sales,\r\n" +
                $"       SUM(CASE WHEN d.doc_type = ANY(@ReturnTypes) THEN {recv} - CASE WHEN g.is_reversal THEN {grossSide} ELSE 0 END ELSE 0 END) AS Returns,\r\n" +
                $"       SUM(CASE WHEN d.doc_type = @ReceiptType THEN {recv} - CASE WHEN g.is_reversal THEN {grossSide} ELSE 0 END ELSE 0 END) AS Received\r\n" +
                "FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id\r\n" +
                "WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = ANY(@Types)\r\n" +
                "  AND NOT g.is_deleted AND NOT d.is_deleted\r\n" +
                "  AND d.doc_date BETWEEN @From::date AND @To::date\r\n" +
                "GROUP BY to_char(d.doc_date, 'YYYY-MM')\r\n" +
                "ORDER BY Ym",
                new { args.CompanyId, args.PartyId, args.From, args.To, args.Control, args.Types, GrossType = grossType, ReturnTypes = returnTypes, ReceiptType = receiptType }, cancellationToken: ct))).AsList();
        // Each month's close is carried forward from the opening. With an opening of 100, sales of
        // 500, returns of 50 and received of 200, the month closes at 350. Returns come back
        // positive from SQL and are negated only in the output row.
        var runClose = opening;
        var monthly2 = monthly.Select(a =>
        {
            runClose += a.Sales - a.Returns - a.Received;
            return new PartyMonthlyActivity(a.Ym, a.Sales, -a.Returns, a.Received, runClose);
        }).ToArray();

        // Billwise open items as of the window's end: invoiced, settled and
        // outstanding per document, with days overdue from the due date.
        var billwise = (await conn.QueryAsync<BillwiseRow>(new CommandDefinition(
                $"WITH {PartyLedgerSql.OpenItemsCte(!ap, "oi")}\r\n" +
                $"SELECT d.id AS DocId, d.doc_no AS Invoice, d.doc_date::text AS Date, COALESCE(d.lpo_no,'') AS Lpo,\r\n" +
                $"       CASE WHEN NULLIF(d.lpo_no, '') IS NOT NULL THEN d.lpo_date::text END AS LpoDate,\r\n" +
                $"       CASE WHEN {PartyLedgerSql.IsBill(!ap, "d")} THEN {MyMoney.BaseDocTotalSql("d", "grand_total")} ELSE oi.own END AS Invoiced,\r\n" +
                $"       (CASE WHEN {PartyLedgerSql.IsBill(!ap, "d")} THEN {MyMoney.BaseDocTotalSql("d", "grand_total")} ELSE oi.own END) - oi.balance AS Settled,\r\n" +
                "       oi.balance AS Outstanding,\r\n" +
                "       (@AsOf::date - COALESCE(d.due_date, d.doc_date)) AS DaysOverdue,\r\n" +
                "       d.manual_ref AS ManualRef\r\n" +
                "FROM oi JOIN doc d ON d.id = oi.item_id\r\n" +
                "WHERE oi.party_id = @PartyId AND ABS(oi.balance) > 0.005\r\n" +
                "ORDER BY d.doc_date, d.doc_no",
                new { args.CompanyId, args.PartyId, AsOf = args.To }, cancellationToken: ct))).ToList();

        // One optional Garage link per bill's source document.
        var billRefs = await Api.Garage.GarageDocRefs.ForDocsAsync(
            conn, companyId, billwise.Select(b => b.DocId), ct);

        // Advances: the signed balance of the party's advance account from
        // submitted or amended documents up to the window's end.
        var advances = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(SUM(" + sign + "), 0)\r\n" +
            "FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id\r\n" +
            "WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = @Advance\r\n" +
            "  AND NOT g.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_date <= @To::date",
            new { args.CompanyId, args.PartyId, args.To, Advance = advance }, cancellationToken: ct));

        // Only items that are both past due at the window's end and still owed count as gross
        // overdue. Negative outstanding items are open credits and are summed separately as
        // applied.
        var overdueGross = billwise.Where(b => b.DaysOverdue > 0 && b.Outstanding > 0).Sum(b => b.Outstanding);
        var applied = -billwise.Where(b => b.Outstanding < 0).Sum(b => b.Outstanding);
        // For example, overdue gross 1000, advances −200 and applied 300 give max(0, 1000 − 200 −
        // 300) = 500. A closing of 400 then caps this at 400, and a closing of zero or less forces
        // 0.
        var overdue = Math.Max(0m, overdueGross + advances - applied);
        overdue = closing > 0m ? Math.Min(overdue, closing) : 0m;

        // Gross profit over the window: line net of VAT less cost at posting,
        // signed so returns subtract.
        var gpYtd = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(SUM((CASE WHEN d.doc_type = ANY(@ReturnTypes) THEN -1 ELSE 1 END)\r\n" +
            "         * ((l.line_total - l.vat_amt) - COALESCE(l.cost_at_post,0) * (l.qty * l.factor))), 0)\r\n" +
            "FROM doc_line l JOIN doc d ON d.id = l.doc_id\r\n" +
            "WHERE d.company_id = @CompanyId AND d.party_id = @PartyId\r\n" +
            "  AND d.doc_type IN (@GrossType, 'POS', 'SR')\r\n" +
            "  AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted\r\n" +
            "  AND d.doc_date BETWEEN @From::date AND @To::date",
            new { args.CompanyId, args.PartyId, args.From, args.To, GrossType = grossType, ReturnTypes = returnTypes }, cancellationToken: ct));

        // Payment discipline: average days from an invoice to its latest settlement
        // on the control account, and on-time% = share settled on or before the due date.
        var pay = (await conn.QuerySingleOrDefaultAsync<PayRow>(new CommandDefinition(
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
            new { args.CompanyId, args.PartyId, args.Control, args.To, GrossType = grossType }, cancellationToken: ct)))
            ?? new PayRow();

        // Cheques bounced on this party's side (payable = cheques issued,
        // receivable = cheques received).
        var bounced = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COUNT(*) FROM pdc\r\n" +
            "WHERE company_id = @CompanyId AND party_id = @PartyId AND status = 'BOUNCED'\r\n" +
            "  AND direction = @Dir AND NOT is_deleted",
            new { CompanyId = companyId, PartyId = p.Id, Dir = ap ? "ISSUED" : "RECEIVED" }, cancellationToken: ct));

        // Utilisation is the closing balance as a percentage of the credit limit, rounded by
        // Round2. A closing of 7500 against a limit of 10000 gives 75. A limit of zero or less
        // reports 0 instead of dividing.
        var utilisation = p.CreditLimit > 0 ? MyMoney.Round2(closing / p.CreditLimit * 100m) : 0m;

        // Kind and ControlLabel are chosen only from the ap flag. The line and monthly collections
        // are materialised into arrays here.
        return new PartyStatementResult(
            PartyCode: p.Code, PartyName: p.Name,
            Kind: ap ? "AP" : "AR",
            ControlLabel: ap ? "Trade Payables" : "Trade Receivables",
            Opening: opening, Closing: closing, Overdue: overdue, CreditLimit: p.CreditLimit, CreditUsagePct: utilisation,
            AvgDaysToPay: pay.AvgDays, OnTimePct: pay.OnTimePct, ChequesBounced: bounced, GpYtd: gpYtd,
            Lines: lines.ToArray(), Activity: monthly2,
            Billwise: billwise.Select(b => new PartyBillwiseLine(
                Invoice: b.Invoice, Date: b.Date, Invoiced: b.Invoiced, Settled: b.Settled, Outstanding: b.Outstanding, DaysOverdue: b.DaysOverdue,
                Lpo: b.Lpo, LpoDate: b.LpoDate, ManualRef: b.ManualRef, JobNo: Garage.GarageDocRefs.Of(billRefs, b.DocId).JobNo, Plate: Garage.GarageDocRefs.Of(billRefs, b.DocId).Plate, Vin: Garage.GarageDocRefs.Of(billRefs, b.DocId).Vin)).ToArray(),
            Advances: advances, OverdueGross: overdueGross);
    }

    // ---- date helpers ----

    private static bool TryDate(string? raw, out DateOnly value) =>
        DateOnly.TryParseExact((raw ?? "").Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out value);

    /// <summary>
    /// Produces the invariant yyyy-MM-dd text that the SQL casts back with ::date, so the current
    /// culture cannot change the date format.
    /// </summary>
    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    // ---- Dapper row mappers ----

    private sealed class PartyRow
    {
        /// <summary>
        /// Filled from the party lookup, where a null credit limit is coalesced to 0.
        /// </summary>
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public decimal CreditLimit { get; set; }
    }

    /// <summary>
    /// Receives the window ledger query by column alias. The fields after ManualRef feed the
    /// amend-trail rows.
    /// </summary>
    private sealed class LedgerRow
    {
        public Guid GlId { get; set; }
        public string Date { get; set; } = "";
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string RefLpo { get; set; } = "";
        public string? LpoDate { get; set; }
        public string Narration { get; set; } = "";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal RunNet { get; set; }
        /// <summary>
        /// Difference in days between the company's local today and the due date or doc date. It is
        /// negative for bills not yet due.
        /// </summary>
        public int AgeDays { get; set; }
        public string? ManualRef { get; set; }
        public Guid DocId { get; set; }
        /// <summary>
        /// PostedAt, IsReversal and AccountKey travel with DocId into AmendTrail.Row, which shapes
        /// the amendment history from them.
        /// </summary>
        public DateTime PostedAt { get; set; }
        public bool IsReversal { get; set; }
        public string AccountKey { get; set; } = "";
    }

    /// <summary>
    /// One row per calendar month that has ledger activity in the window; months without activity
    /// are absent, not zero.
    /// </summary>
    private sealed class ActivityRow
    {
        /// <summary>
        /// Ym is YYYY-MM text, so its string order matches chronological order.
        /// </summary>
        public string Ym { get; set; } = "";
        public decimal Sales { get; set; }
        /// <summary>
        /// Positive on the settlement side as the query computes it; the sign is flipped only when
        /// the output row is built.
        /// </summary>
        public decimal Returns { get; set; }
        public decimal Received { get; set; }
    }

    /// <summary>
    /// One open item per document with a non-negligible balance, measured as of the window's end.
    /// </summary>
    private sealed class BillwiseRow
    {
        public Guid DocId { get; set; }
        public string Invoice { get; set; } = "";
        public string Date { get; set; } = "";
        public string Lpo { get; set; } = "";
        public string? LpoDate { get; set; }
        public decimal Invoiced { get; set; }
        public decimal Settled { get; set; }
        /// <summary>
        /// Negative for open credits, such as returns or unapplied settlements. These feed the
        /// applied amount in the overdue calculation.
        /// </summary>
        public decimal Outstanding { get; set; }
        /// <summary>
        /// Measured against the window's end date (AsOf), whereas a ledger line's AgeDays is
        /// measured against the company's local today.
        /// </summary>
        public int DaysOverdue { get; set; }
        public string? ManualRef { get; set; }
    }

    /// <summary>
    /// Both figures default to 0, both when the query returns no row and when no invoice has a
    /// settlement.
    /// </summary>
    private sealed class PayRow
    {
        public int AvgDays { get; set; }
        public int OnTimePct { get; set; }
    }
}
