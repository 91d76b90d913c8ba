/*
 * Imports one bank statement for one bank account and matches its lines to posted card
 * settlements. After the entitlement, branch and settings checks, it resolves the account and its
 * GL code, parses the file, and loads the posted settlements booked to that GL code that no
 * matched bank line already claims. BankStatement.Match pairs statement lines with those
 * candidates. Then, in one transaction, it stores the import header and each line, ticking
 * automatic matches in the bank reconciliation. After commit it writes an audit entry and reloads
 * the stored import as JSON.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class CardSettlementsApi
{
    /// <summary>POST card-bank/imports (named by the route map): reads a bank statement (CSV or MT940, Domain.BankStatement)
    /// for one bank account, stores it with its lines, and matches the credits to the posted card settlements deposited to
    /// that account (BankStatement.Match within the settings' date window). An automatic match is ticked off in the bank
    /// reconciliation at once; the other answers stay suggestions for the operator. Answers the import as GET imports/{id}.</summary>
    public static async Task<IResult> ImportBankStatementAsync(ImportBankRequest req, IEntitlements ent, IConfiguration cfg, NpgsqlDataSource db,
        RequestScope scope, IAuditWriter audit, CancellationToken ct)
    {
        if (Gate(ent) is { } gate) return gate;
        if (SystemJournal.BranchEdgeGuard(cfg) is { } edge) return edge;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Settings are read before the request body is checked, so a disabled feature answers
        // NotEnabled even to an empty request.
        var (settings, _) = await LoadSettingsAsync(conn, companyId, ct);
        if (!settings.Enabled) return NotEnabled();
        if (string.IsNullOrWhiteSpace(req?.BankAccountCode)) return ApiErrors.Validation("Pick the bank account the statement belongs to.");
        // The code is trimmed and compared case-insensitively. The LEFT JOIN keeps an account with
        // no GL link, giving a null GlCode, which the candidate query's IS NOT DISTINCT FROM then
        // pairs with settlements whose bank_gl_code is also null.
        var account = await conn.QuerySingleOrDefaultAsync<(Guid Id, string? GlCode)?>(new CommandDefinition(
            "SELECT b.id, a.code FROM bank_account b LEFT JOIN account a ON a.id = b.gl_account_id WHERE b.company_id = @C AND upper(b.code) = upper(@Code) AND NOT b.is_deleted",
            new { C = companyId, Code = req.BankAccountCode.Trim() }, cancellationToken: ct));
        if (account is null) return ApiErrors.Validation($"Bank account {req.BankAccountCode} not found.");
        var (file, errors) = BankStatement.Parse(req.Content ?? "");
        // && binds tighter than ||, so parse errors stop the import only when no line was read. A
        // file with lines and warnings goes ahead, and its warnings end up in the audit entry.
        if (file is null || errors.Count > 0 && file.Lines.Count == 0)
            return ApiErrors.Validation(string.Join(" ", errors.DefaultIfEmpty("The statement has no lines.")));

        // Only lines matched automatically or by hand exclude a settlement; one that is merely
        // suggested elsewhere stays a candidate. The candidate date is the value date, falling
        // back to the statement date.
        var candidates = (await conn.QueryAsync<(Guid Id, string No, DateTime Date, decimal Net, string? Ref)>(new CommandDefinition("""
            SELECT cs.id, cs.settlement_no, COALESCE(cs.value_date, cs.statement_date), cs.net_amount, cs.statement_ref
            FROM card_settlement cs
            WHERE cs.company_id = @C AND NOT cs.is_deleted AND cs.status = 'POSTED' AND cs.bank_gl_code IS NOT DISTINCT FROM @Gl
              AND NOT EXISTS (SELECT 1 FROM bank_statement_line bl WHERE bl.company_id = cs.company_id AND NOT bl.is_deleted
                              AND bl.match_status IN ('MATCHED_AUTO','MATCHED_MANUAL') AND cs.id = ANY(bl.matched_settlement_ids))
            """, new { C = companyId, Gl = account.Value.GlCode }, cancellationToken: ct)))
            .Select(x => new BankSettlementCandidate(x.Id, x.No, DateOnly.FromDateTime(x.Date), x.Net, x.Ref)).ToList();
        // Answers are keyed by statement line number for the lookup in the loop below.
        var matches = BankStatement.Match(file.Lines, candidates, settings.Tolerance.DateWindowDays).ToDictionary(m => m.LineNo);

        // Reads and matching happen before the transaction opens, so only the writes from here on
        // commit or roll back together.
        await using var tx = await conn.BeginTransactionAsync(ct);
        var importId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO bank_statement_import (company_id, bank_account_id, format, file_name, statement_ref, currency, from_date, to_date,
                                               opening_balance, closing_balance, line_count, status, notes, updated_by)
            VALUES (@C, @B, @Format, @FileName, @Ref, @Currency, @From, @To, @Opening, @Closing, @Lines, 'IMPORTED', @Notes, @U) RETURNING id
            """, new
        {
            C = companyId, B = account.Value.Id, file.Format, FileName = req.FileName, Ref = file.StatementRef, file.Currency,
            From = file.From, To = file.To, file.Opening, file.Closing, Lines = file.Lines.Count, Notes = req.Notes, U = userId,
        }, tx, cancellationToken: ct));
        int auto = 0, suggested = 0;
        foreach (var l in file.Lines)
        {
            // A line with no answer from Match is stored as UNMATCHED.
            var m = matches.GetValueOrDefault(l.LineNo);
            var status = m?.Status ?? "UNMATCHED";
            Guid[]? recon = null;
            if (status == "MATCHED_AUTO")
            {
                // The tick day falls back from value date to booking date, then the statement's
                // end date, then today.
                var day = l.ValueDate ?? l.BookingDate ?? file.To ?? DateOnly.FromDateTime(DateTime.Today);
                // A tick in a closed reconciliation period is not made; the match stays a suggestion.
                if (await ReconLockedAsync(conn, companyId, null, day, ct) is null)
                    recon = (await TickAsync(conn, tx, companyId, userId, account.Value.Id, day, file.StatementRef, req.Notes, m!.SettlementIds, ct)).ToArray();
                else status = "SUGGESTED";
            }
            // Counting comes after a possible downgrade, so a line that hit a locked period counts
            // as suggested, not automatic.
            if (status == "MATCHED_AUTO") auto++;
            else if (status == "SUGGESTED") suggested++;
            // The ids go into suggested_settlement_ids or matched_settlement_ids depending on the
            // final status, never both. A downgraded line keeps its ids as suggestions. The m! is
            // sound because both statuses can only come from a match answer.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO bank_statement_line (company_id, import_id, line_no, value_date, booking_date, amount, reference, description, balance,
                                                 match_status, match_rule, suggested_settlement_ids, matched_settlement_ids, recon_entry_ids, updated_by)
                VALUES (@C, @I, @No, @ValueDate, @BookingDate, @Amount, @Reference, @Description, @Balance, @Status, @Rule, @Suggested, @Matched, @Recon, @U)
                """, new
            {
                C = companyId, I = importId, No = l.LineNo, l.ValueDate, l.BookingDate, l.Amount, l.Reference, l.Description, l.Balance,
                Status = status, Rule = m?.Rule,
                Suggested = status == "SUGGESTED" ? m!.SettlementIds.ToArray() : null,
                Matched = status == "MATCHED_AUTO" ? m!.SettlementIds.ToArray() : null, Recon = recon, U = userId,
            }, tx, cancellationToken: ct));
        }
        await tx.CommitAsync(ct);
        // The audit is written after commit, so a rolled-back import is never audited.
        await audit.WriteAsync("card.bank.imported", "bank_statement_import", importId,
            new { lines = file.Lines.Count, matched = auto, suggested, warnings = errors }, ct);
        // The import is reloaded on the same connection after commit, outside the finished
        // transaction.
        return Json(await BankImportJsonAsync(conn, companyId, importId, ct));
    }
}
