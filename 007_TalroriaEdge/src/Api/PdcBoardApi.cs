/*
 * Serves three cheque endpoints over the pdc table, each first checking that the company has the
 * accounting feature: undoing a clear or bounce, marking many cheques in one request, and reading
 * one cheque's slip. Undo reads the cheque and its clearance document, checks bank reconciliation
 * and the books lock, cancels the clearance through the posting engine, then resets the cheque row
 * and writes an audit entry. Bulk mark validates the whole batch up front and refuses it outright
 * if any cheque is missing or not open. Only then does it hand each cheque to PdcApi.ActCoreAsync
 * one by one.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

public static class PdcBoardApi
{
    /// <summary>
    /// Dapper target for the slip query; each property matches a column alias in SlipAsync's
    /// SELECT.
    /// </summary>
    private sealed class SlipRow
    {
        public Guid Id { get; set; }
        public string Direction { get; set; } = "";
        public string Status { get; set; } = "";
        public string ChequeNo { get; set; } = "";
        public string? CompanyName { get; set; }
        public string? PartyCode { get; set; }
        public string? PartyName { get; set; }
        public string? Bank { get; set; }
        public DateTime ChequeDate { get; set; }
        public decimal Amount { get; set; }
        public string? Currency { get; set; }
        public string? SourceDocNo { get; set; }
        public string? ClearanceDocNo { get; set; }
        public DateTime? EntryDate { get; set; }
        public DateTime? DepositedAt { get; set; }
        public DateTime? ClearedAt { get; set; }
        public DateTime? BouncedAt { get; set; }
        public string? Notes { get; set; }
    }

    /// <summary>
    /// Dapper target for the undo query, joining the cheque row with its clearance document.
    /// </summary>
    private sealed class UndoRow
    {
        public Guid Id { get; set; }
        public string Status { get; set; } = "";
        public string ChequeNo { get; set; } = "";
        public DateTime? DepositedAt { get; set; }
        public Guid? ClearanceDocId { get; set; }
        public string? ClearanceDocNo { get; set; }
        public string? ClearanceStatus { get; set; }
        /// <summary>
        /// Feeds the books-lock check, which tests the clearance document's date rather than
        /// today's.
        /// </summary>
        public DateTime ClearanceDate { get; set; }
        /// <summary>
        /// Read from the clearance document's JSON extra column under the key source.
        /// </summary>
        public string? ClearanceSource { get; set; }
    }

    /// The largest batch one request will accept.
    private const int BulkLimit = 200;

    /// Undoes a mistaken clear or bounce: cancels the cheque's clearance document and puts the cheque back to DEPOSITED
    /// (or to REGISTERED when it was never deposited). Gated on the accounting feature.
    public static async Task<IResult> UndoAsync(Guid id, PdcUndoRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, IAuditWriter audit, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;
        // Whitespace-only counts as missing, and the length test applies after trimming, so "  ok
        // " becomes "ok" (2 characters) and is refused.
        var reason = string.IsNullOrWhiteSpace(req.Reason) ? null : req.Reason.Trim();
        if (reason is null || reason.Length < 3)
            return ApiErrors.Validation("reason is required: say why the clearance or bounce is being undone.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        // Only one action runs on a cheque at a time; a second one is turned away while this one is in progress.
        await using var action = await ActionLock.TryAcquireAsync(db, "pdc", id, ct);
        // A null lock means another action already holds this cheque's lock, so nothing is read or
        // changed.
        if (action is null) return ApiErrors.Conflict("PDC_STATUS", "Another action on this cheque is already in progress.");

        UndoRow? row;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // The cheque must belong to the caller's company and must not be deleted. If it has a
            // source document, that document must be SUBMITTED or AMENDED; otherwise the request
            // answers not found.
            row = await conn.QuerySingleOrDefaultAsync<UndoRow>(new CommandDefinition(
                @"SELECT p.id AS Id, p.status AS Status, p.cheque_no AS ChequeNo, p.deposited_at AS DepositedAt,
       p.clearance_doc_id AS ClearanceDocId, c.doc_no AS ClearanceDocNo, c.status AS ClearanceStatus,
       c.doc_date AS ClearanceDate, c.extra->>'source' AS ClearanceSource
FROM pdc p
LEFT JOIN doc c ON c.id = p.clearance_doc_id
LEFT JOIN doc s ON s.id = p.doc_id
WHERE p.id = @Id AND p.company_id = @CompanyId AND NOT p.is_deleted
  AND (s.id IS NULL OR s.status IN ('SUBMITTED','AMENDED'))", new { Id = id, CompanyId = companyId }, cancellationToken: ct));
            if (row is null) return ApiErrors.NotFound($"PDC {id} not found.");

            // A cheque in REGISTERED or DEPOSITED, or one with no clearance document, has nothing
            // to undo.
            if (row.Status is not ("CLEARED" or "BOUNCED") || row.ClearanceDocId is null)
                return ApiErrors.Conflict("PDC_STATUS", $"PDC is {row.Status}; only a cleared or bounced cheque can be undone.");
            // Only clearance documents tagged PDC_CLEAR or PDC_BOUNCE are reversed here; any other
            // source is turned away.
            if (row.ClearanceSource is not ("PDC_CLEAR" or "PDC_BOUNCE"))
                return ApiErrors.Conflict("PDC_STATUS", "The cheque's clearance document is not a cheque action and cannot be undone here.");

            // A bank reconciliation written against the clearance must come apart first — otherwise the
            // cheque's journal is reversed while the bank ledger still ties to it.
            if (row.ClearanceStatus is "SUBMITTED" or "AMENDED")
            {
                // Any non-deleted reconciliation entry on any GL line of the clearance document
                // blocks the undo.
                var reconciled = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    @"SELECT EXISTS (SELECT 1 FROM bank_recon_entry r JOIN gl_entry g ON g.id = r.gl_entry_id
               WHERE g.doc_id = @DocId AND NOT r.is_deleted)", new { DocId = row.ClearanceDocId }, cancellationToken: ct));
                if (reconciled)
                    return ApiErrors.Conflict("BANK_RECONCILED", $"{row.ClearanceDocNo} is matched on a bank reconciliation. Unreconcile it in Bank Recon first, then undo the cheque.");

                // A non-null result is the error to return when the clearance date falls in a
                // locked period.
                var lock2 = await DocsApi.CheckBooksLockAsync(conn, null, companyId, DateOnly.FromDateTime(row.ClearanceDate), ct);
                if (lock2 is not null) return lock2;
            }
        }

        // Posting runs after the read connection is closed. A posting exception becomes an API
        // error before the cheque row is touched.
        try
        {
            // A clearance document in any other status is not cancelled again; only the cheque row
            // is reset.
            if (row.ClearanceStatus is "SUBMITTED" or "AMENDED")
                await posting.CancelAsync(row.ClearanceDocId.Value, userId, ct);
        }
        catch (TalroriaPostingException ex) { return ApiErrors.FromPosting(ex); }

        // A cheque cleared straight from REGISTERED has no DepositedAt, so it returns to
        // REGISTERED. One deposited first returns to DEPOSITED.
        var back = row.DepositedAt is null ? "REGISTERED" : "DEPOSITED";
        // From here on CancellationToken.None is used, so a dropped request cannot leave the
        // clearance cancelled while the cheque row still shows CLEARED or BOUNCED.
        await using (var conn2 = await db.OpenConnectionAsync(CancellationToken.None))
        {
            // The WHERE clause repeats the status and clearance-document checks. If another change
            // slipped in after the read, zero rows update and the undo reports a conflict.
            var updated = await conn2.ExecuteAsync(new CommandDefinition(
                @"UPDATE pdc
SET status = @BackTo, cleared_at = NULL, bounced_at = NULL, clearance_doc_id = NULL, updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND status IN ('CLEARED','BOUNCED') AND clearance_doc_id = @ClearanceDocId", new
            {
                Id = id, CompanyId = companyId, BackTo = back, UserId = userId, row.ClearanceDocId
            }, cancellationToken: CancellationToken.None));
            // The clearance document may already be cancelled at this point.
            if (updated == 0) return ApiErrors.Conflict("PDC_STATUS", "PDC status changed before the undo completed.");
        }

        // The audit entry records the old and new status together with the trimmed reason.
        await audit.WriteAsync("pdc.undo", "pdc", id, new { row.ChequeNo, from = row.Status, to = back, row.ClearanceDocNo, reason }, CancellationToken.None);

        // An empty string stands in when the clearance document number was null.
        return Results.Ok(new PdcUndoResult(id, back, row.ClearanceDocNo ?? ""));
    }

    /// Marks many cheques in one action. Each id carries its own mark, so one batch clears some cheques
    /// and bounces others; the shared date and bank account apply to the whole run.
    ///
    /// The rules are checked before anything posts. If any selected cheque is not posted-and-open, the whole
    /// batch is refused and the answer names every cheque that stopped it — the page stays put, the person
    /// de-selects those cheques, and re-asks. Each cheque is then posted on its own and reported per row.
    ///
    /// Gated on the accounting feature.
    public static async Task<IResult> BulkMarkAsync(PdcBulkMarkRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        // A null or empty list is refused before any database work.
        if (req.Items == null || req.Items.Count == 0)
            return ApiErrors.Validation("items must contain at least one cheque.");
        if (req.Items.Count > BulkLimit)
            return ApiErrors.Validation($"a batch is limited to {BulkLimit} cheques per request.");

        // Read every cheque first and check it is posted and still open, before anything posts — the check is
        // all-or-nothing. A refused batch says exactly which cheques stopped it, so the person de-selects those on
        // the page and re-asks.
        var items = new List<(Guid Id, string Mark)>();
        foreach (var item in req.Items)
        {
            // The mark is trimmed and upper-cased, so " cleared " becomes CLEARED. A null mark
            // fails the check below.
            var mark = item.Mark?.Trim().ToUpperInvariant();
            if (mark is not ("CLEARED" or "BOUNCED"))
                return ApiErrors.Validation("each item's mark must be CLEARED or BOUNCED.");
            // The duplicate check scans the list built so far, and the first repeat refuses the
            // whole batch.
            if (items.Any(i => i.Item1 == item.Id))
                return ApiErrors.Validation("a cheque can appear only once in a batch.");
            items.Add((item.Id, mark));
        }
        // A null bank charge passes; only a negative value is refused.
        if (req.BankCharge is < 0) return ApiErrors.Validation("bankCharge cannot be negative.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var ids = items.Select(i => i.Id).ToArray();

        List<(Guid Id, string ChequeNo, string Status)> found;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // The same filters as the undo query apply, so cheques from other companies, deleted
            // ones and ones whose source document is not posted all count as not found below.
            found = (await conn.QueryAsync<(Guid Id, string ChequeNo, string Status)>(new CommandDefinition(
                @"SELECT p.id AS Id, p.cheque_no AS ChequeNo, p.status AS Status
FROM pdc p LEFT JOIN doc d ON d.id = p.doc_id
WHERE p.id = ANY(@Ids) AND p.company_id = @CompanyId AND NOT p.is_deleted
  AND (d.id IS NULL OR d.status IN ('SUBMITTED','AMENDED'))", new { Ids = ids, CompanyId = companyId }, cancellationToken: ct)))
                .AsList();
        }

        var refusals = new List<string>();
        foreach (var item in items)
        {
            // A default tuple has Guid.Empty as its Id, which marks a requested id the query did
            // not return.
            var p = found.FirstOrDefault(x => x.Id == item.Id);
            if (p.Id == Guid.Empty) { refusals.Add($"{item.Id} (not found)"); continue; }
            // Only REGISTERED and DEPOSITED cheques are open. Any other status is reported by
            // cheque number, for example "123456 (already cleared)".
            if (p.Status is not ("REGISTERED" or "DEPOSITED"))
                refusals.Add($"{p.ChequeNo} (already {p.Status.ToLowerInvariant()})");
        }
        if (refusals.Count > 0)
        {
            // The message lists at most eight refusals. With ten refusals it names eight and ends
            // with ", ..."; with one it ends with ".". The status code is 422.
            return Results.Json(new ApiError("BATCH_REFUSED",
                $"Nothing was posted. {refusals.Count} cheque{(refusals.Count == 1 ? "" : "s")} cannot be processed: " +
                string.Join(", ", refusals.Take(8)) + (refusals.Count > 8 ? ", ..." : ".")), statusCode: 422);
        }

        // Every cheque in the run receives the same date, bank account, bank charge and notes.
        var shared = new PdcActionRequest(req.Date, req.BankAccountCode, req.BankCharge, req.Notes);
        var rows = new List<PdcBulkActionRowResult>(items.Count);
        foreach (var (itemId, mark) in items)
        {
            // Each cheque is posted separately, in request order. A failure reported in its
            // outcome is recorded for that row, and the remaining cheques are still processed.
            var outcome = await PdcApi.ActCoreAsync(itemId, shared, mark, companyId, userId, db, posting, ct);
            rows.Add(new PdcBulkActionRowResult(itemId, outcome.Ok, outcome.DocNo, outcome.ErrorCode, outcome.ErrorMessage));
        }

        // Returns the count of cheques that succeeded, the count that failed, and each row's
        // result.
        return Results.Ok(new PdcBulkActionResult(
            rows.Count(r => r.Ok),
            rows.Count(r => !r.Ok),
            rows));
    }

    /// One cheque's slip, carrying the same printable shape a received or issued cheque prints from.
    public static async Task<IResult> SlipAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Accounting);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Party, source document and clearance document are left-joined, so their fields come back
        // null when absent. Currency falls back to the company's base currency.
        var row = await conn.QuerySingleOrDefaultAsync<SlipRow>(new CommandDefinition(
            @"SELECT p.id AS Id, p.direction AS Direction, p.status AS Status, co.name AS CompanyName,
       party.code AS PartyCode, party.name AS PartyName, p.cheque_no AS ChequeNo, p.bank AS Bank,
       p.due_date AS ChequeDate, p.amount AS Amount, COALESCE(src.currency, co.base_currency) AS Currency,
       src.doc_no AS SourceDocNo, clr.doc_no AS ClearanceDocNo, src.doc_date AS EntryDate,
       p.deposited_at AS DepositedAt, p.cleared_at AS ClearedAt, p.bounced_at AS BouncedAt, p.notes AS Notes
FROM pdc p
JOIN company co ON co.id = p.company_id
LEFT JOIN party party ON party.id = p.party_id
LEFT JOIN doc src ON src.id = p.doc_id
LEFT JOIN doc clr ON clr.id = p.clearance_doc_id
WHERE p.id = @Id AND p.company_id = @CompanyId AND NOT p.is_deleted", new { Id = id, CompanyId = companyId }, cancellationToken: ct));
        if (row is null) return ApiErrors.NotFound($"PDC {id} not found.");

        // A blank currency becomes AED; otherwise the value is trimmed and upper-cased.
        var currency = string.IsNullOrWhiteSpace(row.Currency) ? "AED" : row.Currency!.Trim().ToUpperInvariant();
        // Only the first element of the returned tuple is used; it is passed on as the slip's
        // modifier.
        var words = await ChequeApi.WordsAsync(conn, companyId, currency, row.Amount, ct);
        var modifier = words.Item1;

        return Results.Ok(new PdcSlipDto(
            row.Id, row.Direction, row.Status, row.CompanyName, row.PartyCode, row.PartyName,
            row.ChequeNo, row.Bank, row.ChequeDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            row.Amount, currency, modifier, row.SourceDocNo, row.ClearanceDocNo,
            IsoDate(row.EntryDate),
            IsoDate(row.DepositedAt), IsoDate(row.ClearedAt), IsoDate(row.BouncedAt), row.Notes));
    }

    /// <summary>
    /// A null date gives null; otherwise the date is formatted as yyyy-MM-dd with the invariant
    /// culture, dropping the time.
    /// </summary>
    internal static string? IsoDate(DateTime? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
