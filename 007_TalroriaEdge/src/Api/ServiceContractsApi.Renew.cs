/*
 * Renews a service contract in one request: checks the old contract, works out the new period and
 * uplift, then inserts a successor draft with copies of its service lines. The read, the checks
 * and any branch creation run on the open connection before the transaction starts. The insert,
 * the line copy, the repricing and the link back to the old contract share one transaction. The
 * conditional link update decides the outcome, so two concurrent renewals cannot both commit.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    /// <summary>Renews a contract: a new DRAFT with start = dayAfter(old.end) unless a later start is given,
    /// the contract fields carried over, the service lines still in force at the old end copied and
    /// repriced by the uplift, the old one linked both ways. A custom term runs as long as the old one did.</summary>
    private static async Task<IResult> RenewContract(Guid id, ScRenewRequest req, IEntitlements ent, RequestScope scope, NpgsqlDataSource db, CancellationToken ct)
    {
        // When Gate yields a result, it is returned unchanged and nothing else runs.
        if (Gate(ent) is { } g) return g;
        var company = await scope.CompanyIdAsync(ct);
        // The user id is stored as created_by and updated_by on every row written below.
        var branch = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var old = await RowAsync(conn, "SELECT status, renewed_to_id, start_date::text AS start_date, end_date::text AS end_date, renewal_uplift_pct, term_kind FROM sc_contract WHERE id = @Id AND company_id = @C AND NOT is_deleted",
            new { Id = id, C = company }, ct);
        if (old is null) return ApiErrors.NotFound("contract not found.");
        var oldStatus = (string)old["status"];
        // Only ACTIVE, ON_HOLD or EXPIRED contracts qualify; any other status, such as DRAFT, gets
        // a conflict.
        if (oldStatus is not ("ACTIVE" or "ON_HOLD" or "EXPIRED")) return ApiErrors.Conflict("CANNOT_RENEW", $"A {oldStatus} contract cannot be renewed.");
        // This early check gives a clear error; the conditional update near the end enforces the
        // rule under concurrency.
        if (old["renewedToId"] is Guid) return ApiErrors.Conflict("ALREADY_RENEWED", "This contract was already renewed.");
        TryDate((string)old["startDate"], out var oldStart);
        TryDate((string)old["endDate"], out var oldEnd);
        DateOnly start;
        if (Blank(req.StartDate) is { } s)
        {
            if (!TryDate(s, out start)) return ApiErrors.Validation("start date must be yyyy-MM-dd.");
        }
        else start = oldEnd.AddDays(1);
        // The default start, the day after the old end, always passes; a requested start on or
        // before the old end is rejected.
        if (start <= oldEnd) return ApiErrors.Validation($"The renewal starts after the current contract ends ({Dmy(oldEnd)}); two contracts must not bill the same days.");
        // A request value overrides the stored uplift. The range is inclusive, so -50 and 100 pass
        // and 150 fails.
        var pct = req.UpliftPct ?? (decimal)old["renewalUpliftPct"];
        if (pct is < -50 or > 100) return ApiErrors.Validation("uplift must be between -50 and 100 percent.");
        // If the old contract runs from day N to day N+364, this gives 364 days. The new end is
        // then start+364, the same 365 inclusive days.
        var periodDays = oldEnd.DayNumber - oldStart.DayNumber;
        var termKind = (string)old["termKind"];
        var newEnd = termKind == "CUSTOM" ? start.AddDays(periodDays) : TermEnd(start, termKind);
        // This lookup and any branch creation happen before the transaction opens, so they are not
        // undone if a later step fails.
        var branchId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("SELECT branch_id FROM sc_contract WHERE id = @Id", new { Id = id }, cancellationToken: ct));
        if (branchId is null)
        {
            var (newBranch, errNb) = await NewContractBranchAsync(conn, company, null, scope, ct);
            if (errNb is not null) return errNb;
            branchId = newBranch;
        }

        await using var tx = await conn.BeginTransactionAsync(ct);
        // The contract number is taken inside the transaction, together with the insert that uses
        // it.
        var no = await NextContractNoAsync(conn, tx, company, branch, ct);
        // The row is copied from the old contract, but the quotation is cleared, the status is
        // DRAFT and renewed_from_id points back to the old contract.
        var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            """
            INSERT INTO sc_contract (company_id, branch_id, contract_no, party_id, title, quotation_doc_id, salesman_id, team_id, status, term_kind, start_date, end_date,
              billing_frequency, billing_timing, billing_day, billing_basis, prorate, invoice_mode, payment_term_id, auto_renew, renewal_notice_days, renewal_uplift_pct,
              renewed_from_id, notes, period_anchor, created_by, updated_by)
            SELECT company_id, @B, @No, party_id, title, NULL, salesman_id, team_id, 'DRAFT', term_kind, @Start, @End,
              billing_frequency, billing_timing, billing_day, billing_basis, prorate, invoice_mode, payment_term_id, auto_renew, renewal_notice_days, renewal_uplift_pct,
              id, 'Renewal of ' || contract_no || ' (' || @Uplift::text || '% uplift). Check the fees before activating.', period_anchor, @U, @U
            FROM sc_contract WHERE id = @Id RETURNING id
            """,
            new { Id = id, B = branchId, No = no, Start = start, End = newEnd, Uplift = pct, U = branch }, tx, cancellationToken: ct));
        // Lines that ended before the old end are dropped. CUSTOM_DATES lines get an empty date
        // list, because the copied dates belong to the old period.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO sc_contract_service (company_id, contract_id, line_no, site_id, item_id, description, freq_kind, interval_n, weekdays, month_day, custom_dates, visit_time,
              duration_minutes, team_id, monthly_fee, visit_rate, checklist, is_active, bill_basis, updated_by)
            SELECT s.company_id, @New, s.line_no, s.site_id, s.item_id, s.description, s.freq_kind, s.interval_n, s.weekdays, s.month_day,
              CASE WHEN s.freq_kind = 'CUSTOM_DATES' THEN '[]'::jsonb ELSE s.custom_dates END, s.visit_time, s.duration_minutes, s.team_id,
              s.monthly_fee, s.visit_rate, s.checklist, s.is_active, s.bill_basis, @U
            FROM sc_contract_service s JOIN sc_contract c ON c.id = s.contract_id
            WHERE s.contract_id = @Id AND NOT s.is_deleted AND (s.effective_to IS NULL OR s.effective_to >= c.end_date)
            ORDER BY s.line_no, s.effective_from NULLS FIRST
            """,
            new { Id = id, New = newId, U = branch }, tx, cancellationToken: ct));
        // All lines of the new contract are fresh copies, so each one is repriced exactly once.
        var newFees = await conn.QueryAsync<(Guid Id, decimal Fee, decimal Rate)>(
            new CommandDefinition("SELECT id, monthly_fee, visit_rate FROM sc_contract_service WHERE contract_id = @New", new { New = newId }, tx, cancellationToken: ct));
        foreach (var (lineId, fee, rate) in newFees)
            await conn.ExecuteAsync(new CommandDefinition("UPDATE sc_contract_service SET monthly_fee = @F, visit_rate = @R WHERE id = @Id",
                new { Id = lineId, F = ServiceContractSchedule.Uplift(fee, pct), R = ServiceContractSchedule.Uplift(rate, pct) }, tx, cancellationToken: ct));
        // The successor link is the renewal mutex: only one successor, a renewed contract renews once.
        var rows = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE sc_contract SET renewed_to_id = @New, status = CASE WHEN end_date < @Today AND status = 'ACTIVE' THEN 'EXPIRED' ELSE status END, updated_by = @U WHERE id = @Id AND renewed_to_id IS NULL",
            new { Id = id, New = newId, U = branch, Today = Today() }, tx, cancellationToken: ct));
        // Returning without a commit disposes the transaction, which rolls back the new contract
        // and its lines.
        if (rows == 0) return ApiErrors.Conflict("ALREADY_RENEWED", "This contract was renewed meanwhile.");
        await tx.CommitAsync(ct);
        // Dates are returned in ISO form so that the client can show the new period.
        return Results.Ok(new { id = newId, contractNo = no, startDate = Iso(start), endDate = Iso(newEnd) });
    }
}
