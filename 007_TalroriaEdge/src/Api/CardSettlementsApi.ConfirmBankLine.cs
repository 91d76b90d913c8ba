/*
 * Matches one bank statement credit line to one or more posted card settlements and records that
 * match. ConfirmBankLineAsync checks access, locks the line, picks the settlement ids, and
 * validates them against the line. Only once every check passes does it tick reconciliation
 * entries and mark the line matched inside one transaction. It then writes an audit entry and
 * returns the refreshed statement import.
 */
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    public static async Task<IResult> ConfirmBankLineAsync(Guid lineId, ConfirmBankLineRequest? req,
        IEntitlements ent, IConfiguration cfg, NpgsqlDataSource db, RequestScope scope, Security.IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } deny) return deny;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } eg) return eg;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The lock is keyed on "cardbank" plus the line id, so two confirmations of the same line
        // cannot both run the checks below; a null lock means another holder and is answered at
        // once with a conflict.
        await using var locked = await ActionLock.TryAcquireAsync(db, "cardbank", lineId, ct);
        if (locked == null) return ApiErrors.Conflict("CARD_SETTLEMENT_BUSY", "This statement line is being changed by someone else right now.");
        await using var conn = await db.OpenConnectionAsync(ct);
        var line = await conn.QuerySingleOrDefaultAsync<BankLineRow>(new CommandDefinition(BankLineSelect, new { Id = lineId, C = companyId }, cancellationToken: ct));
        if (line == null) return ApiErrors.NotFound("Statement line not found.");
        if (line.MatchStatus is "MATCHED_AUTO" or "MATCHED_MANUAL") return ApiErrors.Conflict("LINE_STATE", "This line is already matched. Unmatch it first.");
        // Zero and negative amounts are rejected, since only money coming in can pay out a card
        // settlement.
        if (line.Amount <= 0) return ApiErrors.Conflict("LINE_STATE", "Only a credit (money in) can be matched to a card settlement.");

        // A non-empty request list wins; an empty or missing list falls back to the line's
        // suggestions, and null suggestions become an empty array that the next check rejects.
        var chosen = (req?.SettlementIds != null && req.SettlementIds.Count > 0 ? req.SettlementIds.ToArray() : line.Suggested) ?? Array.Empty<Guid>();
        if (chosen.Length == 0) return ApiErrors.Validation("Choose the settlement(s) this credit belongs to.");

        var found = (await conn.QueryAsync<(Guid Id, decimal Net, string Status, string? BankGl)>(new CommandDefinition(
            "SELECT id, net_amount, status, bank_gl_code FROM card_settlement WHERE id = ANY(@Ids) AND company_id = @C AND NOT is_deleted",
            new { Ids = chosen, C = companyId }, cancellationToken: ct))).ToList();
        // The count comparison catches ids that are unknown, deleted or owned by another company;
        // a duplicated id also fails, because the query returns each row once.
        if (found.Count != chosen.Length || found.Any(f => f.Status != "POSTED"))
            return ApiErrors.Validation("Every chosen settlement must be a posted card settlement.");

        // The && operator is PostgreSQL array overlap, so sharing even one settlement with another
        // matched line counts as taken.
        var taken = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            @"SELECT EXISTS (SELECT 1 FROM bank_statement_line bl WHERE bl.company_id = @C AND NOT bl.is_deleted AND bl.id <> @Line
               AND bl.match_status IN ('MATCHED_AUTO','MATCHED_MANUAL') AND bl.matched_settlement_ids && @Ids)",
            new { C = companyId, Line = lineId, Ids = chosen }, cancellationToken: ct));
        if (taken) return ApiErrors.Conflict("ALREADY_MATCHED", "A chosen settlement is already matched to another statement line.");

        var statementGl = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT a.code FROM bank_account b JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id WHERE b.id = @B",
            new { B = line.BankAccountId }, cancellationToken: ct));
        if (found.Any(f => f.BankGl != statementGl)) return ApiErrors.Validation("A chosen settlement was deposited to a different bank account than this statement belongs to.");

        // The date falls back from value date to booking date, then to the statement end date,
        // then to today; the same chain feeds the tick below.
        var reconLocked = await ReconLockedAsync(conn, companyId, null, DateOnly.FromDateTime(line.ValueDate ?? line.BookingDate ?? line.ToDate ?? DateTime.Today), ct);
        if (reconLocked != null) return reconLocked;
        // Exact decimal equality: settlements of 60.00 and 40.00 fit a 100.00 credit, while a
        // 99.99 credit is refused.
        if (found.Sum(f => f.Net) != line.Amount)
            return ApiErrors.Validation($"The chosen settlements add up to {found.Sum(f => f.Net):0.00}, the bank credit is {line.Amount:0.00}.");

        await using var tx = await conn.BeginTransactionAsync(ct);
        var reconIds = await TickAsync(conn, tx, companyId, userId, line.BankAccountId,
            DateOnly.FromDateTime(line.ValueDate ?? line.BookingDate ?? line.ToDate ?? DateTime.Today),
            line.StatementRef ?? line.FileName, "Bank statement import", chosen, ct);
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE bank_statement_line SET match_status = 'MATCHED_MANUAL', matched_settlement_ids = @Ids, recon_entry_ids = @Recon, updated_by = @U WHERE id = @Id",
            new { Id = lineId, Ids = chosen, Recon = reconIds.ToArray(), U = userId }, tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        // The audit is written after commit, so a rolled-back match leaves no audit entry; legs is
        // the number of reconciliation ids returned.
        await audit.WriteAsync("card.bank.matched", "bank_statement_line", lineId, new { settlements = chosen, legs = reconIds.Count }, ct);
        return Json(await BankImportJsonAsync(conn, companyId, line.ImportId, ct));
    }
}
