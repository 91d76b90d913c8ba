/*
 * Matches card-settlement statement lines to card payments, undoes a match, and accepts stored
 * suggestions in bulk. Each public endpoint checks entitlements and the branch guard, then takes
 * the settlement's action lock. It opens a transaction, locks the header row with FOR UPDATE, and
 * accepts only DRAFT or MATCHED settlements. Matching and bulk acceptance both go through
 * ApplyMatchAsync, which updates the line in place for one payment or splits it into one row per
 * payment. Every endpoint calls RecomputeAsync before committing and returns the detail JSON read
 * after the commit.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Card settlement — matching.  Manual match of a statement line to card payment(s): the 1:1 case,
/// or the 1:n case where one statement row covers several payments (the line is split into one row
/// per payment so each gets its own fee). Accepting suggestions.
/// </summary>
public static partial class CardSettlementsApi
{
    /// <summary>
    /// Returns null on success or an error result. All availability and sign checks run before the
    /// first write, so an error return leaves nothing changed by this call.
    /// </summary>
    static async Task<IResult?> ApplyMatchAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid userId, Ctx c, Guid settlementId, LineRow line, Guid[] paymentIds, string rule, CancellationToken ct)
    {
        // The pool is narrowed to the requested ids and limited to payments still free for a new
        // settlement. Passing tx makes it read inside the caller's transaction.
        var (pool, _) = await PoolAsync(conn, companyId, c.ModeId, c.Settings.CutoverDate, PoolScope.FreeForNewSettlement, c.Currency, c.Decimals,
            ct, paymentIds: paymentIds, tx: tx);
        // Any id missing from the pool means that payment is taken or unknown, so the whole match
        // is refused. MatchLineAsync deduplicates its ids first so the counts compare one to one.
        if (pool.Count != paymentIds.Length || pool.Count == 0)
        {
            return ApiErrors.Conflict("PAYMENT_NOT_AVAILABLE",
                "A selected card payment is not available any more (already settled or in another settlement).");
        }
        // A SALE line needs every payment's booked amount above zero; any other line needs them
        // all below zero. A zero booked amount fails both ways. For example, a SALE line offered
        // payments of 50 and -10 is rejected.
        if (pool.Any(p => line.Kind == "SALE" ? p.Booked <= 0 : p.Booked >= 0))
        {
            return ApiErrors.Validation(line.Kind == "SALE"
                ? "A sale line can only be matched to card sales, not to refunds."
                : "A refund line can only be matched to refunds.");
        }

        // 1:1 case: the statement amounts stay as they are; only the payment link, document
        // snapshot and booked amount are written onto the line.
        if (pool.Count == 1)
        {
            var p = pool[0];
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE card_settlement_line SET doc_payment_id = @PaymentId, doc_id = @DocId, doc_no_snapshot = @DocNo, booked_amount = @Booked,
  match_status = 'MATCHED_MANUAL', match_rule = @Rule, matched_by = @UserId, updated_by = @UserId WHERE id = @Id",
                new
                {
                    Id = line.Id, PaymentId = p.PaymentId, DocId = p.DocId, DocNo = p.DocNo,
                    Booked = p.Booked, Rule = rule, UserId = userId,
                }, tx, cancellationToken: ct));
            return null;
        }

        // 1:n — split the statement row across the payments.  Gross, fee, fee VAT and net are allocated
        // over the booked amounts; each part gets its own expected fee from the profile rule.
        var bookeds = pool.Select(p => p.Booked).ToList();
        // The four part lists line up index for index with pool, which the insert loop relies on.
        var grossParts = MerchantFee.Allocate(line.Gross, bookeds, c.Decimals);
        var feeParts = MerchantFee.Allocate(line.Fee, bookeds, c.Decimals);
        var vatParts = MerchantFee.Allocate(line.FeeVat, bookeds, c.Decimals);
        var netParts = MerchantFee.Allocate(line.Net, bookeds, c.Decimals);

        // Retire the original single line, then add the split rows after the last line-no.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE card_settlement_line SET is_live = false, updated_by = @UserId WHERE id = @Id",
            new { Id = line.Id, UserId = userId }, tx, cancellationToken: ct));

        var next = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT COALESCE(max(line_no), 0) FROM card_settlement_line WHERE settlement_id = @Id", new { Id = settlementId }, tx, cancellationToken: ct));
        for (var i = 0; i < pool.Count; i++)
        {
            var p = pool[i];
            // The fee rule is picked by each payment's own date, with scheme, type and origin
            // taken from the original line.
            var feeRule = MerchantFee.PickRule(c.Profile.Rules, p.Date, line.CardScheme, line.CardType, line.Origin);
            // The expected fee is worked out on the payment's booked amount, not on the allocated
            // gross part.
            var expected = MerchantFee.ExpectedFee(feeRule, p.Booked, c.Decimals);
            // Identifying fields are copied from the original line. raw holds only splitFrom with
            // the original line number, so the original's suggestion data is not carried over.
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO card_settlement_line
  (company_id, settlement_id, line_no, kind, txn_date, auth_code, batch_no, terminal_id, card_scheme, card_type, origin, gross, fee, fee_vat, net, expected_fee,
   doc_payment_id, doc_id, doc_no_snapshot, booked_amount, match_status, match_rule, matched_by, raw, updated_by)
VALUES (@CompanyId, @SettlementId, @LineNo, @Kind, @TxnDate::date, @Auth, @Batch, @Terminal, @Scheme, @CardType, @Origin, @Gross, @Fee, @Vat, @Net, @Expected,
   @PaymentId, @DocId, @DocNo, @Booked, 'MATCHED_MANUAL', @Rule, @UserId, @Raw::jsonb, @UserId)",
                new
                {
                    CompanyId = companyId, SettlementId = settlementId, LineNo = next + 1 + i, Kind = line.Kind,
                    TxnDate = line.TxnDate, Auth = line.Auth, Batch = line.Batch, Terminal = line.Terminal,
                    Scheme = line.CardScheme, CardType = line.CardType, Origin = line.Origin,
                    Gross = grossParts[i], Fee = feeParts[i], Vat = vatParts[i], Net = netParts[i], Expected = expected,
                    PaymentId = p.PaymentId, DocId = p.DocId, DocNo = p.DocNo, Booked = p.Booked,
                    Rule = rule, UserId = userId,
                    Raw = System.Text.Json.JsonSerializer.Serialize(new { splitFrom = line.LineNo }),
                }, tx, cancellationToken: ct));
        }
        return null;
    }

    /// <summary>
    /// Manually matches one live sale or refund line to one or more payments, then recomputes the
    /// settlement totals.
    /// </summary>
    public static async Task<IResult> MatchLineAsync(Guid id, Guid lineId, MatchRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } guard) return guard;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // An empty or missing payment list is refused before any lock or connection is taken.
        if (req.PaymentIds is null || req.PaymentIds.Count == 0)
            return ApiErrors.Validation("Choose the card payment(s) this statement line is for.");

        // The lock is keyed on "cardsettle" and the settlement id, the same key used by unmatch
        // and accept. A null result means it is held elsewhere. await using releases it when the
        // method returns.
        await using var held = await ActionLock.TryAcquireAsync(db, "cardsettle", id, ct);
        if (held is null)
            return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This settlement is being posted or changed by someone else right now.");

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        const string headerSql =
@"SELECT id AS Id, status AS Status, source AS Source, payment_mode_id AS PaymentModeId, profile_id AS ProfileId, acquirer_party_id AS AcquirerPartyId,
       branch_id AS BranchId, bank_gl_code AS BankGlCode, clearing_gl_code AS ClearingGlCode, statement_date AS StatementDate, value_date AS ValueDate,
       gross_amount AS Gross, refund_amount AS Refund, fee_amount AS Fee, fee_vat_amount AS FeeVat, chargeback_amount AS Chargeback,
       other_deduction_amount AS Other, net_amount AS Net, expected_fee AS ExpectedFee, fee_variance AS FeeVariance,
       difference_reason AS DifferenceReason, variance_reason AS VarianceReason, doc_id AS DocId, settlement_no AS SettlementNo
FROM card_settlement WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE";
        // FOR UPDATE keeps the header row locked until commit or rollback, so status and totals
        // cannot change under this request.
        var header = await conn.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(headerSql, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (header is null) return ApiErrors.NotFound($"Card settlement {id} not found.");
        if (header.Status is not ("DRAFT" or "MATCHED"))
            return ApiErrors.Conflict("SETTLEMENT_STATE", $"A {header.Status.ToLowerInvariant()} settlement cannot be changed.");

        // The is_live filter keeps retired originals of earlier splits from being matched again.
        const string lineSql =
@"SELECT id AS Id, line_no AS LineNo, kind AS Kind, txn_date AS TxnDate, gross AS Gross, fee AS Fee, fee_vat AS FeeVat, net AS Net, expected_fee AS ExpectedFee,
       doc_payment_id AS DocPaymentId, match_status AS MatchStatus, (raw->'suggested')::text AS Suggested,
       card_scheme AS CardScheme, card_type AS CardType, origin AS Origin, auth_code AS Auth, batch_no AS Batch, terminal_id AS Terminal
FROM card_settlement_line WHERE id = @LineId AND settlement_id = @Id AND is_live";
        var line = await conn.QuerySingleOrDefaultAsync<LineRow>(new CommandDefinition(lineSql, new { LineId = lineId, Id = id }, tx, cancellationToken: ct));
        if (line is null) return ApiErrors.NotFound("Statement line not found.");
        if (line.Kind is not ("SALE" or "REFUND"))
            return ApiErrors.Validation("Only sale and refund lines are matched to card payments.");
        // A line that already carries a payment has to be unmatched first; this endpoint never
        // re-points a match.
        if (line.DocPaymentId is not null) return ApiErrors.Conflict("ALREADY_MATCHED", "Unmatch the line first.");

        // c is used with ! below because ResolveAsync reported no error.
        var (c, bad) = await ResolveAsync(conn, companyId, header.PaymentModeId, ct);
        if (bad is not null) return bad;

        // The rule is recorded as R4 for a multi-payment match and MANUAL for a single one.
        var ids = req.PaymentIds.Distinct().ToArray();
        // On a conflict the method returns without committing, and disposing the transaction
        // discards it.
        if (await ApplyMatchAsync(conn, tx, companyId, userId, c!, id, line, ids, ids.Length > 1 ? "R4" : "MANUAL", ct) is { } conflict)
            return conflict;

        await RecomputeAsync(conn, tx, id, ct);
        await tx.CommitAsync(ct);
        // The audit entry is written after the commit, so a failure here does not undo the match.
        await audit.WriteAsync("card.settlement.matched", "card_settlement", id, new { line = line.LineNo, paymentIds = ids }, ct);
        // The detail is read on the same connection after the transaction has ended, so it shows
        // the committed state.
        return Json(await LoadDetailJsonAsync(conn, companyId, id, ct));
    }

    /// <summary>Frees a matched line back to UNMATCHED.</summary>
    public static async Task<IResult> UnmatchLineAsync(Guid id, Guid lineId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Microsoft.Extensions.Configuration.IConfiguration cfg, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } guard) return guard;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var held = await ActionLock.TryAcquireAsync(db, "cardsettle", id, ct);
        if (held is null)
            return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This settlement is being posted or changed by someone else right now.");

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // A null status covers both a missing and a deleted settlement.
        var status = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT status FROM card_settlement WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE", new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (status is null) return ApiErrors.NotFound($"Card settlement {id} not found.");
        if (status is not ("DRAFT" or "MATCHED"))
            return ApiErrors.Conflict("SETTLEMENT_STATE", $"A {status.ToLowerInvariant()} settlement cannot be changed.");

        // One guarded update does the whole job. n is 0 when the line is missing, retired, not a
        // sale or refund, or already unmatched. A split row keeps its split amounts, and its
        // retired original stays retired.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE card_settlement_line SET doc_payment_id = NULL, doc_id = NULL, doc_no_snapshot = NULL, booked_amount = NULL, match_status = 'UNMATCHED',
  match_rule = NULL, matched_by = NULL, updated_by = @UserId
WHERE id = @LineId AND settlement_id = @Id AND is_live AND kind IN ('SALE','REFUND') AND doc_payment_id IS NOT NULL",
            new { LineId = lineId, Id = id, UserId = userId }, tx, cancellationToken: ct));
        if (n == 0) return ApiErrors.NotFound("That line is not matched.");

        // Totals are recomputed inside the transaction so the committed state includes the freed
        // line.
        await RecomputeAsync(conn, tx, id, ct);
        await tx.CommitAsync(ct);
        return Json(await LoadDetailJsonAsync(conn, companyId, id, ct));
    }

    /// <summary>Accepts every rule suggestion on the batch in one go (skips lines the pool no longer covers).</summary>
    public static async Task<IResult> AcceptSuggestionsAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        Microsoft.Extensions.Configuration.IConfiguration cfg, IAuditWriter audit, CancellationToken ct)
    {
        // Same gate, guard, lock and header checks as MatchLineAsync.
        if (Gate(ent) is { } deny) return deny;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } guard) return guard;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var held = await ActionLock.TryAcquireAsync(db, "cardsettle", id, ct);
        if (held is null)
            return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This settlement is being posted or changed by someone else right now.");

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        const string hdr =
@"SELECT id AS Id, status AS Status, source AS Source, payment_mode_id AS PaymentModeId, profile_id AS ProfileId, acquirer_party_id AS AcquirerPartyId,
       branch_id AS BranchId, bank_gl_code AS BankGlCode, clearing_gl_code AS ClearingGlCode, statement_date AS StatementDate, value_date AS ValueDate,
       gross_amount AS Gross, refund_amount AS Refund, fee_amount AS Fee, fee_vat_amount AS FeeVat, chargeback_amount AS Chargeback,
       other_deduction_amount AS Other, net_amount AS Net, expected_fee AS ExpectedFee, fee_variance AS FeeVariance,
       difference_reason AS DifferenceReason, variance_reason AS VarianceReason, doc_id AS DocId, settlement_no AS SettlementNo
FROM card_settlement WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted FOR UPDATE";
        var header = await conn.QuerySingleOrDefaultAsync<HeaderRow>(new CommandDefinition(hdr, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (header is null) return ApiErrors.NotFound($"Card settlement {id} not found.");
        if (header.Status is not ("DRAFT" or "MATCHED"))
            return ApiErrors.Conflict("SETTLEMENT_STATE", $"A {header.Status.ToLowerInvariant()} settlement cannot be changed.");

        var (c, bad) = await ResolveAsync(conn, companyId, header.PaymentModeId, ct);
        if (bad is not null) return bad;

        // Only live SUGGESTED lines are read, in line order. Earlier lines claim payments first,
        // so a later line suggesting the same payment fails the pool check and is skipped.
        const string rowsSql =
@"SELECT id AS Id, line_no AS LineNo, kind AS Kind, txn_date AS TxnDate, gross AS Gross, fee AS Fee, fee_vat AS FeeVat, net AS Net, expected_fee AS ExpectedFee,
       doc_payment_id AS DocPaymentId, match_status AS MatchStatus, (raw->'suggested')::text AS Suggested,
       card_scheme AS CardScheme, card_type AS CardType, origin AS Origin, auth_code AS Auth, batch_no AS Batch, terminal_id AS Terminal
FROM card_settlement_line WHERE settlement_id = @Id AND is_live AND match_status = 'SUGGESTED' ORDER BY line_no";
        var rows = (await conn.QueryAsync<LineRow>(new CommandDefinition(rowsSql, new { Id = id }, tx, cancellationToken: ct))).AsList();
        int accepted = 0, skipped = 0;
        foreach (var line in rows)
        {
            // The suggestion is a JSON array of payment ids. A null, blank or empty value counts
            // as skipped without touching the database.
            var ids = string.IsNullOrWhiteSpace(line.Suggested)
                ? Array.Empty<Guid>() : System.Text.Json.JsonSerializer.Deserialize<Guid[]>(line.Suggested) ?? Array.Empty<Guid>();
            if (ids.Length == 0) { skipped++; continue; }
            // A savepoint per line lets a failing line be rolled back alone, so lines already
            // accepted stay in the transaction.
            await conn.ExecuteAsync(new CommandDefinition("SAVEPOINT s1", null, tx, cancellationToken: ct));
            // The rule is recorded as R4 for a multi-payment suggestion and SUGGESTED for a single
            // one.
            var conflict = await ApplyMatchAsync(conn, tx, companyId, userId, c!, id, line, ids, ids.Length > 1 ? "R4" : "SUGGESTED", ct);
            if (conflict is not null)
            {
                await conn.ExecuteAsync(new CommandDefinition("ROLLBACK TO SAVEPOINT s1", null, tx, cancellationToken: ct));
                skipped++;
            }
            else accepted++;
        }

        // Totals are recomputed once after the loop, covering every accepted line.
        await RecomputeAsync(conn, tx, id, ct);
        await tx.CommitAsync(ct);
        // The audit records only the accepted and skipped counts, not which lines were affected.
        await audit.WriteAsync("card.settlement.suggestions-accepted", "card_settlement", id, new { accepted, skipped }, ct);
        return Json(await LoadDetailJsonAsync(conn, companyId, id, ct));
    }
}
