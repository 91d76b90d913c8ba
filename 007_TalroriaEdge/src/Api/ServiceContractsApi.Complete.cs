/*
 * Completes a visit under a service contract. The request is checked in this order: entitlement,
 * rating range, visit status, contract rules and date. Then the check-in and check-out times and
 * the checklist are worked out. One transaction marks the visit DONE and freezes its crew. After
 * the commit, supervisors may be notified and a completion message is sent, with a token that
 * cannot be cancelled.
 */
using System.IO.Compression;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

public static partial class ServiceContractsApi
{
    public static async Task<IResult> Complete(Guid id, ScCompleteRequest req, IEntitlements ent,
        RequestScope scope, SmtpSecretStore secrets, NpgsqlDataSource db, CancellationToken ct)
    {
        if (Gate(ent) is { } gated) return gated;
        // A null rating passes this check; only a given value outside 1–5, such as 0 or 6, is
        // rejected.
        if (req.Rating is < 1 or > 5) return ApiErrors.Validation("The rating is 1 to 5.");
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        var visit = await LoadVisitAsync(conn, companyId, id, null, ct);
        if (visit is null) return ApiErrors.NotFound("visit not found.");
        if (visit.Status is not ("PLANNED" or "IN_PROGRESS"))
            return ApiErrors.Conflict("VISIT_LOCKED", $"The visit is {visit.Status}; it cannot be completed again.");
        if (ContractAllowsRecording(visit) is { } noRecording) return noRecording;
        if (visit.Date > Today()) return ApiErrors.Validation("This visit is scheduled for a later day; it cannot be completed before it happens.");

        var (checkIn, checkOut, error) = await RecordedTimesAsync(conn, req, visit, scope, ct);
        if (error is not null) return error;
        var checklistProblem = await CompletionProblemAsync(conn, companyId, id, req, ct);
        if (checklistProblem is not null) return ApiErrors.Validation(checklistProblem);
        // Items whose text Blank maps to null are dropped and at most 60 are kept. A missing Done
        // becomes false.
        string? checklist = req.Checklist is null ? null : JsonSerializer.Serialize(req.Checklist
            .Where(c => Blank(c.Text) is not null).Take(60)
            .Select(c => new { text = c.Text.Trim(), done = c.Done ?? false, note = Blank(c.Note) }), Json);

        // The status change and the crew snapshot succeed or fail together.
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // The check-in time falls back to the stored value, then to now. The stored
            // coordinates win over the request's. Omitted fields keep their old values.
            var affected = await conn.ExecuteAsync(new CommandDefinition(
"""
UPDATE sc_visit SET status = 'DONE', completed_at = now(), completed_by = @U,
  check_in_at = COALESCE(@In::timestamptz, check_in_at, now()), check_out_at = COALESCE(@Out::timestamptz, now()),
  check_in_lat = COALESCE(check_in_lat, @Lat), check_in_lng = COALESCE(check_in_lng, @Lng),
  checklist = COALESCE(@Checklist::jsonb, checklist), remarks = COALESCE(@Remarks, remarks), customer_signed_by = COALESCE(@Signed, customer_signed_by),
  customer_rating = COALESCE(@Rating, customer_rating), updated_by = @U
WHERE id = @Id AND status IN ('PLANNED','IN_PROGRESS')
""",
                new { Id = id, U = userId, In = checkIn, Out = checkOut, Lat = req.Latitude, Lng = req.Longitude,
                    Checklist = checklist, Remarks = Blank(req.Remarks), Signed = Blank(req.SignedBy), Rating = req.Rating },
                cancellationToken: ct, transaction: tx));
            // The WHERE clause repeats the status check. If another request finished the visit
            // after it was loaded, no row matches.
            if (affected is 0)
                return ApiErrors.Conflict("VISIT_LOCKED", "The visit changed meanwhile; open it again.");
            await FreezeVisitCrewAsync(conn, tx, companyId, id, userId, ct);
            await tx.CommitAsync(ct);
        }

        // The supervisor hears out badly rated visits.
        var ct0 = CancellationToken.None;
        // A null rating is not low, so it triggers no notification.
        var lowRating = req.Rating is <= 2;
        // Settings are only read when the rating is low.
        if (lowRating && (await LoadSettingsAsync(conn, companyId, ct0, null)).NotifyLowRating)
            await NotifySupervisorsAsync(conn, null, companyId, id, $"Low rating {req.Rating}/5", Blank(req.Remarks) ?? "", ct0);
        // The outcome of sending goes back to the caller as emailOutcome.
        var remained = await SendCompletionMessageAsync(conn, companyId, id, secrets, ct0);
        return Results.Ok(new { id, status = "DONE", emailOutcome = remained });
    }
}
