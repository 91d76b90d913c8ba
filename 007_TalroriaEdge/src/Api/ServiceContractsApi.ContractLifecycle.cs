/*
 * Runs a service contract's lifecycle over PostgreSQL through Dapper: drafting a contract from a
 * quotation or sales order, putting it on hold, resuming it, cancelling it and regenerating its
 * visits. Each public handler checks Gate first, takes company and user from the request scope,
 * and reads the contract header outside any transaction. It then opens a transaction whose status
 * update repeats the expected status in its WHERE clause, so a concurrent change shows up as zero
 * rows and a conflict. Visit rows change in the same transaction as the header, and hold and
 * cancel both use CancelFutureVisitsAsync. Update and cancel wrap their core in a catch that turns
 * deadlocks and serialization failures into a conflict.
 */
using Dapper;

using Npgsql;

using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>Bulk-cancels visits: these services (one call's lines) and/or this contract, planned only, from a date on.</summary>
    private static Task<int> CancelFutureVisitsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid[]? serviceIds,
        Guid? contractId, string? note, string? reasonCode, DateOnly fromDate, Guid userId, CancellationToken ct) =>
        conn.ExecuteAsync(new Dapper.CommandDefinition("""
            UPDATE sc_visit SET status = 'CANCELLED', reason_code = @R, reason_note = @Note, updated_by = @U
            WHERE NOT is_deleted AND status = 'PLANNED' AND scheduled_date >= @From
              AND ((@Svc::uuid[] IS NOT NULL AND service_id = ANY(@Svc)) OR (@K::uuid IS NOT NULL AND contract_id = @K))
            """,
            new { Svc = serviceIds, K = contractId, Note = note, R = reasonCode, From = fromDate, U = userId }, transaction: tx, cancellationToken: ct));

    /// <summary>A deadlock or a serialization failure: two writers hit the same contract at once.</summary>
    private static bool IsWriteRace(PostgresException e) => e.SqlState is "40P01" or "40001";

    /// <summary>
    /// Shared by the update and cancel wrappers, so both report a write race with the same code and
    /// message.
    /// </summary>
    private static IResult WriteRaceResult() =>
        ApiErrors.Conflict("CHANGED_MEANWHILE", "The contract was being changed by someone else at the same moment. Reload it and try again.");

    public static async Task<IResult> UpdateContractAsync(Guid id, ScContractRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Only deadlocks and serialization failures are caught here; any other PostgresException
        // or error reaches the caller unchanged.
        try
        {
            return await UpdateContractCoreAsync(id, req, ent, db, scope, ct);
        }
        catch (PostgresException sql) when (IsWriteRace(sql))
        {
            return WriteRaceResult();
        }
    }

    /// <summary>Make a contract in draft from a quotation or a sales order.</summary>
    /// <remarks>
    /// The service lines (a 'SERVICE' kind item) are pre-filled as the contract's lines, each with
    /// freq_kind 'WEEKLY', and the monthly fee of each line is the line's net value, qty times rate
    /// less its discount, spread over the twelve months of the term. Non-service lines are returned
    /// in the count of skipped lines so the operator knows what was left out.
    /// </remarks>
    public static async Task<IResult> ContractFromOrderAsync(Guid docId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A non-null result from Gate ends the request before any database work.
        IResult? gate = Gate(ent);
        if (gate is not null)
            return gate;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);

        (string Type, string Status, Guid? Party, string No, Guid? RefDoc, string? Notes, Guid? Salesman)? doc = await conn.QuerySingleOrDefaultAsync<(string, string, Guid?, string, Guid?, string?, Guid?)?>(new CommandDefinition("""
            SELECT doc_type, status, party_id, doc_no, ref_doc_id, notes, salesman_id FROM doc WHERE id = @D AND company_id = @C AND NOT is_deleted
            """, new { D = docId, C = companyId }, cancellationToken: ct));
        // The lookup is limited to the caller's company and skips soft-deleted rows, so a document
        // of another company is reported as not found.
        if (doc is null)
            return ApiErrors.NotFound("document not found.");
        (string docType, string docStatus, Guid? partyId, string docNo, Guid? refDoc, _, Guid? salesmanId) = doc.Value;
        // Only quotations (SQ) and sales orders (SO) qualify; any other document type is refused
        // before its lines are read.
        if (docType is not ("SQ" or "SO"))
            return ApiErrors.Validation("A contract is made from a quotation or a sales order.");
        // Only DRAFT and CANCELLED are refused, so every other status passes this check.
        if (docStatus is "DRAFT" or "CANCELLED")
            return ApiErrors.Validation($"The {docType} is {docStatus}; confirm it first.");
        // The party becomes the contract's party_id, so a document without a customer cannot go
        // further.
        if (partyId is null)
            return ApiErrors.Validation("The document has no customer.");

        // Both document columns are matched. For example, an SO whose ref_doc_id is quotation X
        // stores X as quotation_doc_id, so a later request for X finds that contract and gets
        // CONTRACT_EXISTS. Cancelled contracts do not block a new one.
        string? existing = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT contract_no FROM sc_contract WHERE company_id = @C AND NOT is_deleted AND status <> 'CANCELLED' AND (order_doc_id = @D OR quotation_doc_id = @D) LIMIT 1
            """, new { C = companyId, D = docId }, cancellationToken: ct));
        if (existing != null)
            return ApiErrors.Conflict("CONTRACT_EXISTS", "Contract " + existing + " was already made from this document.");

        // disc_amt is read as zero when it is missing, and the order by line_no sets the order in
        // which contract line numbers are handed out below.
        IEnumerable<(Guid Item, string ItemType, string Description, string Name, decimal Qty, decimal Rate, decimal Disc)> lines = await conn.QueryAsync<(Guid Item, string ItemType, string Description, string Name, decimal Qty, decimal Rate, decimal Disc)>(new CommandDefinition("""
            SELECT l.item_id, i.item_type, l.description, i.name, l.qty, l.rate, COALESCE(l.disc_amt, 0)
            FROM doc_line l JOIN item i ON i.id = l.item_id
            WHERE l.doc_id = @D AND NOT l.is_deleted ORDER BY l.line_no
            """, new { D = docId }, cancellationToken: ct));
        List<(Guid Item, string ItemType, string Description, string Name, decimal Qty, decimal Rate, decimal Disc)> all = lines.ToList();
        // Only items of type SERVICE become contract lines; the rest are counted in the reply as
        // skipped lines.
        List<(Guid Item, string ItemType, string Description, string Name, decimal Qty, decimal Rate, decimal Disc)> service = all.Where(l => l.ItemType == "SERVICE").ToList();
        if (service.Count == 0)
            return ApiErrors.Conflict("NO_SERVICE_LINES", "The document has no service items. A contract is made from service lines.");

        // A quotation is its own quotation reference, while a sales order passes its ref_doc_id,
        // which may be null.
        Guid? quotationDocId = docType == "SQ" ? docId : refDoc;
        (Guid? branchId, IResult? branchErr) = await NewContractBranchAsync(conn, companyId, docId, scope, ct);
        // The branch is resolved before the transaction opens, so a branch error returns with
        // nothing written.
        if (branchErr is not null)
            return branchErr;
        // Every check above runs before this transaction opens. The contract number, header and
        // lines are then committed together, or none of them are.
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // The number is taken inside the same transaction as the insert, which uses it.
        string no = await NextContractNoAsync(conn, tx, companyId, userId, ct);
        DateOnly today = Today();
        // The contract starts as a one-year DRAFT from today, and order_doc_id is set only when
        // the source is a sales order.
        Guid id = await conn.ExecuteScalarAsync<Guid>(new Dapper.CommandDefinition("""
            INSERT INTO sc_contract (company_id, branch_id, contract_no, party_id, title, quotation_doc_id, order_doc_id, salesman_id, status, term_kind, start_date, end_date, notes, created_by, updated_by)
            VALUES (@C, @B, @No, @P, @Title, @Q, @O, @Sm, 'DRAFT', 'YEAR', @Start, @End, @Notes, @U, @U) RETURNING id
            """, new
        {
            C = companyId, B = branchId, No = no, P = partyId,
            Title = "From " + docType + " " + docNo,
            Q = quotationDocId,
            O = docType == "SO" ? (Guid?)docId : null,
            Sm = salesmanId,
            Start = today, End = TermEnd(today, "YEAR"),
            Notes = "Prefilled from " + docType + " " + docNo + ": each line's net value is spread over the 12 months of the term as the monthly fee. Check the fees and the visit pattern before activating.",
            U = userId
        }, transaction: tx, cancellationToken: ct));

        int n = 0;
        foreach ((Guid item, string itemType, string desc, string name, decimal qty, decimal rate, decimal disc) in service)
        {
            n++;
            // The net value is qty times rate less the discount. For example, qty 2 at rate 600
            // with 0 discount passes 1200 to MonthlyFromTotal with 12. Where Blank yields null for
            // the description, the item's name is used.
            await conn.ExecuteAsync(new Dapper.CommandDefinition("""
                INSERT INTO sc_contract_service (company_id, contract_id, line_no, item_id, description, freq_kind, monthly_fee, updated_by)
                VALUES (@C, @K, @No, @I, @Desc, 'WEEKLY', @Fee, @U)
                """, new { C = companyId, K = id, No = n, I = item, Desc = Blank(desc) ?? name, Fee = ServiceContractSchedule.MonthlyFromTotal((qty * rate) - disc, 12), U = userId }, transaction: tx, cancellationToken: ct));
        }

        await tx.CommitAsync(ct);
        // skippedLines is all lines minus service lines, so non-service items show up here and not
        // as errors.
        return Results.Ok(new { id, contractNo = no, serviceLines = service.Count, skippedLines = all.Count - service.Count });
    }

    /// <summary>A contract's header for a state change: status, party, contract no, term, basis and the party's name.</summary>
    private static Task<(string Status, Guid Party, string No, DateOnly Start, DateOnly End, string BillingBasis, Guid? JobCenterId, string PartyName)?> HeaderAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, NpgsqlTransaction? tx, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<(string, Guid, string, DateOnly, DateOnly, string, Guid?, string)?>(new CommandDefinition("""
            SELECT c.status, c.party_id, c.contract_no, c.start_date, c.end_date, c.billing_basis, c.job_center_id, p.name
            FROM sc_contract c JOIN party p ON p.id = c.party_id WHERE c.id = @Id AND c.company_id = @C AND NOT c.is_deleted
            """, new { Id = id, C = companyId }, transaction: tx, cancellationToken: ct));

    /// <summary>Puts an active contract on hold: its planned visits from today are cancelled.</summary>
    public static async Task<IResult> HoldContractAsync(Guid id, ScReasonRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        IResult? gate = Gate(ent);
        if (gate is not null)
            return gate;
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        var header = await HeaderAsync(conn, companyId, id, null, ct);
        if (header is null) return ApiErrors.NotFound("contract not found.");
        // This check runs on a read taken outside the transaction, and the guarded update below
        // catches a change made after it.
        if (header.Value.Status != "ACTIVE")
            return ApiErrors.Conflict("NOT_ACTIVE", $"The contract is {header.Value.Status}; only an active contract can be put on hold.");

        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);
        // New text is appended to the notes. If notes is null, notes || E'\n' is also null,
        // COALESCE turns it into '', and the hold note becomes the whole text. Otherwise it goes
        // on a new line. A blank request note leaves just "On hold" and the date.
        int rows = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE sc_contract SET status = 'ON_HOLD', notes = COALESCE(notes || E'\n', '') || @Note, updated_by = @U WHERE id = @Id AND status = 'ACTIVE'
            """, new { Id = id, Note = "On hold " + Dmy(Today()) + (Blank(req.Note) is { } n ? ": " + n : ""), U = userId }, transaction: tx, cancellationToken: ct));
        // Zero rows means the status left ACTIVE after the header read. The uncommitted
        // transaction is disposed, so nothing is written.
        if (rows == 0)
            return ApiErrors.Conflict("NOT_ACTIVE", "The contract changed meanwhile; open it again.");

        // The reason code HOLD is what ResumeContractAsync looks for, so only the visits cancelled
        // here can be restored later.
        int cancelled = await CancelFutureVisitsAsync(conn, tx, null, id, "Contract on hold", "HOLD", Today(), userId, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status = "ON_HOLD", cancelledVisits = cancelled });
    }

    /// <summary>Resumes a contract on hold: it is active again and its visits from today are regenerated for the current services.</summary>
    public static async Task<IResult> ResumeContractAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        IResult? gate = Gate(ent);
        if (gate is not null)
            return gate;
        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        var header = await HeaderAsync(conn, companyId, id, null, ct);
        if (header is null) return ApiErrors.NotFound("contract not found.");
        // Only ON_HOLD can be resumed; an active, draft or cancelled contract gets NOT_ON_HOLD.
        if (header.Value.Status != "ON_HOLD")
            return ApiErrors.Conflict("NOT_ON_HOLD", $"The contract is {header.Value.Status}; only a contract on hold can be resumed.");

        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);
        int rows = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE sc_contract SET status = 'ACTIVE', updated_by = @U WHERE id = @Id AND status = 'ON_HOLD'
            """, new { Id = id, U = userId }, transaction: tx, cancellationToken: ct));
        if (rows == 0)
            return ApiErrors.Conflict("NOT_ON_HOLD", "The contract changed meanwhile; open it again.");

        // Only visits from today that were cancelled with reason HOLD are set back to PLANNED.
        // Their service line must still be active and not deleted, and the visit's date must fall
        // inside the line's effective_from and effective_to, where a null bound means no limit.
        int restored = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE sc_visit v SET status = 'PLANNED', reason_code = NULL, reason_note = NULL, updated_by = @U
            FROM sc_contract_service s
            WHERE s.id = v.service_id AND v.contract_id = @Id AND NOT v.is_deleted AND v.status = 'CANCELLED' AND v.reason_code = 'HOLD' AND v.scheduled_date >= @Today
              AND NOT s.is_deleted AND s.is_active                                                -- only for lines still in force on the visit's day
              AND (s.effective_from IS NULL OR v.scheduled_date >= s.effective_from) AND (s.effective_to IS NULL OR v.scheduled_date <= s.effective_to)
            """, new { Id = id, U = userId, Today = Today() }, transaction: tx, cancellationToken: ct));
        (int added, _) = await GenerateVisitsAsync(conn, tx, companyId, id, Today(), userId, ct);
        // Restoring runs before generation in the same transaction. The reply's restoredVisits is
        // the sum of restored and newly generated visits.
        added += restored;

        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status = "ACTIVE", restoredVisits = added });
    }

    /// <summary>Cancels a contract; a write clash with another user is reported as a conflict.</summary>
    public static async Task<IResult> CancelContractAsync(Guid id, ScReasonRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        try
        {
            return await CancelContractCoreAsync(id, req, ent, db, scope, ct);
        }
        catch (PostgresException sql) when (IsWriteRace(sql))
        {
            return WriteRaceResult();
        }
    }

    /// <summary>
    /// The header read and the status check happen outside the transaction, and the guarded update
    /// below repeats the expected status.
    /// </summary>
    private static async Task<IResult> CancelContractCoreAsync(Guid id, ScReasonRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        IResult? gate = Gate(ent);
        if (gate is not null)
            return gate;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        var header = await HeaderAsync(conn, companyId, id, null, ct);
        if (header is null) return ApiErrors.NotFound("contract not found.");

        // Only ACTIVE and DRAFT contracts can be cancelled, and each takes its own path below.
        bool unactivate = header.Value.Status == "ACTIVE";
        bool draft = header.Value.Status == "DRAFT";
        if (!unactivate && !draft)
            return ApiErrors.Conflict("NOT_CANCELLABLE", "The contract is " + header.Value.Status + "; only a draft or an active contract can be cancelled.");

        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        // An active contract becomes CANCELLED with today's date and the reason code. A draft is
        // only soft-deleted, and the reply reports it as DELETED.
        int rows = await conn.ExecuteAsync(new Dapper.CommandDefinition(unactivate
            ? "UPDATE sc_contract SET status = 'CANCELLED', cancelled_at = CURRENT_DATE, cancel_reason = @R, updated_by = @U WHERE id = @Id AND status = 'ACTIVE'"
            : "UPDATE sc_contract SET is_deleted = true, updated_by = @U WHERE id = @Id AND status = 'DRAFT'",
            new { R = req.ReasonCode, U = userId, Id = id }, transaction: tx, cancellationToken: ct));
        if (rows == 0)
            return ApiErrors.Conflict(unactivate ? "NOT_ACTIVE" : "NOT_DRAFT", "The contract changed meanwhile; open it again.");

        // Visits are cancelled only on the active path, and with a null reason code, so resuming
        // never restores them.
        if (unactivate)
            await CancelFutureVisitsAsync(conn, tx, null, id, "Contract cancelled", null, Today(), userId, ct);

        await tx.CommitAsync(ct);
        return Results.Ok(new { id, status = unactivate ? "CANCELLED" : "DELETED" });
    }

    /// <summary>Generates an active contract's visits from today: forward the schedule window.</summary>
    public static async Task<IResult> RegenerateVisitsAsync(Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        IResult? gate = Gate(ent);
        if (gate is not null)
            return gate;

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        var header = await HeaderAsync(conn, companyId, id, null, ct);
        if (header is null) return ApiErrors.NotFound("contract not found.");
        // Visits are generated only for an ACTIVE contract; a contract on hold gets its visits
        // back through resume.
        if (header.Value.Status != "ACTIVE")
            return ApiErrors.Conflict("NOT_ACTIVE", "Visits are generated for an active contract.");

        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);
        (int added, int removed) = await GenerateVisitsAsync(conn, tx, companyId, id, Today(), userId, ct);

        await tx.CommitAsync(ct);
        // Both counts come from GenerateVisitsAsync: removed is returned as kickedOffVisits.
        return Results.Ok(new { id, addedVisits = added, kickedOffVisits = removed });
    }
}
