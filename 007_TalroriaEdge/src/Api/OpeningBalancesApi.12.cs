using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Current-tenant opening balances: financial (one journal voucher per fiscal year) and
/// per-warehouse opening stock. Opening values are read back from the gl_entry / stock_ledger lines
/// of the posted documents.
///
/// Financial openings post as one document per fiscal year (claim key "&lt;year&gt;"), so finance
/// can cancel a wrong year and re-post cleanly.
/// Stock openings post as one document per fiscal year AND warehouse ("&lt;year&gt;|&lt;wh&gt;"):
/// opening stock may legitimately be split across several warehouses.</summary>
internal static class OpeningBalancesApi
{
    private const string FinancialEndpoint = "/api/v1/accounting/opening-balances/financial";
    private const string StockEndpoint = "/api/v1/accounting/opening-balances/stock";

    // ---- Read ----------------------------------------------------------------

    /// <summary>The live (submitted, not-yet-cancelled) opening-balance documents for a fiscal
    /// year: one financial JV (when present) and one stock receipt per warehouse that has one.</summary>
    public static async Task<IResult> GetAsync(string fiscalYear, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingBasic) is { } gate) return gate;
        var year = NormalizeYear(fiscalYear);
        if (year is null) return ApiErrors.Validation("fiscalYear must be 1-32 letters, digits, '-' or '_'.");
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // LiveClaimsAsync matches this year's exact key and any "<year>|..." keys. Stock claims
        // sit under a different endpoint, so the financial list holds at most the single year key.
        var claims = await LiveClaimsAsync(conn, companyId, FinancialEndpoint, year, ct);
        // The financial key has a single document per year, so the first live claim is the only
        // one.
        var financialClaim = claims.FirstOrDefault();
        var stockClaims = await LiveClaimsAsync(conn, companyId, StockEndpoint, year, ct);

        const string glSql = """
            SELECT g.id AS GlEntryId, a.code AS AccountCode, a.name AS AccountName,
                   COALESCE(p.code, '') AS PartyCode, COALESCE(p.name, '') AS PartyName,
                   g.debit AS Debit, g.credit AS Credit, COALESCE(g.narration, '') AS Narration
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            LEFT JOIN party p ON p.id = g.party_id
            WHERE g.doc_id = @DocId AND NOT g.is_deleted AND NOT g.is_reversal
            ORDER BY g.entry_no, a.code
            """;
        object? financial = null;
        if (financialClaim is not null)
        {
            // Reversal and deleted GL lines are excluded, so the totals cover only the original
            // posted opening entries.
            var gl = (await conn.QueryAsync<OpeningGlRow>(
                new CommandDefinition(glSql, new { DocId = (Guid?)financialClaim.DocId }, cancellationToken: ct))).AsList();
            financial = new
            {
                docId = financialClaim.DocId,
                docNo = financialClaim.DocNo,
                docDate = financialClaim.DocDate,
                docStatus = financialClaim.DocStatus,
                postedAt = financialClaim.PostedAt,
                totalDebit = gl.Sum(r => r.Debit),
                totalCredit = gl.Sum(r => r.Credit),
                lines = gl,
            };
        }

        const string stockSql = """
            SELECT s.id AS StockLedgerId, i.code AS ItemCode, i.name AS ItemName,
                   w.code AS WarehouseCode, s.qty_in AS Qty, s.rate AS Rate,
                   s.value_delta AS Value
            FROM stock_ledger s
            JOIN item i ON i.id = s.item_id
            JOIN warehouse w ON w.id = s.warehouse_id
            WHERE s.doc_id = @DocId AND NOT s.is_deleted AND NOT s.is_reversal
            ORDER BY i.code
            """;
        var stockDocs = new List<object>();
        foreach (var claim in stockClaims)
        {
            var lines = (await conn.QueryAsync<OpeningStockRow>(
                new CommandDefinition(stockSql, new { DocId = (Guid?)claim.DocId }, cancellationToken: ct))).AsList();
            stockDocs.Add(new
            {
                docId = claim.DocId,
                docNo = claim.DocNo,
                docDate = claim.DocDate,
                docStatus = claim.DocStatus,
                warehouseCode = WarehouseOfKey(claim.Key),
                postedAt = claim.PostedAt,
                totalQty = lines.Sum(r => r.Qty),
                totalValue = lines.Sum(r => r.Value),
                lines,
            });
        }

        // An empty year yields nulls and empty lists with both has-flags false, not a 404.
        return Results.Ok(new
        {
            fiscalYear = year,
            financial,
            hasFinancial = financial is not null,
            stock = stockDocs,
            hasStock = stockDocs.Count > 0,
        });
    }

    // ---- Post: financial -----------------------------------------------------

    /// <summary>Posts the fiscal-year financial openings as one journal voucher: the request lines
    /// are submitted through the "jv" document kind under the year's claim key, so a second posting
    /// is refused while the first document stands.</summary>
    public static async Task<IResult> PostFinancialAsync(OpeningFinancialRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, IUserContextAccessor users,
        CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingBasic) is { } gate) return gate;
        var year = NormalizeYear(req.FiscalYear);
        if (year is null) return ApiErrors.Validation("fiscalYear must be 1-32 letters, digits, '-' or '_'.");
        // Lines go to the "jv" document kind unvalidated beyond being non-empty. Account codes and
        // amounts are checked only by DocsApi.SubmitAsync.
        if (req.Lines is null || req.Lines.Count == 0)
            return ApiErrors.Validation("at least one opening line is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var claimed = await ClaimAsync(db, companyId, userId, FinancialEndpoint, year, ct);
        // A non-null pass is a ready conflict response: the year is already posted or an attempt
        // is running.
        if (claimed.pass is { } blocked) return blocked;

        var docNarration = string.IsNullOrWhiteSpace(req.Notes) ? year + " opening balances" : req.Notes;
        var submit = new DocSubmitRequest(
            Lines: req.Lines.Select(l => new DocSubmitLine(
                AccountCode: l.AccountCode, Debit: l.Debit, Credit: l.Credit,
                Narration: l.Narration, PartyId: l.PartyId)).ToList(),
            Date: req.Date, Narration: docNarration);

        // A failing submit still settles the claim, so the year stays retryable instead of stuck
        // IN_PROGRESS.
        var result = await DocsApi.SubmitAsync("jv", submit, ent, db, scope, posting, ct, users);
        return await SettleClaimAsync(db, companyId, userId, FinancialEndpoint, year, result, ct);
    }

    // ---- Post: stock (one document per warehouse) ----------------------------

    /// <summary>Posts opening stock as one posted stock receipt per warehouse: lines are grouped by
    /// warehouse and each group is claimed on its own key, so a re-post is refused per warehouse.
    /// A claim without a posted document (a previous attempt that failed part-way, or a document
    /// that has since been cancelled) is retryable - the next posting attempt reuses the key and
    /// supersedes the stale pointer. Each group is posted as an inbound inventory adjustment.</summary>
    public static async Task<IResult> PostStockAsync(OpeningStockRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.InventoryCost) is { } gate) return gate;
        var year = NormalizeYear(req.FiscalYear);
        if (year is null) return ApiErrors.Validation("fiscalYear must be 1-32 letters, digits, '-' or '_'.");
        if (req.Lines is null || req.Lines.Count == 0)
            return ApiErrors.Validation("at least one opening stock line is required.");
        // A blank warehouse code is rejected before grouping, so Trim never sees null and no key
        // ends in an empty warehouse.
        if (req.Lines.Any(l => string.IsNullOrWhiteSpace(l.WarehouseCode)))
            return ApiErrors.Validation("every opening stock line needs a warehouseCode.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // Warehouse codes are trimmed and upper-cased before grouping, so " main" and "MAIN" land
        // in one group under one claim key. Ordinal ordering makes the posting order, and so which
        // warehouses land before a refusal, the same for the same input.
        var groups = req.Lines.GroupBy(l => l.WarehouseCode.Trim().ToUpperInvariant(), StringComparer.Ordinal)
            .OrderBy(i => i.Key, StringComparer.Ordinal).ToList();

        // Refuse the whole batch up front while any of its warehouses is already posted, so a
        // re-post never half-lands. Per-warehouse in-flight claims still race safely inside the
        // loop below (the same guard PostFinancialAsync uses for its single claim).
        await using (var preflight = await db.OpenConnectionAsync(ct))
        {
            var blocked = new List<string>();
            foreach (var g in groups)
            {
                var claims = await LiveClaimsAsync(preflight, companyId, StockEndpoint, StockKey(year, g.Key), ct);
                // Only claims whose document is still SUBMITTED or AMENDED block here. Cancelled
                // or failed warehouses are left for ClaimAsync to reset.
                if (claims.FirstOrDefault(c => c.Key == StockKey(year, g.Key)) is { } claim) blocked.Add($"{g.Key} ({claim.DocNo})");
            }
            if (blocked.Count > 0)
                return ApiErrors.Conflict("OPENING_ALREADY_POSTED",
                    $"Opening stock for {year} is already posted for {string.Join(", ", blocked)}. " +
                    "Cancel the posted document before posting openings for that warehouse again.");
        }

        var posted = new List<object>();
        foreach (var group in groups)
        {
            var key = StockKey(year, group.Key);
            var claimed = await ClaimAsync(db, companyId, userId, StockEndpoint, key, ct);
            // Once one warehouse has posted, the response is a partial-post conflict rather than
            // the raw refusal. Earlier documents stay posted and are not rolled back.
            if (claimed.pass is { } blocked)
                return posted.Count == 0
                    ? blocked
                    : ApiErrors.Conflict("OPENING_PARTIALLY_POSTED",
                        $"Opening stock posted for {posted.Count} warehouse(s), then {group.Key} was refused. " +
                        "Reopen Opening Balances to see what is already in the ledger.");

            var adjustment = new InventoryAdjustmentRequest(
                WarehouseCode: group.Key,
                Lines: group.Select(l => new InventoryAdjustmentLineRequest(
                    ItemCode: l.ItemCode, Qty: l.Qty, Direction: "IN",
                    UomCode: l.UomCode, Rate: l.Rate, Remarks: l.Remarks)).ToList(),
                Date: req.Date, Reason: "Opening stock",
                Narration: string.IsNullOrWhiteSpace(req.Notes) ? year + " opening stock" : req.Notes);
            var result = await InventoryTransactionsApi.AdjustmentAsync(adjustment, ent, db, scope, posting, ct);
            var settled = await SettleClaimAsync(db, companyId, userId, StockEndpoint, key, result, ct);
            // A result that carries no document id and number counts as a failure.
            // SettleClaimAsync has already marked that key FAILED, so the key can be retried.
            if (DocOf(settled) is not ({ } id, { } docNo))
                return posted.Count == 0
                    ? settled
                    : ApiErrors.Conflict("OPENING_PARTIALLY_POSTED",
                        $"Opening stock posted for {posted.Count} warehouse(s), then {group.Key} failed. " +
                        "Reopen Opening Balances to see what is already in the ledger.");
            posted.Add(new { docId = id, docNo, warehouseCode = group.Key });
        }
        return Results.Ok(new { fiscalYear = year, posted });
    }

    // ---- Idempotency claim (shared by both bulks) ----------------------------

    private sealed class ClaimRow
    {
        public string Key { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string? DocStatus { get; set; }
        public string? DocDate { get; set; }
        public DateTime? PostedAt { get; set; }
    }

    /// <summary>Live POSTED claims for a bulk: a committed 'POSTED' row whose document is still
    /// submitted/amended. Cancelled-document claims are excluded on purpose - they are treated as
    /// void, so the next posting attempt supersedes and re-posts them through the normal
    /// cancellation-aware claim logic. Match is exact (financial) or the year-and-warehouse
    /// prefix (stock): equality on a left() slice, NOT LIKE - a fiscal-year name may itself
    /// contain the LIKE wildcard '_', which would sweep up a neighbouring year's claims.</summary>
    private static async Task<List<ClaimRow>> LiveClaimsAsync(NpgsqlConnection conn, Guid companyId,
        string endpoint, string keyPrefix, CancellationToken ct) => (await conn.QueryAsync<ClaimRow>(
        new CommandDefinition("""
            SELECT k.idempotency_key AS Key, k.status AS Status, k.doc_id AS DocId,
                   d.doc_no AS DocNo, d.status AS DocStatus, d.doc_date::text AS DocDate,
                   k.updated_at AS PostedAt
            FROM doc_submit_idempotency k
            JOIN doc d ON d.id = k.doc_id AND NOT d.is_deleted
            WHERE k.company_id = @CompanyId
              AND k.endpoint = @Endpoint
              -- Exact key (financial) or "<year>|<WAREHOUSE>" (stock). Compared with left(), not
              -- LIKE: a fiscal-year name may legitimately contain '_', which LIKE treats as a
              -- wildcard and would match a neighbouring year's claims.
              AND (k.idempotency_key = @Key
                   OR left(k.idempotency_key, length(@Key) + 1) = @Key || '|')
              AND NOT k.is_deleted
              AND k.status = 'POSTED'
              AND d.status IN ('SUBMITTED', 'AMENDED')
            ORDER BY k.idempotency_key
            """, new { CompanyId = companyId, Endpoint = endpoint, Key = keyPrefix }, cancellationToken: ct))).AsList();

    /// <summary>Claims the bulk key with a committed IN_PROGRESS row (so a concurrent attempt sees
    /// it). An existing row is locked and inspected: a claim whose document is still submitted/amended,
    /// or a recent IN_PROGRESS claim, blocks (pass is the conflict result); any other row is reset to
    /// IN_PROGRESS. A null pass means the caller owns the claim and posts.</summary>
    private static async Task<(IResult? pass, bool claimed)> ClaimAsync(NpgsqlDataSource db, Guid companyId,
        Guid userId, string endpoint, string key, CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // DO NOTHING makes the insert report 0 rows when the key already exists. That zero is the
        // only signal that sends control to the inspect-and-reset path below.
        var claimed = await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO doc_submit_idempotency
              (company_id, endpoint, idempotency_key, payload_hash, status, updated_by)
            VALUES (@CompanyId, @Endpoint, @Key, '', 'IN_PROGRESS', @UserId)
            ON CONFLICT (company_id, endpoint, idempotency_key) DO NOTHING
            """, new { CompanyId = companyId, Endpoint = endpoint, Key = key, UserId = userId },
        transaction: tx, cancellationToken: ct));

        if (claimed == 0)
        {
            // FOR UPDATE OF k locks only the claim row, not the joined doc. Two concurrent
            // attempts on the same key are therefore serialised here until the commit below.
            var existing = await conn.QuerySingleOrDefaultAsync<ClaimRow?>(new CommandDefinition(
                """
                SELECT k.idempotency_key AS Key, k.status AS Status, k.doc_id AS DocId,
                       COALESCE(d.doc_no, '') AS DocNo, d.status AS DocStatus,
                       d.doc_date::text AS DocDate, k.updated_at AS PostedAt
                FROM doc_submit_idempotency k
                LEFT JOIN doc d ON d.id = k.doc_id AND NOT d.is_deleted
                WHERE k.company_id = @CompanyId AND k.endpoint = @Endpoint
                  AND k.idempotency_key = @Key AND NOT k.is_deleted
                FOR UPDATE OF k
                """, new { CompanyId = companyId, Endpoint = endpoint, Key = key },
                transaction: tx, cancellationToken: ct));
            // Effective = the claim's document is still submitted/amended (a cancelled
            // document nullifies the claim, so the operator can re-post without unposting).
            var effective = existing is not null &&
                            existing.DocStatus is "SUBMITTED" or "AMENDED";
            if (effective)
                return (ApiErrors.Conflict("OPENING_ALREADY_POSTED",
                    "Opening balances for this period are already posted as " + existing!.DocNo +
                    ". Cancel that document before posting openings again."), false);
            // An IN_PROGRESS claim younger than two minutes is treated as a live attempt and
            // refused. Once it is older, it counts as abandoned and is taken over. For example, a
            // claim updated 90 s ago blocks, but one updated 150 s ago is reset.
            if (existing is { Status: "IN_PROGRESS" } && existing.PostedAt.HasValue &&
                DateTime.UtcNow - existing.PostedAt.Value.ToUniversalTime() < TimeSpan.FromMinutes(2))
                return (ApiErrors.Conflict("OPENING_IN_PROGRESS",
                    "An opening-balance posting is already running. Retry in a few seconds."), false);

            // Stale in-progress, failed or cancelled-document claim: reset in place and post
            // again with the new document. A soft-deleted claim was not locked above, so it is
            // reset only while it is still deleted; one another request has just reset is running.
            var reset = await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc_submit_idempotency
                SET status = 'IN_PROGRESS', doc_id = NULL, doc_no = '', error_code = '',
                    error_message = '', updated_by = @UserId, updated_at = now(), is_deleted = false
                WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @Key AND is_deleted = @Deleted
                """, new { CompanyId = companyId, Endpoint = endpoint, Key = key, UserId = userId, Deleted = existing is null },
                transaction: tx, cancellationToken: ct));
            if (reset == 0)
                return (ApiErrors.Conflict("OPENING_IN_PROGRESS",
                    "An opening-balance posting is already running. Retry in a few seconds."), false);
        }
        // The claim is committed before any posting starts, so a concurrent request sees it as
        // IN_PROGRESS. The posting itself is not part of this transaction.
        await tx.CommitAsync(ct);
        return (null, true);
    }

    /// <summary>Marks the claim POSTED (document reference) or FAILED (retryable) from the posting
    /// result; returns the result untouched for further handling.</summary>
    private static async Task<IResult> SettleClaimAsync(NpgsqlDataSource db, Guid companyId, Guid userId,
        string endpoint, string key, IResult result, CancellationToken ct)
    {
        // The settlement update runs on its own connection without a transaction. If it never
        // runs, the claim stays IN_PROGRESS and blocks retries for up to two minutes.
        ct = CancellationToken.None;
        await using var conn = await db.OpenConnectionAsync(ct);
        // A recognised document result marks the key POSTED with its document. Anything else marks
        // it FAILED with the document cleared, and ClaimAsync later resets a FAILED key rather
        // than blocking it.
        if (DocOf(result) is ({ } id, { } docNo))
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc_submit_idempotency
                SET status = 'POSTED', doc_id = @DocId, doc_no = @DocNo,
                    updated_by = @UserId, updated_at = now()
                WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @Key
                """, new { CompanyId = companyId, Endpoint = endpoint, Key = key, DocId = id, DocNo = docNo, UserId = userId },
                cancellationToken: ct));
        }
        else
        {
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE doc_submit_idempotency
                SET status = 'FAILED', doc_id = NULL, doc_no = '',
                    updated_by = @UserId, updated_at = now()
                WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @Key
                """, new { CompanyId = companyId, Endpoint = endpoint, Key = key, UserId = userId },
                cancellationToken: ct));
        }
        return result;
    }

    /// <summary>
    /// Only the typed value of a successful result yields a document. Errors and unknown result
    /// types map to null, and callers treat null as "not posted".
    /// </summary>
    private static (Guid id, string docNo)? DocOf(IResult? result) => (result as IValueHttpResult)?.Value switch
    {
        DocSubmitResult d => (d.DocId, d.DocNo),
        InventoryTxResult i => (i.DocId, i.DocNo),
        _ => null,
    };

    private static string StockKey(string year, string warehouseCode) => year + "|" + warehouseCode;

    /// <summary>Warehouse code back out of a "&lt;YEAR&gt;|&lt;WAREHOUSE&gt;" claim key (warehouse codes may
    /// themselves contain the separator, so strip only the known leading year and first '|').</summary>
    private static string WarehouseOfKey(string key)
    {
        // The year can never contain '|' because NormalizeYear allows only letters, digits, '-'
        // and '_', so the first '|' is always the separator. Everything after it is the warehouse
        // code, even if that code contains another '|'. For example, "FY24|MAIN|A" gives "MAIN|A".
        var bar = key.IndexOf('|');
        return bar >= 0 ? key[(bar + 1)..] : "";
    }

    /// <summary>Upper/lower-agnostic year: trimmed, 1-32 chars, letters/digits/'-'/'_' only (the
    /// year becomes part of the idempotency key). Empty normalizes to the house default year
    /// 'DEFAULT' rather than being rejected.</summary>
    private static string? NormalizeYear(string? value)
    {
        // The year is upper-cased, so "fy24" and "FY24" share one claim key. Blank or null input
        // becomes "DEFAULT" instead of being rejected.
        var year = (value ?? "").Trim().ToUpperInvariant();
        if (year.Length == 0) year = "DEFAULT";
        // The 32-character limit is checked after the "DEFAULT" substitution, so an empty input
        // always passes the length check.
        if (year.Length > 32) return null;
        return year.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? year : null;
    }

    private sealed class OpeningGlRow
    {
        public Guid GlEntryId { get; set; }
        public string AccountCode { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string PartyCode { get; set; } = "";
        public string PartyName { get; set; } = "";
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public string Narration { get; set; } = "";
    }

    private sealed class OpeningStockRow
    {
        public Guid StockLedgerId { get; set; }
        public string ItemCode { get; set; } = "";
        public string ItemName { get; set; } = "";
        public string WarehouseCode { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal Rate { get; set; }
        public decimal Value { get; set; }
    }

    public record OpeningLineRequest(
        string AccountCode,
        decimal Debit = 0,
        decimal Credit = 0,
        string? Narration = null,
        Guid? PartyId = null
    );

    public record OpeningFinancialRequest(
        List<OpeningLineRequest>? Lines = null,
        string? FiscalYear = null,
        string? Date = null,
        string? Notes = null
    );

    public record OpeningStockLineRequest(
        string ItemCode,
        string WarehouseCode,
        decimal Qty,
        string? UomCode = null,
        decimal? Rate = null,
        string? Remarks = null
    );

    public record OpeningStockRequest(
        List<OpeningStockLineRequest>? Lines = null,
        string? FiscalYear = null,
        string? Date = null,
        string? Notes = null
    );
}
