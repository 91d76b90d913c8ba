/*
 * Unmatches, ignores and discards imported bank statement lines, and reads the chargeback register
 * and the card receipts a case can be opened against. Unmatch and Discard run in the same order:
 * entitlement gate, edge guard, company and user from the request scope, a named action lock on
 * the target id, a read, a period-lock check on the linked recon rows, then the writes in one
 * transaction and an audit record after commit. Ignore uses the same lock but makes a single
 * guarded update with no transaction. Every list result is JSON text built in SQL. Case numbers
 * are allocated under a per-company transaction advisory lock.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;
using static Talroria.Edge.Api.SystemJournal;

namespace Talroria.Edge.Api;

/// <summary>Card settlement: statement line unmatch/ignore/discard + the chargeback register.</summary>
public static partial class CardSettlementsApi
{
    // POST /card/bank-lines/{id}:unmatch — remove whatever the line matched: its recon rows
    // are soft-deleted and the line returns to UNMATCHED.
    public static async Task<IResult> UnmatchBankLineAsync(Guid lineId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        if (BranchEdgeGuard(cfg) is { } guard) return guard;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // A second request on the same line gets null here and a 409 at once rather than waiting.
        // Because of await using, the lock is held until the method returns, so it also covers the
        // refreshed JSON read.
        await using var held = await ActionLock.TryAcquireAsync(db, "cardbank", lineId, ct);
        if (held is null) return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This statement line is being changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var l = await conn.QuerySingleOrDefaultAsync<BankLineRow>(new CommandDefinition(BankLineSelect, new { Id = lineId, C = companyId }, cancellationToken: ct));
        if (l is null) return ApiErrors.NotFound("Statement line not found.");
        // The period check runs before the transaction opens. If any recon row this line produced
        // sits in a locked period, nothing is changed.
        if (await ReconLockedAsync(conn, companyId, l.ReconIds, null, ct) is { } locked) return locked;

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // A line with null or empty recon ids skips this update and only has its match fields
            // reset.
            if (l.ReconIds is { Length: > 0 })
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE bank_recon_entry SET is_deleted = true, updated_by = @U WHERE id = ANY(@Ids)",
                    new { Ids = l.ReconIds, U = userId }, tx, cancellationToken: ct));
            // All match fields are cleared together so an unmatched line keeps no stale matched or
            // suggested settlement ids.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE bank_statement_line SET match_status = 'UNMATCHED', match_rule = NULL, matched_settlement_ids = NULL, suggested_settlement_ids = NULL, recon_entry_ids = NULL, updated_by = @U WHERE id = @Id",
                new { Id = lineId, U = userId }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
        // The audit record is written only after commit. A failed transaction therefore leaves no
        // audit entry, while a failing audit write leaves the unmatch committed.
        await audit.WriteAsync("card.bank.unmatched", "bank_statement_line", lineId, new { }, ct);

        // The response is the refreshed JSON for the line's whole import, not just this line.
        var rows = await BankImportJsonAsync(conn, companyId, l.ImportId, ct);
        return Json(rows);
    }

    // POST /card/bank-lines/{id}:ignore — take the line out of the reconciliation working set; a
    // reconciled line takes an explicit Unmatch first.
    public static async Task<IResult> IgnoreBankLineAsync(Guid lineId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IConfiguration cfg, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        if (BranchEdgeGuard(cfg) is { } guard) return guard;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var held = await ActionLock.TryAcquireAsync(db, "cardbank", lineId, ct);
        if (held is null) return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This statement line is being changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var l = await conn.QuerySingleOrDefaultAsync<BankLineRow>(new CommandDefinition(BankLineSelect, new { Id = lineId, C = companyId }, cancellationToken: ct));
        if (l is null) return ApiErrors.NotFound("Statement line not found.");
        // A quick check on the row just read. The update below repeats the same guard in SQL, so a
        // match made between this read and the write is still refused.
        if (l.MatchStatus is "MATCHED_AUTO" or "MATCHED_MANUAL") return ApiErrors.Conflict("LINE_STATE", "Unmatch the line first.");

        // Only the suggestions are cleared; a line that is neither matched nor ignored keeps its
        // other fields. This is a single statement, so no transaction is needed.
        var ignored = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE bank_statement_line SET match_status = 'IGNORED', suggested_settlement_ids = NULL, updated_by = @U WHERE id = @Id AND match_status NOT IN ('MATCHED_AUTO','MATCHED_MANUAL')",
            new { Id = lineId, U = userId }, cancellationToken: ct));
        // Zero rows means the line's status changed to a matched state after the read, so the
        // caller gets the same conflict as above.
        if (ignored == 0) return ApiErrors.Conflict("LINE_STATE", "Unmatch the line first.");
        var rows = await BankImportJsonAsync(conn, companyId, l.ImportId, ct);
        return Json(rows);
    }

    // POST /card/bank-imports/{id}:discard — exact reversal: recon rows of the whole import, the import
    // and its lines soft-deleted. Blocked when ANY recon row of the import sits in a locked period.
    public static async Task<IResult> DiscardBankImportAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        if (BranchEdgeGuard(cfg) is { } guard) return guard;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var held = await ActionLock.TryAcquireAsync(db, "cardbankimport", id, ct);
        if (held is null) return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This statement is being changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);
        // The recon id lists of every live line in the import are gathered. For example, lines
        // holding [a,b], null and [c] flatten to [a,b,c].
        var reconLists = await conn.QueryAsync<Guid[]?>(new CommandDefinition(
            "SELECT recon_entry_ids FROM bank_statement_line WHERE import_id = @I AND company_id = @C AND NOT is_deleted",
            new { I = id, C = companyId }, cancellationToken: ct));
        var all = reconLists.Where(r => r is not null).SelectMany(r => r!).ToArray();
        // One locked recon row anywhere in the import blocks the whole discard.
        if (await ReconLockedAsync(conn, companyId, all, null, ct) is { } locked) return locked;

        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            if (all.Length > 0)
                await conn.ExecuteAsync(new CommandDefinition(
                    "UPDATE bank_recon_entry SET is_deleted = true, updated_by = @U WHERE id = ANY(@Ids)",
                    new { Ids = all, U = userId }, tx, cancellationToken: ct));
            // The import update is scoped by company and excludes deleted rows. Zero hits means
            // the import is missing, belongs to another company or was already discarded.
            var hit = await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE bank_statement_import SET status = 'DISCARDED', is_deleted = true, updated_by = @U WHERE id = @I AND company_id = @C AND NOT is_deleted",
                new { I = id, C = companyId, U = userId }, tx, cancellationToken: ct));
            // The explicit rollback undoes the recon soft-deletes made just above before NotFound
            // is returned.
            if (hit == 0) { await tx.RollbackAsync(ct); return ApiErrors.NotFound($"Bank statement import {id} not found."); }
            // This filters only by import id, and it runs only after the company-scoped import
            // update hit a row. Lines are reset to UNMATCHED as well as deleted.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE bank_statement_line SET is_deleted = true, match_status = 'UNMATCHED' WHERE import_id = @I",
                new { I = id }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
        // The reversed count is the number of recon ids as collected, without deduplication.
        await audit.WriteAsync("card.bank.discarded", "bank_statement_import", id, new { reversed = all.Length }, ct);
        return Results.Ok(new { ok = true });
    }

    // GET /card/chargebacks?status= — the cases with their settlement, the deduct/resolve journal numbers
    // and an overdue flag. NotEnabled when the module is off.
    public static async Task<IResult> ListChargebacksAsync(string? status, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        // When the module is switched off in settings, the call returns NotEnabled even though the
        // entitlement gate passed.
        if (!settings.Enabled) return NotEnabled();
        // The blanked status is upper-cased, so "open" and "OPEN" filter alike. A null from Blank
        // stays null.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(CbListSql, new { C = companyId, S = Blank(status)?.ToUpperInvariant() }, cancellationToken: ct));
        return Json(json);
    }

    // GET /card/report — the recovery register: every chargeback case.
    public static Task<IResult> ChargebackReportAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => ListChargebacksAsync(null, ent, db, scope, ct);

    // GET /card/chargebacks/payments?modeId=&q= — card receipts an issuer could have disputed: a live,
    // non-deleted receipt by the chosen mode, ref or doc no. ilike search.
    public static async Task<IResult> ChargebackPaymentsAsync(Guid modeId, string? q, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();
        // Rows are aggregated newest first, and the query returns '[]' when no receipt qualifies.
        // The amount is converted at the document's fx_rate and rounded to 4 places, so 100 at
        // 3.6725 gives 367.25. settlementNo comes from a live line of a POSTED settlement, and
        // caseNo from any case that is neither cancelled nor deleted. LIMIT 1 picks one row when
        // several exist. Only SUBMITTED or AMENDED documents of types SI, POS, RV and ADR are
        // listed, at most 50 of them.
        const string sql = @"SELECT COALESCE(jsonb_agg(x ORDER BY x->>'date' DESC), '[]'::jsonb)::text FROM (
  SELECT jsonb_build_object('paymentId', dp.id, 'docId', d.id, 'docNo', d.doc_no, 'docType', d.doc_type, 'date', d.doc_date, 'refNo', dp.ref_no, 'party', p.name,
         'amount', round(dp.amount * d.fx_rate, 4), 'currency', d.currency,
         'settlementNo', (SELECT cs.settlement_no FROM card_settlement_line l JOIN card_settlement cs ON cs.id = l.settlement_id
                           WHERE l.doc_payment_id = dp.id AND l.is_live AND cs.status = 'POSTED' LIMIT 1),
         'caseNo', (SELECT cb.case_no FROM card_chargeback cb WHERE cb.doc_payment_id = dp.id AND cb.status <> 'CANCELLED' AND NOT cb.is_deleted LIMIT 1)) AS x
  FROM doc_payment dp JOIN doc d ON d.id = dp.doc_id LEFT JOIN party p ON p.id = d.party_id
  WHERE d.company_id = @C AND dp.mode_id = @M AND NOT dp.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED','AMENDED') AND d.doc_type IN ('SI','POS','RV','ADR')
    AND (@Q::text IS NULL OR d.doc_no ILIKE '%' || @Q || '%' OR dp.ref_no ILIKE '%' || @Q || '%')
  ORDER BY d.doc_date DESC LIMIT 50) t";
        // When Blank yields null, the @Q::text IS NULL branch turns off the doc_no and ref_no
        // substring search.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql, new { C = companyId, M = modeId, Q = Blank(q) }, cancellationToken: ct));
        return Json(json);
    }

    // CB-NNNNNN, allocated under the per-company transaction advisory lock (never a sequence).
    private static async Task<string> NextCaseNoAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, CancellationToken ct)
    {
        // The key string is hashed to a bigint lock id, and the lock is released when the
        // transaction ends. Concurrent creators for one company therefore read the max in turn.
        // The caller must insert the new case in this same transaction for the number to stay
        // unique.
        await conn.ExecuteAsync(new CommandDefinition("SELECT pg_advisory_xact_lock(hashtextextended(@Key, 0))", new { Key = "card_chargeback_no:" + companyId }, tx, cancellationToken: ct));
        // The regex skips case numbers not of the form CB- plus digits, so the int cast after
        // substring(from 4) cannot fail. For example, a maximum of CB-000041 yields 42, and 0 + 1
        // = 1 when no case exists.
        var next = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(max(substring(case_no from 4)::int), 0) + 1 FROM card_chargeback WHERE company_id = @C AND case_no ~ '^CB-[0-9]+$'",
            new { C = companyId }, tx, cancellationToken: ct));
        // D6 pads to six digits. Numbers past 999999 simply grow longer and still match the regex
        // above.
        return "CB-" + next.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    // The shared case read.
    private static async Task<(CbRow?, IResult?)> LoadCaseAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        const string case_sql = @"SELECT id AS Id, case_no AS CaseNo, payment_mode_id AS PaymentModeId, doc_payment_id AS DocPaymentId, doc_id AS DocId, settlement_id AS SettlementId, amount AS Amount,
       fee_amount AS FeeAmount, fee_vat_amount AS FeeVatAmount, status AS Status, deduct_source AS DeductSource, bank_gl_code AS BankGlCode, deducted_on AS DeductedOn,
       deduct_doc_id AS DeductDocId, resolve_doc_id AS ResolveDocId
FROM card_chargeback WHERE id = @Id AND company_id = @C AND NOT is_deleted";
        // The read is scoped to the company and excludes soft-deleted cases, so a case from
        // another company reads as not found.
        var cb = await conn.QuerySingleOrDefaultAsync<CbRow>(new CommandDefinition(case_sql, new { Id = id, C = companyId }, cancellationToken: ct));
        // Exactly one element of the tuple is non-null: the row, or a NotFound result the caller
        // returns as is.
        return cb is null ? (null, ApiErrors.NotFound($"Chargeback case {id} not found.")) : (cb, null);
    }

    private static async Task<IResult> CaseJsonAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        // The list SQL is reused by narrowing its WHERE clause to one id. This depends on
        // CbListSql containing exactly that WHERE text.
        var sql = CbListSql.Replace("WHERE cb.company_id = @C", "WHERE cb.id = @Id AND cb.company_id = @C");
        // Status is passed as null, the same value an unfiltered list call gets.
        var json = await conn.ExecuteScalarAsync<string>(new CommandDefinition(sql, new { C = companyId, S = (string?)null, Id = id }, cancellationToken: ct));
        var arr = System.Text.Json.JsonDocument.Parse(json!).RootElement;
        // An empty array becomes Json(null). Otherwise the first element's raw JSON is returned as
        // a single object.
        return Json(arr.GetArrayLength() == 0 ? null : arr[0].GetRawText());
    }
}
