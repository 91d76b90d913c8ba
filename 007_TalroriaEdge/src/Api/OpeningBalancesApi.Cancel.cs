/*
 * Builds the opening-balance screens and the cancel-openings action from the general ledger.
 * Opening documents are found through posted submit-idempotency records whose key starts with the
 * fiscal year and a pipe. CancelOpeningsAsync gathers each chosen screen's live claims and runs
 * EditBlockersAsync on every Accounts and Bill document. It returns a plan unless confirmed, and
 * then cancels the documents one at a time, Bills first. LiveBillsAsync with BillDto, and
 * NetByAccountAsync, read the same ledger rows to show each bill's settled and outstanding amounts
 * and the per-account totals.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class OpeningBalancesApi
{
    /// <summary>
    /// Turns a pipe-separated claim key, whose first part is the year, into the label shown on a
    /// plan line.
    /// </summary>
    private static string LabelOfKey(string endpoint, string key)
    {
        var parts = key.Split('|');
        // Anything but a Bill key with at least three parts is labelled as Accounts, so a key
        // 2024|USD gives Accounts (USD), and a key with no second part gives the company-currency
        // label.
        if (endpoint != BillEndpoint || parts.Length < 3)
            return "Accounts (" + (parts.Length > 1 ? parts[1] : "company currency") + ")";
        // A Bill key 2024|C001|INV-9 gives C001 INV-9; a third part starting with '~' is shown as
        // OPENING instead.
        return parts[1] + " " + (parts[2].StartsWith('~') ? "OPENING" : parts[2]);
    }

    /// <summary>What a live opening document moves on the books: a Bill is what it CREATES on the
    /// control account (the magnitude of its net), an Accounts voucher is what it debits.</summary>
    private static Task<decimal?> DocAmountAsync(NpgsqlConnection conn, Guid docId, OpeningDocKind kind, CancellationToken ct) =>
        conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(kind == OpeningDocKind.Bill
            ? "SELECT ABS(SUM(g.debit - g.credit)) FROM gl_entry g JOIN account a ON a.id = g.account_id\r\n"
                + "WHERE g.doc_id = @DocId AND NOT g.is_deleted AND a.account_type IN ('Receivable', 'Payable')"
            : "SELECT SUM(g.debit) FROM gl_entry g WHERE g.doc_id = @DocId AND NOT g.is_deleted",
            new { DocId = docId }, cancellationToken: ct));

    /// <summary>Why this document cannot be removed, as plain words: submitted documents that
    /// settle against it, one of its bank lines sitting reconciled against a statement, or a period or
    /// books lock refusing its posting date. Empty means nothing blocks it.</summary>
    private static async Task<List<string>> EditBlockersAsync(NpgsqlConnection conn, Guid companyId, ClaimRow claim,
        IPostingEngine posting, CancellationToken ct)
    {
        var blockers = new List<string>();
        // A claim without a DocId throws here, so this must only be called for claims bound to a
        // document.
        var docId = claim.DocId!.Value;

        // Other submitted or amended documents whose ledger lines point back at this one through
        // against_doc_id count as settling it.
        var settling = (await conn.QueryAsync<string>(new CommandDefinition(
            "SELECT DISTINCT d.doc_no\r\n"
                + "FROM gl_entry g JOIN doc d ON d.id = g.doc_id AND NOT d.is_deleted\r\n"
                + "WHERE g.against_doc_id = @DocId AND g.doc_id <> @DocId AND NOT g.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')",
            new { DocId = docId }, cancellationToken: ct))).AsList();
        // Only the first five document numbers are named, however many there are.
        if (settling.Count > 0)
            blockers.Add("already settled by " + string.Join(", ", settling.Take(5)) + " - undo that document first");

        // Reversal lines are ignored, so only a reconciled original posting line blocks removal.
        var bankReconciled = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM bank_recon_entry r JOIN gl_entry g ON g.id = r.gl_entry_id\r\n"
                + "               WHERE g.doc_id = @DocId AND NOT r.is_deleted AND NOT g.is_reversal)",
            new { DocId = docId }, cancellationToken: ct));
        if (bankReconciled)
            blockers.Add("a bank line of it is already reconciled with the statement - un-reconcile it first");

        // The posting date is the document's own date.
        var postingDate = await conn.ExecuteScalarAsync<DateOnly?>(new CommandDefinition(
            "SELECT doc_date FROM doc WHERE id = @DocId", new { DocId = docId }, cancellationToken: ct));
        // With no document row or no date, the lock checks are skipped and only the two checks
        // above can block.
        if (postingDate is { } date)
        {
            // The transaction only hosts the lock checks and is always rolled back in finally,
            // whether they pass, fail or throw.
            await using var tx = await conn.BeginTransactionAsync(ct);
            try
            {
                // Any TalroriaPostingException from here or from the books-lock check becomes a
                // blocker message instead of failing the request.
                await posting.EnsurePostingDateAllowedAsync(conn, tx, docId, date, ct);
                // A books lock answers with an HTTP result rather than throwing; when that result
                // carries an ApiError, its message is recorded.
                if (await DocsApi.CheckBooksLockAsync(conn, tx, companyId, date, ct) is Microsoft.AspNetCore.Http.IValueHttpResult { Value: ApiError lockFail })
                    blockers.Add(lockFail.Message);
            }
            catch (TalroriaPostingException ex)
            {
                blockers.Add(ex.Message);
            }
            finally { await tx.RollbackAsync(ct); }
        }

        return blockers;
    }

    /// <summary>
    /// Cancels one fiscal year's openings (Accounts + Bill + Stock), with a dry run. If ANY
    /// document has a blocker, NOTHING is cancelled and the response names every blocker.
    /// </summary>
    public static async Task<IResult> CancelOpeningsAsync(
        string? fiscalYear,
        [FromQuery(Name = "scope")] string? scopeName,
        bool? confirm,
        IEntitlements ent,
        NpgsqlDataSource db,
        RequestScope scope,
        IPostingEngine posting,
        IUserContextAccessor users,
        CancellationToken ct)
    {
        // A request that fails the feature gate or the company-wide check gets that response
        // before anything is read.
        if (ApiErrors.FeatureGate(ent, Feature.ImportExport) is { } gate)
            return gate;
        if (await CompanyWideOnlyAsync(scope, ct) is { } branchBlock)
            return branchBlock;
        var year = NormalizeYear(fiscalYear);
        if (year is null)
            return ApiErrors.Validation("fiscalYear must be 1-32 letters, digits, '-' or '_'.");
        // A missing scope means all; trimming and lower-casing let ' Stock ' pass as stock.
        var what = (scopeName ?? "all").Trim().ToLowerInvariant();
        if (what != "all" && what != "financial" && what != "stock")
            return ApiErrors.Validation("scope must be all, financial or stock.");

        var companyId = await scope.CompanyIdAsync(ct);

        var targets = new List<(string Screen, string Label, ClaimRow Claim, List<string> Blockers)>();
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            if (what is "all" or "financial")
            {
                foreach (var c in await LiveClaimsAsync(conn, companyId, FinancialEndpoint, year, ct))
                    targets.Add(("Accounts", LabelOfKey(FinancialEndpoint, c.Key), c, await EditBlockersAsync(conn, companyId, c, posting, ct)));
                foreach (var c in await LiveClaimsAsync(conn, companyId, BillEndpoint, year, ct))
                    targets.Add(("Bill", LabelOfKey(BillEndpoint, c.Key), c, await EditBlockersAsync(conn, companyId, c, posting, ct)));
            }
            if (what is "all" or "stock")
            {
                // Stock claims get an empty blocker list, so they never stop the cancellation.
                foreach (var c in await LiveClaimsAsync(conn, companyId, StockEndpoint, year, ct))
                    targets.Add(("Stock", "Stock " + WarehouseOfKey(c.Key), c, new List<string>()));
            }
        }

        var changes = targets
            .Select(t => new OpeningChange(t.Screen, t.Claim.Key, t.Label, "REMOVE", null, null,
                t.Claim.DocNo, t.Claim.DocId, t.Blockers, null)).ToList();
        // True when no target has a blocker, including when there are no targets at all.
        var canCancel = changes.All(c => c.Blockers.Count == 0);
        // Anything but confirm=true, including a missing value, returns the plan without touching
        // a document.
        if (confirm != true)
            return Results.Ok(new OpeningPlanResult(year, true, canCancel, changes, null));
        // The refusal names at most six blocked documents, each with all its blockers joined by
        // semicolons.
        if (!canCancel)
            return ApiErrors.Conflict("OPENING_EDIT_BLOCKED", "Nothing was cancelled: " + string.Join(" ",
                changes.Where(c => c.Blockers.Count > 0).Take(6).Select(c => $"{c.Label} ({c.DocNo}): {string.Join("; ", c.Blockers)}")));

        var items = new List<OpeningPostItem>();
        // Bills are removed first, then Accounts, then Stock.
        foreach (var t in targets.OrderBy(t => t.Screen == "Bill" ? 0 : t.Screen == "Accounts" ? 1 : 2))
        {
            // OrderBy is stable, so within one screen the plan's order is kept.
            var result = await DocsApi.CancelAsync(t.Claim.DocId!.Value, ent, db, scope, users, posting, ct);
            // The first failure ends the loop; EditStoppedError gets the count already cancelled
            // and the failing label, and later documents are not tried.
            if (result is Microsoft.AspNetCore.Http.IValueHttpResult { Value: ApiError err })
                return EditStoppedError(items.Count, t.Label, err.Message);
            items.Add(new OpeningPostItem(t.Screen, t.Claim.Key, t.Label, "CANCELLED", t.Claim.DocId, t.Claim.DocNo, null));
        }
        return Results.Ok(new OpeningPlanResult(year, false, true, changes, items));
    }

    /// <summary>
    /// Keys must start with exactly the year and a pipe, so 2024 does not pick up 2024-25|. The
    /// lateral subquery nets the bill's own Receivable and Payable lines, takes their lowest
    /// account code and the narration of the latest non-reversal line. Settled sums other
    /// documents' lines against the bill, signed opposite to the net: a net 1000 debit with a
    /// payment crediting 400 gives Settled 400. A bill with no such lines still appears, with
    /// Amount 0.
    /// </summary>
    private static async Task<List<BillRow>> LiveBillsAsync(NpgsqlConnection conn, Guid companyId, string year, CancellationToken ct) =>
        (await conn.QueryAsync<BillRow>(new CommandDefinition(
            "SELECT d.id AS DocId, d.doc_no AS DocNo, d.status AS Status,\r\n"
            + "       p.code AS PartyCode, p.name AS PartyName, p.kind AS PartyKind,\r\n"
            + "       d.extra->>'billRef' AS Ref, d.extra->>'billDate' AS BillDate, d.due_date::text AS DueDate, d.currency AS Currency,\r\n"
            + "       own.code AS ControlAccount, d.fx_rate AS FxRate, d.grand_total AS AmountDoc, COALESCE(own.narration, '') AS Narration,\r\n"
            + "       COALESCE(own.net, 0) AS Amount,\r\n"
            + "       COALESCE((SELECT SUM(CASE WHEN own.net >= 0 THEN g.credit - g.debit ELSE g.debit - g.credit END)\r\n"
            + "                 FROM gl_entry g JOIN account a ON a.id = g.account_id\r\n"
            + "                 WHERE g.against_doc_id = d.id AND g.doc_id <> d.id AND NOT g.is_deleted AND a.account_type IN ('Receivable', 'Payable')), 0) AS Settled\r\n"
            + "FROM doc_submit_idempotency k\r\n"
            + "JOIN doc d ON d.id = k.doc_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')\r\n"
            + "JOIN party p ON p.id = d.party_id\r\n"
            + "CROSS JOIN LATERAL (\r\n"
            + "    SELECT MIN(a.code) AS code, SUM(g.debit - g.credit) AS net,\r\n"
            + "           (array_agg(g.narration ORDER BY g.entry_no DESC) FILTER (WHERE NOT g.is_reversal))[1] AS narration\r\n"
            + "    FROM gl_entry g JOIN account a ON a.id = g.account_id\r\n"
            + "    WHERE g.doc_id = d.id AND NOT g.is_deleted AND a.account_type IN ('Receivable', 'Payable')) own\r\n"
            + "WHERE k.company_id = @CompanyId AND k.endpoint = @Endpoint AND NOT k.is_deleted AND k.status = 'POSTED'\r\n"
            + "  AND left(k.idempotency_key, length(@Year) + 1) = @Year || '|'\r\n"
            + "ORDER BY COALESCE(d.extra->>'billDate', d.doc_date::text), p.code, d.extra->>'billRef'",
            new { CompanyId = companyId, Endpoint = BillEndpoint, Year = year }, cancellationToken: ct))).AsList();

    private static object BillDto(BillRow b)
    {
        // Amount is the net's size and side is DR for a zero or positive net; a net of -800 with
        // 300 settled gives amount 800, side CR, outstanding 500.
        var net = b.Amount;
        var amount = Math.Abs(net);
        return new
        {
            docId = b.DocId,
            docNo = b.DocNo,
            status = b.Status,
            kind = b.PartyKind,
            partyCode = b.PartyCode,
            partyName = b.PartyName,
            @ref = b.Ref ?? "",
            billDate = b.BillDate,
            dueDate = b.DueDate,
            currency = b.Currency,
            controlAccount = b.ControlAccount,
            side = net >= 0 ? "DR" : "CR",
            fxRate = b.FxRate,
            amountDoc = b.AmountDoc,
            narration = b.Narration,
            amount,
            settled = b.Settled,
            outstanding = amount - b.Settled
        };
    }

    /// <summary>The year's live opening-voucher GL, summed per account.</summary>
    private static async Task<(List<object> Rows, decimal Debit, decimal Credit, decimal Net, string OpeningCode, decimal OpeningNet)> NetByAccountAsync(
        NpgsqlConnection conn, Guid companyId, string year, CancellationToken ct)
    {
        // Opening documents are posted ones under any of the three endpoints whose key equals the
        // year or starts with the year and a pipe; DISTINCT stops a document with several keys
        // being summed twice. Accounts whose debits and credits both sum to zero are dropped.
        var rows = (await conn.QueryAsync<(string Code, string Name, string Type, decimal Debit, decimal Credit)>(new CommandDefinition(
            "WITH opening_docs AS (\r\n"
            + "    SELECT DISTINCT k.doc_id\r\n"
            + "    FROM doc_submit_idempotency k JOIN doc d ON d.id = k.doc_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')\r\n"
            + "    WHERE k.company_id = @CompanyId AND NOT k.is_deleted AND k.status = 'POSTED'\r\n"
            + "      AND k.endpoint IN (@Fin, @Bill, @Stock)\r\n"
            + "      AND (k.idempotency_key = @Year OR left(k.idempotency_key, length(@Year) + 1) = @Year || '|'))\r\n"
            + "SELECT a.code, a.name, COALESCE(a.account_type, ''), SUM(g.debit) AS debit, SUM(g.credit) AS credit\r\n"
            + "FROM gl_entry g JOIN account a ON a.id = g.account_id\r\n"
            + "WHERE g.doc_id IN (SELECT doc_id FROM opening_docs) AND NOT g.is_deleted\r\n"
            + "GROUP BY a.code, a.name, a.account_type\r\n"
            + "HAVING SUM(g.debit) <> 0 OR SUM(g.credit) <> 0\r\n"
            + "ORDER BY a.code",
            new { CompanyId = companyId, Fin = FinancialEndpoint, Bill = BillEndpoint, Stock = StockEndpoint, Year = year }, cancellationToken: ct))).AsList();
        // The first active, non-group OpeningBalance account by code, or an empty string when the
        // company has none.
        var openingCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT code FROM account WHERE company_id = @CompanyId AND account_type = 'OpeningBalance' AND is_active AND NOT is_deleted AND NOT is_group ORDER BY code LIMIT 1",
            new { CompanyId = companyId }, cancellationToken: ct)) ?? "";
        // Unlike the rows, this sums every undeleted line on OpeningBalance accounts across the
        // company, not just the year's opening documents.
        var openingNet = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            "SELECT COALESCE(SUM(g.debit - g.credit), 0)\r\n"
            + "FROM gl_entry g JOIN account a ON a.id = g.account_id\r\n"
            + "WHERE g.company_id = @CompanyId AND a.account_type = 'OpeningBalance' AND NOT g.is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct));
        // Year-only OpeningBalance net from the summed rows; debits 0 and credits 5000 give -5000.
        var opening = rows.Where(r => r.Type == "OpeningBalance").Sum(r => r.Debit - r.Credit);
        // The fourth element carries the company-wide net from above and the last the year-only
        // figure; the debit and credit totals cover all kept rows.
        return (rows.Select(r => (object)new { accountCode = r.Code, accountName = r.Name, accountType = r.Type, debit = r.Debit, credit = r.Credit }).ToList(),
            rows.Sum(r => r.Debit), rows.Sum(r => r.Credit), openingNet, openingCode, opening);
    }
}
