/*
 * Cancels a service contract through one HTTP handler. It validates against a header read made
 * outside any transaction, then opens a transaction and re-reads the row under lock before
 * writing. This guards against a concurrent change between the two reads. The header status
 * decides which checks run: drafts skip the reason and date rules. The invoice coverage read
 * before the update produces the response warning after commit.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Microsoft.AspNetCore.Http;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>
    /// Cancel a contract as of an effective date (today when left out). A live contract needs a reason
    /// from the cancel-reason list and cannot end before it started; its end date is brought forward to
    /// the effective date unless the closing invoice was already raised or finished but unbilled visits
    /// lie after it. Renewal links pointing at the contract are cleared and its future visits released,
    /// all in one transaction; a warning comes back when invoices already cover past the effective date.
    /// </summary>
    public static async Task<IResult> Cancel(
        NpgsqlDataSource db, RequestScope scope, IEntitlements ent,
        Guid id, ScReasonRequest req, CancellationToken ct)
    {
        if (Gate(ent) is { } gated) return gated;

        var cid = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var head = await HeaderAsync(conn, cid, id, null, ct);
        if (head is null)
            return ApiErrors.NotFound("contract not found.");
        // Item1 of the header tuple is the contract status, and the checks below branch on it.
        if (head.Value.Item1 == "CANCELLED")
            return ApiErrors.Conflict("ALREADY_CANCELLED", "The contract is already cancelled.");

        // The reason is upper-cased so that it matches the case-insensitive lookup. For a draft it
        // is stored without checking it against the list.
        var reason = Blank(req.ReasonCode)?.ToUpperInvariant();
        await EnsureSeededAsync(conn, cid, ct);
        if (head.Value.Item1 != "DRAFT")
        {
            if (reason is null)
                return ApiErrors.Validation("Pick the reason the contract is ending.");
            if (!await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT EXISTS (SELECT 1 FROM sc_lookup WHERE company_id = @C AND kind = 'CANCEL_REASON' AND upper(code) = @R AND NOT is_deleted)",
                    new { C = cid, R = reason }, cancellationToken: ct)))
                return ApiErrors.Validation("That is not a cancel reason in the list.");
        }

        var effective = Today();
        var rawDate = Blank(req.EffectiveDate);
        // TryDate overwrites the default of today through its out parameter, and the handler
        // returns on failure.
        if (rawDate is not null && !TryDate(rawDate, out effective))
            return ApiErrors.Validation("effective date must be yyyy-MM-dd.");
        // Item4 is the start date that this error message refers to, so a live contract cannot end
        // before it began.
        if (head.Value.Item1 != "DRAFT" && effective < head.Value.Item4)
            return ApiErrors.Validation("The effective date cannot be before the contract started.");

        await using var tx = await conn.BeginTransactionAsync(ct);
        // This re-reads the row with FOR UPDATE inside the transaction, so the status checked here
        // cannot change before commit.
        var current = await conn.QuerySingleOrDefaultAsync<(string Status, DateOnly End)?>(new CommandDefinition(
            "SELECT status, end_date FROM sc_contract WHERE id = @Id FOR UPDATE",
            new { Id = id }, tx, cancellationToken: ct));
        // The advisory lock on this contract's key lasts until commit or rollback. Any other
        // transaction taking the same key waits for it.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('sc_billing:' || @K::text))",
            new { K = id }, tx, cancellationToken: ct));
        // Returning here leaves the transaction uncommitted, so disposing it rolls it back.
        if (current is null || current.Value.Status == "CANCELLED")
            return ApiErrors.Conflict("ALREADY_CANCELLED", "The contract is already cancelled.");

        // The result is null when the contract has no billing rows, and then no warning is
        // produced.
        var billedTo = await conn.ExecuteScalarAsync<DateOnly?>(new CommandDefinition(
            "SELECT max(period_to) FROM sc_billing WHERE contract_id = @Id AND NOT is_deleted",
            new { Id = id }, tx, cancellationToken: ct));

        // These checks apply only when the end date moves earlier. For example, a contract ending
        // on the 30th and cancelled effective the 10th is checked, but one cancelled effective the
        // 30th is not.
        if (head.Value.Item1 != "DRAFT" && effective < current.Value.End)
        {
            if (await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                    "SELECT EXISTS (SELECT 1 FROM sc_billing WHERE contract_id = @Id AND kind = 'CLOSING' AND NOT is_deleted)",
                    new { Id = id }, tx, cancellationToken: ct)))
                return ApiErrors.Conflict("BILLING_LOCKED",
                    "The final per-visit invoice was already raised for this contract (term ending " + Dmy(current.Value.End)
                    + "), so it can no longer end earlier. Issue a credit note for the part no longer due instead.");

            // Visits from the day after the effective date onward count as orphans. Visits on the
            // effective day stay inside the term.
            var orphans = await DoneUnbilledAfterAsync(conn, tx, id, null, effective.AddDays(1), ct);
            if (orphans.Count > 0)
                return ApiErrors.Validation(OrphanMessage(orphans, "an end date"));
        }

        // The CASE repeats the shortening rule in SQL. GREATEST keeps the end date from falling
        // before start_date.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE sc_contract SET status = 'CANCELLED', cancel_reason_code = @R, cancel_note = @N, cancelled_at = now(), updated_by = @U,
                   end_date = CASE WHEN status <> 'DRAFT' AND @Eff < end_date THEN GREATEST(@Eff, start_date) ELSE end_date END
            WHERE id = @Id AND status <> 'CANCELLED'
            """,
            new { Id = id, R = reason, N = Blank(req.Note), U = userId, Eff = effective }, tx, cancellationToken: ct));
        if (updated == 0)
            return ApiErrors.Conflict("ALREADY_CANCELLED", "The contract is already cancelled.");

        // Other contracts that list this one as their renewal target lose that link.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_contract SET renewed_to_id = NULL, updated_by = @U WHERE renewed_to_id = @Id",
            new { Id = id, U = userId }, tx, cancellationToken: ct));

        // Only visits after the effective date are released, matching the new end date.
        var visitsCancelled = await CancelFutureVisitsAsync(
            conn, tx, null, id, "Contract cancelled", null, effective.AddDays(1), userId, ct);
        await tx.CommitAsync(ct);

        // The comparison uses coverage read before the update, against the requested effective
        // date.
        string? warning = billedTo is { } coveredTo && coveredTo > effective
            ? $"Invoices already cover up to {Dmy(coveredTo)}, after the effective date {Dmy(effective)}: issue a credit note for the unused part."
            : null;
        return Results.Ok(new
        {
            id,
            status = "CANCELLED",
            visitsCancelled,
            effectiveDate = Iso(effective),
            warning,
        });
    }
}
