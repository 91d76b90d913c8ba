/*
 * Serves the postdated-cheque board: a filtered list with summary totals, a status-only deposit
 * step, and clear and bounce actions that build balanced journal lines and post them as a draft JV
 * through IPostingEngine before moving the cheque row to its final status. Cheque rows are
 * inserted by RegisterVoucherPdcAsync inside a voucher's own transaction, and Deposit, Clear and
 * Bounce later act on those rows. Clear and bounce share ActCoreAsync, which takes an ActionLock
 * for the cheque and reads the row. It then resolves the bank, PDC and settlement accounts on
 * separate connections, posts the journal, and updates the row only if it is still open. Bulk
 * clearance repeats that core once per id and records an outcome for each, so a cheque that fails
 * its checks does not stop the rest.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// PDC (postdated cheque) board.
///
/// Cheques are registered in the <c>pdc</c> table when a receipt/payment voucher uses the
/// PDCIN / PDCOUT payment mode; this API adds the lifecycle. Deposit only changes the
/// status; Clear and Bounce post a journal through the shared posting engine:
/// <list type="bullet">
/// <item>Clear (received): Dr bank (cheque less charge) + Dr bank charges, Cr PDC account.</item>
/// <item>Clear (issued): Dr PDC account + Dr bank charges, Cr bank (cheque plus charge).</item>
/// <item>Bounce: the source voucher's settlement is reversed and the receivable/payable restored.</item>
/// </list>
/// </summary>
public static class PdcApi
{
    // Payment-mode codes and fallback GL account codes.
    private const string PdcInMode = "PDCIN";
    private const string PdcOutMode = "PDCOUT";
    private const string PdcReceivable = "1210";
    private const string PdcPayable = "2110";
    /// <summary>
    /// Also the default code tried, first as a bank-account code and then as a GL code, when a
    /// clearance or a charged bounce omits bankAccountCode.
    /// </summary>
    private const string Bank = "1100";
    /// <summary>
    /// Bank charges always post to this fixed code; unlike the PDC, control and advance accounts it
    /// is not looked up per company.
    /// </summary>
    private const string BankCharges = "6500";
    /// <summary>
    /// Carries one cheque action's result from ActCoreAsync to its callers; DocId and DocNo are set
    /// only on success, and ToResult relies on that when it dereferences them.
    /// </summary>
    internal sealed record ActOutcome(bool Ok, Guid? DocId, string? DocNo, string? ErrorCode, string? ErrorMessage)
    {
        public static ActOutcome Success(Guid docId, string docNo) =>
            new(true, docId, docNo, null, null);

        public static ActOutcome Fail(string code, string message) =>
            new(false, null, null, code, message);
    }
    /// <summary>
    /// The list route goes through a lambda because ListAsync is overloaded, so the method group
    /// alone has no single delegate type for MapGet to bind.
    /// </summary>
    public static void MapTalroriaPdc(this IEndpointRouteBuilder api)
    {
        api.MapGet("pdc", (string? direction, string? status, string? entryFrom, string? entryTo, string? chequeFrom, string? chequeTo, string? party,
            IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct) =>
            ListAsync(direction, status, entryFrom, entryTo, chequeFrom, chequeTo, party, ent, db, scope, ct));

        api.MapPost("pdc/{id:guid}/deposit", DepositAsync);
        api.MapPost("pdc/{id:guid}/clear", ClearAsync);
        api.MapPost("pdc/{id:guid}/bounce", BounceAsync);
        // The bulk route has no id segment; the cheque ids arrive in the request body.
        api.MapPost("pdc/bulk-clear", BulkClearAsync);
        api.MapPost("pdc/bulk-mark", PdcBoardApi.BulkMarkAsync);
        api.MapPost("pdc/{id:guid}/undo", PdcBoardApi.UndoAsync);
        api.MapGet("pdc/{id:guid}/slip", PdcBoardApi.SlipAsync);
    }

    // GET pdc — the board list: summary cards plus every registered cheque.
    public static Task<IResult> ListAsync(string? direction, string? status, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
        => ListAsync(direction, status, null, null, null, null, null, ent, db, scope, ct);

    /// <summary>
    /// Every filter is validated before a connection is opened, so a bad direction, status or date
    /// returns a validation error without touching the database. Blank filters stay null, and each
    /// matching SQL predicate then passes through its IS NULL test.
    /// </summary>
    public static async Task<IResult> ListAsync(string? direction, string? status,
        string? entryFrom, string? entryTo, string? chequeFrom, string? chequeTo, string? party,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } g) return g;

        // Direction and status are trimmed and upper-cased, so "received " matches RECEIVED.
        var dir = string.IsNullOrWhiteSpace(direction) ? null : direction.Trim().ToUpperInvariant();
        if (dir is not null and not ("RECEIVED" or "ISSUED"))
            return ApiErrors.Validation("direction must be RECEIVED or ISSUED.");
        var st = string.IsNullOrWhiteSpace(status) ? null : status.Trim().ToUpperInvariant();
        if (st is not null and not ("REGISTERED" or "DEPOSITED" or "CLEARED" or "BOUNCED" or "CANCELLED"))
            return ApiErrors.Validation("status must be REGISTERED, DEPOSITED, CLEARED, BOUNCED or CANCELLED.");
        // Each date is optional but, when given, must be exact YYYY-MM-DD; one bad date rejects
        // the whole request.
        if (!TryOptionalDate(entryFrom, out var entryFromDate)
            || !TryOptionalDate(entryTo, out var entryToDate)
            || !TryOptionalDate(chequeFrom, out var chequeFromDate)
            || !TryOptionalDate(chequeTo, out var chequeToDate))
            return ApiErrors.Validation("date filters must be YYYY-MM-DD.");
        // The party term matches the party code case-insensitively through ILIKE, or any part of
        // the party name.
        var partyTerm = string.IsNullOrWhiteSpace(party) ? null : party.Trim();

        var companyId = await scope.CompanyIdAsync(ct);
        // One connection serves both the branch lookup and the board query. The query hides
        // cheques whose source voucher exists but is not SUBMITTED or AMENDED. Once a branch or
        // entry-date filter is set, a cheque with no source document drops out because its src
        // columns are null. Dates go to SQL as strings and are cast with ::date. Open cheques sort
        // first, then by due date and cheque number.
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null branch list means no branch restriction; an error result from the lookup is
        // returned as is.
        var (branchCodes, ferr) = await ReportsApi.EffectiveBranchCodesAsync(conn, companyId, scope, null, ct);
        if (ferr is not null) return ferr;
        // Party comes from the cheque row; branch and entry-date filters apply
        // through the source document.
        var rows = (await conn.QueryAsync<PdcDbRow>(new CommandDefinition(
            """
            SELECT p.id AS Id, p.direction AS Direction, p.status AS Status,
                   party.code AS PartyCode, party.name AS PartyName,
                   p.cheque_no AS ChequeNo, p.bank AS Bank,
                   p.due_date AS ChequeDate, p.amount AS Amount,
                   src.doc_no AS SourceDocNo, clr.doc_no AS ClearanceDocNo,
                   p.deposited_at AS DepositedAt, p.cleared_at AS ClearedAt,
                   p.bounced_at AS BouncedAt,
                   p.clearance_doc_id AS ClearanceDocId, p.doc_id AS SourceDocId, p.party_id AS PartyId,
                   src.doc_date AS EntryDate
            FROM pdc p
            LEFT JOIN party party ON party.id = p.party_id
            LEFT JOIN doc src ON src.id = p.doc_id
            LEFT JOIN doc clr ON clr.id = p.clearance_doc_id
            WHERE p.company_id = @CompanyId AND NOT p.is_deleted
              AND (@Direction IS NULL OR p.direction = @Direction)
              AND (@Status IS NULL OR p.status = @Status)
              AND (src.id IS NULL OR src.status IN ('SUBMITTED','AMENDED'))
              AND (@BranchCodes::text[] IS NULL
                   OR src.branch_id IN (SELECT id FROM branch WHERE company_id = @CompanyId AND code = ANY(@BranchCodes::text[])))
              AND (@EntryFrom::date IS NULL OR src.doc_date >= @EntryFrom::date)
              AND (@EntryTo::date IS NULL OR src.doc_date <= @EntryTo::date)
              AND (@ChequeFrom::date IS NULL OR p.due_date >= @ChequeFrom::date)
              AND (@ChequeTo::date IS NULL OR p.due_date <= @ChequeTo::date)
              AND (@Party IS NULL OR party.code ILIKE @Party OR party.name ILIKE '%' || @Party || '%')
            ORDER BY
              CASE WHEN p.status IN ('REGISTERED','DEPOSITED') THEN 0 ELSE 1 END,
              p.due_date, p.cheque_no
            """, new
        {
            CompanyId = companyId,
            Direction = dir,
            Status = st,
            BranchCodes = branchCodes,
            EntryFrom = entryFromDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            EntryTo = entryToDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ChequeFrom = chequeFromDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ChequeTo = chequeToDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Party = partyTerm
        }, cancellationToken: ct))).AsList();

        // Overdue uses the server's local date, and a cheque due today already counts as overdue.
        var today = DateTime.Today.Date;
        // Every date leaves as an invariant-culture YYYY-MM-DD string; nullable dates stay null.
        var result = rows.Select(r => new PdcRowDto(
            r.Id, r.Direction, r.Status, r.PartyCode, r.PartyName, r.ChequeNo, r.Bank,
            r.ChequeDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), r.Amount,
            r.SourceDocNo, r.ClearanceDocNo,
            r.DepositedAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            r.ClearedAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            r.BouncedAt?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            r.ClearanceDocId, r.SourceDocId, r.PartyId,
            r.EntryDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))).ToList();

        // The summary covers only the filtered rows. Total and Overdue sum open (REGISTERED or
        // DEPOSITED) cheques, Cleared and Bounced sum their own statuses, and Count is every row.
        // Example: open cheques of 500 due yesterday and 300 due next week give Registered 800 and
        // Due 500.
        var open = rows.Where(r => r.Status is "REGISTERED" or "DEPOSITED").ToList();
        var summary = new PdcSummaryDto(
            Registered: open.Sum(r => r.Amount),
            Due: open.Where(r => r.ChequeDate.Date <= today).Sum(r => r.Amount),
            Cleared: rows.Where(r => r.Status == "CLEARED").Sum(r => r.Amount),
            Bounced: rows.Where(r => r.Status == "BOUNCED").Sum(r => r.Amount),
            Count: rows.Count);

        return Results.Ok(new PdcListDto(summary, result));
    }

    // POST pdc/{id}/deposit — REGISTERED -> DEPOSITED for received cheques only.
    // Status-only: no journal is posted.
    public static async Task<IResult> DepositAsync(Guid id, PdcActionRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } g) return g;
        // A missing or malformed date is not an error here; it falls back to today's server date.
        if (!TryIsoDate(req.Date, out var actionDate))
            actionDate = DateOnly.FromDateTime(DateTime.Today);
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var notes = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim();
        // The code is upper-cased before lookup, so lower-case input still matches.
        var bankAccountCode = string.IsNullOrWhiteSpace(req.BankAccountCode)
            ? null
            : req.BankAccountCode.Trim().ToUpperInvariant();

        // The whole deposit runs in one transaction. Every early return below disposes it without
        // committing, which rolls back and releases the row lock taken by the cheque query.
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        Guid? bankAccountId = null;
        // When a code is given, it must name an active, non-deleted bank_account of the company;
        // unlike clearance, a plain GL code is not accepted here.
        if (bankAccountCode is not null)
        {
            bankAccountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT id
                FROM bank_account
                WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
                """, new { CompanyId = companyId, Code = bankAccountCode }, tx, cancellationToken: ct));
            if (bankAccountId is null)
                return ApiErrors.Validation($"bankAccountCode '{bankAccountCode}' is not active.");
        }

        // FOR UPDATE OF p locks only the cheque row until commit, so two concurrent deposits run
        // one after the other and the second sees DEPOSITED and gets a conflict. A cheque whose
        // source voucher is not SUBMITTED or AMENDED reads as not found.
        var pdc = await conn.QuerySingleOrDefaultAsync<PdcForAction>(new CommandDefinition(
            """
            SELECT p.id AS Id, p.direction AS Direction, p.status AS Status, p.party_id AS PartyId,
                   p.cheque_no AS ChequeNo, p.amount AS Amount, p.doc_id AS SourceDocId,
                   d.doc_date AS SourceDate
            FROM pdc p
            LEFT JOIN doc d ON d.id = p.doc_id
            WHERE p.id = @Id AND p.company_id = @CompanyId AND NOT p.is_deleted
              AND (d.id IS NULL OR d.status IN ('SUBMITTED','AMENDED'))
            FOR UPDATE OF p
            """, new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        if (pdc is null)
            return ApiErrors.NotFound($"PDC {id} not found.");
        // Issued cheques skip this step and go straight to clear or bounce.
        if (pdc.Direction != "RECEIVED")
            return ApiErrors.Validation("only received PDC can be deposited.");
        if (pdc.Status != "REGISTERED")
            return ApiErrors.Conflict("PDC_STATUS",
                $"PDC is {pdc.Status}; only REGISTERED PDC can be deposited.");
        // The comparison is at day precision: a deposit dated the same day as the source voucher
        // passes, and one dated a day earlier fails.
        if (pdc.SourceDate is { } sd && actionDate.ToDateTime(TimeOnly.MinValue) < sd.Date)
            return ApiErrors.Validation(
                $"the deposit date cannot be before the cheque was entered ({sd:yyyy-MM-dd}).");

        // The status = 'REGISTERED' guard repeats the check under the lock. COALESCE keeps any
        // earlier bank account or notes when the request leaves them blank.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE pdc
            SET status = 'DEPOSITED',
                deposited_at = @ActionDate::date,
                bank_account_id = COALESCE(@BankAccountId, bank_account_id),
                notes = COALESCE(@Notes, notes),
                updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND status = 'REGISTERED'
            """, new
        {
            Id = id,
            CompanyId = companyId,
            ActionDate = actionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            BankAccountId = bankAccountId,
            Notes = notes,
            UserId = userId
        }, tx, cancellationToken: ct));

        // Commit makes the status change visible and releases the row lock.
        await tx.CommitAsync(ct);

        return Results.Ok(new PdcDepositResult(id, "DEPOSITED"));
    }

    // POST pdc/{id}/clear — an open cheque -> CLEARED. Posts the clearance
    // journal (bank + charge against the PDC account) through the shared rail.
    public static Task<IResult> ClearAsync(Guid id, PdcActionRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
        => ActAsync(id, req, "CLEARED", ent, db, scope, posting, ct);

    // POST pdc/{id}/bounce — the settlement is reversed; received cheques rejoin the
    // receivable so the customer is chaseable again.
    public static Task<IResult> BounceAsync(Guid id, PdcActionRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
        => ActAsync(id, req, "BOUNCED", ent, db, scope, posting, ct);

    // Register the PDC row for a posted RV/PY that carries a PDCIN/PDCOUT mode —
    // called inside the voucher's own transaction. Returns an error result to
    // abort the voucher; null on success (or when the mode is not a PDC one).
    // Entry-integrity guard: the PDC mode must agree with the
    // slip's document type — RV slips take PDCIN, PY slips take PDCOUT.
    internal static async Task<IResult?> RegisterVoucherPdcAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string docType,
        Guid docId, Guid partyId, decimal amount, string mode, string? modeCode,
        string? chequeNo, string? chequeDate, string? bank, CancellationToken ct)
    {
        // Only modeCode decides whether the voucher is a PDC one. The mode is consulted just to
        // reject the older style, where a CHEQUE mode plus a cheque date stood for a PDC.
        var effective = string.IsNullOrWhiteSpace(modeCode) ? null : modeCode.Trim().ToUpperInvariant();
        if (effective is null && mode == "CHEQUE" && !string.IsNullOrWhiteSpace(chequeDate))
            return ApiErrors.Validation("PDC vouchers must use modeCode PDCIN or PDCOUT; legacy CHEQUE posts to bank.");

        // Any other mode code, or none, leaves the voucher untouched and returns null, so it posts
        // normally.
        var isPdcMode = effective is PdcInMode or PdcOutMode;
        if (!isPdcMode) return null;

        // The PDC mode must agree with the slip type.
        var expected = docType == "RV" ? PdcInMode : PdcOutMode;
        // Any docType other than RV expects PDCOUT, so an RV with PDCOUT or a PY with PDCIN aborts
        // the voucher.
        if (effective != expected)
            return ApiErrors.Validation($"{docType} PDC mode must be {expected}.");

        if (string.IsNullOrWhiteSpace(chequeNo))
            return ApiErrors.Validation("chequeNo is required for PDC vouchers.");
        // chequeDate becomes the due_date used for overdue totals and board ordering; a blank or
        // wrongly formatted value aborts the voucher.
        if (!TryIsoDate(chequeDate, out var checkDate))
            return ApiErrors.Validation("chequeDate is required in YYYY-MM-DD format for PDC vouchers.");

        // Register the cheque row for the board; this row is what Deposit/Clear/Bounce act on.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO pdc
              (company_id, direction, party_id, cheque_no, bank, due_date, amount,
               status, doc_id, updated_by)
            VALUES
              (@CompanyId, @Direction, @PartyId, @ChequeNo, @BankName, @DueDate::date, @Amount,
               'REGISTERED', @DocId, @UserId)
            """, new
        {
            CompanyId = companyId,
            Direction = docType == "RV" ? "RECEIVED" : "ISSUED",
            PartyId = partyId,
            ChequeNo = chequeNo.Trim(),
            BankName = string.IsNullOrWhiteSpace(bank) ? null : bank.Trim(),
            DueDate = checkDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Amount = amount,
            DocId = docId,
            UserId = userId
        }, tx, cancellationToken: ct));

        // The row is inserted in the caller's transaction, so a later voucher failure rolls it
        // back too. Its direction follows docType the same way the mode check does.
        return null;
    }

    // ------------------------------------------------------------------ //
    // Action core
    // ------------------------------------------------------------------ //

    private static async Task<IResult> ActAsync(Guid id, PdcActionRequest req, string targetStatus,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        // A thin HTTP wrapper: it resolves company and user from the request scope, runs the
        // shared core, and maps the outcome to a response.
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } g) return g;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var outcome = await ActCoreAsync(id, req, targetStatus, companyId, userId, db, posting, ct);
        return ToResult(outcome, targetStatus);
    }

    /// <summary>
    /// Clears cheques one by one with the same date, bank, charge and notes. Each id runs
    /// ActCoreAsync with its own lock, journal and status update, so earlier successes stay posted
    /// when a later id fails its checks.
    /// </summary>
    public static async Task<IResult> BulkClearAsync(PdcBulkActionRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } g) return g;
        // Null or empty id lists, and lists above 200, are rejected before any work starts.
        if (req.Ids is null || req.Ids.Count == 0)
            return ApiErrors.Validation("ids must contain at least one PDC id.");
        if (req.Ids.Count > 200)
            return ApiErrors.Validation("bulk clearance is limited to 200 cheques per request.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The same charge is applied to every cheque, so a charge of 10 across 5 cheques posts 10
        // on each, 50 in all.
        var singleReq = new PdcActionRequest(req.Date, req.BankAccountCode, req.BankCharge, req.Notes);
        var rows = new List<PdcBulkActionRowResult>(req.Ids.Count);
        // A repeated id is processed twice; the second pass finds the cheque already CLEARED and
        // records a PDC_STATUS failure for that row.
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

        // The response is always 200 with success and failure counts; per-cheque errors are
        // reported in the rows, not as an HTTP error.
        return Results.Ok(new PdcBulkActionResult(
            rows.Count(r => r.Ok),
            rows.Count(r => !r.Ok),
            rows));
    }

    /// <summary>
    /// NOT_FOUND maps to a not-found response and PDC_STATUS to a conflict; VALIDATION, or any
    /// other code, becomes a validation error.
    /// </summary>
    private static IResult ToResult(ActOutcome outcome, string targetStatus)
    {
        if (!outcome.Ok)
        {
            return outcome.ErrorCode switch
            {
                "NOT_FOUND" => ApiErrors.NotFound(outcome.ErrorMessage!),
                "PDC_STATUS" => ApiErrors.Conflict("PDC_STATUS", outcome.ErrorMessage!),
                _ => ApiErrors.Validation(outcome.ErrorMessage!)
            };
        }
        // Success returns the posted journal's id and number together with the status just
        // applied.
        return Results.Ok(new PdcActionResult(outcome.DocId!.Value, outcome.DocNo!, targetStatus));
    }
    /// <summary>
    /// Runs one clear or bounce without a surrounding transaction: validate, lock, read, resolve
    /// accounts, post the journal, then update the row. The journal comes first because its id is
    /// stored on the row. The final conditional UPDATE is what detects a status change made by
    /// another path in between.
    /// </summary>
    internal static async Task<ActOutcome> ActCoreAsync(Guid id, PdcActionRequest req, string targetStatus, Guid companyId, Guid userId,
        NpgsqlDataSource db, IPostingEngine posting, CancellationToken ct)
    {
        // As in deposit, a missing or malformed date falls back to today instead of failing.
        if (!TryIsoDate(req.Date, out var actionDate))
            actionDate = DateOnly.FromDateTime(DateTime.Today);
        // A null charge means zero. The charge goes through MoneyMath.Round2 before any check, so
        // the checks and the journal use the same figure.
        var charge = MoneyMath.Round2(req.BankCharge ?? 0m);
        if (charge < 0)
            return ActOutcome.Fail("VALIDATION", "bankCharge cannot be negative.");

        // A null result from ActionLock.TryAcquireAsync is reported as a conflict, meaning another
        // action is in progress. The await using releases the handle when this method returns, so
        // it is held through the status update.
        var locked = await ActionLock.TryAcquireAsync(db, "pdc", id, ct);
        if (locked is null)
            return ActOutcome.Fail("PDC_STATUS", "Another action on this cheque is already in progress.");
        await using var _ = locked;

        PdcForAction? pdc;
        // This read takes no row lock. Protection against concurrent changes comes from the
        // ActionLock above and the status guard in the final UPDATE. BranchId is read here so the
        // journal can carry the source voucher's branch.
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            pdc = await conn.QuerySingleOrDefaultAsync<PdcForAction>(new CommandDefinition(
                """
                SELECT p.id AS Id, p.direction AS Direction, p.status AS Status, p.party_id AS PartyId,
                       p.cheque_no AS ChequeNo, p.amount AS Amount, p.doc_id AS SourceDocId, d.branch_id AS BranchId,
                       d.doc_date AS SourceDate
                FROM pdc p
                LEFT JOIN doc d ON d.id = p.doc_id
                WHERE p.id = @Id AND p.company_id = @CompanyId AND NOT p.is_deleted
                  AND (d.id IS NULL OR d.status IN ('SUBMITTED','AMENDED'))
                """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        }

        if (pdc is null)
            return ActOutcome.Fail("NOT_FOUND", $"PDC {id} not found.");
        // REGISTERED and DEPOSITED cheques may be cleared or bounced; CLEARED, BOUNCED and
        // CANCELLED are final here.
        if (pdc.Status is "CLEARED" or "BOUNCED" or "CANCELLED")
            return ActOutcome.Fail("PDC_STATUS", $"PDC is already {pdc.Status}.");
        if (pdc.SourceDate is { } sd && actionDate.ToDateTime(TimeOnly.MinValue) < sd.Date)
            return ActOutcome.Fail("VALIDATION",
                $"the date cannot be before the cheque was entered ({sd:yyyy-MM-dd}).");
        // For a received cheque the charge comes out of the deposit, so it may equal the amount,
        // which drops the bank line, but may not exceed it. An issued cheque's charge is paid on
        // top of the amount and has no ceiling.
        if (charge > pdc.Amount && pdc.Direction == "RECEIVED")
            return ActOutcome.Fail("VALIDATION", "bankCharge cannot exceed cheque amount for received PDC clearance.");

        BankPostingTarget? bankTarget = null;
        // A bank is needed for every clearance, but for a bounce only when a charge is paid; an
        // uncharged bounce never validates bankAccountCode.
        if (targetStatus is "CLEARED" || charge > 0m)
        {
            await using var conn2 = await db.OpenConnectionAsync(ct);
            var (resolvedBank, bankErr) = await ResolveBankPostingTargetAsync(
                conn2, companyId, req.BankAccountCode, ct);
            if (bankErr is not null)
                return ActOutcome.Fail("VALIDATION", bankErr);
            bankTarget = resolvedBank;
        }

        // bankTarget stays null only for an uncharged bounce, whose lines contain no bank leg, so
        // this fallback code is never posted.
        var bankCode = bankTarget?.GlCode ?? Bank;

        // Looked up afresh for each action from the PDCIN or PDCOUT payment mode that matches the
        // cheque's direction.
        var pdcAccount = await ResolvePdcAccountCodeAsync(db, companyId, pdc.Direction, ct);

        var docType = "PDC_CLEAR";
        List<object?> lines;
        if (targetStatus == "CLEARED")
        {
            lines = ClearLines(pdc, charge, bankCode, pdcAccount);
        }
        else // BOUNCED — reverse the settlement
        {
            // A bounce reverses the source voucher's settlement, which is read back from the
            // voucher's GL entries.
            var mirror = await LoadSettlementMirrorAsync(db, companyId, pdc, ct);
            lines = BounceLines(pdc, charge, bankCode, mirror, pdcAccount);
            docType = "PDC_BOUNCE";
        }

        // The trimmed notes go both onto the journal and, when not blank, onto the cheque row.
        var notes2 = string.IsNullOrWhiteSpace(req.Notes) ? null : req.Notes.Trim();
        var narration = $"{targetStatus} PDC {pdc.ChequeNo}";
        // A posting refusal throws out of this method before the cheque row is touched.
        var posted = await PostJournalAsync(db, posting, companyId, userId, actionDate, lines,
            narration, notes2, ct, source: docType, branchOfSource: pdc.BranchId);

        // CancellationToken.None ensures that cancelling the request after the journal is posted
        // does not abandon the status update.
        await using var conn3 = await db.OpenConnectionAsync(CancellationToken.None);
        // The action date is written only to the column matching the new status. The posted
        // journal is linked as clearance_doc_id for both clear and bounce, and the existing bank
        // account and notes are kept when none is supplied.
        var affected = await conn3.ExecuteAsync(new CommandDefinition(
            """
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
            """,
            new
            {
                Id = id,
                CompanyId = companyId,
                Status = targetStatus,
                ActionDate = actionDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                DocId = posted.DocId,
                BankAccountId = bankTarget?.BankAccountId,
                Notes = notes2,
                UserId = userId
            }));
        // Zero rows means the cheque left the open statuses between the read and this update.
        if (affected == 0)
            return ActOutcome.Fail("PDC_STATUS", "PDC status changed before this action completed.");

        return ActOutcome.Success(posted.DocId, posted.DocNo);
    }

    // The GL account behind the PDCIN / PDCOUT payment mode, with the fixed PDC
    // receivable/payable accounts as fallback.
    private static async Task<string> ResolvePdcAccountCodeAsync(NpgsqlDataSource db, Guid companyId,
        string direction, CancellationToken ct)
    {
        // Received cheques look up the PDCIN mode and issued ones PDCOUT; when several rows match,
        // LIMIT 1 takes whichever the database returns first.
        var mode = direction == "RECEIVED" ? PdcInMode : PdcOutMode;
        await using var conn = await db.OpenConnectionAsync(ct);
        var code = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT a.code FROM payment_mode pm JOIN account a ON a.id = pm.account_id
            WHERE pm.company_id = @CompanyId AND pm.code = @Mode AND NOT pm.is_deleted AND NOT a.is_deleted
            LIMIT 1
            """, new { CompanyId = companyId, Mode = mode }, cancellationToken: ct));
        // Falls back to PdcReceivable or PdcPayable when the mode is missing, deleted, or points
        // at a deleted account.
        return code ?? (direction == "RECEIVED" ? PdcReceivable : PdcPayable);
    }

    /// <summary>Lines for a clearance: bank receipt/charge then PDC removal (received),
    /// or the payable clearance with charge paid from bank (issued).</summary>
    private static List<object?> ClearLines(PdcForAction pdc, decimal charge, string bankCode, string pdcAccount)
    {
        // Both branches balance: a received cheque splits its amount between bank and charge, and
        // an issued cheque adds the charge onto the bank credit. Issued example, 1,000 with charge
        // 15: Dr PDC 1,000, Dr charges 15, Cr bank 1,015. A zero charge leaves a null entry, which
        // the Where filter removes.
        if (pdc.Direction == "RECEIVED")
        {
            // Received example, 1,000 with charge 15: Dr bank 985, Dr charges 15, Cr PDC 1,000.
            // With a charge of 1,000 the bank amount is zero, and that line is skipped.
            var bankAmt = pdc.Amount - charge;
            var lines = new List<object?>();
            if (bankAmt > 0)
                lines.Add(Line(bankCode, debit: bankAmt, narration: "PDC deposited to bank"));
            if (charge > 0)
                lines.Add(Line(BankCharges, debit: charge, narration: "Bank charge on PDC clearance"));
            // The PDC account is always credited with the full cheque amount, whatever the charge.
            lines.Add(Line(pdcAccount, credit: pdc.Amount, narration: "PDC receivable cleared"));
            return lines;
        }
        // Issued: Dr PDC Payable; Cr bank (cheque amount plus charge) + Dr bank charges.
        return new List<object?>
        {
            Line(pdcAccount, debit: pdc.Amount, narration: "PDC payable cleared"),
            charge > 0 ? Line(BankCharges, debit: charge, narration: "Bank charge on PDC clearance") : null,
            Line(bankCode, credit: pdc.Amount + charge, narration: "PDC paid from bank")
        }.Where(x => x is not null).ToList();
    }

    /// <summary>
    /// Restore the settlement from the cheque's source voucher: each party
    /// document the voucher settled on the control account is reopened, any
    /// on-account remainder comes out of the customer-/supplier-advance account, and
    /// any settlement discount is backed out of its discount account. Sources
    /// without a resolvable settlement keep the legacy mirror.
    /// </summary>
    private static async Task<SettlementMirror> LoadSettlementMirrorAsync(
        NpgsqlDataSource db, Guid companyId, PdcForAction pdc, CancellationToken ct)
    {
        // Everything runs on one connection. Received cheques work on receivable and
        // customer-advance accounts, issued ones on payable and supplier-advance accounts.
        var received = pdc.Direction == "RECEIVED";
        var controlType = received ? "Receivable" : "Payable";
        var advanceType = received ? "CustomerAdvance" : "SupplierAdvance";
        await using var conn = await db.OpenConnectionAsync(ct);

        // Returns the lowest-coded active, non-group account of the given type, or null when the
        // company has none.
        async Task<string?> Pick(string type) =>
            await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                """
                SELECT code FROM account
                WHERE company_id = @CompanyId AND account_type = @Type AND NOT is_group AND is_active AND NOT is_deleted
                ORDER BY code LIMIT 1
                """, new { CompanyId = companyId, Type = type }, cancellationToken: ct));

        // Fixed fallback codes stand in when the company has no control or advance account of the
        // type.
        var controlCode = await Pick(controlType) ?? (received ? "1200" : "2100");
        var advanceCode = await Pick(advanceType) ?? (received ? "2300" : "1450");

        // A cheque with no source voucher has nothing to mirror, so the whole amount goes back on
        // the control account with no reopens.
        if (pdc.SourceDocId is not { } source)
            return SettlementMirror.Legacy(controlCode, advanceCode);

        // Debit-positive net of the control leg for the reopen figures.
        var net = received ? "g.credit - g.debit" : "g.debit - g.credit";
        // For each document the voucher settled, this sums the net the voucher moved on
        // control-type accounts, signed so the settling side is positive. Documents that net to
        // zero or less are left out, and ordering by id keeps the reopen list stable.
        var reopens = (await conn.QueryAsync<(Guid DocId, decimal Amount)>(new CommandDefinition(
            $"""
            SELECT g.against_doc_id AS DocId, SUM({net}) AS Amount
            FROM gl_entry g JOIN account a ON a.id = g.account_id
            WHERE g.doc_id = @Source AND NOT g.is_deleted AND a.account_type = @Type AND g.against_doc_id IS NOT NULL
            GROUP BY g.against_doc_id
            HAVING SUM({net}) > 0
            ORDER BY g.against_doc_id
            """, new { Source = source, Type = controlType }, cancellationToken: ct))).AsList();

        // The advance is the voucher's net on the advance account type, clamped at zero, so an
        // advance the voucher consumed rather than created counts as none.
        var advance = Math.Max(0m, await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT SUM(" + net + ") FROM gl_entry g JOIN account a ON a.id = g.account_id " +
            "WHERE g.doc_id = @Source AND NOT g.is_deleted AND a.account_type = @Type",
            new { Source = source, Type = advanceType }, cancellationToken: ct)) ?? 0m);

        // Example: a received cheque of 1,000 that settled invoices of 700 and put 300 on account
        // gives settled 1,000, equal to the amount, so no discount is sought.
        var settled = reopens.Sum(r => r.Amount) + advance;
        // A settled total below the amount also returns here; the control line then covers the
        // whole gap, though its reopens list only the settled documents.
        if (settled <= pdc.Amount)
            return new SettlementMirror(controlCode, advanceCode, reopens, advance); // no discount (or unresolvable)

        // A part-payment settlement discount leaves the cheque on direct accounts:
        // the settled total exceeds the cheque by a backed-out discount.
        var discountType = received ? "DiscountAllowed" : "DiscountReceived";
        // With no discount account of the right type the discount stays zero, and the method falls
        // through to the legacy mirror.
        var discountCode = await Pick(discountType);
        // Settlement discount is debit-positive on the control leg (received: the
        // debit cleared beyond the payment; payable: the credit cleared beyond it).
        var related = discountCode is null
            ? 0m
            : await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
                "SELECT SUM(" + (received ? "g.debit - g.credit" : "g.credit - g.debit") +
                ") FROM gl_entry g JOIN account a ON a.id = g.account_id " +
                "WHERE g.doc_id = @Source AND NOT g.is_deleted AND a.account_type = @Type",
                new { Source = source, Type = discountType }, cancellationToken: ct)) ?? 0m;
        // The discount is accepted only when it explains the excess to within 0.005. Example: a
        // cheque of 950 that settled an invoice of 1,000 with 50 discount allowed gives settled
        // 1,000, excess 50 and related 50, so the discount mirror is used.
        if (related > 0 && Math.Abs(settled - pdc.Amount - related) <= 0.005m)
            return new SettlementMirror(controlCode, advanceCode, reopens, advance, related, discountCode);

        // Any other excess returns the legacy mirror, so the bounce restores the full amount on
        // the control account without reopening documents.
        return SettlementMirror.Legacy(controlCode, advanceCode); // e.g. small-difference settlement
    }

    /// <summary>
    /// Holds the accounts and figures BounceLines needs. Legacy means no reopens, no advance and no
    /// discount, which makes the control line equal the cheque amount.
    /// </summary>
    private sealed record SettlementMirror(
        string ControlCode,
        string AdvanceCode,
        List<(Guid DocId, decimal Amount)> Reopens,
        decimal Advance,
        decimal Discount = 0m,
        string? DiscountCode = null)
    {
        public static SettlementMirror Legacy(string controlCode, string advanceCode) =>
            new(controlCode, advanceCode, new List<(Guid, decimal)>(), 0m);
    }

    /// <summary>The reversal of the source voucher's balancing leg:
    /// reopen each settled document (as <c>reopens</c>), put the
    /// on-account remainder back on the advance account, back out any settlement
    /// discount, and settle the cheque account itself.</summary>
    private static List<object?> BounceLines(
        PdcForAction pdc, decimal charge, string bankCode, SettlementMirror mirror, string pdcAccount)
    {
        // The party id goes as a string on the party-side lines; it is null when the cheque has no
        // party.
        var partyCode = pdc.PartyId?.ToString();
        // What the source put on the header control leg: with settlement, the
        // cleared pairing total plus any discount less the explicit advance; otherwise the full cheque.
        var headerControl = pdc.Amount + mirror.Discount - mirror.Advance;
        // The reopens list is attached only to the control line, and stays null when the mirror
        // has none.
        var reopen = mirror.Reopens.Count == 0
            ? null
            : mirror.Reopens.Select(r => new { docId = r.DocId, amount = r.Amount }).ToList();

        var lines = new List<object?>();
        // Example with an advance: cheque 1,000, reopens 700 and advance 300 give headerControl
        // 700, so Dr control 700 with its reopens, Dr advance 300, Cr PDC 1,000. Example with a
        // discount: cheque 950 and discount 50 give Dr control 1,000, Cr PDC 950, Cr discount 50.
        if (pdc.Direction == "RECEIVED")
        {
            // A cheque taken fully as advance leaves headerControl at zero, and the control line
            // is skipped.
            if (headerControl > 0)
                lines.Add(Line(mirror.ControlCode, debit: headerControl, partyId: partyCode,
                    narration: "PDC bounced - restore receivable", reopens: reopen));
            if (mirror.Advance > 0)
                lines.Add(Line(mirror.AdvanceCode, debit: mirror.Advance, partyId: partyCode,
                    narration: "PDC bounced - reverse customer advance"));
            lines.Add(Line(pdcAccount, credit: pdc.Amount, narration: "PDC receivable bounced"));
            if (mirror.Discount > 0)
                lines.Add(Line(mirror.DiscountCode!, credit: mirror.Discount,
                    narration: "PDC bounced - settlement discount reversed"));
        }
        else
        {
            // Issued cheques post the same lines with the sides swapped: the PDC payable and any
            // discount received are debited, and the payable and supplier advance are credited.
            lines.Add(Line(pdcAccount, debit: pdc.Amount, narration: "PDC payable bounced"));
            if (mirror.Discount > 0)
                lines.Add(Line(mirror.DiscountCode!, debit: mirror.Discount,
                    narration: "PDC bounced - settlement discount reversed"));
            if (headerControl > 0)
                lines.Add(Line(mirror.ControlCode, credit: headerControl, partyId: partyCode,
                    narration: "PDC bounced - restore payable", reopens: reopen));
            if (mirror.Advance > 0)
                lines.Add(Line(mirror.AdvanceCode, credit: mirror.Advance, partyId: partyCode,
                    narration: "PDC bounced - reverse supplier advance"));
        }
        // A bounce charge is paid from the bank in either direction, as its own balanced pair
        // beside the reversal.
        if (charge > 0)
        {
            lines.Add(Line(BankCharges, debit: charge, narration: "Bank charge on PDC bounce"));
            lines.Add(Line(bankCode, credit: charge, narration: "Bank charge paid"));
        }
        return lines;
    }

    /// <summary>Resolve a Bank lifecycle target from a bank-account code or a linked GL code.</summary>
    private static async Task<(BankPostingTarget? Target, string? Error)> ResolveBankPostingTargetAsync(
        NpgsqlConnection conn, Guid companyId, string? input, CancellationToken ct)
    {
        // A blank input tries the Bank constant; any other input is trimmed and upper-cased.
        var code = string.IsNullOrWhiteSpace(input) ? Bank : input.Trim().ToUpperInvariant();

        // The first choice is a company bank account with this code whose linked GL account is
        // active and not a group; it supplies the bank account id for the cheque row and the GL
        // code for the journal.
        var target = await conn.QuerySingleOrDefaultAsync<BankPostingTarget>(new CommandDefinition(
            """
            SELECT b.id AS BankAccountId, a.code AS GlCode
            FROM bank_account b
            JOIN account a ON a.id = b.gl_account_id AND a.company_id = b.company_id
            WHERE b.company_id = @CompanyId AND b.code = @Code
              AND b.is_active AND NOT b.is_deleted
              AND a.is_active AND NOT a.is_deleted AND NOT a.is_group
            """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        if (target is not null)
            return (target, null);

        // Otherwise the same code is accepted as an active, non-group GL account. Such a target
        // has no bank account id, so the cheque keeps its previous bank_account_id.
        var glCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT code
            FROM account
            WHERE company_id = @CompanyId AND code = @Code
              AND is_active AND NOT is_deleted AND NOT is_group
            """, new { CompanyId = companyId, Code = code }, cancellationToken: ct));
        return glCode is null
            ? (null, $"bankAccountCode '{code}' must be an active bank account linked to a GL account or an active posting GL account.")
            : (new BankPostingTarget { GlCode = glCode }, null);
    }
    /// <summary>
    /// BankAccountId stays null when the target came from a plain GL code.
    /// </summary>
    private sealed class BankPostingTarget
    {
        public Guid? BankAccountId { get; init; }
        public string GlCode { get; init; } = "";
    }

    /// <summary>
    /// Builds one journal line as an anonymous object that PostJournalAsync serializes into the
    /// draft's extra JSON. The Web defaults leave these camelCase names unchanged and write a null
    /// partyId or null reopens as null.
    /// </summary>
    private static object Line(string accountCode, decimal debit = 0m, decimal credit = 0m, string? partyId = null,
        string narration = "", object? reopens = null) => new
        {
            accountCode,
            debit,
            credit,
            partyId,
            narration,
            reopens
        };

    // ------------------------------------------------------------------ //
    // Shared posting rail — draft JV + the posting engine.
    // ------------------------------------------------------------------ //

    private static async Task<SubmitResult> PostJournalAsync(NpgsqlDataSource db,
        IPostingEngine posting, Guid companyId, Guid userId, DateOnly date,
        List<object?> lines, string narration, string? notes, CancellationToken ct,
        string? source = null, Guid? branchOfSource = null)
    {
        // The lines exist only in the draft's extra JSON together with the source tag, PDC_CLEAR
        // or PDC_BOUNCE; no separate line rows are written here.
        var extra = JsonSerializer.Serialize(new { lines, source }, WebJson);
        Guid docId;
        // The draft is written and committed in its own short transaction, so it is already
        // committed when SubmitAsync receives its id.
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            await using var tx = await conn.BeginTransactionAsync(ct);
            // PDC docs carry their source's branch; the first active branch by code
            // is only the fallback.
            var branchId = branchOfSource ?? await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                """
                SELECT id FROM branch
                WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
                ORDER BY code LIMIT 1
                """, new { CompanyId = companyId }, tx, cancellationToken: ct));
            // The doc records the entity's functional currency for provenance.
            var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId }, tx, cancellationToken: ct));
            // A blank base currency, or one that is not three letters, falls back to the fixed
            // code; fx_rate is always written as 1.
            var ccy = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
            if (ccy.Length != 3) ccy = "AED";
            // The DRAFT- prefix plus a fresh GUID gives every draft a unique placeholder number.
            // The notes column joins the narration and any user notes with " - ".
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status,
                   currency, fx_rate, extra, notes, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'JV', @DocNo, @DocDate::date, 'DRAFT',
                   @Currency, 1, @Extra::jsonb, @Notes, @UserId)
                RETURNING id
                """, new
            {
                CompanyId = companyId,
                BranchId = branchId,
                DocNo = $"DRAFT-{Guid.NewGuid():N}",
                DocDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Currency = ccy,
                Extra = extra,
                Notes = string.IsNullOrWhiteSpace(notes) ? narration : narration + " - " + notes,
                UserId = userId
            }, tx, cancellationToken: ct));
            await tx.CommitAsync(ct);
        }

        // On a TalroriaPostingException the refused draft is discarded through
        // InventoryTransactionsApi.DiscardRefusedDraftAsync and the exception is rethrown, so the
        // caller never updates the cheque.
        try
        {
            return await posting.SubmitAsync(docId, userId, ct);
        }
        catch (TalroriaPostingException)
        {
            await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
            throw;
        }
    }

    /// <summary>
    /// A blank value means no filter and succeeds with null; anything else is trimmed and must
    /// parse exactly.
    /// </summary>
    private static bool TryOptionalDate(string? value, out DateOnly? date)
    {
        date = null;
        if (string.IsNullOrWhiteSpace(value))
            return true;
        if (!TryIsoDate(value.Trim(), out var parsed))
            return false;
        date = parsed;
        return true;
    }

    /// <summary>
    /// Only exact yyyy-MM-dd in invariant culture parses; null, blank, other formats or extra text
    /// return false.
    /// </summary>
    internal static bool TryIsoDate(string? value, out DateOnly date) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);

    /// <summary>
    /// Web defaults apply to the journal JSON built by PostJournalAsync.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Dapper maps the board query's column aliases onto these properties by name. Date columns
    /// arrive as DateTime and are formatted as strings when the DTOs are built.
    /// </summary>
    private sealed class PdcDbRow
    {
        public Guid Id { get; init; }
        public string Direction { get; init; } = "";
        public string Status { get; init; } = "";
        /// <summary>
        /// The party, document and action-date fields are nullable because they come through LEFT
        /// JOINs or are set only by later actions.
        /// </summary>
        public string? PartyCode { get; init; }
        public string? PartyName { get; init; }
        public string ChequeNo { get; init; } = "";
        public string? Bank { get; init; }
        public DateTime ChequeDate { get; init; }
        public decimal Amount { get; init; }
        public string? SourceDocNo { get; init; }
        public string? ClearanceDocNo { get; init; }
        public DateTime? DepositedAt { get; init; }
        public DateTime? ClearedAt { get; init; }
        public DateTime? BouncedAt { get; init; }
        public Guid? ClearanceDocId { get; init; }
        public Guid? SourceDocId { get; init; }
        public Guid? PartyId { get; init; }
        public DateTime? EntryDate { get; init; }
    }

    /// <summary>
    /// The cheque as read for deposit, clear or bounce. BranchId is selected only by the clear and
    /// bounce query, and SourceDate is null when the cheque has no source voucher.
    /// </summary>
    private sealed class PdcForAction
    {
        public Guid Id { get; init; }
        public string Direction { get; init; } = "";
        public string Status { get; init; } = "";
        public Guid? PartyId { get; init; }
        public string ChequeNo { get; init; } = "";
        public decimal Amount { get; init; }
        public Guid? SourceDocId { get; init; }
        public Guid? BranchId { get; init; }
        public DateTime? SourceDate { get; init; }
    }

}
