/*
 * Guards and idempotency helpers for submitting POS sales and returns, run against PostgreSQL
 * through Dapper. A return is checked by locking the original receipt and comparing the requested
 * base-unit quantity per item with what was sold minus what earlier submitted returns already took
 * back. A POS submission is made idempotent through a doc_submit_idempotency row keyed by company,
 * endpoint and key. Reservation and the draft mark run inside the caller's transaction, and the
 * posted mark runs in its own committed transaction. Other helpers enforce per-user rate and
 * discount limits, find a terminal's open shift, and verify a supervisor PIN plus permission
 * before an override.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static partial class PosApi
{
    /// <summary>
    /// Returns null when every requested item fits within its refundable balance; otherwise returns
    /// a validation result naming the first item that fails. Must run inside the caller's
    /// transaction so the row lock taken below lasts until that transaction ends.
    /// </summary>
    private static async Task<IResult?> ValidateOriginalReturnBalanceAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid originalDocId,
        string originalDocNo,
        List<(int LineNo, ItemRow Item, decimal Qty, Guid UomId, decimal Factor, decimal Rate, decimal DiscPct, (decimal AmountBeforeDiscount, decimal LineTotal, string? ReasonCode) Pricing)> lines,
        CancellationToken ct)
    {
        // Locks the original receipt row so concurrent returns against the same receipt run one
        // after another, and each reads the balance only after the previous one has finished. The
        // result is discarded. If the receipt is missing, nothing is locked and the sold set below
        // is empty, so every item fails as "not sold".
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                SELECT id
                FROM doc
                WHERE id = @OriginalDocId AND company_id = @CompanyId
                FOR UPDATE
                """,
                new { OriginalDocId = originalDocId, CompanyId = companyId },
                transaction: tx,
                flags: CommandFlags.Buffered,
                cancellationToken: ct));

        // Quantities are converted to base units as qty × factor, with a null factor counting as
        // 1. Only SR documents that reference this receipt and are SUBMITTED or AMENDED reduce the
        // balance; draft returns do not. Example: sold 2 boxes at factor 12 gives 24, and an
        // earlier return of 5 pieces leaves 19.
        var balances = await conn.QueryAsync<PosReturnBalanceRow>(
            new CommandDefinition(
                """
                WITH sold AS (
                  SELECT dl.item_id,
                         i.code AS item_code,
                         SUM(dl.qty * COALESCE(dl.factor, 1)) AS sold_qty
                  FROM doc_line dl
                  JOIN item i ON i.id = dl.item_id
                  WHERE dl.doc_id = @OriginalDocId AND NOT dl.is_deleted
                  GROUP BY dl.item_id, i.code
                ),
                returned AS (
                  SELECT dl.item_id,
                         SUM(dl.qty * COALESCE(dl.factor, 1)) AS returned_qty
                  FROM doc d
                  JOIN doc_line dl ON dl.doc_id = d.id AND NOT dl.is_deleted
                  WHERE d.company_id = @CompanyId
                    AND d.doc_type = 'SR'
                    AND d.ref_doc_id = @OriginalDocId
                    AND d.status IN ('SUBMITTED','AMENDED')
                    AND NOT d.is_deleted
                  GROUP BY dl.item_id
                )
                SELECT sold.item_id AS ItemId,
                       sold.item_code AS ItemCode,
                       sold.sold_qty AS SoldQty,
                       COALESCE(returned.returned_qty, 0) AS ReturnedQty
                FROM sold
                LEFT JOIN returned ON returned.item_id = sold.item_id
                """,
                new { CompanyId = companyId, OriginalDocId = originalDocId },
                transaction: tx,
                flags: CommandFlags.Buffered,
                cancellationToken: ct));
        // Keyed by item id so each requested item finds its sold/returned row in a single lookup.
        var remaining = balances.ToDictionary(r => r.ItemId);

        // Request lines for the same item are summed in base units and rounded to 4 places before
        // the check, so splitting a return over several lines cannot exceed the limit. Example: 3
        // pieces (factor 1) plus 1 pack (factor 6) counts as 9.
        foreach (var requested in lines.GroupBy(l => l.Item.Id).Select(g => new
                 {
                     ItemId = g.Key,
                     ItemCode = g.First().Item.Code,
                     Qty = MoneyMath.Round4(g.Sum(l => l.Qty * l.Factor))
                 }))
        {
            // An item with no sold row on the original receipt cannot be returned at all.
            if (!remaining.TryGetValue(requested.ItemId, out var balance))
            {
                return ApiErrors.Validation($"{originalDocNo}: item {requested.ItemCode} was not sold on this receipt.");
            }
            // The comparison is strict, so returning exactly the remaining amount passes. With 19
            // remaining, a request for 19 succeeds and 19.0001 fails.
            var refundable = MoneyMath.Round4(balance.SoldQty - balance.ReturnedQty);
            if (requested.Qty > refundable)
            {
                return ApiErrors.Validation($"{originalDocNo}: item {balance.ItemCode} only has {refundable:0.####} remaining to refund.");
            }
        }

        return null;
    }

    private static IResult PermissionDenied(string message) =>
        Results.Json(new ApiError("PERMISSION_DENIED", message), statusCode: StatusCodes.Status403Forbidden);

    /// <summary>
    /// A null actor skips both checks. The rate check applies only when the client sent a rate. It
    /// compares the submitted and default rates after rounding both to 4 places, so differences up
    /// to 0.0001 are tolerated.
    /// </summary>
    private static IResult? EnforceLineFieldPolicy(TalroriaUser? actor, int lineNo, decimal? submittedRate, decimal defaultRate, decimal discPct)
    {
        if (actor is null) return null;
        if (!actor.EffectiveCanEditPrice && submittedRate is not null && Math.Abs(MoneyMath.Round4(submittedRate.Value) - MoneyMath.Round4(defaultRate)) > 0.0001m)
        {
            // lineNo is 1-based, while the message uses the 0-based index of the request's lines
            // array.
            return ApiErrors.Validation($"lines[{lineNo - 1}].rate cannot be changed by this user.");
        }

        // The discount cap applies only when the user has a maximum set, and a discount equal to
        // the maximum is allowed.
        if (actor.EffectiveMaxDiscountPct is { } maxDiscount && discPct > maxDiscount)
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].discPct {discPct:0.####} exceeds this user's maximum discount {maxDiscount:0.####}.");
        }

        return null;
    }

    /// <summary>
    /// Finds an already-posted POS document with the same clientRef so a resent sale returns its
    /// original result. A null shiftId or terminal disables that filter. Runs outside any
    /// transaction and returns null when no match exists.
    /// </summary>
    private static async Task<PosSaleResult?> TryLoadPostedPosSaleAsync(
        NpgsqlConnection conn, Guid companyId, PosMoney money,
        string? shiftId, string? terminal, string clientRef, CancellationToken ct)
    {
        // When several documents match, the most recently posted one wins; documents with no
        // posted_at sort last, and doc_no breaks ties.
        var dup = await conn.QuerySingleOrDefaultAsync<PostedPosDocRow?>(
            new CommandDefinition(
                """
                SELECT id AS Id, doc_no AS DocNo, grand_total AS GrandTotal
                FROM doc
                WHERE company_id = @CompanyId AND doc_type = 'POS'
                  AND status IN ('SUBMITTED','AMENDED') AND NOT is_deleted
                  AND extra->>'clientRef' = @ClientRef
                  AND (@ShiftId IS NULL OR extra->>'shiftId' = @ShiftId)
                  AND (@Terminal IS NULL OR extra->>'terminal' = @Terminal)
                ORDER BY posted_at DESC NULLS LAST, doc_no DESC
                LIMIT 1
                """,
                new { CompanyId = companyId, ShiftId = shiftId, Terminal = terminal, ClientRef = clientRef },
                cancellationToken: ct));
        if (dup is null) return null;

        // Debit and credit are totalled from the document's live GL entries and are 0 when it has
        // none.
        var totals = await conn.QuerySingleAsync<(decimal Debit, decimal Credit)>(
            new CommandDefinition(
                "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted",
                new { dup.Id }, cancellationToken: ct));

        return new PosSaleResult(dup.DocNo, dup.Id, money.Round(dup.GrandTotal), totals.Debit, totals.Credit);
    }

    /// <summary>
    /// The result is a tuple with three outcomes. Error is set when the caller must stop. Existing
    /// is set when the key already produced a posted sale. DocId is set when a draft from an
    /// earlier attempt should be resumed. All three null means this is the first attempt and a new
    /// document should be created.
    /// </summary>
    private static async Task<(Guid? DocId, PosSaleResult? Existing, IResult? Error)> ReservePosSubmitIdempotencyAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        PosMoney money,
        Guid companyId,
        Guid userId,
        string endpoint,
        string idempotencyKey,
        CancellationToken ct)
    {
        // FOR UPDATE serialises requests that share the same key within the caller's transaction.
        // Soft-deleted rows are ignored.
        var existing = await conn.QuerySingleOrDefaultAsync<PosSubmitIdempotencyRow?>(
            new CommandDefinition(
                """
                SELECT doc_id AS DocId, status AS Status
                FROM doc_submit_idempotency
                WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @IdempotencyKey
                  AND NOT is_deleted
                FOR UPDATE
                """,
                new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey },
                transaction: tx,
                cancellationToken: ct));

        // First sighting of the key: records an IN_PROGRESS row with no document and an empty
        // payload_hash.
        if (existing is null)
        {
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    INSERT INTO doc_submit_idempotency
                      (company_id, endpoint, idempotency_key, payload_hash, status, updated_by)
                    VALUES (@CompanyId, @Endpoint, @IdempotencyKey, '', 'IN_PROGRESS', @UserId)
                    """,
                    new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey, UserId = userId },
                    transaction: tx,
                    cancellationToken: ct));
            return (null, null, null);
        }

        // A row without a document means another attempt has reserved the key but has not yet
        // linked a draft, so this request is rejected rather than creating a second document.
        if (existing.DocId is not { } docId)
        {
            return (null, null, ApiErrors.Conflict("DOC_SUBMIT_IN_PROGRESS", "The same POS submission is already in progress. Retry in a few seconds."));
        }

        var doc = await conn.QuerySingleOrDefaultAsync<(string DocNo, string Status, decimal GrandTotal)?>(
            new CommandDefinition(
                "SELECT doc_no, status, grand_total FROM doc WHERE id = @Id AND company_id = @CompanyId",
                new { Id = docId, CompanyId = companyId },
                transaction: tx,
                cancellationToken: ct));
        if (doc is null)
        {
            return (null, null, ApiErrors.NotFound($"Document {docId} not found."));
        }

        // The document is already posted. The idempotency row is brought up to POSTED with the GL
        // totals, and the original sale is returned instead of posting again.
        if (doc.Value.Status is "SUBMITTED" or "AMENDED")
        {
            var totals = await conn.QuerySingleAsync<(decimal Debit, decimal Credit)>(
                new CommandDefinition(
                    "SELECT COALESCE(SUM(debit), 0), COALESCE(SUM(credit), 0) FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted",
                    new { Id = docId },
                    transaction: tx,
                    cancellationToken: ct));
            await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    UPDATE doc_submit_idempotency
                    SET status = 'POSTED', doc_id = @DocId, doc_no = @DocNo,
                        total_debit = @Debit, total_credit = @Credit,
                        updated_by = @UserId, updated_at = now(), is_deleted = false
                    WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @IdempotencyKey
                    """,
                    new
                    {
                        CompanyId = companyId,
                        Endpoint = endpoint,
                        IdempotencyKey = idempotencyKey,
                        DocId = docId,
                        DocNo = doc.Value.DocNo,
                        Debit = totals.Debit,
                        Credit = totals.Credit,
                        UserId = userId
                    },
                    transaction: tx,
                    cancellationToken: ct));
            return (null, new PosSaleResult(doc.Value.DocNo, docId, money.Round(doc.Value.GrandTotal), totals.Debit, totals.Credit), null);
        }

        // Any status other than DRAFT, SUBMITTED or AMENDED cannot be resumed by a retry.
        if (doc.Value.Status != "DRAFT")
        {
            return (null, null, ApiErrors.Conflict("DOC_STATE", $"Document {doc.Value.DocNo} is {doc.Value.Status}; retry cannot submit it."));
        }

        // A draft from an earlier attempt is handed back so the caller continues submitting that
        // document instead of creating a new one.
        return (docId, null, null);
    }

    /// <summary>
    /// Links the key to the newly created draft in the caller's transaction. Without this, a retry
    /// after a failure would find a row with no doc_id and get DOC_SUBMIT_IN_PROGRESS instead of
    /// resuming the draft.
    /// </summary>
    private static Task MarkPosSubmitIdempotencyDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string endpoint,
        string idempotencyKey,
        Guid docId,
        Guid userId,
        CancellationToken ct)
    {
        return conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE doc_submit_idempotency
                SET status = 'DRAFT', doc_id = @DocId, updated_by = @UserId, updated_at = now(), is_deleted = false
                WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @IdempotencyKey
                """,
                new { CompanyId = companyId, Endpoint = endpoint, IdempotencyKey = idempotencyKey, DocId = docId, UserId = userId },
                transaction: tx,
                cancellationToken: ct));
    }

    /// <summary>
    /// Opens its own connection and commits at once, so the POSTED state is stored independently of
    /// any other open transaction. doc_id is left as it is. If no row matches the key, nothing
    /// changes and no error is raised.
    /// </summary>
    private static async Task MarkPosSubmitIdempotencyPostedAsync(
        NpgsqlDataSource db,
        Guid companyId,
        string endpoint,
        string idempotencyKey,
        string docNo,
        decimal totalDebit,
        decimal totalCredit,
        Guid userId,
        CancellationToken ct)
    {
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                UPDATE doc_submit_idempotency
                SET status = 'POSTED', doc_no = @DocNo, total_debit = @Debit, total_credit = @Credit,
                    updated_by = @UserId, updated_at = now(), is_deleted = false
                WHERE company_id = @CompanyId AND endpoint = @Endpoint AND idempotency_key = @IdempotencyKey
                """,
                new
                {
                    CompanyId = companyId,
                    Endpoint = endpoint,
                    IdempotencyKey = idempotencyKey,
                    DocNo = docNo,
                    Debit = totalDebit,
                    Credit = totalCredit,
                    UserId = userId
                },
                transaction: tx,
                cancellationToken: ct));
        await tx.CommitAsync(ct);
    }

    private static async Task<(Guid ShiftId, IResult? Error)> ResolveShiftAsync(
        NpgsqlDataSource db, RequestScope scope, Guid shiftId, string? terminal, CancellationToken ct)
    {
        // A non-empty shift id is returned as given, without checking that the shift exists or is
        // open.
        if (shiftId != Guid.Empty) return (shiftId, null);
        var name = terminal?.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            return (Guid.Empty, ApiErrors.Validation("shiftId is required (or send terminal so the open shift can be resolved)."));
        }

        // The company is resolved only when a terminal lookup is actually needed.
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Picks the newest open, non-deleted shift for the trimmed terminal name in this company.
        var id = await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition(
                """
                SELECT id FROM pos_shift
                WHERE company_id = @CompanyId AND terminal = @Terminal
                  AND closed_at IS NULL AND NOT is_deleted
                ORDER BY opened_at DESC
                LIMIT 1
                """,
                new { CompanyId = companyId, Terminal = name },
                cancellationToken: ct));
        return id is { } found
            ? (found, null)
            : (Guid.Empty, ApiErrors.Conflict("NO_OPEN_SHIFT", $"terminal '{name}' has no open shift; open one before draining its queued sales."));
    }

    /// <summary>
    /// Returns the approving manager's user id, or a 400 for missing input and a 403 for a bad PIN
    /// or missing permission. Runs on the given connection without a transaction.
    /// </summary>
    internal static async Task<(Guid? ManagerUserId, IResult? Error)> VerifySupervisorPinAsync(
        NpgsqlConnection conn,
        Guid companyId,
        string? username,
        string? pin,
        string requiredPerm,
        CancellationToken ct)
    {
        // A whitespace-only username is rejected, but the PIN is only rejected when empty and is
        // never trimmed.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(pin))
        {
            return (null, ApiErrors.Validation("managerUsername and managerPin are required."));
        }

        // The user is looked up by trimmed username across all companies; company scope is applied
        // later, in the permission query.
        var user = await conn.QuerySingleOrDefaultAsync<(Guid Id, string PasswordHash, string? PosPinHash)?>(
            new CommandDefinition(
                """
                SELECT id, password_hash, pos_pin_hash
                FROM app_user
                WHERE username = @Username AND is_active AND NOT is_deleted
                """,
                new { Username = username.Trim() },
                cancellationToken: ct));
        // An unknown user and a wrong PIN give the same error, so the response does not reveal
        // which check failed. The PIN is checked against pos_pin_hash, not password_hash.
        if (user is null || !PasswordHasher.Verify(pin, user.Value.PosPinHash))
        {
            return (null, Results.Json(new ApiError("SUPERVISOR_PIN_INVALID", "manager approval failed."), statusCode: StatusCodes.Status403Forbidden));
        }

        // The manager qualifies by holding, in this company, either a role named Admin or a
        // non-deleted role with an allowed, non-deleted permission row for requiredPerm. The LEFT
        // JOIN makes rp.id non-null only when such a row exists.
        var hasPermission = await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(
                """
                SELECT EXISTS (
                  SELECT 1
                  FROM user_role ur
                  JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
                  LEFT JOIN role_permission rp
                    ON rp.role_id = r.id AND rp.perm_key = @RequiredPerm AND rp.allowed AND NOT rp.is_deleted
                  WHERE ur.user_id = @UserId
                    AND ur.company_id = @CompanyId
                    AND NOT ur.is_deleted
                    AND (r.name = 'Admin' OR rp.id IS NOT NULL)
                )
                """,
                new { UserId = user.Value.Id, CompanyId = companyId, RequiredPerm = requiredPerm },
                cancellationToken: ct));
        if (!hasPermission)
        {
            return (null, Results.Json(new ApiError("SUPERVISOR_PERMISSION_DENIED", $"manager does not have {requiredPerm}."), statusCode: StatusCodes.Status403Forbidden));
        }

        return (user.Value.Id, null);
    }

    /// <summary>
    /// Returns null for a missing shift, a deleted shift or another company's shift. Closed shifts
    /// are still returned, with ClosedAt set. z_report is read as text.
    /// </summary>
    private static Task<ShiftRow?> LoadShiftAsync(NpgsqlConnection conn, Guid companyId, Guid shiftId, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<ShiftRow?>(
            new CommandDefinition(
                """
                SELECT id AS Id, terminal AS Terminal, branch_id AS BranchId, opened_at AS OpenedAt,
                       opening_float AS OpeningFloat, declared_cash AS DeclaredCash,
                       counted_cash AS CountedCash, over_short AS OverShort, closed_at AS ClosedAt,
                       z_report::text AS ZReport
                FROM pos_shift
                WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
                """,
                new { Id = shiftId, CompanyId = companyId },
                cancellationToken: ct));
}
