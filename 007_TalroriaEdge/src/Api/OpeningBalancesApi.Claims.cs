/*
 * Posts and displays opening balances while preventing duplicate or overlapping postings. A submit
 * first calls ClaimAsync, which inserts or takes over an idempotency row keyed by company,
 * endpoint and key (a fiscal year, or StockKey's year|warehouse pair). The caller then posts and
 * hands its result to SettleClaimAsync, which marks that row POSTED with the document found by
 * DocOf, or FAILED. LiveClaimsAsync lists posted claims whose document is still live, and
 * FinancialDocViewAsync turns one of them into a screen model from its ledger rows and document
 * header. NormalizeYear validates the year used in keys, and two guards return a 403 result, or
 * null to let the request proceed.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Opening balances: each year, and for stock each year/warehouse pair, is its own
/// posting, so a later year is never blocked by an earlier one.
/// </summary>
internal static partial class OpeningBalancesApi
{
    /// <summary>One document section for the screen, built from its posted GL rows.</summary>
    private static async Task<object> FinancialDocViewAsync(
        NpgsqlConnection conn, ClaimRow claim, CancellationToken ct)
    {
        // One line per account and party pair, netting every non-deleted GL row of the document,
        // reversals included. GlEntryId prefers a non-reversal row with the lowest entry number,
        // because false sorts first. Narration comes from the latest non-reversal row. Groups
        // whose debit and credit sums are both zero are dropped, and lines keep the order of their
        // first entry.
        var lines = (await conn.QueryAsync<OpeningGlRow>(new CommandDefinition("""
            SELECT (array_agg(g.id ORDER BY g.is_reversal, g.entry_no))[1] AS GlEntryId, a.code AS AccountCode, a.name AS AccountName,
                   COALESCE(p.code, '') AS PartyCode, COALESCE(p.name, '') AS PartyName,
                   SUM(g.debit) AS Debit, SUM(g.credit) AS Credit,
                   COALESCE((array_agg(g.narration ORDER BY g.entry_no DESC) FILTER (WHERE NOT g.is_reversal))[1], '') AS Narration
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id
            LEFT JOIN party p ON p.id = g.party_id
            WHERE g.doc_id = @DocId AND NOT g.is_deleted
            GROUP BY a.code, a.name, p.code, p.name
            HAVING SUM(g.debit) <> 0 OR SUM(g.credit) <> 0
            ORDER BY MIN(g.entry_no), a.code
            """, new { claim.DocId }, cancellationToken: ct))).AsList();

        // The header is read as a dynamic row, so a missing document leaves head null and the
        // defaults below apply.
        var head = await conn.QuerySingleOrDefaultAsync(new CommandDefinition("""
            SELECT currency, fx_rate, extra->'lines' AS entered FROM doc WHERE id = @Id
            """, new { Id = claim.DocId }, cancellationToken: ct));
        string? currency = head is null ? null : (string?)head.currency;
        // With no document row the rate falls back to 1, and the currency is sent as an empty
        // string.
        decimal fxRate = head is null ? 1m : (decimal)head.fx_rate;
        // The jsonb lines are parsed, and Clone gives an element that stays valid apart from the
        // JsonDocument it came from.
        object? enteredLines = head is null || head.entered is null ? null
            : System.Text.Json.JsonDocument.Parse(
                (string)head.entered.ToString()).RootElement.Clone();

        // Totals are summed from the netted lines above, so zero-sum groups dropped by HAVING add
        // nothing to them.
        return new
        {
            key = claim.Key, docId = claim.DocId, docNo = claim.DocNo, date = claim.DocDate,
            status = claim.DocStatus, postedAt = claim.PostedAt,
            currency = currency ?? "", fxRate, enteredLines,
            totalDebit = lines.Sum(r => r.Debit), totalCredit = lines.Sum(r => r.Credit), lines,
        };
    }

    /// <summary>Live claims under a key prefix: SUBMITTED or AMENDED only, never CANCELLED.</summary>
    private static async Task<List<ClaimRow>> LiveClaimsAsync(
        NpgsqlConnection conn, Guid companyId, string endpoint, string keyPrefix,
        CancellationToken ct)
    {
        // Example: prefix "2024" matches "2024" and "2024|MAIN", but left("2024-25|MAIN", 5) is
        // "2024-", so the next year's stock claims are not matched. The joined document must be
        // SUBMITTED or AMENDED.
        return (await conn.QueryAsync<ClaimRow>(new CommandDefinition("""
            SELECT k.idempotency_key AS Key, k.status AS Status, k.doc_id AS DocId,
                   d.doc_no AS DocNo, d.status AS DocStatus, d.doc_date::text AS DocDate,
                   k.updated_at AS PostedAt, k.payload_hash AS Hash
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
            """, new { CompanyId = companyId, Endpoint = endpoint, Key = keyPrefix },
            cancellationToken: ct))).AsList();
    }

    /// <summary>
    /// Reserve an idempotency claim for the submit command. The unique key is the lock;
    /// an existing claim is a conflict, distinguished: a SUBMITTED/AMENDED document is
    /// OPENING_ALREADY_POSTED (corrections go through cancel-and-refill); an IN_PROGRESS
    /// claim younger than two minutes is OPENING_IN_PROGRESS. Any other claim (stale,
    /// failed, or its document cancelled) is taken over with this request's hash.
    /// </summary>
    private static async Task<(IResult Error, bool Claimed)> ClaimAsync(
        NpgsqlDataSource db, Guid companyId, Guid userId,
        string endpoint, string key, CancellationToken ct, string hash = "")
    {
        // All checks and the insert or takeover run in one transaction. An early return disposes
        // it uncommitted, so it rolls back and leaves the existing claim untouched.
        await using var conn = await db.OpenConnectionAsync(ct);
        int inserted;
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The unique key makes the insert affect zero rows when any claim already exists for this
        // key, soft-deleted ones included.
        inserted = await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO doc_submit_idempotency
              (company_id, endpoint, idempotency_key, payload_hash, status, updated_by)
            VALUES (@CompanyId, @Endpoint, @Key, @Hash, 'IN_PROGRESS', @UserId)
            ON CONFLICT (company_id, endpoint, idempotency_key) DO NOTHING
            """, new { CompanyId = companyId, Endpoint = endpoint, Key = key, UserId = userId, Hash = hash },
            transaction: tx, cancellationToken: ct));

        if (inserted == 0)
        {
            // FOR UPDATE OF k locks the existing claim row, so two requests racing on one key are
            // decided one after the other. The LEFT JOIN keeps claims that have no document yet. A
            // soft-deleted claim reads as null here and falls through to the takeover.
            var claim = await conn.QuerySingleOrDefaultAsync<ClaimRow>(new CommandDefinition("""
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

            // The posted-document check comes first, so a live document is reported even when its
            // claim is not marked POSTED.
            if (claim is { DocStatus: "SUBMITTED" or "AMENDED" })
                return (ApiErrors.Conflict(
                    "OPENING_ALREADY_POSTED",
                    $"Opening balances for this period are already posted as {claim.DocNo}. "
                    + "Cancel that document before posting openings again."), false);

            // PostedAt is the claim's updated_at. Example: a claim begun 75 seconds ago blocks the
            // request, while one begun 130 seconds ago is treated as abandoned and taken over.
            if (claim is { Status: "IN_PROGRESS" }
                && claim.PostedAt is { } began
                && DateTime.UtcNow - began.ToUniversalTime() < TimeSpan.FromMinutes(2))
                return (ApiErrors.Conflict(
                    "OPENING_IN_PROGRESS",
                    "An opening-balance posting is already running. Retry in a few seconds."), false);

            // Takeover resets the claim to a fresh IN_PROGRESS state for this user and hash,
            // clearing the old document link and error, and undeleting the row. A soft-deleted claim
            // was not locked above, so it is taken over only while it is still deleted; when another
            // request has just taken it over, nothing changes and this one is told it is running.
            var taken = await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc_submit_idempotency
                SET status = 'IN_PROGRESS', doc_id = NULL, doc_no = '', error_code = '',
                    error_message = '', payload_hash = @Hash, updated_by = @UserId, updated_at = now(), is_deleted = false
                WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @Key AND is_deleted = @Deleted
                """, new { CompanyId = companyId, Endpoint = endpoint, Key = key, UserId = userId, Hash = hash, Deleted = claim is null },
                transaction: tx, cancellationToken: ct));
            if (taken == 0)
                return (ApiErrors.Conflict(
                    "OPENING_IN_PROGRESS",
                    "An opening-balance posting is already running. Retry in a few seconds."), false);
        }

        // Committing publishes the IN_PROGRESS claim. Later competitors then hit the conflict path
        // until the claim is settled or two minutes pass.
        await tx.CommitAsync(ct);
        // Callers must test Claimed before using Done, because Done is null whenever Claimed is
        // true.
        return (null!, true); // null Error with Claimed means "proceed"
    }

    /// <summary>
    /// Runs on a new connection with no transaction, after the posting has finished. It returns the
    /// result unchanged, so a caller can return it directly.
    /// </summary>
    private static async Task<IResult> SettleClaimAsync(
        NpgsqlDataSource db, Guid companyId, Guid userId,
        string endpoint, string key, IResult result, CancellationToken ct)
    {
        ct = CancellationToken.None;
        await using var conn = await db.OpenConnectionAsync(ct);
        // A result that carries a document with a number marks the claim POSTED. A later
        // ClaimAsync for this key then reports OPENING_ALREADY_POSTED while that document stays
        // live.
        if (DocOf(result) is (var docId, var docNo) && docNo is not null)
        {
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc_submit_idempotency
                SET status = 'POSTED', doc_id = @DocId, doc_no = @DocNo,
                    updated_by = @UserId, updated_at = now()
                WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @Key
                """, new { CompanyId = companyId, Endpoint = endpoint, Key = key, DocId = docId, DocNo = docNo, UserId = userId },
                cancellationToken: ct));
        }
        else
        {
            // Any other result, such as an error response, marks the claim FAILED. ClaimAsync
            // takes over a FAILED claim at once, with no two-minute wait.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE doc_submit_idempotency
                SET status = 'FAILED', doc_id = NULL, doc_no = '',
                    updated_by = @UserId, updated_at = now()
                WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @Key
                """, new { CompanyId = companyId, Endpoint = endpoint, Key = key, UserId = userId }, cancellationToken: ct));
        }
        return result;
    }

    /// <summary>The doc inside a financial (DocSubmitResult) or stock (InventoryTxResult) result.</summary>
    private static (Guid DocId, string DocNo)? DocOf(IResult result) =>
        result is IValueHttpResult { Value: DocSubmitResult financial }
            ? (financial.DocId, financial.DocNo)
            : result is IValueHttpResult { Value: InventoryTxResult stock }
                ? (stock.DocId, stock.DocNo)
                : null;

    /// <summary>
    /// "<year>|<WAREHOUSE>" - the idempotency key of one stock opening. '|' is the
    /// separator because the fiscal year may legitimately contain '_' (it is part of
    /// the year alphabet and LIKE treats '_' as a wildcard). WarehouseOfKey inverts it.
    /// </summary>
    private static string StockKey(string year, string warehouseCode) => year + "|" + warehouseCode;

    /// <summary>
    /// Example: "2024|MAIN" gives "MAIN". A financial key with no '|' gives an empty string. The
    /// first '|' is always the separator, because NormalizeYear never lets '|' into a year.
    /// </summary>
    private static string WarehouseOfKey(string key)
    {
        var split = key.IndexOf('|');
        return split < 0 ? "" : key[(split + 1)..];
    }

    /// <summary>
    /// Validated year, uppercase; empty means DEFAULT, and anything unsafe (punctuation,
    /// too long) is null - the year is part of the key and the document number.
    /// </summary>
    private static string? NormalizeYear(string? value)
    {
        // Example: " fy2024-25 " becomes "FY2024-25", and null or blank input becomes "DEFAULT"
        // before the length check.
        var year = (value ?? "").Trim().ToUpperInvariant();
        if (year.Length == 0) year = "DEFAULT";
        if (year.Length > 32) return null;
        // Only ASCII letters and digits, '-' and '_' pass, so "2024/25" or a non-ASCII letter
        // yields null.
        return year.All(c => char.IsAsciiLetterOrDigit(c)
                             || c is '-' or '_') ? year : null;
    }

    /// <summary>
    /// Opening balances are company-wide: only all-branch users may use them.
    /// Null means the caller may proceed.
    /// </summary>
    private static async Task<IResult?> CompanyWideOnlyAsync(RequestScope scope, CancellationToken ct)
    {
        // Only users with EffectiveAllBranches pass. If no user is resolved, null is also
        // returned.
        var user = await scope.UserAsync(ct);
        if (user is null || user.EffectiveAllBranches) return null;
        return Results.Json(new ApiError("PERMISSION_DENIED",
            "Opening balances are company-wide. They are available only to all-branch users."), statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Changing posted openings needs the same permission as posting them; a preview
    /// needs nothing more.
    /// </summary>
    private static async Task<IResult?> EditNeedsSubmitAsync(
        RequestScope scope, IUserContextAccessor? users, bool preview, CancellationToken ct)
    {
        // A preview returns before any user lookup, so it needs no permission at all.
        if (preview) return null;
        // The supplied accessor is used when present. Otherwise the user comes from the request
        // scope, and the same null-means-proceed rule applies to both.
        var user = users is not null ? await users.GetAsync(ct) : await scope.UserAsync(ct);
        return user is null || user.Has("accounting.submit") ? null
            : Results.Json(new ApiError("PERMISSION_DENIED",
                "Changing posted opening balances needs the accounting.submit permission, like posting them."),
                statusCode: StatusCodes.Status403Forbidden);
    }
}
