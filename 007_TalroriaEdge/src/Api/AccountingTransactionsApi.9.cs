/*
 * Serves the accounting endpoints of the edge API. These are a bank reconciliation list with clear
 * and unreconcile actions; read views of advances, open items, on-account balances and in-transit
 * transfers; and posting endpoints for advances, bank entries, inter-account transfers, taxable
 * journals and adjustment JVs. Each endpoint first passes the AccountingCore feature gate and
 * scopes its SQL to the caller's company from RequestScope. Posting endpoints validate and resolve
 * codes inside one database transaction, insert a DRAFT doc with its details in extra JSON,
 * commit, then hand the id to IPostingEngine.SubmitAsync. Private resolvers return a (value,
 * error) tuple so callers stop at the first validation failure.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Normal accounting transactions (owner 2026-10-05 sprint 2). These stay on SQL and the shared Domain posting        
/// engine, like financial POS and QuickVoucher: no new transaction data model and no duplicate GL implementation.
/// </summary>
internal static class AccountingTransactionsApi
{
    // Garage Pro (owner 2026-10-10) - Bank Reconciliation, Phase 1. A bank-account movement is reconciled against the
    // statement, one GL line at a time. Unreconciling is a soft delete of the reconciliation entry.
    public static async Task<IResult> ListBankReconAsync(
        string? bankAccountCode, string? status, string? from, string? to, int? limit,
        bool? includeCash, string? accountCode, string? accountType,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Each endpoint starts with the AccountingCore gate. A non-null result from FeatureGate is
        // already the denial response and is returned unchanged.
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        // A blank status becomes ALL. Any value other than ALL, CLEARED or UNCLEARED, compared
        // case-insensitively, comes back null and is rejected on the next line.
        var st = NormalizeReconStatus(status);
        if (st is null) return ApiErrors.Validation("status must be ALL, CLEARED or UNCLEARED.");
        // The two date checks look only at the error half of the tuple. The parsed values are read
        // again further down, so an invalid from or to stops the request before any database work.
        if (ParseOptionalDate(from, "from") is { Item2: { } fromError }) return fromError;
        if (ParseOptionalDate(to, "to") is { Item2: { } toError }) return toError;
        // Page size defaults to 200 and is forced into the range 1..1000. A limit of 5000 becomes
        // 1000, and 0 or a negative value becomes 1.
        var take = Math.Clamp(limit ?? 200, 1, 1000);
        var companyId = await scope.CompanyIdAsync(ct);
        // Codes are trimmed and upper-cased, and blanks become null. The filters below then
        // compare against upper-case codes, and a blank filter is simply not applied.
        var bankCode = NormalizeCodeOrNull(bankAccountCode);
        var acctCode = NormalizeCodeOrNull(accountCode);
        // Only the exact spellings Cash, Bank and PdcReceivable survive. Any other accountType,
        // including a different letter case, turns into null and adds no filter.
        var acctType = accountType?.Trim() switch { "Cash" => "Cash", "Bank" => "Bank", "PdcReceivable" => "PdcReceivable", _ => null };
        var fromDate = ParseOptionalDate(from, "from").Item1;
        var toDate = ParseOptionalDate(to, "to").Item1;
        // The base query below yields one row per GL line of a submitted or amended document. The
        // pay CTE folds each document's payments into one row: one non-null bank account, plus the
        // distinct refs and modes joined with commas. BankAccountCode prefers the payment's bank
        // over a bank linked to the line's GL account. PartyCode and PartyName prefer the line's
        // party over the document header's party. IsCleared is true when an active
        // bank_recon_entry exists for the line.
        await using var conn = await db.OpenConnectionAsync(ct);
        // A named bank account must exist and not be deleted for this company. Otherwise the
        // request fails as a validation error instead of returning an empty list.
        if (bankCode is not null)
        {
            var bankExists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                """
                SELECT EXISTS (
                  SELECT 1 FROM bank_account
                  WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted)
                """, new { CompanyId = companyId, Code = bankCode }, cancellationToken: ct));
            if (!bankExists)
                return ApiErrors.Validation($"bankAccountCode '{bankCode}' was not found.");
        }
        // status ALL vs CLEARED/UNCLEARED use a LEFT JOIN and a filter, never an INNER JOIN: an unreconciled origin line must keep
        // appearing in the default ALL view (owner 2026-10-10 Bank Recon).
        // FINANCIAL-CORRECTNESS (owner 2026-10-19): show WHO PAID. A cash doc's side lines say only "Cash in hand"; the party sits on the
        // HEADER, and FS-2026-16 then ticked a blank Party for 60.00. Pair the document's single counter-party to those lines.
        var sql = new StringBuilder("""
            WITH pay AS (
                SELECT doc_id,
                       (array_agg(bank_account_id) FILTER (WHERE bank_account_id IS NOT NULL))[1] AS bank_account_id,
                       string_agg(DISTINCT NULLIF(ref_no, ''), ', ') AS ref_no,
                       string_agg(DISTINCT NULLIF(mode, ''), ', ') AS pay_mode
                FROM doc_payment
                WHERE NOT is_deleted
                GROUP BY doc_id
            )
            SELECT g.id AS GlEntryId,
                   d.id AS DocId,
                   d.doc_no AS DocNo,
                   d.doc_type AS Type,
                   to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
                   a.code AS AccountCode,
                   a.name AS AccountName,
                   COALESCE(by_pay.code, by_gl.code) AS BankAccountCode,
                   COALESCE(p.code, dp.code) AS PartyCode,
                   COALESCE(p.name, dp.name) AS PartyName,
                   CASE WHEN line.modes IS NOT NULL THEN line.refs ELSE pay.ref_no END AS RefNo,
                   g.narration AS Narration,
                   g.debit AS Debit,
                   g.credit AS Credit,
                   g.debit - g.credit AS Amount,
                   (br.id IS NOT NULL) AS IsCleared,
                   to_char(br.statement_date, 'YYYY-MM-DD') AS StatementDate,
                   br.statement_ref AS StatementRef,
                   br.notes AS Notes,
                   a.account_type AS AccountType,
                   COALESCE(line.modes, pay.pay_mode) AS PaymentMode
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id AND a.company_id = g.company_id AND NOT a.is_deleted
            JOIN doc d ON d.id = g.doc_id AND d.company_id = g.company_id AND NOT d.is_deleted
            LEFT JOIN party p ON p.id = g.party_id AND NOT p.is_deleted
            LEFT JOIN party dp ON dp.id = d.party_id AND NOT dp.is_deleted   -- a cash line carries no party of its own: show who paid
            LEFT JOIN pay ON pay.doc_id = d.id
            -- Garage Pro (owner 2026-10-21, split tender): a split invoice posts one line per tender, so each line names ITS tender - the master
            -- modes whose account this line is on, narrowed to the tender of the same amount when there is one (Card 60.00 and Payment link
            -- 20.00 both land in Card clearing). Nothing matches (a legacy mode-only payment, a receipt) = the document's modes, as before.
            LEFT JOIN LATERAL (
                WITH s AS (SELECT pm.code AS code, NULLIF(dpay.ref_no, '') AS ref_no,
                                  (round(dpay.amount * d.fx_rate, 3) = round(abs(g.debit - g.credit), 3)) AS hit
                           FROM doc_payment dpay JOIN payment_mode pm ON pm.id = dpay.mode_id
                           WHERE dpay.doc_id = d.id AND NOT dpay.is_deleted AND pm.account_id = g.account_id)
                SELECT string_agg(DISTINCT code, ', ') AS modes, string_agg(DISTINCT ref_no, ', ') AS refs
                FROM s WHERE hit OR NOT EXISTS (SELECT 1 FROM s WHERE hit)
            ) line ON true
            LEFT JOIN bank_account by_pay ON by_pay.id = pay.bank_account_id AND by_pay.company_id = g.company_id AND NOT by_pay.is_deleted
            LEFT JOIN bank_account by_gl ON by_gl.gl_account_id = g.account_id AND by_gl.company_id = g.company_id AND NOT by_gl.is_deleted
            LEFT JOIN bank_recon_entry br ON br.gl_entry_id = g.id AND br.company_id = g.company_id AND NOT br.is_deleted
            WHERE g.company_id = @CompanyId
              AND d.status IN ('SUBMITTED', 'AMENDED')
              AND NOT g.is_deleted
              AND (a.account_type = 'Bank' OR by_pay.id IS NOT NULL OR by_gl.id IS NOT NULL
                   OR (@IncludeCash AND a.account_type = 'Cash')
                   OR (@AccountType = 'PdcReceivable' AND a.account_type = 'PdcReceivable'))
            """);
        // The base WHERE keeps a line in five cases: its account is Bank type; a payment ties it
        // to a bank_account row; its GL account does; includeCash is set and it is a Cash account;
        // or accountType asks for PdcReceivable and it is one. Each optional filter appended from
        // here starts on a new line with AND, so it extends that WHERE clause.
        if (acctCode is not null) sql.Append("\n  AND a.code = @AccountCode");
        // An accountType filter only narrows rows the base WHERE already admitted. For example,
        // Cash lines with no bank link appear only when includeCash is also true.
        if (acctType is not null) sql.Append("\n  AND a.account_type = @AccountType");
        // The bank filter accepts a line tied to the named bank by any of three routes. These are
        // the document's payment bank, the bank whose GL account the line posts to, or the bank
        // stored on the line's reconciliation entry when it was cleared.
        if (bankCode is not null)
            sql.Append("""

              AND EXISTS (
                SELECT 1
                FROM bank_account fb
                WHERE fb.company_id = @CompanyId AND fb.code = @BankAccountCode AND NOT fb.is_deleted
                  AND (fb.id = pay.bank_account_id OR fb.gl_account_id = g.account_id OR fb.id = br.bank_account_id))
            """);
        // CLEARED and UNCLEARED test whether the LEFT JOINed recon entry is present. ALL appends
        // nothing, so both kinds of line stay.
        if (st == "CLEARED") sql.Append("\n  AND br.id IS NOT NULL");
        if (st == "UNCLEARED") sql.Append("\n  AND br.id IS NULL");
        // Both date bounds are inclusive and compare document dates. The strings were already
        // normalised to yyyy-MM-dd by ParseOptionalDate.
        if (fromDate is not null) sql.Append("\n  AND d.doc_date >= @FromDate::date");
        if (toDate is not null) sql.Append("\n  AND d.doc_date <= @ToDate::date");
        var all = sql.ToString();                       // summary is global over the filter, not capped by the page size
        // Newest documents come first, and lines within one document keep their entry_no order.
        // LIMIT uses the clamped take.
        sql.Append("\nORDER BY d.doc_date DESC, g.posted_at DESC, d.doc_no DESC, g.entry_no\nLIMIT @Limit");
        // AccountType is sent as an empty string when absent. The PdcReceivable branch of the base
        // WHERE then compares false rather than depending on a null parameter.
        var rows = (await conn.QueryAsync<BankReconRowDto>(new CommandDefinition(sql.ToString(),
            new { CompanyId = companyId, BankAccountCode = bankCode, IncludeCash = includeCash ?? false,
                  AccountCode = acctCode, AccountType = acctType ?? "",
                  FromDate = fromDate, ToDate = toDate, Limit = take },
            cancellationToken: ct))).AsList();
        // The summary query reuses the same parameters without Limit, because the SQL captured
        // before ORDER BY has no LIMIT clause.
        var rowParams = new { CompanyId = companyId, BankAccountCode = bankCode, IncludeCash = includeCash ?? false,
            AccountCode = acctCode, AccountType = acctType ?? "", FromDate = fromDate, ToDate = toDate };
        // A page that came back full may have been cut off, so the whole unpaged result is fetched
        // again for totals. A short page already holds every matching row and is reused. With take
        // 200, a page of 200 rows triggers the second query and a page of 150 does not.
        var rowsForSummary = rows.Count >= take
            ? (await conn.QueryAsync<BankReconRowDto>(new CommandDefinition(all, rowParams, cancellationToken: ct))).AsList()
            : rows;
        // Debit, Credit and Amount (debit minus credit) are summed three times: over all rows,
        // over cleared rows and over uncleared rows, followed by the row count. For example, a
        // cleared +100 and an uncleared -30 give Amount totals of 70, 100 and -30.
        var summary = new BankReconSummaryDto(
            rowsForSummary.Sum(r => r.Debit),
            rowsForSummary.Sum(r => r.Credit),
            rowsForSummary.Sum(r => r.Amount),
            rowsForSummary.Where(r => r.IsCleared).Sum(r => r.Debit),
            rowsForSummary.Where(r => r.IsCleared).Sum(r => r.Credit),
            rowsForSummary.Where(r => r.IsCleared).Sum(r => r.Amount),
            rowsForSummary.Where(r => !r.IsCleared).Sum(r => r.Debit),
            rowsForSummary.Where(r => !r.IsCleared).Sum(r => r.Credit),
            rowsForSummary.Where(r => !r.IsCleared).Sum(r => r.Amount),
            rowsForSummary.Count);
        // Only the page rows are returned, while the summary may cover more rows than the page
        // holds.
        return Results.Ok(new BankReconListDto(summary, rows));
    }

    public static async Task<IResult> ClearBankReconAsync(
        BankReconClearRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        // A missing or empty id list is rejected. Duplicates are removed so that the count check
        // below compares against distinct ids.
        if (req.GlEntryIds is null || req.GlEntryIds.Count == 0) return ApiErrors.Validation("glEntryIds is required.");
        var ids = req.GlEntryIds.Distinct().ToArray();
        if (ParseOptionalDate(req.StatementDate, "statementDate") is { Item2: { } stmtError }) return stmtError;
        var statementDate = ParseOptionalDate(req.StatementDate, "statementDate").Item1;
        // Without a statement date, the server's local current date is used, formatted the same
        // way as ParseOptionalDate output.
        if (statementDate is null) statementDate = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var bankCode = NormalizeCodeOrNull(req.BankAccountCode);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Resolution and the upsert share one transaction, so a failed count check can roll back
        // every row this call wrote.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The bank account is optional. When given, it must be active, and its id both narrows the
        // candidates and is stored on each recon entry; otherwise the stored bank id is null.
        var resolved = await ResolveBankAccountAsync(conn, tx, companyId, bankCode, required: false, ct);
        if (resolved.Error is not null) return resolved.Error;
        // candidates repeats the list query's bank-movement test (Bank account type, or a payment
        // or GL link to a bank_account) but has no Cash or PdcReceivable branch. With a bank id, a
        // line must match it through the payment bank or the GL-linked bank. The insert relies on
        // a unique gl_entry_id: an existing entry, even a soft-deleted one, gets the new statement
        // details and is_deleted = false.
        var count = await conn.ExecuteAsync(new CommandDefinition(
            """
            WITH pay AS (
                SELECT doc_id,
                       (array_agg(bank_account_id) FILTER (WHERE bank_account_id IS NOT NULL))[1] AS bank_account_id
                FROM doc_payment
                WHERE NOT is_deleted
                GROUP BY doc_id
            ),
            candidates AS (
                SELECT g.id
                FROM gl_entry g
                JOIN account a ON a.id = g.account_id AND a.company_id = g.company_id AND NOT a.is_deleted
                JOIN doc d ON d.id = g.doc_id AND d.company_id = g.company_id AND NOT d.is_deleted
                LEFT JOIN pay ON pay.doc_id = d.id
                LEFT JOIN bank_account by_pay ON by_pay.id = pay.bank_account_id AND by_pay.company_id = g.company_id AND NOT by_pay.is_deleted
                LEFT JOIN bank_account by_gl ON by_gl.gl_account_id = g.account_id AND by_gl.company_id = g.company_id AND NOT by_gl.is_deleted
                WHERE g.company_id = @CompanyId
                  AND g.id = ANY(@Ids)
                  AND d.status IN ('SUBMITTED', 'AMENDED')
                  AND NOT g.is_deleted
                  AND (a.account_type = 'Bank' OR by_pay.id IS NOT NULL OR by_gl.id IS NOT NULL)
                  AND (@BankAccountId IS NULL OR @BankAccountId = pay.bank_account_id OR @BankAccountId = by_gl.id)
            )
            INSERT INTO bank_recon_entry
              (company_id, gl_entry_id, bank_account_id, statement_date, statement_ref, notes, updated_by, is_deleted)
            SELECT @CompanyId, id, @BankAccountId, @StatementDate::date, @StatementRef, @Notes, @UserId, false
            FROM candidates
            ON CONFLICT (gl_entry_id) DO UPDATE
            SET bank_account_id = EXCLUDED.bank_account_id,
                statement_date = EXCLUDED.statement_date,
                statement_ref = EXCLUDED.statement_ref,
                notes = EXCLUDED.notes,
                updated_by = EXCLUDED.updated_by,
                is_deleted = false
            """,
            new { CompanyId = companyId, Ids = ids, resolved.BankAccountId, StatementDate = statementDate,
                  StatementRef = NullIfBlank(req.StatementRef), Notes = NullIfBlank(req.Notes), UserId = userId },
            tx, cancellationToken: ct));
        // The affected-row count must equal the number of distinct ids. One id that is not a
        // qualifying line of this company, or fails the bank filter, fails the whole batch.
        // Example: three ids, one of them on a draft document, give count 2 and a rollback.
        if (count != ids.Length)
        {
            await tx.RollbackAsync(ct);
            return ApiErrors.Validation("one or more glEntryIds are not unreconciled bank movements for this company/filter.");
        }
        // Only a complete batch is committed, and the result reports how many entries were
        // written.
        await tx.CommitAsync(ct);
        return Results.Ok(new BankReconActionResult(count));
    }

    public static async Task<IResult> UnreconcileBankAsync(
        BankReconClearRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        if (req.GlEntryIds is null || req.GlEntryIds.Count == 0) return ApiErrors.Validation("glEntryIds is required.");
        // Ids are de-duplicated, but unlike clearing there is no count check. Ids without an
        // active entry are skipped, and the returned count covers only the entries actually
        // soft-deleted.
        var ids = req.GlEntryIds.Distinct().ToArray();
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // This is a single UPDATE without an explicit transaction. Setting is_deleted keeps the
        // row, so a later clear revives it through the upsert's conflict path.
        var count = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE bank_recon_entry
            SET is_deleted = true, updated_by = @UserId
            WHERE company_id = @CompanyId AND gl_entry_id = ANY(@Ids) AND NOT is_deleted
            """,
            new { CompanyId = companyId, Ids = ids, UserId = userId }, cancellationToken: ct));
        return Results.Ok(new BankReconActionResult(count));
    }

    /// <summary>
    /// An id, when present, wins and the code is ignored. Either way the party must belong to the
    /// company, have the requested kind, and be active and not deleted. The error text names the
    /// kind in lower case, such as "not an active customer".
    /// </summary>
    private static async Task<(PartyRow? Party, IResult? Error)> ResolvePartyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? id, string? code, string kind,
        CancellationToken ct)
    {
        if (id is not null)
        {
            var party = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition(
                """
                SELECT id AS Id, code AS Code, name AS Name, kind AS Kind
                FROM party
                WHERE id = @Id AND company_id = @CompanyId AND kind = @Kind AND is_active AND NOT is_deleted
                """, new { Id = id.Value, CompanyId = companyId, Kind = kind }, tx, cancellationToken: ct));
            return party is null
                ? (null, ApiErrors.Validation($"partyId '{id}' is not an active {kind.ToLowerInvariant()}."))
                : (party, null);
        }

        // Without an id, the code is trimmed and upper-cased before an exact match. A blank code
        // with no id is its own validation error.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, ApiErrors.Validation("partyCode or partyId is required."));
        var byCode = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, kind AS Kind
            FROM party
            WHERE company_id = @CompanyId AND code = @Code AND kind = @Kind AND is_active AND NOT is_deleted
            """, new { CompanyId = companyId, Code = normalized, Kind = kind }, tx, cancellationToken: ct));
        return byCode is null
            ? (null, ApiErrors.Validation($"partyCode '{normalized}' is not an active {kind.ToLowerInvariant()}."))
            : (byCode, null);
    }

    /// <summary>
    /// Passes one tender (mode, mode code, amount, reference) to the shared payment-mode resolver
    /// with the voucher legacy mode list, then unwraps the single result. On error the tender half
    /// is null and must not be used.
    /// </summary>
    private static async Task<(PaymentModesApi.ResolvedTender Tender, IResult? Error)> ResolveAdvanceTenderAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        decimal amount, string? mode, string? modeCode, string? reference, CancellationToken ct)
    {
        var resolved = await PaymentModesApi.ResolveTendersAsync(
            conn, tx, companyId,
            [(mode, modeCode, amount, reference)],
            PaymentModesApi.VoucherLegacyModes, ct);
        if (resolved.Error is not null) return (null!, resolved.Error);
        return (resolved.Tenders[0], null);
    }

    public static async Task<IResult> ListAdvancesAsync(
        string? kind, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        // A blank kind means ALL here. CUSTOMER, SUPPLIER and ALL are the only accepted values.
        var normalizedKind = NormalizeAdvanceKind(kind, allowAll: true);
        if (normalizedKind is null) return ApiErrors.Validation("kind must be CUSTOMER, SUPPLIER or ALL.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Lists GL lines posted to CustomerAdvance or SupplierAdvance accounts on submitted or
        // amended documents, newest first, at most 200. Amount is signed so that an advance held
        // or paid shows as positive: credit minus debit for customer advances, debit minus credit
        // for supplier advances. A customer receipt crediting 500 shows Amount 500, and a later
        // application debiting 200 shows -200.
        var rows = (await conn.QueryAsync<AdvanceRowDto>(new CommandDefinition(
            """
            SELECT g.id AS GlEntryId,
                   d.id AS DocId,
                   d.doc_no AS DocNo,
                   d.doc_type AS Type,
                   CASE WHEN a.account_type = 'CustomerAdvance' THEN 'CUSTOMER' ELSE 'SUPPLIER' END AS Kind,
                   to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
                   p.code AS PartyCode,
                   p.name AS PartyName,
                   g.debit AS Debit,
                   g.credit AS Credit,
                   CASE
                     WHEN a.account_type = 'CustomerAdvance' THEN g.credit - g.debit
                     ELSE g.debit - g.credit
                   END AS Amount,
                   g.narration AS Narration
            FROM gl_entry g
            JOIN account a ON a.id = g.account_id AND a.company_id = g.company_id AND NOT a.is_deleted
            JOIN doc d ON d.id = g.doc_id AND d.company_id = g.company_id AND NOT d.is_deleted
            LEFT JOIN party p ON p.id = g.party_id AND NOT p.is_deleted
            WHERE g.company_id = @CompanyId
              AND a.account_type IN ('CustomerAdvance', 'SupplierAdvance')
              AND d.status IN ('SUBMITTED', 'AMENDED')
              AND NOT g.is_deleted
              AND (@Kind = 'ALL'
                   OR (@Kind = 'CUSTOMER' AND a.account_type = 'CustomerAdvance')
                   OR (@Kind = 'SUPPLIER' AND a.account_type = 'SupplierAdvance'))
            ORDER BY d.doc_date DESC, g.posted_at DESC, d.doc_no DESC
            LIMIT 200
            """, new { CompanyId = companyId, Kind = normalizedKind }, cancellationToken: ct))).AsList();
        // Totals sum the returned rows only, so when there are more than 200 lines they cover the
        // newest 200. Net is customer minus supplier: 800 held for customers and 300 paid to
        // suppliers give 500.
        var customerTotal = rows.Where(r => r.Kind == "CUSTOMER").Sum(r => r.Amount);
        var supplierTotal = rows.Where(r => r.Kind == "SUPPLIER").Sum(r => r.Amount);
        return Results.Ok(new AdvanceListDto(
            new AdvanceSummaryDto(customerTotal, supplierTotal, customerTotal - supplierTotal, rows.Count), rows));
    }

    public static async Task<IResult> PartyOnAccountAsync(
        string code, string? kind, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The party is matched on UPPER(code), so the code lookup is case-insensitive. Its kind is
        // read to choose a default side.
        var party = await conn.QuerySingleOrDefaultAsync<PartyKindRow>(new CommandDefinition(
            """
            SELECT id AS Id, kind AS Kind FROM party
            WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, cancellationToken: ct));
        if (party is null) return ApiErrors.NotFound($"Party '{code}' not found.");
        // An explicit kind must be CUSTOMER or SUPPLIER. When it is absent, a SUPPLIER party is
        // treated as a supplier and any other kind as a customer.
        var wantedKind = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToUpperInvariant();
        if (wantedKind is not null and not ("CUSTOMER" or "SUPPLIER"))
            return ApiErrors.Validation("kind must be CUSTOMER or SUPPLIER.");
        var isCustomer = (wantedKind ?? (party.Kind == "SUPPLIER" ? "SUPPLIER" : "CUSTOMER")) == "CUSTOMER";
        var accountType = isCustomer ? "Receivable" : "Payable";
        // Only the first non-group Receivable or Payable account by code is used. When a company
        // has several such accounts, the balance below covers just that one.
        var accountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM account
            WHERE company_id = @CompanyId AND account_type = @Type AND NOT is_group AND NOT is_deleted
            ORDER BY code LIMIT 1
            """, new { CompanyId = companyId, Type = accountType }, cancellationToken: ct));
        // A missing control account yields zeros, not an error. The open-item endpoints instead
        // fail validation in the same case.
        if (accountId is null) return Results.Ok(new PartyOnAccountDto(0m, 0m));
        // The balance is debit minus credit on that account, summed over lines of documents whose
        // header party is this party.
        var balance = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(g.debit - g.credit), 0)
            FROM gl_entry g
            JOIN doc d ON d.id = g.doc_id
            WHERE g.company_id = @CompanyId AND NOT g.is_deleted
              AND g.account_id = @AccountId AND d.party_id = @PartyId
            """, new { CompanyId = companyId, AccountId = accountId, PartyId = party.Id }, cancellationToken: ct));
        // On-account money is the amount on the party's favourable side, floored at zero. A
        // customer with a receivable balance of -150 (overpaid) has 150 on account, while +40
        // gives 0. For a supplier, a debit balance of 60 on payables gives 60.
        var onAccount = Math.Max(0m, isCustomer ? -balance : balance);
        // Both values are rounded to two places with halves away from zero, so 12.345 becomes
        // 12.35.
        return Results.Ok(new PartyOnAccountDto(
            Math.Round(onAccount, 2, MidpointRounding.AwayFromZero),
            Math.Round(balance, 2, MidpointRounding.AwayFromZero)));
    }

    public static async Task<IResult> OpenItemsAsync(
        string code, string? kind, string? side, Guid? excludeDocId, string? currency,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var party = await conn.QuerySingleOrDefaultAsync<PartyKindRow>(new CommandDefinition(
            """
            SELECT id AS Id, kind AS Kind FROM party
            WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, cancellationToken: ct));
        if (party is null) return ApiErrors.NotFound($"Party '{code}' not found.");
        var wantedKind = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToUpperInvariant();
        if (wantedKind is not null and not ("CUSTOMER" or "SUPPLIER"))
            return ApiErrors.Validation("kind must be CUSTOMER or SUPPLIER.");
        var isCustomer = (wantedKind ?? (party.Kind == "SUPPLIER" ? "SUPPLIER" : "CUSTOMER")) == "CUSTOMER";
        var accountType = isCustomer ? "Receivable" : "Payable";
        // The same side logic as the on-account endpoint picks the first non-group Receivable or
        // Payable account by code.
        var accountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM account
            WHERE company_id = @CompanyId AND account_type = @Type AND NOT is_group AND NOT is_deleted
            ORDER BY code LIMIT 1
            """, new { CompanyId = companyId, Type = accountType }, cancellationToken: ct));
        // Here a missing control account is a validation error, because outstanding amounts cannot
        // be computed without it.
        if (accountId is null) return ApiErrors.Validation($"No {accountType} account is mapped in this company's chart.");
        var wantedCurrency = string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();
        // A currency filter must be exactly three letters A to Z after trimming and upper-casing.
        // " usd " passes as USD; "US1" fails.
        if (wantedCurrency is not null && (wantedCurrency.Length != 3 || wantedCurrency.Any(c => c < 'A' || c > 'Z')))
            return ApiErrors.Validation("currency must be a 3-letter ISO code.");
        var storedBase = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));
        // The base currency falls back to AED when the company has none or its stored value is not
        // three characters long.
        var baseCurrency = (storedBase ?? "AED").Trim().ToUpperInvariant();
        if (baseCurrency.Length != 3) baseCurrency = "AED";
        // The base currency's decimal places come from the currency table, defaulting to 2 when no
        // row is found. MoneyMath normalises them before the FX conversion uses them.
        var storedDecimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE UPPER(code) = @Code AND NOT is_deleted", new { Code = baseCurrency }, cancellationToken: ct));
        var baseDecimals = MoneyMath.NormalizeDecimals(storedDecimals ?? 2);
        // The sign pair is one of two fixed SQL fragments chosen by side. For a customer, the
        // document's own lines on the receivable account count debit minus credit. Lines from
        // other documents that name it in against_doc_id count credit minus debit. For a supplier
        // both signs are reversed.
        var ownSign = isCustomer ? "g.debit - g.credit" : "g.credit - g.debit";
        var againstSign = isCustomer ? "g.credit - g.debit" : "g.debit - g.credit";
        // Outstanding is in base currency: the document's own amount minus what was settled
        // against it. For a customer, an invoice debiting 500 and a receipt against it crediting
        // 200 give 300. excludeDocId leaves out that document and any settlement lines it posted.
        // Rows run oldest first by date, posting time and number.
        var rows = (await conn.QueryAsync<OpenItemRow>(new CommandDefinition(
            $"""
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType,
                   to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.currency AS Currency,
                   d.fx_rate AS FxRate,
                   COALESCE(dc.decimals, @DefaultDecimals)::int AS DocDecimals,
                   d.grand_total AS Face,
                   COALESCE((SELECT SUM({ownSign}) FROM gl_entry g
                             WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
                 - COALESCE((SELECT SUM({againstSign}) FROM gl_entry g
                             WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted
                               AND (@ExcludeDocId::uuid IS NULL OR g.doc_id <> @ExcludeDocId)), 0)
                   AS Outstanding
            FROM doc d
            LEFT JOIN currency dc ON UPPER(dc.code) = UPPER(d.currency) AND NOT dc.is_deleted
            WHERE d.company_id = @CompanyId AND d.party_id = @PartyId
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND (@ExcludeDocId::uuid IS NULL OR d.id <> @ExcludeDocId)
              AND (@Currency::text IS NULL OR UPPER(d.currency) = @Currency)
            ORDER BY d.doc_date, d.posted_at, d.doc_no
            """,
            new { CompanyId = companyId, PartyId = party.Id, AccountId = accountId, ExcludeDocId = excludeDocId,
                  Currency = wantedCurrency, DefaultDecimals = 2 },
            cancellationToken: ct))).AsList();

        // Outstanding in document currency is derived through FxContext only when the document has
        // a positive rate and a currency other than base; otherwise it equals the base figure. A
        // missing document currency is reported as the base currency.
        OpenItemDto ToDto(OpenItemRow r)
        {
            var outstandingDoc = r.Outstanding;
            if (r.FxRate > 0m && !string.Equals(r.Currency?.Trim(), baseCurrency, StringComparison.OrdinalIgnoreCase))
                outstandingDoc = FxContext.Create(r.Currency, baseCurrency, r.FxRate, r.DocNo, r.DocDecimals, baseDecimals).FromBase(r.Outstanding);
            return new OpenItemDto(r.DocId, r.DocNo, r.DocType, r.Date, r.Currency ?? baseCurrency, r.Face, r.Outstanding, r.FxRate, outstandingDoc);
        }

        // Side CREDITS returns documents whose balance is negative by more than half a cent. Both
        // amounts are negated so they read as positive credits: -75.00 comes back as 75.00.
        if (string.Equals(side, "CREDITS", StringComparison.OrdinalIgnoreCase))
            return Results.Ok(rows.Where(r => r.Outstanding < -0.005m)
                .Select(r =>
                {
                    var dto = ToDto(r);
                    return dto with { Outstanding = -dto.Outstanding, OutstandingDoc = -dto.OutstandingDoc };
                })
                .ToList());
        // The default side returns balances above 0.005, dropping zeros and tiny residues. 0.004
        // is left out and 0.01 is kept.
        return Results.Ok(rows.Where(r => r.Outstanding > 0.005m).Select(ToDto).ToList());
    }

    public static async Task<IResult> OpenAdvancesAsync(
        string code, string? kind, Guid? excludeDocId, string? currency,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var party = await conn.QuerySingleOrDefaultAsync<PartyKindRow>(new CommandDefinition(
            """
            SELECT id AS Id, kind AS Kind FROM party
            WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted
            """, new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, cancellationToken: ct));
        if (party is null) return ApiErrors.NotFound($"Party '{code}' not found.");
        var wantedKind = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToUpperInvariant();
        if (wantedKind is not null and not ("CUSTOMER" or "SUPPLIER"))
            return ApiErrors.Validation("kind must be CUSTOMER or SUPPLIER.");
        var isCustomer = (wantedKind ?? (party.Kind == "SUPPLIER" ? "SUPPLIER" : "CUSTOMER")) == "CUSTOMER";
        // Uses the same party and side logic as open items, but against the advance account type.
        // It considers only documents of type ADR for customers or ADP for suppliers.
        var accountType = isCustomer ? "CustomerAdvance" : "SupplierAdvance";
        var advanceType = isCustomer ? "ADR" : "ADP";
        var accountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            """
            SELECT id FROM account
            WHERE company_id = @CompanyId AND account_type = @Type AND NOT is_group AND NOT is_deleted
            ORDER BY code LIMIT 1
            """, new { CompanyId = companyId, Type = accountType }, cancellationToken: ct));
        if (accountId is null) return ApiErrors.Validation($"No {accountType} account is mapped in this company's chart.");
        var wantedCurrency = string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();
        if (wantedCurrency is not null && (wantedCurrency.Length != 3 || wantedCurrency.Any(c => c < 'A' || c > 'Z')))
            return ApiErrors.Validation("currency must be a 3-letter ISO code.");
        var storedBase = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct));
        var baseCurrency = (storedBase ?? "AED").Trim().ToUpperInvariant();
        if (baseCurrency.Length != 3) baseCurrency = "AED";
        var storedDecimals = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE UPPER(code) = @Code AND NOT is_deleted", new { Code = baseCurrency }, cancellationToken: ct));
        var baseDecimals = MoneyMath.NormalizeDecimals(storedDecimals ?? 2);
        // Signs are mirrored from open items because advances sit on the opposite side. A customer
        // advance is a credit on CustomerAdvance, so its own amount is credit minus debit and
        // applications against it count debit minus credit.
        var ownSign = isCustomer ? "g.credit - g.debit" : "g.debit - g.credit";
        var againstSign = isCustomer ? "g.debit - g.credit" : "g.credit - g.debit";
        // Remaining is in base currency. excludeDocId only removes settlement lines posted by that
        // document; it does not drop an advance document itself. Gross, taxable and VAT totals
        // come from the document header.
        var rows = (await conn.QueryAsync<OpenAdvanceRow>(new CommandDefinition(
            $"""
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.doc_type AS DocType,
                   to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.currency AS Currency,
                   d.fx_rate AS FxRate,
                   COALESCE(dc.decimals, @DefaultDecimals)::int AS DocDecimals,
                   d.grand_total AS Gross, d.taxable AS Taxable, d.vat_total AS VatTotal,
                   COALESCE((SELECT SUM({ownSign}) FROM gl_entry g
                             WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
                 - COALESCE((SELECT SUM({againstSign}) FROM gl_entry g
                             WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted
                               AND (@ExcludeDocId::uuid IS NULL OR g.doc_id <> @ExcludeDocId)), 0)
                   AS Remaining
            FROM doc d
            LEFT JOIN currency dc ON UPPER(dc.code) = UPPER(d.currency) AND NOT dc.is_deleted
            WHERE d.company_id = @CompanyId AND d.party_id = @PartyId
              AND d.doc_type = @AdvanceType
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND (@Currency::text IS NULL OR UPPER(d.currency) = @Currency)
            ORDER BY d.doc_date, d.posted_at, d.doc_no
            """,
            new { CompanyId = companyId, PartyId = party.Id, AccountId = accountId, AdvanceType = advanceType,
                  ExcludeDocId = excludeDocId, Currency = wantedCurrency, DefaultDecimals = 2 },
            cancellationToken: ct))).AsList();
        // Only advances with more than 0.005 remaining are returned. Each is converted to document
        // currency under the same rule as open items.
        return Results.Ok(rows.Where(r => r.Remaining > 0.005m).Select(r =>
        {
            var remainingDoc = r.Remaining;
            var docDecimals = r.DocDecimals;
            if (r.FxRate > 0m && !string.Equals(r.Currency?.Trim(), baseCurrency, StringComparison.OrdinalIgnoreCase))
                remainingDoc = FxContext.Create(r.Currency, baseCurrency, r.FxRate, r.DocNo, docDecimals, baseDecimals).FromBase(r.Remaining);
            // The remaining amount is treated as net of VAT. When taxable and gross are both
            // positive, it is scaled by gross over taxable and rounded to the document's decimals.
            // Example: 100.00 remaining with taxable 100 and gross 105 gives 105.00. With zero
            // taxable, the gross figure equals the net one.
            var grossRemainingDoc = remainingDoc;
            if (r.Taxable > 0m && r.Gross > 0m)
                grossRemainingDoc = MoneyMath.Round(remainingDoc * r.Gross / r.Taxable, docDecimals);
            return new OpenAdvanceDto(r.DocId, r.DocNo, r.DocType, r.Date, r.Currency ?? baseCurrency,
                r.Gross, remainingDoc, grossRemainingDoc, r.Remaining, r.FxRate);
        }).ToList());
    }

    public static async Task<IResult> PostAdvanceAsync(
        AdvancePostRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        // An advance needs a concrete side, so ALL and a blank kind are rejected here.
        var kind = NormalizeAdvanceKind(req.Kind, allowAll: false);
        if (kind is null) return ApiErrors.Validation("kind must be CUSTOMER or SUPPLIER.");
        // The amount is rounded to two places before the positivity check, so a value that rounds
        // to 0.00 is rejected.
        var amount = MoneyMath.Round2(req.Amount);
        if (amount <= 0m) return ApiErrors.Validation("amount must be greater than zero.");
        var modeCode = NormalizeCodeOrNull(req.ModeCode);
        // Mode codes PDCIN and PDCOUT are refused before any database work.
        if (modeCode is "PDCIN" or "PDCOUT")
            return ApiErrors.Validation("Advance PDC posting is not enabled here; use Receipt/Payment Voucher PDC and clear it from PDC Management.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        // A missing date is allowed; the insert then falls back to talroria_local_today().
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        await using var conn = await db.OpenConnectionAsync(ct);
        // Every resolver below runs on this transaction. Returning early on an error disposes it
        // uncommitted, so nothing from this request is kept.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The party's kind must match the advance side: a customer advance needs an active
        // CUSTOMER party.
        var (party, partyErr) = await ResolvePartyAsync(conn, tx, companyId, req.PartyId, req.PartyCode,
            kind == "CUSTOMER" ? "CUSTOMER" : "SUPPLIER", ct);
        if (partyErr is not null) return partyErr;
        var bank = await ResolveBankAccountAsync(conn, tx, companyId, req.BankAccountCode, required: false, ct);
        if (bank.Error is not null) return bank.Error;
        var (costCenterCode, ccErr) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (ccErr is not null) return ccErr;
        var (jobCenterCode, jcErr) = await ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
        if (jcErr is not null) return jcErr;
        // The tax code is only recorded in the document's extra data. Without one, the default
        // standard-rated code is chosen.
        var (taxCode, taxErr) = await ResolveAdvanceTaxCodeAsync(conn, tx, req.TaxCode, ct);
        if (taxErr is not null) return taxErr;
        // The tender is resolved for the full amount, giving the mode, mode id and reference that
        // are written to doc_payment.
        var (tender, tenderErr) = await ResolveAdvanceTenderAsync(conn, tx, companyId, amount, req.Mode, req.ModeCode, req.Ref, ct);
        if (tenderErr is not null) return tenderErr;

        var docType = kind == "CUSTOMER" ? "ADR" : "ADP";
        var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct));
        // Advances are booked in the company base currency at rate 1. A missing or malformed base
        // falls back to AED.
        var currency = (baseCurrency ?? "AED").Trim().ToUpperInvariant();
        if (currency.Length != 3) currency = "AED";
        // extra carries the side, the source marker ADVANCE and the resolved codes. Property names
        // follow web JSON naming, so @ref is written as ref.
        var extra = JsonSerializer.Serialize(new
        {
            kind, source = "ADVANCE", modeCode,
            bankAccountCode = bank.Code, costCenterCode, jobCenterCode, taxCode,
            @ref = NullIfBlank(req.Ref)
        }, WebJson);

        // The document starts as DRAFT with a placeholder number: "DRAFT-" plus a new GUID's 32
        // hex digits. The number in the result comes from SubmitAsync.
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
               currency, fx_rate, grand_total, notes, extra, updated_by)
            VALUES
              (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @PartyId,
               @Currency, 1, @Amount, @Notes, @Extra::jsonb, @UserId)
            RETURNING id
            """, new
            {
                CompanyId = companyId, BranchId = branchId, DocType = docType,
                DocNo = $"DRAFT-{Guid.NewGuid():N}", DocDate = docDate,
                PartyId = party!.Id, Currency = currency, Amount = amount,
                Notes = NullIfBlank(req.Notes) ?? (kind == "CUSTOMER" ? "Customer advance received" : "Supplier advance paid"),
                Extra = extra, UserId = userId
            }, tx, cancellationToken: ct));

        // One payment row records the tender and the optional bank account id, which is null when
        // no bankAccountCode was given.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO doc_payment (doc_id, mode, amount, ref_no, bank_account_id, mode_id, updated_by)
            VALUES (@DocId, @Mode, @Amount, @RefNo, @BankAccountId, @ModeId, @UserId)
            """, new
            {
                DocId = docId, tender.Mode, tender.Amount, tender.RefNo,
                bank.BankAccountId, tender.ModeId, UserId = userId
            }, tx, cancellationToken: ct));

        // The draft and payment are committed before SubmitAsync, so submission runs outside this
        // transaction.
        await tx.CommitAsync(ct);

        // Posting failures arrive as TalroriaPostingException and are mapped to an API error. On
        // success the result echoes the engine's document number and totals.
        try
        {
            var r = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new AdvancePostResult(r.DocId, r.DocNo, r.TotalDebit, r.TotalCredit));
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
    }

    public static async Task<IResult> PostBankEntryAsync(
        BankEntryPostRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        // Kind must be DEPOSIT, WITHDRAWAL, CONTRA or CHARGE after trimming and upper-casing.
        var kind = NormalizeBankEntryKind(req.Kind);
        if (kind is null) return ApiErrors.Validation("kind must be DEPOSIT, WITHDRAWAL, CONTRA or CHARGE.");
        var amount = MoneyMath.Round2(req.Amount);
        if (amount <= 0m) return ApiErrors.Validation("amount must be greater than zero.");
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        var (costCenterCode, ccErr) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (ccErr is not null) return ccErr;
        // BuildBankEntryLinesAsync returns the two balanced lines for the kind, or the first
        // resolver error.
        var (lines, linesErr) = await BuildBankEntryLinesAsync(conn, tx, companyId, kind, amount, req, ct);
        if (linesErr is not null) return linesErr;

        // The lines travel inside extra with source BANK_ENTRY. This document has no party, and
        // its grand total is the single amount.
        var extra = JsonSerializer.Serialize(new
        {
            source = "BANK_ENTRY", kind, @ref = NullIfBlank(req.Ref), costCenterCode, lines
        }, WebJson);
        var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct));
        var currency = (baseCurrency ?? "AED").Trim().ToUpperInvariant();
        if (currency.Length != 3) currency = "AED";

        // All four kinds are stored as doc_type CONTRA. The kind lives only in extra and in the
        // default narration.
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status,
               currency, fx_rate, grand_total, notes, extra, updated_by)
            VALUES
              (@CompanyId, @BranchId, 'CONTRA', @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT',
               @Currency, 1, @Amount, @Notes, @Extra::jsonb, @UserId)
            RETURNING id
            """, new
            {
                CompanyId = companyId, BranchId = branchId,
                DocNo = $"DRAFT-{Guid.NewGuid():N}", DocDate = docDate,
                Currency = currency, Amount = amount,
                Notes = NullIfBlank(req.Notes) ?? BankEntryDefaultNotes(kind),
                Extra = extra, UserId = userId
            }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);

        try
        {
            var r = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new BankEntryPostResult(r.DocId, r.DocNo, r.TotalDebit, r.TotalCredit));
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
    }

    public static async Task<IResult> PostInterAccountTransferAsync(
        InterAccountTransferPostRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        var amount = MoneyMath.Round2(req.Amount);
        if (amount <= 0m) return ApiErrors.Validation("amount must be greater than zero.");
        // Charges are rounded to two places and must not be negative.
        var charges = MoneyMath.Round2(req.Charges);
        if (charges < 0m) return ApiErrors.Validation("charges cannot be negative.");
        // Without a positive receivedAmount, it is derived as amount minus charges: amount 1000
        // and charges 10 give 990. A supplied value must satisfy received + charges = amount
        // within 0.01, so 995 with charges 10 is rejected (1005 against 1000).
        var received = req.ReceivedAmount > 0m ? MoneyMath.Round2(req.ReceivedAmount) : MoneyMath.Round2(amount - charges);
        if (Math.Abs(received + charges - amount) > 0.01m)
            return ApiErrors.Validation("receivedAmount + charges must equal amount.");
        // Any positive charge needs an account to carry it.
        if (charges > 0m && string.IsNullOrWhiteSpace(req.ChargesAccountCode))
            return ApiErrors.Validation("chargesAccountCode is required when charges are entered.");
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null) return dateError;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        var (from, fromErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.FromAccountCode, "fromAccountCode", required: true, ct);
        if (fromErr is not null) return fromErr;
        var (to, toErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.ToAccountCode, "toAccountCode", required: true, ct);
        if (toErr is not null) return toErr;
        // Source and destination are compared case-insensitively after resolution and must not be
        // the same account.
        if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            return ApiErrors.Validation("fromAccountCode and toAccountCode cannot be the same.");
        var (costCenterCode, ccErr) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
        if (ccErr is not null) return ccErr;

        string? clearingCode = null;
        // In transit, money lands on a clearing account instead of the destination: the given
        // clearingAccountCode, otherwise the first CashInTransit account by code. toAccountCode is
        // then only recorded in extra.
        if (req.InTransit)
        {
            if (!string.IsNullOrWhiteSpace(req.ClearingAccountCode))
            {
                var (clearing, clearingErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.ClearingAccountCode, "clearingAccountCode", required: true, ct);
                if (clearingErr is not null) return clearingErr;
                clearingCode = clearing;
            }
            else
            {
                var (transit, transitErr) = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "CashInTransit", ct);
                if (transitErr is not null || transit is null)
                    return ApiErrors.Validation("no Cash-in-Transit account configured — supply clearingAccountCode or add an account with type CashInTransit.");
                clearingCode = transit;
            }
        }
        // The lines debit the destination (or clearing account) with the received amount and
        // credit the source with the full amount.
        var debitCode = req.InTransit ? clearingCode : to;
        var lines = new List<Dictionary<string, object?>>
        {
            sel(debitCode!, received, 0m, req.InTransit ? "Transfer in transit" : "Transfer in"),
            sel(from!, 0m, amount, "Transfer out")
        };
        // A charges line is inserted between the two, so in the example above the debits of 990
        // and 10 balance the credit of 1000.
        if (charges > 0m)
        {
            var (chargesAcc, chargesErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.ChargesAccountCode, "chargesAccountCode", required: true, ct);
            if (chargesErr is not null) return chargesErr;
            lines.Insert(1, sel(chargesAcc!, charges, 0m, "Transfer charges"));
        }

        // extra stores cleared = false and the destination code. OpenTransitsAsync reads
        // inTransit, cleared and toAccountCode back from this JSON.
        var extra = JsonSerializer.Serialize(new
        {
            source = "IAT", inTransit = req.InTransit, toAccountCode = to, clearingAccountCode = clearingCode,
            receivedAmount = received, charges,
            mode = NullIfBlank(req.Mode), @ref = NullIfBlank(req.Ref),
            depositedBy = NullIfBlank(req.DepositedBy), expectedClearDate = NullIfBlank(req.ExpectedClearDate),
            costCenterCode, cleared = false, lines
        }, WebJson);
        var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct));
        var currency = (baseCurrency ?? "AED").Trim().ToUpperInvariant();
        if (currency.Length != 3) currency = "AED";

        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status,
               currency, fx_rate, grand_total, notes, extra, updated_by)
            VALUES
              (@CompanyId, @BranchId, 'CONTRA', @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT',
               @Currency, 1, @Amount, @Notes, @Extra::jsonb, @UserId)
            RETURNING id
            """, new
            {
                CompanyId = companyId, BranchId = branchId,
                DocNo = $"DRAFT-{Guid.NewGuid():N}", DocDate = docDate,
                Amount = amount, Currency = currency,
                Notes = NullIfBlank(req.Notes) ?? (req.InTransit ? "Inter-account transfer (in transit)" : "Inter-account transfer"),
                Extra = extra, UserId = userId
            }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);

        try
        {
            var r = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new InterAccountTransferPostResult(r.DocId, r.DocNo, r.TotalDebit, r.TotalCredit));
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
    }

    public static async Task<IResult> PostTaxableJournalAsync(
        TaxableJournalRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        // Voucher type is trimmed and upper-cased, then checked against the four TjvTypes values.
        var vtype = (req.VoucherType ?? "").Trim().ToUpperInvariant();
        if (!TjvTypes.Contains(vtype))
            return ApiErrors.Validation("voucherType must be EXPENSE_INPUT, INCOME_OUTPUT, RCM or VAT_ADJUSTMENT.");
        if (req.Lines is null || req.Lines.Count == 0)
            return ApiErrors.Validation("at least one line is required.");
        if (ParseOptionalDate(req.Date, "date") is { Item2: { } dateError }) return dateError;
        var docDate = ParseOptionalDate(req.Date, "date").Item1;
        // Vd gives the default VAT direction for lines that name none: OUTPUT for INCOME_OUTPUT
        // vouchers, INPUT for the other three types.
        string Vd() => vtype == "INCOME_OUTPUT" ? "OUTPUT" : "INPUT";
        // Input VAT claim requires supplier tax-invoice evidence on the voucher header.
        var claimsInput = vtype is "EXPENSE_INPUT" or "RCM" ||
                          req.Lines.Any(l => !string.IsNullOrWhiteSpace(l.TaxCode) && (NormalizeVatDir(l.VatDirection) ?? Vd()) == "INPUT");
        // Input VAT counts as claimed for types EXPENSE_INPUT and RCM, or when any taxed line's
        // direction, explicit or defaulted, is INPUT. Then supplier invoice number and date must
        // both be non-blank. A VAT_ADJUSTMENT whose only taxed line is OUTPUT needs neither.
        if (claimsInput && (string.IsNullOrWhiteSpace(req.SupplierInvoiceNo)
                            || string.IsNullOrWhiteSpace(req.SupplierInvoiceDate)))
            return ApiErrors.Validation("supplierInvoiceNo and supplierInvoiceDate are required when claiming input VAT.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);

        // lines collects dictionaries shaped like sel's output plus tax, party and dimension keys.
        // They are serialised into extra for the posting engine.
        var lines = new List<Dictionary<string, object?>>();
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // party finds a company party by trimmed code (exact case) and returns its id and TRN. A
        // blank or unknown code returns nulls rather than an error.
        async Task<(Guid? id, string? trn)> party(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return (null, null);
            var p = await conn.QuerySingleOrDefaultAsync<TjvPartyRow>(new CommandDefinition(
                "SELECT id AS Id, trn AS Trn FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = code.Trim() }, tx, cancellationToken: ct));
            return (p?.Id, p?.Trn);
        }

        // An unknown header party code is not an error. The document then has no party unless the
        // RCM branch fills it from its line.
        var (headerPartyId, _) = await party(req.PartyCode);

        // tax finds an active tax code by upper-cased code, with no company condition. An inactive
        // or unknown code is reported as a validation error.
        async Task<(TjvTaxRow? tax, IResult? error)> tax(string code)
        {
            var t = await conn.QuerySingleOrDefaultAsync<TjvTaxRow>(new CommandDefinition(
                "SELECT id AS Id, rate AS Rate, vat_box_sale AS BoxSale, vat_box_purchase AS BoxPurchase FROM tax_code WHERE code = @Code AND is_active AND NOT is_deleted",
                new { Code = code.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
            return t is null ? (null, ApiErrors.Validation($"tax code '{code}' is not active.")) : (t, null);
        }

        if (vtype == "RCM")
        {
            // One pair: DR expense net + VAT-input(claim), CR VAT-output + supplier payable. Net VAT per cell = 0.
            var l = req.Lines[0];
            // RCM uses only the first line, taking its taxableBase, or else its debit, as the
            // base. With a base of 1000 and a code rate of 5, VAT is 50.00.
            var baseAmt = MoneyMath.Round2(l.TaxableBase ?? l.Debit ?? 0m);
            if (baseAmt <= 0m) return ApiErrors.Validation("RCM taxable base must be greater than zero.");
            // A blank line tax code falls back to the code RCM.
            var (tcx, terr) = await tax(string.IsNullOrWhiteSpace(l.TaxCode) ? "RCM" : l.TaxCode);
            if (terr is not null) return terr;
            var vat = MoneyMath.Round2(baseAmt * tcx!.Rate / 100m);
            var (exAcc, exErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, l.AccountCode, "accountCode", required: true, ct);
            if (exErr is not null) return exErr;
            // The VAT input, VAT output and payables accounts are each the first active posting
            // account of their type. Any one of them missing stops the request.
            var (vatInAcc, viErr) = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "VatInput", ct);
            if (viErr is not null || vatInAcc is null) return ApiErrors.Validation("no VAT Input account configured.");
            var (vatOutAcc, voErr) = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "VatOutput", ct);
            if (voErr is not null || vatOutAcc is null) return ApiErrors.Validation("no VAT Output account configured.");
            var (payAcc, payErr) = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "Payable", ct);
            if (payErr is not null || payAcc is null) return ApiErrors.Validation("no Payables account configured.");
            var (pid, _) = await party(l.PartyCode);
            // The payable line's party is the line party, else the header party. A header without
            // a party adopts it, so the document gets one.
            var partyId = pid ?? headerPartyId;
            if (headerPartyId is null) headerPartyId = partyId;
            // Dimension codes are checked before any line is added. Each scoped block returns its
            // resolver error at once and keeps only a valid code. Only the expense line carries
            // cost, job and project centres.
            string? exDeptCode;
            { var (v_, e_) = await ResolveCostCenterCodeAsync(conn, tx, companyId, l.CostCenterCode, ct); if (e_ is not null) return e_; exDeptCode = v_; }
            string? exJobCenterCode;
            { var (v_, e_) = await ResolveJobCenterCodeAsync(conn, tx, companyId, l.JobCenterCode, ct); if (e_ is not null) return e_; exJobCenterCode = v_; }
            string? exProjectCenterCode;
            { var (v_, e_) = await ResolveProjectCenterCodeAsync(conn, tx, companyId, l.ProjectCenterCode, ct); if (e_ is not null) return e_; exProjectCenterCode = v_; }
            var expLine = new Dictionary<string, object?>
            {
                ["accountCode"] = exAcc!, ["debit"] = baseAmt, ["credit"] = 0m, ["narration"] = "RCM expense"
            };
            if (exDeptCode is not null) expLine["costCenterCode"] = exDeptCode;
            if (exJobCenterCode is not null) expLine["jobCenterCode"] = exJobCenterCode;
            if (exProjectCenterCode is not null) expLine["projectCenterCode"] = exProjectCenterCode;
            lines.Add(expLine);
            var rcmTaxCode = string.IsNullOrWhiteSpace(l.TaxCode) ? "RCM" : l.TaxCode.Trim().ToUpperInvariant();
            // Both VAT lines carry the same taxable base and VAT, one INPUT and one OUTPUT, so
            // they cancel. In the example the lines debit 1000 + 50 and credit 50 + 1000.
            lines.Add(new Dictionary<string, object?> { ["accountCode"] = vatInAcc!, ["debit"] = vat, ["credit"] = 0m, ["narration"] = "RCM VAT input",
                ["taxCode"] = rcmTaxCode, ["vatDirection"] = "INPUT", ["taxable"] = baseAmt, ["vat"] = vat });
            lines.Add(new Dictionary<string, object?> { ["accountCode"] = vatOutAcc!, ["debit"] = 0m, ["credit"] = vat, ["narration"] = "RCM VAT output",
                ["taxCode"] = rcmTaxCode, ["vatDirection"] = "OUTPUT", ["taxable"] = baseAmt, ["vat"] = vat });
            lines.Add(new Dictionary<string, object?> { ["accountCode"] = payAcc!, ["debit"] = 0m, ["credit"] = baseAmt, ["narration"] = "RCM payable",
                ["partyId"] = partyId?.ToString() });
        }
        else
        {
            // The other types copy each line as given. An account is required, and amounts are
            // rounded to two places and must not be negative.
            for (var i = 0; i < req.Lines.Count; i++)
            {
                var l = req.Lines[i];
                if (string.IsNullOrWhiteSpace(l.AccountCode))
                    return ApiErrors.Validation($"lines[{i}].accountCode is required.");
                var (glAcc, glErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, l.AccountCode, $"lines[{i}].accountCode", required: true, ct);
                if (glErr is not null) return glErr;
                var debit = MoneyMath.Round2(l.Debit ?? 0m);
                var credit = MoneyMath.Round2(l.Credit ?? 0m);
                if (debit < 0m || credit < 0m) return ApiErrors.Validation($"lines[{i}]: debit/credit cannot be negative.");
                // An unknown line party is dropped silently; a known one is stored as a string id.
                var (lpid, _) = await party(l.PartyCode);
                var line = new Dictionary<string, object?>
                {
                    ["accountCode"] = glAcc!, ["debit"] = debit, ["credit"] = credit,
                    ["narration"] = l.Narration
                };
                if (lpid is not null) line["partyId"] = lpid.Value.ToString();
                { var (v_, e_) = await ResolveCostCenterCodeAsync(conn, tx, companyId, l.CostCenterCode, ct); if (e_ is not null) return e_; if (v_ is not null) line["costCenterCode"] = v_; }
                { var (v_, e_) = await ResolveJobCenterCodeAsync(conn, tx, companyId, l.JobCenterCode, ct); if (e_ is not null) return e_; if (v_ is not null) line["jobCenterCode"] = v_; }
                { var (v_, e_) = await ResolveProjectCenterCodeAsync(conn, tx, companyId, l.ProjectCenterCode, ct); if (e_ is not null) return e_; if (v_ is not null) line["projectCenterCode"] = v_; }
                // A taxed line must state its taxable base and its VAT, and the VAT may differ
                // from base × rate by at most 0.02. With rate 5, base 200 expects 10.00, so 10.02
                // passes and 10.03 fails.
                if (!string.IsNullOrWhiteSpace(l.TaxCode))
                {
                    var (tcx, terr) = await tax(l.TaxCode);
                    if (terr is not null) return terr;
                    var dir = NormalizeVatDir(l.VatDirection) ?? Vd();
                    var taxable = MoneyMath.Round2(l.TaxableBase ?? 0m);
                    var vat = MoneyMath.Round2(l.Vat ?? 0m);
                    if (taxable <= 0m) return ApiErrors.Validation($"lines[{i}]: taxableBase is required with a tax code.");
                    var expectedVat = MoneyMath.Round2(taxable * tcx!.Rate / 100m);
                    if (Math.Abs(vat - expectedVat) > 0.02m)
                        return ApiErrors.Validation($"lines[{i}]: VAT {vat} must equal base × rate ({expectedVat}) within ±0.02.");
                    // A TRN is optional, but when given it must be 15 digits. It is checked only
                    // on taxed lines and is not copied into the line.
                    if (!string.IsNullOrWhiteSpace(l.Trn) && !IsValidTrn(l.Trn!))
                        return ApiErrors.Validation($"lines[{i}]: TRN must be 15 digits.");
                    // Tax keys are added only to taxed lines. Untaxed lines keep the four basic
                    // keys plus any party and dimensions.
                    line["taxCode"] = l.TaxCode.Trim().ToUpperInvariant();
                    line["vatDirection"] = dir;
                    line["taxable"] = taxable;
                    line["vat"] = vat;
                }
                lines.Add(line);
            }
        }

        // extra records source TJV, the voucher type, the supplier invoice details, the recurring
        // flag, any auto-reverse date and the built lines.
        var extra = JsonSerializer.Serialize(new
        {
            source = "TJV", voucherType = vtype,
            supplierInvoiceNo = NullIfBlank(req.SupplierInvoiceNo),
            supplierInvoiceDate = NullIfBlank(req.SupplierInvoiceDate),
            recurring = req.Recurring, autoReverseDate = NullIfBlank(req.AutoReverseDate),
            lines
        }, WebJson);

        var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct));
        var currency = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
        if (currency.Length != 3) currency = "AED";
        // The journal is a DRAFT JV in base currency at rate 1 and sets no grand_total column.
        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate, notes, extra, updated_by)
            VALUES
              (@CompanyId, @BranchId, 'JV', @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @PartyId, @BaseCurrency, 1, @Notes, @Extra::jsonb, @UserId)
            RETURNING id
            """, new
                {
                    CompanyId = companyId, BranchId = branchId,
                    DocNo = $"DRAFT-{Guid.NewGuid():N}", DocDate = docDate,
                    PartyId = headerPartyId, BaseCurrency = currency,
                    Notes = NullIfBlank(req.Notes) ?? "Taxable journal voucher", Extra = extra, UserId = userId
                }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);

        try
        {
            var r = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new TaxableJournalResult(r.DocId, r.DocNo, r.TotalDebit, r.TotalCredit));
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
    }

    /// <summary>
    /// Manual adjustment / allocation JV (owner 2026-10-05).
    /// </summary>
    public static async Task<IResult> SettleAdjustmentAsync(
        AdjustmentJvRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        // Kind defaults to AR; only AR, AP and CONTRA are accepted.
        var kind = (req.Kind ?? "AR").Trim().ToUpperInvariant();
        if (kind is not ("AR" or "AP" or "CONTRA"))
            return ApiErrors.Validation("kind must be AR, AP or CONTRA.");
        // Both sides need at least one allocation, and a party code is mandatory.
        if (req.Debits is null || req.Debits.Count == 0 || req.Credits is null || req.Credits.Count == 0)
            return ApiErrors.Validation("at least one debit and one credit allocation are required.");
        if (string.IsNullOrWhiteSpace(req.PartyCode))
            return ApiErrors.Validation("partyCode is required.");
        if (ParseOptionalDate(req.Date, "date") is { Item2: { } dateError }) return dateError;
        var docDate = ParseOptionalDate(req.Date, "date").Item1;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The party is found by trimmed code within this company, with no kind or active check.
        var partyId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT id FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
            new { CompanyId = companyId, Code = req.PartyCode.Trim() }, tx, cancellationToken: ct));
        if (partyId is null) return ApiErrors.Validation($"party '{req.PartyCode}' not found.");

        var branchId = await scope.BranchIdAsync(ct);
        // Allocations are passed into extra unchanged, with doc ids as strings and credit accounts
        // mapped from blank to null. Their amounts and documents, the difference account and the
        // write-off tolerance are not checked in this method.
        var extra = JsonSerializer.Serialize(new
        {
            source = "ADJUSTMENT",
            kind,
            differenceAccountCode = NullIfBlank(req.DifferenceAccountCode),
            writeOffTolerance = req.WriteOffTolerance,
            debits = req.Debits.Select(d => new { docId = d.DocId.ToString(), amount = d.Amount }),
            credits = req.Credits.Select(c => new { docId = c.DocId.ToString(), amount = c.Amount, account = NullIfBlank(c.Account) })
        }, WebJson);

        var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        var currency = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
        if (currency.Length != 3) currency = "AED"; // defensive; company base should always be valid

        var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate, notes, extra, updated_by)
            VALUES
              (@CompanyId, @BranchId, 'JV', @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @PartyId, @BaseCurrency, 1, @Notes, @Extra::jsonb, @UserId)
            RETURNING id
            """, new
            {
                CompanyId = companyId, BranchId = branchId,
                DocNo = $"DRAFT-{Guid.NewGuid():N}",
                DocDate = docDate,
                PartyId = partyId, BaseCurrency = currency,
                Notes = NullIfBlank(req.Notes) ?? "Adjustment / allocation JV",
                Extra = extra, UserId = userId
            }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);

        try
        {
            var r = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new AdjustmentJvResult(r.DocId, r.DocNo, r.TotalDebit, r.TotalCredit));
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }
    }

    /// <summary>
    /// Returns INPUT or OUTPUT in upper case, or null for anything else, which lets callers fall
    /// back to Vd().
    /// </summary>
    private static string? NormalizeVatDir(string? d)
    {
        var v = d?.Trim().ToUpperInvariant();
        return v is "INPUT" or "OUTPUT" ? v : null;
    }

    /// <summary>
    /// True only for a trimmed value of exactly 15 digit characters; null gives false.
    /// </summary>
    private static bool IsValidTrn(string? trn)
    {
        var t = trn?.Trim();
        return t is { Length: 15 } && t.All(char.IsDigit);
    }

    public static async Task<IResult> OpenTransitsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.AccountingCore) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Lists in-transit inter-account transfers: CONTRA documents with source IAT and inTransit
        // true, submitted or amended, newest 25. Cleared defaults to false when absent. AgeDays is
        // today minus the document date in whole days, e.g. 3 for a transfer dated three days ago.
        var rows = (await conn.QueryAsync<OpenTransitRow>(new CommandDefinition(
            """
            SELECT d.id AS DocId, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
                   d.grand_total AS Amount,
                   COALESCE(d.extra->>'toAccountCode', '') AS ToAccount,
                   COALESCE((d.extra->>'cleared')::boolean, false) AS Cleared,
                   (talroria_local_today() - d.doc_date) AS AgeDays
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.doc_type = 'CONTRA'
              AND d.extra->>'source' = 'IAT' AND COALESCE((d.extra->>'inTransit')::boolean, false)
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            ORDER BY d.doc_date DESC, d.doc_no DESC
            LIMIT 25
            """, new { CompanyId = companyId }, cancellationToken: ct))).AsList();
        return Results.Ok(rows);
    }

    // --- internals ---------------------------------------------------------

    private static async Task<(string? Code, IResult? Error)> ResolveAdvanceTaxCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, string? code, CancellationToken ct)
    {
        // Without a code, the default is an active SR-kind code with a positive rate, preferring
        // code SR5, then the highest rate, then code order. A named code only needs to exist and
        // be active; its kind and rate are not checked.
        var c = NormalizeCodeOrNull(code);
        if (c is null)
        {
            var defaultCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT code
                FROM tax_code
                WHERE kind = 'SR' AND rate > 0 AND is_active AND NOT is_deleted
                ORDER BY CASE WHEN code = 'SR5' THEN 0 ELSE 1 END, rate DESC, code
                LIMIT 1
                """, null, tx, cancellationToken: ct));
            return defaultCode is null
                ? (null, ApiErrors.Validation("taxCode is required because no active standard-rated VAT code is configured."))
                : (defaultCode, null);
        }
        var exists = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM tax_code
            WHERE code = @Code AND is_active AND NOT is_deleted
            """, new { Code = c }, tx, cancellationToken: ct));
        // The error message shows the caller's trimmed input rather than the upper-cased lookup
        // value.
        return exists is null ? (null, ApiErrors.Validation($"taxCode '{code!.Trim()}' is not active.")) : (exists, null);
    }

    /// <summary>Returns the resolved code of an active posting account. <paramref name="required"/>=false lets a null
    /// input resolve to null without erroring; supplying an unknown code is always a validation error.</summary>
    private static async Task<(string? AccountCode, IResult? Error)> ResolvePostingAccountCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? accountCode, string field, bool required, CancellationToken ct)
    {
        // Returns the stored code rather than the input, so later comparisons use the chart's
        // spelling.
        var code = NormalizeCodeOrNull(accountCode);
        if (code is null)
            return required ? (null, ApiErrors.Validation($"{field} is required.")) : (null, null);
        var resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND code = @Code
              AND NOT is_group AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = code }, tx, cancellationToken: ct));
        return resolved is null
            ? (null, ApiErrors.Validation($"{field} '{code}' is not an active posting account."))
            : (resolved, null);
    }

    /// <summary>
    /// Resolves the first active non-group account carrying the given <c>account_type</c>. Deterministic (ORDER BY code)
    /// so a company with several such accounts always resolves the same row. No match is a validation error.
    /// </summary>
    private static async Task<(string? AccountCode, IResult? Error)> ResolveAccountCodeByTypeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string accountType, CancellationToken ct)
    {
        var resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND account_type = @AccountType
              AND NOT is_group AND is_active AND NOT is_deleted
            ORDER BY code
            LIMIT 1
            """,
            new { CompanyId = companyId, AccountType = accountType }, tx, cancellationToken: ct));
        return resolved is null
            ? (null, ApiErrors.Validation($"No account with account_type '{accountType}' in this company's chart."))
            : (resolved, null);
    }

    /// <summary>
    /// A bank account code takes priority and resolves to its linked GL account, which must be an
    /// active posting account. Without one, the plain account code is required, and its errors name
    /// accountField.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveBankOrAccountCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? bankAccountCode, string? accountCode, string accountField,
        CancellationToken ct)
    {
        var bankCode = NormalizeCodeOrNull(bankAccountCode);
        if (bankCode is not null)
        {
            var code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT a.code
                FROM bank_account b
                JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id
                WHERE b.company_id = @CompanyId AND b.code = @Code
                  AND b.is_active AND NOT b.is_deleted
                  AND a.is_active AND NOT a.is_deleted AND NOT a.is_group
                """, new { CompanyId = companyId, Code = bankCode }, tx, cancellationToken: ct));
            return code is null
                ? (null, ApiErrors.Validation($"bankAccountCode '{bankCode}' was not found, inactive, or not linked to a posting GL account."))
                : (code, null);
        }
        return await ResolvePostingAccountCodeAsync(conn, tx, companyId, accountCode, accountField, required: true, ct);
    }

    // Builds the entry lines: the cash/bank money leg is generated server-side into the draft and committed in the SAME transaction as the doc.
    private static async Task<(List<Dictionary<string, object?>>? Lines, IResult? Error)> BuildBankEntryLinesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string kind, decimal amount, BankEntryPostRequest req, CancellationToken ct)
    {
        var lines = new List<Dictionary<string, object?>>();
        // Each case yields exactly two lines of the same amount, so debits equal credits. Kinds
        // are validated before this call, and the switch has no default branch.
        switch (kind)
        {
            case "DEPOSIT":
            {
                var (bank, bankErr) = await ResolveBankOrAccountCodeAsync(conn, tx, companyId, req.BankAccountCode, req.ToAccountCode, "toAccountCode", ct);
                if (bankErr is not null) return (null, bankErr);
                // The bank side comes from bankAccountCode, else toAccountCode. The deposit offset
                // is offsetAccountCode, else fromAccountCode, else the first Cash account.
                var (offset, offsetErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId,
                    NormalizeCodeOrNull(req.OffsetAccountCode) ?? NormalizeCodeOrNull(req.FromAccountCode), "offsetAccountCode", required: false, ct);
                if (offsetErr is not null) return (null, offsetErr);
                // When an offset was given, the tuple just repeats it, so offsetCode is the same
                // either way.
                var (cash, cashErr) = offset is null ? await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "Cash", ct) : (offset, null);
                if (cashErr is not null) return (null, cashErr);
                var offsetCode = offset ?? cash!;
                lines.Add(sel(bank!, amount, 0m, "Bank deposit"));
                lines.Add(sel(offsetCode, 0m, amount, "Bank deposit source"));
                break;
            }
            case "WITHDRAWAL":
            {
                var (bank, bankErr) = await ResolveBankOrAccountCodeAsync(conn, tx, companyId, req.BankAccountCode, req.FromAccountCode, "fromAccountCode", ct);
                if (bankErr is not null) return (null, bankErr);
                // A withdrawal mirrors a deposit: the bank is credited and the offset is debited.
                // The offset is offsetAccountCode, else toAccountCode, else the first Cash
                // account.
                var (offset, offsetErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId,
                    NormalizeCodeOrNull(req.OffsetAccountCode) ?? NormalizeCodeOrNull(req.ToAccountCode), "offsetAccountCode", required: false, ct);
                if (offsetErr is not null) return (null, offsetErr);
                var (cash, cashErr) = offset is null ? await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "Cash", ct) : (offset, null);
                if (cashErr is not null) return (null, cashErr);
                var offsetCode = offset ?? cash!;
                lines.Add(sel(offsetCode, amount, 0m, "Bank withdrawal destination"));
                lines.Add(sel(bank!, 0m, amount, "Bank withdrawal"));
                break;
            }
            case "CONTRA":
            {
                // Contra needs both account codes and does no bank lookup: it debits to and
                // credits from.
                var (from, fromErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.FromAccountCode, "fromAccountCode", required: true, ct);
                if (fromErr is not null) return (null, fromErr);
                var (to, toErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, req.ToAccountCode, "toAccountCode", required: true, ct);
                if (toErr is not null) return (null, toErr);
                if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
                    return (null, ApiErrors.Validation("fromAccountCode and toAccountCode cannot be the same."));
                lines.Add(sel(to!, amount, 0m, "Contra transfer in"));
                lines.Add(sel(from!, 0m, amount, "Contra transfer out"));
                break;
            }
            case "CHARGE":
            {
                var (bank, bankErr) = await ResolveBankOrAccountCodeAsync(conn, tx, companyId, req.BankAccountCode, req.FromAccountCode, "fromAccountCode", ct);
                if (bankErr is not null) return (null, bankErr);
                // A charge debits expenseAccountCode, else offsetAccountCode, else the first
                // Expense account, and credits the bank.
                var (expense, expenseErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId,
                    NormalizeCodeOrNull(req.ExpenseAccountCode) ?? NormalizeCodeOrNull(req.OffsetAccountCode), "expenseAccountCode", required: false, ct);
                if (expenseErr is not null) return (null, expenseErr);
                var (fallbackExpense, fallbackErr) = expense is null ? await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "Expense", ct) : (expense, null);
                if (fallbackErr is not null) return (null, fallbackErr);
                var expenseCode = expense ?? fallbackExpense!;
                lines.Add(sel(expenseCode, amount, 0m, "Bank charges"));
                lines.Add(sel(bank!, 0m, amount, "Bank charges paid"));
                break;
            }
        }

        return (lines, null);
    }

    /// <summary>
    /// Returns the id and stored code of an active bank account. Blank input yields nulls with no
    /// error unless required is set.
    /// </summary>
    private static async Task<(Guid? BankAccountId, string? Code, IResult? Error)> ResolveBankAccountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, bool required, CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return required ? (null, null, ApiErrors.Validation("bankAccountCode is required.")) : (null, null, null);
        var bank = await conn.QuerySingleOrDefaultAsync<CodeIdRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code
            FROM bank_account
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return bank is null
            ? (null, null, ApiErrors.Validation($"bankAccountCode '{normalized}' is not active."))
            : (bank.Id, bank.Code, null);
    }

    /// <summary>
    /// A blank code means no cost center; a given code must be an active cost center of the
    /// company.
    /// </summary>
    private static async Task<(string? Code, IResult? Error)> ResolveCostCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, null);
        var resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM cost_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return resolved is null
            ? (null, ApiErrors.Validation($"costCenterCode '{normalized}' is not an active cost center."))
            : (resolved, null);
    }

    // Job Center is a sibling axis of the cost center and is resolved the same way.
    private static async Task<(string? Code, IResult? Error)> ResolveJobCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, null);
        var resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM job_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return resolved is null
            ? (null, ApiErrors.Validation($"jobCenterCode '{normalized}' is not an active job center."))
            : (resolved, null);
    }

    // Project Center (owner 2026-10-12) - the third sibling axis, carried exactly as ResolveJobCenterCodeAsync above, so an
    //   accounting transaction reports by Project Centre like a sales or purchase row does.
    private static async Task<(string? Code, IResult? Error)> ResolveProjectCenterCodeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string? code, CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null) return (null, null);
        var resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM project_center
            WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
            """,
            new { CompanyId = companyId, Code = normalized }, tx, cancellationToken: ct));
        return resolved is null
            ? (null, ApiErrors.Validation($"projectCenterCode '{normalized}' is not an active project center."))
            : (resolved, null);
    }

    /// <summary>
    /// A blank kind becomes ALL only when allowAll is set. ListAdvancesAsync passes true;
    /// PostAdvanceAsync passes false, so blank is rejected there.
    /// </summary>
    private static string? NormalizeAdvanceKind(string? kind, bool allowAll)
    {
        var v = string.IsNullOrWhiteSpace(kind) ? (allowAll ? "ALL" : null) : kind.Trim().ToUpperInvariant();
        return v is "CUSTOMER" or "SUPPLIER" || (allowAll && v == "ALL") ? v : null;
    }

    private static string? NormalizeBankEntryKind(string? kind)
    {
        var v = NormalizeCodeOrNull(kind);
        return v is "DEPOSIT" or "WITHDRAWAL" or "CONTRA" or "CHARGE" ? v : null;
    }

    private static string BankEntryDefaultNotes(string kind) => kind switch
    {
        "DEPOSIT" => "Bank deposit",
        "WITHDRAWAL" => "Bank withdrawal",
        "CONTRA" => "Contra transfer",
        "CHARGE" => "Bank charges",
        _ => "Bank entry"
    };

    /// <summary>
    /// Blank maps to ALL, so the list's default view shows cleared and uncleared lines together.
    /// </summary>
    private static string? NormalizeReconStatus(string? status)
    {
        var v = string.IsNullOrWhiteSpace(status) ? "ALL" : status.Trim().ToUpperInvariant();
        return v is "ALL" or "CLEARED" or "UNCLEARED" ? v : null;
    }

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd pattern with a real calendar date and returns it
    /// re-formatted. Blank input gives (null, null); a bad value gives a message naming the field.
    /// Month 13 or a slash separator fails.
    /// </summary>
    private static (string? Date, IResult? Error) ParseOptionalDate(string? value, string field)
    {
        if (string.IsNullOrWhiteSpace(value)) return (null, null);
        return DateOnly.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? (d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null)
            : (null, ApiErrors.Validation($"{field} must be YYYY-MM-DD."));
    }

    /// <summary>
    /// Shared code normaliser: trims, upper-cases with the invariant culture, and maps blank to
    /// null.
    /// </summary>
    private static string? NormalizeCodeOrNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Trims free text but keeps its case. Blank becomes null, so optional JSON fields and columns
    /// store null.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for every extra JSON written
    /// here.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A case-insensitive set, though the taxable journal upper-cases the type before the lookup.
    /// </summary>
    private static readonly HashSet<string> TjvTypes = new(StringComparer.OrdinalIgnoreCase)
        { "EXPENSE_INPUT", "INCOME_OUTPUT", "RCM", "VAT_ADJUSTMENT" };

    /// <summary>
    /// Builds the four-key line shape used in the extra lines. It is internal, so other types in
    /// the assembly can call it.
    /// </summary>
    internal static Dictionary<string, object?> sel(string accountCode, decimal debit, decimal credit, string narration)
        => new() { ["accountCode"] = accountCode, ["debit"] = debit, ["credit"] = credit, ["narration"] = narration };

    /// <summary>
    /// Dapper row for OpenAdvancesAsync, filled by column alias. FxRate defaults to 1 and
    /// DocDecimals to 2 before mapping.
    /// </summary>
    private sealed class OpenAdvanceRow
    {
        public Guid DocId { get; set; }
        public string? Currency { get; set; }
        public decimal Gross { get; set; }
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public decimal Remaining { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Date { get; set; } = "";
        public decimal FxRate { get; set; } = 1m;
        public int DocDecimals { get; set; } = 2;
    }

    /// <summary>
    /// Row for OpenItemsAsync. Outstanding is the base-currency balance computed in SQL, and
    /// DocDecimals drives the FX conversion.
    /// </summary>
    private sealed class OpenItemRow
    {
        public Guid DocId { get; set; }
        public string? Currency { get; set; }
        public decimal Face { get; set; }
        public decimal Outstanding { get; set; }
        public string DocNo { get; set; } = "";
        public string DocType { get; set; } = "";
        public string Date { get; set; } = "";
        public decimal FxRate { get; set; } = 1m;
        public int DocDecimals { get; set; } = 2;
    }

    /// <summary>
    /// Id and kind of a party looked up by code; Kind decides the default customer or supplier
    /// side.
    /// </summary>
    private sealed class PartyKindRow
    {
        public Guid Id { get; set; }
        public string Kind { get; set; } = "";
    }

    /// <summary>
    /// Party lookup result for the taxable journal; only Id is used when building lines.
    /// </summary>
    private sealed class TjvPartyRow
    {
        public Guid Id { get; set; }
        public string? Trn { get; set; }
    }

    /// <summary>
    /// Tax code row for the taxable journal. Rate is a percentage and is divided by 100 where VAT
    /// is computed.
    /// </summary>
    private sealed class TjvTaxRow
    {
        public Guid Id { get; set; }
        public decimal Rate { get; set; }
        public short BoxSale { get; set; }
        public short BoxPurchase { get; set; }
    }

    /// <summary>
    /// Row for OpenTransitsAsync. AgeDays receives the integer that PostgreSQL date subtraction
    /// returns.
    /// </summary>
    private sealed class OpenTransitRow
    {
        public Guid DocId { get; set; }
        public decimal Amount { get; set; }
        public bool Cleared { get; set; }
        public int AgeDays { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string ToAccount { get; set; } = "";
    }

    /// <summary>
    /// An active party resolved by ResolvePartyAsync, with init-only properties filled by Dapper.
    /// </summary>
    private sealed class PartyRow
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string Kind { get; init; } = "";
    }

    /// <summary>
    /// Id and code pair from ResolveBankAccountAsync's lookup.
    /// </summary>
    private sealed class CodeIdRow
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
    }
}
