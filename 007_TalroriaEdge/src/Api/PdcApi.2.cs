/*
 * Exposes the PDC cheque endpoints: listing with a summary, depositing, clearing, bouncing and
 * bulk clearing, plus a helper that voucher code calls to register a PDC inside its own
 * transaction. Deposit only changes the cheque's status. Clear and bounce go through ActCoreAsync,
 * which locks the cheque row, builds balanced journal lines, saves and submits a JV through
 * PostJournalAsync and the posting engine, and then records the outcome on the locked row.
 * Single-cheque actions turn the outcome into an HTTP result. Bulk clearing runs the same core
 * once per id and collects a per-row result instead.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static class PdcApi
{
    /// <summary>
    /// Web defaults serialize property names in camelCase, so journal lines are stored in the JV's
    /// extra JSON as accountCode, debit, credit, partyId, narration and against.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The modeCode values that mark a voucher as a PDC: PDCIN for RV vouchers and PDCOUT for every
    /// other doc type.
    /// </summary>
    private const string PdcInMode = "PDCIN";
    private const string PdcOutMode = "PDCOUT";
    /// <summary>
    /// GL account codes used directly as AccountCode in the journal lines below; Bank is also the
    /// default code when no bankAccountCode is supplied.
    /// </summary>
    private const string PdcReceivable = "1210";
    private const string PdcPayable = "2110";
    private const string Bank = "1100";
    private const string BankCharges = "6500";

    /// <summary>
    /// Routes are relative to whatever group builder is passed in; the id segments only match
    /// GUIDs.
    /// </summary>
    public static void MapTalroriaPdc(this IEndpointRouteBuilder api)
    {
        api.MapGet("pdc", ListAsync);
        api.MapPost("pdc/{id:guid}/deposit", DepositAsync);
        api.MapPost("pdc/{id:guid}/clear", ClearAsync);
        api.MapPost("pdc/{id:guid}/bounce", BounceAsync);
        api.MapPost("pdc/bulk-clear", BulkClearAsync);
    }

    /// <summary>
    /// Both filters are optional and case-insensitive. The summary is computed from the same
    /// filtered rows, so a status filter of CLEARED yields zero pending totals.
    /// </summary>
    public static async Task<IResult> ListAsync(string? direction, string? status,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Cheques);
        if (gate is not null) return gate;

        // Blank or whitespace input means no filter. Any other value is trimmed and upper-cased
        // before it is checked, so " received " is accepted.
        var dir = string.IsNullOrWhiteSpace(direction) ? null : direction.Trim().ToUpperInvariant();
        if (dir is not (null or "RECEIVED" or "ISSUED")) return ApiErrors.Validation("direction must be RECEIVED or ISSUED.");
        var st = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();
        if (st is not (null or "REGISTERED" or "DEPOSITED" or "CLEARED" or "BOUNCED" or "CANCELLED"))
            return ApiErrors.Validation("status must be REGISTERED, DEPOSITED, CLEARED, BOUNCED or CANCELLED.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // PDCs with no source doc are kept, while those whose source doc is not SUBMITTED or
        // AMENDED are hidden. Open cheques (REGISTERED, DEPOSITED) sort first, then by due date
        // and cheque number.
        const string sql = """
SELECT p.id AS Id, p.direction AS Direction, p.status AS Status,
       party.code AS PartyCode, party.name AS PartyName,
       p.cheque_no AS ChequeNo, p.bank AS Bank,
       p.due_date AS ChequeDate, p.amount AS Amount,
       src.doc_no AS SourceDocNo, clr.doc_no AS ClearanceDocNo,
       p.deposited_at AS DepositedAt, p.cleared_at AS ClearedAt,
       p.bounced_at AS BouncedAt
FROM pdc p
LEFT JOIN party party ON party.id = p.party_id
LEFT JOIN doc src ON src.id = p.doc_id
LEFT JOIN doc clr ON clr.id = p.clearance_doc_id
WHERE p.company_id = @CompanyId AND NOT p.is_deleted
  AND (@Direction IS NULL OR p.direction = @Direction)
  AND (@Status IS NULL OR p.status = @Status)
  AND (src.id IS NULL OR src.status IN ('SUBMITTED','AMENDED'))
ORDER BY
  CASE WHEN p.status IN ('REGISTERED','DEPOSITED') THEN 0 ELSE 1 END,
  p.due_date, p.cheque_no
""";
        var rows = (await conn.QueryAsync<PdcDbRow>(new CommandDefinition(sql,
                new { CompanyId = companyId, Direction = dir, Status = st }, cancellationToken: ct)))
            .AsList();
        // Local server date, used to decide which pending cheques are already due.
        var today = DateTime.Today.Date;
        var list = rows.Select(r => new PdcRowDto(
            r.Id, r.Direction, r.Status, r.PartyCode, r.PartyName, r.ChequeNo, r.Bank,
            r.ChequeDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), r.Amount,
            r.SourceDocNo, r.ClearanceDocNo,
            r.DepositedAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            r.ClearedAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            r.BouncedAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))).ToList();
        // Example: REGISTERED 100 due yesterday, DEPOSITED 50 due tomorrow and CLEARED 30 give
        // pending 150, due 100, cleared 30, bounced 0 and count 3.
        var pending = rows.Where(r => r.Status is "REGISTERED" or "DEPOSITED").ToList();
        var summary = new PdcSummaryDto(
            pending.Sum(r => r.Amount),
            pending.Where(r => r.ChequeDate.Date <= today).Sum(r => r.Amount),
            rows.Where(r => r.Status == "CLEARED").Sum(r => r.Amount),
            rows.Where(r => r.Status == "BOUNCED").Sum(r => r.Amount),
            rows.Count);
        return Results.Ok(new PdcListDto(summary, list));
    }

    /// <summary>
    /// Moves a RECEIVED cheque from REGISTERED to DEPOSITED without posting any journal. A missing
    /// or badly formatted date silently becomes today's date rather than a validation error.
    /// </summary>
    public static async Task<IResult> DepositAsync(Guid id, PdcActionRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Cheques);
        if (gate is not null) return gate;
        if (!TryIsoDate(req.Date, out var actionDate)) actionDate = DateOnly.FromDateTime(DateTime.Today);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim();
        var bankAccountCode = string.IsNullOrWhiteSpace(req.BankAccountCode) ? null : req.BankAccountCode.Trim().ToUpperInvariant();

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The bank account is optional here. When a code is given, it must be an active
        // bank_account row, and the lookup runs inside the transaction.
        Guid? bankAccountId = null;
        if (bankAccountCode is not null)
        {
            const string bankSql = """
SELECT id
FROM bank_account
WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
""";
            bankAccountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(bankSql,
                new { CompanyId = companyId, Code = bankAccountCode }, tx, cancellationToken: ct));
            // Returning here disposes the uncommitted transaction, so nothing is written.
            if (bankAccountId is null)
                return ApiErrors.Validation($"bankAccountCode '{bankAccountCode}' is not active.");
        }

        // Same locking query as ActCoreAsync. Cheques whose source doc is no longer SUBMITTED or
        // AMENDED are reported as not found.
        const string lockSql = """
SELECT p.id AS Id, p.direction AS Direction, p.status AS Status, p.party_id AS PartyId,
       p.cheque_no AS ChequeNo, p.amount AS Amount, p.doc_id AS SourceDocId
FROM pdc p
LEFT JOIN doc d ON d.id = p.doc_id
WHERE p.id = @Id AND p.company_id = @CompanyId AND NOT p.is_deleted
  AND (d.id IS NULL OR d.status IN ('SUBMITTED','AMENDED'))
FOR UPDATE OF p
""";
        var pdc = await conn.QuerySingleOrDefaultAsync<PdcForAction>(new CommandDefinition(lockSql,
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (pdc is null) return ApiErrors.NotFound($"PDC {id} not found.");
        if (pdc.Direction != "RECEIVED") return ApiErrors.Validation("only received PDC can be deposited.");
        if (pdc.Status != "REGISTERED")
            return ApiErrors.Conflict("PDC_STATUS", $"PDC is {pdc.Status}; only REGISTERED PDC can be deposited.");

        // The status guard repeats the REGISTERED check at the SQL level. COALESCE keeps the
        // previous bank account and notes when the request leaves them out.
        const string updateSql = """
UPDATE pdc
SET status = 'DEPOSITED',
    deposited_at = @ActionDate::date,
    bank_account_id = COALESCE(@BankAccountId, bank_account_id),
    notes = COALESCE(@Notes, notes),
    updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND status = 'REGISTERED'
""";
        await conn.ExecuteAsync(new CommandDefinition(updateSql, new
        {
            Id = id,
            CompanyId = companyId,
            ActionDate = actionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            BankAccountId = bankAccountId,
            Notes = notes,
            UserId = userId
        }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);

        return Results.Ok(new PdcDepositResult(id, "DEPOSITED"));
    }

    /// <summary>
    /// Clear and bounce share one path that differs only in the target status and the journal lines
    /// built for it.
    /// </summary>
    public static Task<IResult> ClearAsync(Guid id, PdcActionRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
        => ActAsync(id, req, "CLEARED", ent, db, scope, posting, ct);

    public static Task<IResult> BounceAsync(Guid id, PdcActionRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
        => ActAsync(id, req, "BOUNCED", ent, db, scope, posting, ct);

    /// <summary>
    /// Runs on the caller's connection and transaction, so the insert commits or rolls back with
    /// the voucher. A null return means continue, either because the voucher is not a PDC or
    /// because the row was inserted. A non-null result is a validation error the caller should
    /// return.
    /// </summary>
    internal static async Task<IResult?> RegisterVoucherPdcAsync(NpgsqlConnection conn,
        NpgsqlTransaction tx, Guid companyId, Guid userId, string docType, Guid docId,
        Guid partyId, decimal amount, string? mode, string? modeCode, string? chequeNo,
        string? chequeDate, string? bank, CancellationToken ct)
    {
        var normalizedMode = string.IsNullOrWhiteSpace(modeCode) ? null : modeCode.Trim().ToUpperInvariant();
        // A voucher with no modeCode but mode CHEQUE and a chequeDate is rejected so that it
        // cannot post to bank as a dated cheque.
        if (normalizedMode is null && mode == "CHEQUE" && !string.IsNullOrWhiteSpace(chequeDate))
            return ApiErrors.Validation("PDC vouchers must use modeCode PDCIN or PDCOUT; legacy CHEQUE posts to bank.");
        var modeIsPdc = normalizedMode is PdcInMode or PdcOutMode;
        if (!modeIsPdc) return null;

        // Example: docType RV with modeCode "pdcout" normalizes to PDCOUT, but PDCIN is expected,
        // so the voucher is rejected.
        var expected = docType == "RV" ? PdcInMode : PdcOutMode;
        if (normalizedMode is not null && normalizedMode != expected)
            return ApiErrors.Validation($"{docType} PDC mode must be {expected}.");
        if (string.IsNullOrWhiteSpace(chequeNo))
            return ApiErrors.Validation("chequeNo is required for PDC vouchers.");
        if (!TryIsoDate(chequeDate, out var due))
            return ApiErrors.Validation("chequeDate is required in YYYY-MM-DD format for PDC vouchers.");

        // New PDCs always start as REGISTERED and are linked to the voucher through doc_id.
        const string insertSql = """
INSERT INTO pdc
  (company_id, direction, party_id, cheque_no, bank, due_date, amount,
   status, doc_id, updated_by)
VALUES
  (@CompanyId, @Direction, @PartyId, @ChequeNo, @BankName, @DueDate::date, @Amount,
   'REGISTERED', @DocId, @UserId)
""";
        var direction = docType == "RV" ? "RECEIVED" : "ISSUED";
        await conn.ExecuteAsync(new CommandDefinition(insertSql, new
        {
            CompanyId = companyId,
            Direction = direction,
            PartyId = partyId,
            ChequeNo = chequeNo.Trim(),
            BankName = string.IsNullOrWhiteSpace(bank) ? null : bank.Trim(),
            DueDate = due.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Amount = amount,
            DocId = docId,
            UserId = userId
        }, tx, cancellationToken: ct));

        return null;
    }

    /// <summary>
    /// Resolves the company and user from the request scope, then maps the core outcome to
    /// NotFound, Conflict, Validation or Ok.
    /// </summary>
    private static async Task<IResult> ActAsync(Guid id, PdcActionRequest req, string targetStatus,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Cheques);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var outcome = await ActCoreAsync(id, req, targetStatus, companyId, userId, db, posting, ct);
        return ToResult(outcome, targetStatus);
    }

    /// <summary>
    /// Each id is processed in its own connection and transaction, so earlier cheques stay cleared
    /// even when later ones fail. A TalroriaPostingException becomes a failed row, while any other
    /// exception aborts the rest of the loop. A duplicate id fails the second time with PDC_STATUS,
    /// because the first pass has already committed CLEARED.
    /// </summary>
    public static async Task<IResult> BulkClearAsync(PdcBulkActionRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Cheques);
        if (gate is not null) return gate;
        if (req.Ids is null || req.Ids.Count == 0)
            return ApiErrors.Validation("ids must contain at least one PDC id.");
        if (req.Ids.Count > 200)
            return ApiErrors.Validation("bulk clearance is limited to 200 cheques per request.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The same date, bank account, bank charge and notes are applied to every cheque in the
        // batch.
        var singleReq = new PdcActionRequest(req.Date, req.BankAccountCode, req.BankCharge, req.Notes);
        var rows = new List<PdcBulkActionRowResult>(req.Ids.Count);
        foreach (var id in req.Ids)
        {
            ActOutcome outcome;
            try
            {
                outcome = await ActCoreAsync(id, singleReq, "CLEARED", companyId, userId, db, posting, ct);
            }
            catch (TalroriaPostingException ex)
            {
                outcome = ActOutcome.Fail("POSTING_REFUSED", ex.Message);
            }
            rows.Add(new PdcBulkActionRowResult(id, outcome.Ok, outcome.DocNo, outcome.ErrorCode, outcome.ErrorMessage));
        }
        return Results.Ok(new PdcBulkActionResult(rows.Count(r => r.Ok), rows.Count(r => !r.Ok), rows));
    }

    /// <summary>
    /// NOT_FOUND and PDC_STATUS map to their own responses. Every other code, including VALIDATION,
    /// maps to a validation error.
    /// </summary>
    private static IResult ToResult(ActOutcome outcome, string targetStatus)
    {
        if (!outcome.Ok)
            return outcome.ErrorCode switch
            {
                "NOT_FOUND" => ApiErrors.NotFound(outcome.ErrorMessage!),
                "PDC_STATUS" => ApiErrors.Conflict("PDC_STATUS", outcome.ErrorMessage!),
                _ => ApiErrors.Validation(outcome.ErrorMessage!)
            };
        return Results.Ok(new PdcActionResult(outcome.DocId!.Value, outcome.DocNo!, targetStatus));
    }

    /// <summary>
    /// Success carries the submitted JV's id and number. Fail carries an error code and message.
    /// The Ok flag tells which pair is set.
    /// </summary>
    private sealed record ActOutcome(bool Ok, Guid? DocId, string? DocNo, string? ErrorCode, string? ErrorMessage)
    {
        public static ActOutcome Fail(string code, string message)
            => new(false, null, null, code, message);

        public static ActOutcome Success(Guid docId, string docNo)
            => new(true, docId, docNo, null, null);
    }

    /// <summary>
    /// Order of steps: validate the charge, lock the cheque, check its state, resolve the bank
    /// target, build the lines, submit a JV on separate connections, then update the still-locked
    /// row and commit.
    /// </summary>
    private static async Task<ActOutcome> ActCoreAsync(Guid id, PdcActionRequest req, string targetStatus,
        Guid companyId, Guid userId, NpgsqlDataSource db, IPostingEngine posting, CancellationToken ct)
    {
        if (!TryIsoDate(req.Date, out var actionDate)) actionDate = DateOnly.FromDateTime(DateTime.Today);
        // The charge is rounded to two decimals first, so every later comparison and line uses the
        // rounded value; a missing charge counts as zero.
        var charge = MoneyMath.Round2(req.BankCharge ?? 0m);
        if (charge < 0)
            return ActOutcome.Fail("VALIDATION", "bankCharge cannot be negative.");

        PdcForAction? pdc;
        // The cheque row stays locked in this transaction until the status update commits, so
        // concurrent clear or bounce requests for the same cheque are serialized.
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        {
            const string lockSql = """
SELECT p.id AS Id, p.direction AS Direction, p.status AS Status, p.party_id AS PartyId,
       p.cheque_no AS ChequeNo, p.amount AS Amount, p.doc_id AS SourceDocId
FROM pdc p
LEFT JOIN doc d ON d.id = p.doc_id
WHERE p.id = @Id AND p.company_id = @CompanyId AND NOT p.is_deleted
  AND (d.id IS NULL OR d.status IN ('SUBMITTED','AMENDED'))
FOR UPDATE OF p
""";
            pdc = await conn.QuerySingleOrDefaultAsync<PdcForAction>(new CommandDefinition(lockSql,
                new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        }
        if (pdc is null) return ActOutcome.Fail("NOT_FOUND", $"PDC {id} not found.");
        // Both REGISTERED and DEPOSITED cheques can be cleared or bounced, so clearing does not
        // require an earlier deposit.
        if (pdc.Status is "CLEARED" or "BOUNCED" or "CANCELLED")
            return ActOutcome.Fail("PDC_STATUS", $"PDC is already {pdc.Status}.");
        // Issued cheques may carry a charge larger than their amount. Example: received amount 100
        // with charge 100.004 rounds to 100.00, passes this check and produces no bank line.
        if (charge > pdc.Amount && pdc.Direction == "RECEIVED")
            return ActOutcome.Fail("VALIDATION", "bankCharge cannot exceed cheque amount for received PDC clearance.");

        BankPostingTarget? bankTarget = null;
        // A bounce with no charge never touches a bank account, so the lookup is skipped. The
        // lookup uses its own connection outside the locking transaction.
        if (targetStatus == "CLEARED" || charge > 0)
        {
            await using var bankConn = await db.OpenConnectionAsync(ct);
            var (resolved, error) = await ResolveBankPostingTargetAsync(bankConn, companyId, req.BankAccountCode, ct);
            if (error is not null) return ActOutcome.Fail("VALIDATION", error);
            bankTarget = resolved;
        }
        // When no target was resolved, only a zero-charge bounce reaches this line, and
        // BounceLines does not use bankCode in that case.
        var bankCode = bankTarget?.GlCode ?? Bank;
        var lines = targetStatus == "CLEARED"
            ? ClearLines(pdc, charge, bankCode)
            : BounceLines(pdc, charge, bankCode, await BouncedBillsAsync(db, pdc, companyId, ct));
        var docNotes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim();
        var narration = $"{targetStatus} PDC {pdc.ChequeNo}";
        // The JV is saved and submitted before the status update below, while this transaction
        // still holds the cheque row lock.
        var submitted = await PostJournalAsync(db, posting, companyId, userId, actionDate, lines, narration, docNotes, ct);

        // clearance_doc_id records the submitted JV for both clearing and bouncing. The status
        // guard makes a row that became final in the meantime affect zero rows.
        const string updateSql = """
UPDATE pdc
SET status = @Status,
    cleared_at = CASE WHEN @Status = 'CLEARED' THEN @ActionDate::date ELSE cleared_at END,
    bounced_at = CASE WHEN @Status = 'BOUNCED' THEN @ActionDate::date ELSE bounced_at END,
    clearance_doc_id = @DocId,
    bank_account_id = COALESCE(@BankAccountId, bank_account_id),
    notes = COALESCE(@Notes, notes),
    updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId
  AND status NOT IN ('CLEARED','BOUNCED','CANCELLED')
""";
        {
            var affected = await conn.ExecuteAsync(new CommandDefinition(updateSql, new
            {
                Id = id,
                CompanyId = companyId,
                Status = targetStatus,
                ActionDate = actionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DocId = submitted.DocId,
                BankAccountId = bankTarget?.BankAccountId,
                Notes = docNotes,
                UserId = userId
            }, tx, cancellationToken: ct));
            // Returning without committing rolls back the status update when the transaction is
            // disposed.
            if (affected == 0)
                return ActOutcome.Fail("PDC_STATUS", "PDC status changed before this action completed.");
            await tx.CommitAsync(ct);
        }

        return ActOutcome.Success(submitted.DocId, submitted.DocNo);
    }

    /// <summary>
    /// Received example with amount 1000 and charge 15: Dr bank 985, Dr BankCharges 15, Cr
    /// PdcReceivable 1000. A net of zero drops the bank line. Issued example: Dr PdcPayable 1000,
    /// Dr BankCharges 15, Cr bank 1015.
    /// </summary>
    private static List<object> ClearLines(PdcForAction pdc, decimal charge, string bankCode)
    {
        if (pdc.Direction == "RECEIVED")
        {
            var net = pdc.Amount - charge;
            var list = new List<object>();
            if (net > 0) list.Add(Line(bankCode, net, 0, null, "PDC deposited to bank"));
            if (charge > 0) list.Add(Line(BankCharges, charge, 0, null, "Bank charge on PDC clearance"));
            list.Add(Line(PdcReceivable, 0, pdc.Amount, null, "PDC receivable cleared"));
            return list;
        }

        var lines = new List<object>
        {
            Line(PdcPayable, pdc.Amount, 0, null, "PDC payable cleared"),
            charge > 0 ? Line(BankCharges, charge, 0, null, "Bank charge on PDC clearance") : null!,
            Line(bankCode, 0, pdc.Amount + charge, null, "PDC paid from bank")
        };
        // Removes the null placeholder left when there is no charge.
        return lines.Where(x => x is not null).ToList();
    }

    /// <summary>
    /// Lists the bills that the source voucher's GL lines settled on Receivable accounts (received)
    /// or Payable accounts (issued), so a bounce can point the restored balance back at them.
    /// Returns an empty list when the cheque has no source doc or no party. The query runs on its
    /// own connection, outside any transaction.
    /// </summary>
    private static async Task<List<object>> BouncedBillsAsync(NpgsqlDataSource db, PdcForAction pdc,
        Guid companyId, CancellationToken ct)
    {
        var picks = new List<object>();
        if (pdc.SourceDocId is not { } source || pdc.PartyId is null) return picks;
        var receipt = pdc.Direction == "RECEIVED";
        await using var conn = await db.OpenConnectionAsync(ct);
        const string sql = """
SELECT g.against_doc_id AS BillId,
       SUM({onlyAmount}) AS Settled,
       COALESCE((SELECT SUM({knockAmount}) FROM gl_entry k
                 WHERE k.against_doc_id = g.against_doc_id AND k.account_id = g.account_id AND NOT k.is_deleted), 0) AS Knocked
FROM gl_entry g
JOIN account a ON a.id = g.account_id
JOIN doc b ON b.id = g.against_doc_id AND b.status IN ('SUBMITTED','AMENDED') AND NOT b.is_deleted
WHERE g.doc_id = @Source AND g.company_id = @CompanyId AND g.against_doc_id IS NOT NULL AND NOT g.is_deleted
  AND a.account_type = @AccountType
GROUP BY g.against_doc_id, g.account_id, b.doc_date, b.doc_no
ORDER BY b.doc_date, b.doc_no
""";
        // The placeholders switch the sign so that settlement is positive: credit minus debit for
        // receipts, debit minus credit for payments.
        var sqlWithMovement = sql
            .Replace("{onlyAmount}", receipt ? "g.credit - g.debit" : "g.debit - g.credit")
            .Replace("{knockAmount}", receipt ? "k.credit - k.debit" : "k.debit - k.credit");
        var rows = await conn.QueryAsync<(Guid BillId, decimal Settled, decimal Knocked)>(new CommandDefinition(
            sqlWithMovement,
            new
            {
                Source = source,
                CompanyId = companyId,
                AccountType = receipt ? "Receivable" : "Payable"
            }, cancellationToken: ct));
        // Bills are filled in doc date order up to the cheque amount, each capped by the smaller
        // of Settled and Knocked. Example: amount 500, bill A 300/300, bill B 400/250 gives A 300
        // and then B min(200, 250) = 200.
        var remaining = pdc.Amount;
        foreach (var r in rows)
        {
            if (remaining <= 0) break;
            var available = Math.Min(r.Settled, r.Knocked);
            var amount = MoneyMath.Round2(Math.Min(remaining, available));
            if (amount <= 0) continue;
            picks.Add(new { AgainstDocId = r.BillId, Amount = amount });
            remaining -= amount;
        }
        return picks;
    }

    /// <summary>
    /// Received example: Dr 1200 for the full amount with the party and bill list, Cr
    /// PdcReceivable. Issued example: Dr PdcPayable, Cr 2100 with the party and bill list. Against
    /// stays null when no bills were found.
    /// </summary>
    private static List<object> BounceLines(PdcForAction pdc, decimal charge, string bankCode, List<object> bills)
    {
        var partyIdString = pdc.PartyId?.ToString();
        var billList = bills.Count > 0 ? bills : null;
        var lines = pdc.Direction == "RECEIVED"
            ? new List<object>
            {
                new { AccountCode = "1200", Debit = pdc.Amount, Credit = 0m, PartyId = partyIdString, Narration = "PDC bounced - restore receivable", Against = billList },
                Line(PdcReceivable, 0, pdc.Amount, null, "PDC receivable bounced")
            }
            : new List<object>
            {
                Line(PdcPayable, pdc.Amount, 0, null, "PDC payable bounced"),
                new { AccountCode = "2100", Debit = 0m, Credit = pdc.Amount, PartyId = partyIdString, Narration = "PDC bounced - restore payable", Against = billList }
            };
        // The charge is added as its own balanced pair, Dr BankCharges and Cr bank, in both
        // directions.
        if (charge > 0)
        {
            lines.Add(Line(BankCharges, charge, 0, null, "Bank charge on PDC bounce"));
            lines.Add(Line(bankCode, 0, charge, null, "Bank charge paid"));
        }
        return lines;
    }

    /// <summary>
    /// A blank input falls back to the Bank constant. The code is first matched against an active
    /// bank_account with an active, non-group GL account, which gives both ids. Otherwise it is
    /// taken as a GL account code with no bank account id. If neither match, an error message is
    /// returned instead of a target.
    /// </summary>
    private static async Task<(BankPostingTarget? Target, string? Error)> ResolveBankPostingTargetAsync(
        NpgsqlConnection conn, Guid companyId, string? input, CancellationToken ct)
    {
        var code = string.IsNullOrWhiteSpace(input) ? Bank : input.Trim().ToUpperInvariant();
        const string bankSql = """
SELECT b.id AS BankAccountId, a.code AS GlCode
FROM bank_account b
JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id
WHERE b.company_id = @CompanyId AND b.code = @Code
  AND b.is_active AND NOT b.is_deleted
  AND a.is_active AND NOT a.is_deleted AND NOT a.is_group
""";
        var bank = await conn.QuerySingleOrDefaultAsync<BankPostingTarget>(new CommandDefinition(bankSql,
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        if (bank is not null) return (bank, null);

        const string glSql = """
SELECT code
FROM account
WHERE company_id = @CompanyId AND code = @Code
  AND is_active AND NOT is_deleted AND NOT is_group
""";
        var gl = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(glSql,
            new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        return gl is not null
            ? (new BankPostingTarget { GlCode = gl }, null)
            : (null, $"bankAccountCode '{code}' must be an active bank account linked to a GL account or an active posting GL account.");
    }

    /// <summary>
    /// Party lines are built inline elsewhere because they also need an Against list.
    /// </summary>
    private static object Line(string accountCode, decimal debit, decimal credit, string? partyId, string narration)
        => new { AccountCode = accountCode, Debit = debit, Credit = credit, PartyId = partyId, Narration = narration };

    /// <summary>
    /// Stores the lines as JSON in a DRAFT JV and commits it on its own connection, then asks the
    /// posting engine to submit that document and returns its id and number.
    /// </summary>
    private static async Task<SubmitResult> PostJournalAsync(NpgsqlDataSource db, IPostingEngine posting,
        Guid companyId, Guid userId, DateOnly date, List<object> lines, string narration, string? notes,
        CancellationToken ct)
    {
        var extra = JsonSerializer.Serialize(new { lines }, WebJson);
        Guid docId;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            await using var tx = await conn.BeginTransactionAsync(ct);
            // Uses the first active branch by code; the result can be null if the company has
            // none.
            const string branchSql = "SELECT id FROM branch\nWHERE company_id = @CompanyId AND is_active AND NOT is_deleted\nORDER BY code LIMIT 1";
            var branchId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                branchSql, new { CompanyId = companyId }, tx, cancellationToken: ct));
            const string currencySql = "SELECT base_currency FROM company WHERE id = @CompanyId";
            var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                currencySql, new { CompanyId = companyId }, tx, cancellationToken: ct));
            // Falls back to AED when the company's base currency is blank or is not three
            // characters long.
            var currency = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
            if (currency.Length != 3) currency = "AED";
            const string insertSql = """
INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status,
   currency, fx_rate, extra, notes, updated_by)
VALUES
  (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT',
   @Currency, 1, @Extra::jsonb, @Notes, @UserId)
RETURNING id
""";
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(insertSql, new
            {
                CompanyId = companyId,
                BranchId = branchId,
                DocNo = $"DRAFT-{Guid.NewGuid():N}",
                DocDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Currency = currency,
                Extra = extra,
                Notes = string.IsNullOrWhiteSpace(notes) ? narration : $"{narration} - {notes}",
                UserId = userId
            }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
        }

        return await posting.SubmitAsync(docId, userId, ct);
    }

    /// <summary>
    /// Only exact yyyy-MM-dd strings parse. Callers either fall back to today or reject the
    /// request, depending on the endpoint.
    /// </summary>
    private static bool TryIsoDate(string? value, out DateOnly date)
        => DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Dapper fills this by the column aliases in ListAsync's query; ChequeDate comes from
    /// due_date.
    /// </summary>
    private sealed class PdcDbRow
    {
        public Guid Id { get; set; }
        public string Direction { get; set; } = "";
        public string Status { get; set; } = "";
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string ChequeNo { get; set; } = "";
        public string? Bank { get; set; }
        public DateTime ChequeDate { get; set; }
        public decimal Amount { get; set; }
        public string? SourceDocNo { get; set; }
        public string? ClearanceDocNo { get; set; }
        public DateTime? DepositedAt { get; set; }
        public DateTime? ClearedAt { get; set; }
        public DateTime? BouncedAt { get; set; }
    }

    /// <summary>
    /// Snapshot of the locked cheque row that drives the state checks and the journal lines.
    /// </summary>
    private sealed class PdcForAction
    {
        public Guid Id { get; set; }
        public string Direction { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string ChequeNo { get; set; } = "";
        public decimal Amount { get; set; }
        public Guid? SourceDocId { get; set; }
    }

    /// <summary>
    /// BankAccountId is null when the code was resolved as a plain GL account, so the update's
    /// COALESCE keeps the cheque's existing bank account.
    /// </summary>
    private sealed class BankPostingTarget
    {
        public Guid? BankAccountId { get; set; }
        public string GlCode { get; set; } = "";
    }
}
