/*
 * Serves the year-end closing endpoints: a list of fiscal years with each one's close state and
 * the reasons it can or cannot be closed or reversed, a dry-run preview of a close, one close with
 * its closing documents, the retained-earnings account setting, and the log of period-lock
 * overrides. Each public handler checks the accounting feature gate first, then resolves the
 * company from the RequestScope, opens its own connection and filters every query by that company.
 * The preview and settings handlers hand the accounting work to YearEndPlanner. They turn its
 * TalroriaPostingException either into a blocker message or into an error result. Iso and Stamp
 * are shared by all handlers to format dates for the DTOs.
 */
#nullable disable
using System.Globalization;
using System.Security.Claims;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Year-end closing and the period-lock override log.</summary>
internal static partial class YearEndApi
{
    /// <summary>
    /// Key of the app_setting row that SaveSettingsAsync upserts; the row is unique per company and
    /// key, per its ON CONFLICT clause.
    /// </summary>
    private const string Setting = "year_end.settings";

    // ---------------------------------------------------------------------
    // Fiscal years (which ones are closed) and the close history
    // ---------------------------------------------------------------------

    /// <summary>Every fiscal year, newest first, with its close status.</summary>
    public static async Task<IResult> YearsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null gate is an error result, returned before any database work is done.
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The lateral join picks at most one close per year: a POSTED one if it exists, otherwise
        // the one with the latest closed_at, so a reversed close only shows when no posted close
        // exists. OpenDrafts counts non-deleted drafts dated inside the year, both ends included,
        // and is cast to int to fit YearRow.
        const string Sql = @"SELECT f.id AS Id, f.name AS Name, f.starts AS Starts, f.ends AS Ends, f.is_closed AS IsClosed,
       y.id AS CloseId, y.status AS CloseStatus, y.net_result AS NetResult, y.doc_count AS DocCount,
       y.closed_at AS ClosedAt, u.full_name AS ClosedBy, a.code || ' ' || a.name AS ReAccount,
       y.reversed_at AS ReversedAt, y.reverse_reason AS ReverseReason,
       (SELECT COUNT(*) FROM doc d WHERE d.company_id = f.company_id AND d.status = 'DRAFT' AND NOT d.is_deleted
          AND d.doc_date BETWEEN f.starts AND f.ends)::int AS OpenDrafts
FROM fiscal_year f
LEFT JOIN LATERAL (SELECT * FROM year_end_close c WHERE c.fiscal_year_id = f.id AND NOT c.is_deleted
                   ORDER BY (c.status = 'POSTED') DESC, c.closed_at DESC LIMIT 1) y ON true
LEFT JOIN app_user u ON u.id = y.closed_by
LEFT JOIN account a ON a.id = y.retained_earnings_account_id
WHERE f.company_id = @CompanyId AND NOT f.is_deleted
ORDER BY f.starts DESC";
        // raw keeps the SQL order, newest start first; that is the order the response uses.
        var raw = (await conn.QueryAsync<YearRow>(new CommandDefinition(Sql, new { CompanyId = companyId }, cancellationToken: ct))).AsList();
        // "Closed" follows date order, not the order the years were created in: a
        // year may be closed only once every fiscal year dated before it is closed.
        var byStart = raw.OrderBy(y => y.Starts).ToList();

        var user = await scope.UserAsync(ct);
        // False when there is no user as well as when the permission is missing.
        var mayCloseEarly = user?.Has("accounting.period-override") == true;

        var rows = new List<YearEndYearDto>();
        foreach (var y in raw)
        {
            // Closed means the chosen close row is POSTED; IsClosed is a separate flag, the lock
            // set in Settings.
            var closed = y.CloseStatus == "POSTED";
            // i is the year's place in ascending start order; previous is null for the earliest
            // year, and closedYearAfter is the first later year that is locked or has a posted
            // close, which is what stops a reversal.
            var i = byStart.FindIndex(o => o.Id == y.Id);
            var previous = i > 0 ? byStart[i - 1] : null;
            var closedYearAfter = byStart.Skip(i + 1).FirstOrDefault(o => o.IsClosed || o.CloseStatus == "POSTED");

            // The Settings switch says whether a year is locked. Show a year the
            // engine refuses to post into as locked rather than as open - otherwise
            // the screen would promise a clean close and the server would refuse it.
            var state = closed ? "CLOSED" : y.IsClosed ? "LOCKED" : y.CloseStatus == "REVERSED" ? "REVERSED" : "OPEN";

            // The checks run in order and the first match wins. For example, an unlocked year
            // whose predecessor is closed, with one draft, gets "1 draft document is still open in
            // <name>. Post or delete it first." A predecessor that is only locked, with no posted
            // close, still blocks.
            string blocker = null;
            if (closed) blocker = "Already closed.";
            else if (y.IsClosed) blocker = "This year is locked in Settings. Unlock it there, then close it.";
            else if (previous is not null && previous.CloseStatus != "POSTED") blocker = "Close " + previous.Name + " first.";
            else if (y.OpenDrafts > 0) blocker = $"{y.OpenDrafts} draft document{(y.OpenDrafts == 1 ? " is" : "s are")} still open in {y.Name}. Post or delete {(y.OpenDrafts == 1 ? "it" : "them")} first.";
            else if (!mayCloseEarly && EdgeClock.LocalToday <= DateOnly.FromDateTime(y.Ends)) blocker = NotEndedMessage(new FiscalYearRow(y.Id, y.Name, y.Starts, y.Ends, y.IsClosed), mayOverride: false);

            string reverseBlocker = null;
            if (!closed) reverseBlocker = "Not closed.";
            else if (closedYearAfter is not null) reverseBlocker = closedYearAfter.Name + " is closed. Reverse that year first.";

            // One extra query per closed year; open years report zero adjustments without
            // querying.
            var adj = closed
                ? await AdjustmentsAsync(conn, companyId, y.Starts, y.Ends, ct)
                : (Count: 0, Amount: 0m);
            // DocCount is null when the year has no close row, and it is sent as 0.
            rows.Add(new YearEndYearDto(
                y.Id, y.Name, Iso(y.Starts), Iso(y.Ends), state, y.CloseId, y.NetResult, y.DocCount ?? 0,
                Stamp(y.ClosedAt), y.ClosedBy, y.ReAccount, adj.Count > 0, adj.Amount, y.OpenDrafts,
                blocker is null, blocker, reverseBlocker is null, reverseBlocker,
                Stamp(y.ReversedAt), y.ReverseReason));
        }
        return Results.Ok(rows);
    }

    /// <summary>Anything booked into a closed year after it closed, and the change it made.</summary>
    private static async Task<(int Count, decimal Amount)> AdjustmentsAsync(NpgsqlConnection conn, Guid companyId, DateTime starts, DateTime ends, CancellationToken ct)
    {
        // Groups income and expense lines dated inside the year by account, branch and the three
        // centres. It keeps only groups whose debit-minus-credit balance is not zero, so each
        // returned value is one such group's balance.
        const string Sql = @"SELECT SUM(g.debit - g.credit)
FROM gl_entry g JOIN doc d ON d.id = g.doc_id JOIN account a ON a.id = g.account_id
WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND NOT a.is_deleted
  AND a.root IN ('INCOME', 'EXPENSE') AND d.doc_date BETWEEN @From AND @To
GROUP BY a.id, d.branch_id, g.cost_center_id, g.job_center_id, g.project_center_id
HAVING SUM(g.debit - g.credit) <> 0";
        var lines = await conn.QueryAsync<decimal>(new CommandDefinition(Sql, new { CompanyId = companyId, From = starts, To = ends }, cancellationToken: ct));
        var list = lines.AsList();
        // Count is the number of nonzero groups; the sum is negated so a net credit comes out
        // positive. For example, balances 150 and -40 give Count 2 and Amount -110. With no rows,
        // both are zero.
        return (list.Count, -list.Sum());
    }

    /// <summary>
    /// What closing this year would do, without doing it, and why it might not close.
    /// </summary>
    public static async Task<IResult> PreviewAsync(Guid? fiscalYearId, string retainedEarningsAccountCode,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;
        // Checked before any database work, so a missing id never opens a connection.
        if (fiscalYearId is null) return ApiErrors.Validation("fiscalYearId is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            // Passes no transaction. A posting exception thrown here, or by the planning calls
            // below, reaches the outer catch and becomes an error response rather than a blocker.
            var fy = await YearEndPlanner.LoadFiscalYearAsync(conn, null, companyId, fiscalYearId.Value, ct);
            var (_, reCode, reName) = await YearEndPlanner.RetainedEarningsAsync(conn, null, companyId, retainedEarningsAccountCode, ct);
            // The planner rounds to the company's base-currency decimals; this must too,
            // or the preview and the close can disagree on whether a result was zero.
            var decimals = await BaseDecimalsAsync(conn, companyId, ct);
            // Returns one plan per branch. Each plan is mapped below into a branch of the preview.
            var plans = await YearEndPlanner.PlanAsync(conn, null, companyId, DateOnly.FromDateTime(fy.Starts), DateOnly.FromDateTime(fy.Ends), decimals, ct);

            string blocker = null;
            // A locked year is reported without calling EnsureCanCloseAsync. Otherwise that
            // method's exception message becomes the blocker, so the preview still returns its
            // figures.
            if (fy.IsClosed) blocker = fy.Name + " is locked. Unlock it in Settings before closing it.";
            else
            {
                try { await YearEndPlanner.EnsureCanCloseAsync(conn, null, companyId, fy, ct); }
                catch (TalroriaPostingException x) { blocker = x.Message; }
            }

            // A year that has not finished cannot be closed, because closing it
            // locks the year and moves its result to retained earnings.
            //
            // Closing a year early is still possible for someone holding the
            // period-override permission.
            var ended = YearHasEnded(fy);
            var userEarly = await scope.UserAsync(ct);
            var mayCloseEarly = userEarly?.Has("accounting.period-override") == true;
            // The not-ended message replaces no earlier blocker, and the ended and mayCloseEarly
            // flags are returned alongside it.
            if (blocker is null && !ended && !mayCloseEarly) blocker = NotEndedMessage(fy, mayOverride: false);

            // The full count of drafts, while draftRows below holds at most 25 of them, so the
            // count can exceed the list.
            var drafts = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
                @"SELECT COUNT(*)::int FROM doc WHERE company_id = @CompanyId AND status = 'DRAFT' AND NOT is_deleted AND doc_date BETWEEN @From AND @To",
                new { CompanyId = companyId, From = fy.Starts, To = fy.Ends }, cancellationToken: ct));
            var draftRows = await conn.QueryAsync<(Guid Id, string Type, string No, DateTime Date, string Party, decimal Total)>(new CommandDefinition(
                "SELECT d.id, " + DocTypeNames.Sql("d") + @", d.doc_no, d.doc_date, p.name, d.grand_total
FROM doc d LEFT JOIN party p ON p.id = d.party_id
WHERE d.company_id = @CompanyId AND d.status = 'DRAFT' AND NOT d.is_deleted AND d.doc_date BETWEEN @From AND @To
ORDER BY d.doc_date, d.doc_no NULLS LAST, d.updated_at
LIMIT 25",
                new { CompanyId = companyId, From = fy.Starts, To = fy.Ends }, cancellationToken: ct));
            // A doc number that is null or starts with "DRAFT-" is sent as null.
            var draftList = draftRows.Select(r => new YearEndDraftDto(r.Id, r.Type, r.No is null || r.No.StartsWith("DRAFT-", StringComparison.Ordinal) ? null : r.No, Iso(r.Date), r.Party, r.Total)).ToList();

            var branches = plans.Select(p =>
            {
                var lines = new List<YearEndPreviewLineDto>();
                // Each line's Net is split into two non-negative amounts: a negative Net fills the
                // first, a positive Net the second. For example, -300 gives (300, 0).
                foreach (var l in p.Lines)
                    lines.Add(new YearEndPreviewLineDto(l.AccountCode, l.AccountName, l.Root, l.CostCenterCode, l.JobCenterCode, l.ProjectCenterCode,
                        l.Net < 0 ? -l.Net : 0m, l.Net > 0 ? l.Net : 0m));
                // The branch total goes on the opposite side to its lines, so every branch
                // balances. For example, lines at -300 and 100 give (300, 0) and (0, 100), and
                // their sum of -200 gives a balancing (0, 200).
                var net = p.Lines.Sum(l => l.Net);
                return new YearEndPreviewBranchDto(p.BranchId, p.BranchCode, p.BranchName, p.Income, p.Expense, p.NetResult, lines,
                    net > 0 ? net : 0m, net < 0 ? -net : 0m);
            }).ToList();

            // The year end is passed twice, in the fourth and fifth arguments. The totals are
            // summed across all branch plans.
            return Results.Ok(new YearEndPreviewDto(fy.Id, fy.Name, Iso(fy.Starts), Iso(fy.Ends), Iso(fy.Ends),
                reCode, reName, plans.Sum(p => p.Income), plans.Sum(p => p.Expense), plans.Sum(p => p.NetResult),
                branches, blocker is null, blocker, drafts, draftList, ended, mayCloseEarly));
        }
        catch (TalroriaPostingException x) { return ApiErrors.FromPosting(x); }
    }

    /// <summary>
    /// True once the fiscal year has ended.
    /// </summary>
    internal static bool YearHasEnded(FiscalYearRow fy)
        => EdgeClock.LocalToday > DateOnly.FromDateTime(fy.Ends);

    /// <summary>
    /// Builds the not-ended blocker text, with the last day written in invariant dd/MM/yyyy form.
    /// When mayOverride is true, it words the text as a request to confirm an early close instead
    /// of a refusal.
    /// </summary>
    private static string NotEndedMessage(FiscalYearRow fy, bool mayOverride)
    {
        if (!mayOverride)
            return $"{fy.Name} has not ended yet (its last day is {fy.Ends.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}), so it cannot be closed. Closing a year early needs the 'accounting.period-override' permission - ask an administrator.";
        return $"{fy.Name} has not ended yet (its last day is {fy.Ends.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)}). Closing it now locks the year and moves its result to retained earnings; anything dated later in the year can no longer be posted. Confirm to close it early.";
    }

    /// <summary>
    /// Falls back to 2 decimals when the query finds no row, for example when the company or its
    /// base currency row is missing. The optional tx lets callers read inside a transaction.
    /// </summary>
    private static async Task<int> BaseDecimalsAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct, NpgsqlTransaction tx = null)
    {
        var d = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT cur.decimals::int FROM company c JOIN currency cur ON cur.code = c.base_currency WHERE c.id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        return d ?? 2;
    }

    /// <summary>One year-end close, with its closing documents.</summary>
    public static async Task<IResult> CloseDetailAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Null when the close does not exist, belongs to another company or is soft-deleted; all
        // three cases give the same 404.
        var c = await LoadCloseAsync(conn, companyId, id, ct);
        return c is null ? ApiErrors.NotFound("Year-end close not found.") : Results.Ok(c);
    }

    /// <summary>
    /// Dapper fills this by matching the column aliases of the YearsAsync query. The close columns
    /// are nullable because a year may have no close row.
    /// </summary>
    private sealed class YearRow
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public DateTime Starts { get; set; }
        public DateTime Ends { get; set; }
        public bool IsClosed { get; set; }
        public Guid? CloseId { get; set; }
        public string CloseStatus { get; set; }
        public decimal? NetResult { get; set; }
        public int? DocCount { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string ClosedBy { get; set; }
        public string ReAccount { get; set; }
        public DateTime? ReversedAt { get; set; }
        public string ReverseReason { get; set; }
        public int OpenDrafts { get; set; }
    }

    /// <summary>
    /// Header of a single close, as read by LoadCloseAsync's Head query. The reversal fields stay
    /// null until the close is reversed.
    /// </summary>
    private sealed class CloseRow
    {
        public Guid Id { get; set; }
        public Guid FiscalYearId { get; set; }
        public string YearName { get; set; } = "";
        public DateTime CloseDate { get; set; }
        public string Status { get; set; } = "";
        public decimal NetResult { get; set; }
        public string ReCode { get; set; } = "";
        public string ReName { get; set; } = "";
        public string Notes { get; set; }
        public DateTime ClosedAt { get; set; }
        public string ClosedBy { get; set; }
        public DateTime? ReversedAt { get; set; }
        public string ReversedBy { get; set; }
        public string ReverseReason { get; set; }
    }

    /// <summary>
    /// One closing document of a close; BranchCode is null for a document with no branch.
    /// </summary>
    private sealed class DocRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string BranchCode { get; set; }
        public string BranchName { get; set; } = "";
        public string Status { get; set; } = "";
        public decimal Total { get; set; }
        public decimal NetResult { get; set; }
    }

    /// <summary>
    /// One period_override entry. The document columns come from a left join, so DocNo and
    /// DocTypeName can be null when the document row is absent.
    /// </summary>
    private sealed class OverrideRow
    {
        public Guid Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string DocType { get; set; } = "";
        public string DocTypeName { get; set; }
        public string DocNo { get; set; }
        public Guid? DocId { get; set; }
        public DateTime DocDate { get; set; }
        public string FiscalYear { get; set; }
        public string Action { get; set; } = "";
        public string Reason { get; set; } = "";
        public string UserName { get; set; }
    }

    /// <summary>A close and its closing documents, one per branch.</summary>
    private static async Task<YearEndCloseDto> LoadCloseAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        // The fiscal year and account are inner joins, so a close whose year or account row is
        // missing also comes back as not found.
        const string Head = @"SELECT y.id AS Id, y.fiscal_year_id AS FiscalYearId, f.name AS YearName, y.close_date AS CloseDate, y.status AS Status,
       y.net_result AS NetResult, a.code AS ReCode, a.name AS ReName, y.notes AS Notes, y.closed_at AS ClosedAt,
       cu.full_name AS ClosedBy, y.reversed_at AS ReversedAt, ru.full_name AS ReversedBy, y.reverse_reason AS ReverseReason
FROM year_end_close y
JOIN fiscal_year f ON f.id = y.fiscal_year_id
JOIN account a ON a.id = y.retained_earnings_account_id
LEFT JOIN app_user cu ON cu.id = y.closed_by
LEFT JOIN app_user ru ON ru.id = y.reversed_by
WHERE y.id = @Id AND y.company_id = @CompanyId AND NOT y.is_deleted";
        var h = await conn.QuerySingleOrDefaultAsync<CloseRow>(new CommandDefinition(Head, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (h is null) return null;

        // Closing documents are YEC documents whose extra JSON carries the close id as text.
        // Documents with no branch sort first and show as "No branch", and a missing netResult
        // reads as 0.
        const string Docs = @"SELECT d.id AS DocId, d.doc_no AS DocNo, b.code AS BranchCode, COALESCE(b.name, 'No branch') AS BranchName, d.status AS Status,
       d.grand_total AS Total, COALESCE((d.extra->>'netResult')::numeric, 0) AS NetResult
FROM doc d LEFT JOIN branch b ON b.id = d.branch_id
WHERE d.company_id = @CompanyId AND d.doc_type = 'YEC' AND NOT d.is_deleted AND d.extra->>'yearEndCloseId' = @Id
ORDER BY b.code NULLS FIRST, d.doc_no";
        // The id is passed as Guid.ToString(), which gives the lowercase hyphenated form, so a
        // match needs the stored text in that same form.
        var docs = (await conn.QueryAsync<DocRow>(new CommandDefinition(Docs, new { CompanyId = companyId, Id = id.ToString() }, cancellationToken: ct))).AsList();

        return new YearEndCloseDto(h.Id, h.FiscalYearId, h.YearName, Iso(h.CloseDate), h.Status, h.NetResult,
            h.ReCode, h.ReName, h.Notes, Stamp(h.ClosedAt), h.ClosedBy, Stamp(h.ReversedAt), h.ReversedBy, h.ReverseReason,
            docs.Select(d => new YearEndDocDto(d.DocId, d.DocNo, d.BranchCode, d.BranchName, d.Status, d.Total, d.NetResult)).ToList());
    }

    /// <summary>
    /// Which account a year is closed into, kept in app_setting.
    /// </summary>
    public static async Task<IResult> SettingsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            // Passes no account code, and returns whatever the planner resolves for the company.
            var (_, code, name) = await YearEndPlanner.RetainedEarningsAsync(conn, null, companyId, null, ct);
            return Results.Ok(new YearEndSettingsDto(code, name));
        }
        catch (TalroriaPostingException)
        {
            // No usable account to close into. The screen still opens; the close
            // itself will explain, rather than the years failing to load.
            return Results.Ok(new YearEndSettingsDto(null, null));
        }
    }

    /// <summary>
    /// Validates the account code, stores it and then returns the settings as SettingsAsync reads
    /// them back, so the response shows the account the planner actually resolves.
    /// </summary>
    public static async Task<IResult> SaveSettingsAsync(YearEndSettingsSaveRequest req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        // A code that is null or only whitespace ends up empty and is rejected here.
        var code = req.RetainedEarningsAccountCode?.Trim();
        if (string.IsNullOrEmpty(code)) return ApiErrors.Validation("Pick the retained-earnings account.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The account must be an active, non-group, non-deleted EQUITY account of this company.
        const string Exists = @"SELECT EXISTS (SELECT 1 FROM account WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted AND is_active AND NOT is_group AND root = 'EQUITY')";
        var ok = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(Exists, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        if (!ok) return ApiErrors.Validation("Account '" + code + "' is not an active equity posting account.");

        // @Code is cast to text so jsonb_build_object receives a typed value. On conflict, the
        // update also clears is_deleted, which revives a soft-deleted setting row.
        const string Upsert = @"INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, jsonb_build_object('retainedEarningsAccountCode', @Code::text), @UserId)
ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = @UserId, updated_at = now()";
        await conn.ExecuteAsync(new CommandDefinition(Upsert, new { CompanyId = companyId, Key = Setting, Code = code, UserId = userId }, cancellationToken: ct));

        return await SettingsAsync(ent, db, scope, ct);
    }

    /// <summary>Period-lock overrides, with the document and whoever did it.</summary>
    public static async Task<IResult> OverridesAsync(string from, string to, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A from or to that is missing or cannot be parsed becomes null, which switches that end
        // of the date filter off.
        DateTime? f = DateTime.TryParse(from, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fd) ? fd : null;
        DateTime? t = DateTime.TryParse(to, CultureInfo.InvariantCulture, DateTimeStyles.None, out var td) ? td : null;

        // Both bounds compare the calendar date of created_at and include their end day; only the
        // newest 500 entries are returned.
        var sql = @"SELECT o.id AS Id, o.created_at AS CreatedAt, o.doc_type AS DocType, " + DocTypeNames.Sql("d") + @" AS DocTypeName, d.doc_no AS DocNo, o.doc_id AS DocId,
       o.doc_date AS DocDate, fy.name AS FiscalYear, o.action AS Action, o.reason AS Reason, u.full_name AS UserName
FROM period_override o
LEFT JOIN doc d ON d.id = o.doc_id
LEFT JOIN fiscal_year fy ON fy.id = o.fiscal_year_id
LEFT JOIN app_user u ON u.id = o.user_id
WHERE o.company_id = @CompanyId AND NOT o.is_deleted
  AND (@From::date IS NULL OR o.created_at::date >= @From::date) AND (@To::date IS NULL OR o.created_at::date <= @To::date)
ORDER BY o.created_at DESC LIMIT 500";
        var rows = await conn.QueryAsync<OverrideRow>(new CommandDefinition(sql, new { CompanyId = companyId, From = f, To = t }, cancellationToken: ct));
        // When no type name is found, the raw doc_type is shown in its place.
        return Results.Ok(rows.AsList().Select(r => new PeriodOverrideDto(r.Id, Stamp(r.CreatedAt), r.DocType, r.DocTypeName ?? r.DocType, r.DocNo,
            r.DocId, Iso(r.DocDate), r.FiscalYear, r.Action, r.Reason, r.UserName)).ToList());
    }

    /// <summary>
    /// Date-only ISO form, for example yyyy-MM-dd, whatever the thread culture is.
    /// </summary>
    private static string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Null stays null. Local values are converted to UTC, while Unspecified and Utc values are
    /// labelled UTC with no shift, and all are written with a trailing Z.
    /// </summary>
    private static string Stamp(DateTime? t) => t is null ? null : (t.Value.Kind == DateTimeKind.Local ? t.Value.ToUniversalTime() : DateTime.SpecifyKind(t.Value, DateTimeKind.Utc)).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
