using System.Globalization;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The job timeline's free-text note. A note is an <c>audit_log</c> row
/// (<c>event='garage.job.note'</c>), nothing more: the technician's commentary, shown on the job's
/// timeline and in the per-job activity feed; no schema change, no second doc model, no table to
/// migrate. Gated <c>garage.job.progress</c> (or <c>garage.amend</c>): a note is technician work.
/// </summary>
public static class GarageJobNotesApi
{
    public const string Event = "garage.job.note";
    public const int MaxLength = 500;

    /// <summary>The permission to edit during the progress state (mechanical work time).</summary>
    public const string ProgressKey = "garage.job.progress";

    /// <summary>The permission to edit an estimate-driven job before close.</summary>
    public const string AmendKey = "garage.amend";

    public static async Task<IResult> AddAsync(Guid id, JobNoteRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The entitlement gate runs before anything else, so a tenant without Garage never reaches
        // the permission or input checks.
        if (GarageAccess.Gate(ent) is { } gate) return gate;
        var user = await scope.UserAsync(ct);
        // Only for sessions WITH a user record: a bearer token (the mobile/field surface) carries no
        // TalroriaUser, and its Garage gate is the authority there. An explicit empty grant gets a
        // clear 403 naming the keys that unlock notes.
        if (user is not null && !user.Has(ProgressKey) && !user.Has(AmendKey))
            return ApiErrors.Forbidden(
                $"Missing permission {ProgressKey} (or {AmendKey}): adding a note needs the right to work on the job.");
        // Null body or text becomes empty, and whitespace is trimmed before the length checks, so
        // "   " is rejected as NOTE_EMPTY, not stored.
        var text = (req?.Text ?? "").Trim();
        if (text.Length == 0)
            return GarageErrors.Validation("NOTE_EMPTY", "Write the note first.");
        // The limit applies to the trimmed text; 520 characters with 20 spaces of padding passes
        // as 500.
        if (text.Length > MaxLength)
            return GarageErrors.Validation("NOTE_TOO_LONG", $"A note can be at most {MaxLength} characters; this one is {text.Length}.");
        var cid = await scope.CompanyIdAsync(ct);
        var uid = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The note insert and the notification share this transaction, so a failed notification
        // leaves no note behind.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Tenant-scoped load (404 if it is not this company's job), then the job-doc status gate (409 once the job is past its editable states).
        var (job, jerr) = await GarageEstimatesApi.LoadJobAsync(conn, tx, cid, id, user, forUpdate: false, ct);
        if (jerr is not null) return jerr;
        // Only SUBMITTED and AMENDED take notes; every other status gets a 409, never a 404.
        if (job.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Conflict("JOB_NOT_OPEN",
                $"Job card {GarageJobList.JobNoOf(job.DocNo)} is {job.Status}; notes go on a live job card.");
        // The note and the audited event in ONE row: an audit_log row IS the note, so the timeline and the job's activity feed can never disagree about whether a note exists.
        var added = await conn.QuerySingleAsync<(DateTime At, string? UserName)>(
            new CommandDefinition(
            """
            WITH ins AS (
              INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)
              VALUES (@CompanyId, @UserId, 'garage.job.note', 'doc', @JobId, jsonb_build_object('text', @Text::text), @UserId, clock_timestamp())
              RETURNING at, user_id)
            SELECT ins.at, COALESCE(NULLIF(u.full_name, ''), u.username) FROM ins LEFT JOIN app_user u ON u.id = ins.user_id
            """,
            new { CompanyId = cid, UserId = uid, JobId = id, Text = text }, transaction: tx, cancellationToken: ct));
        // A note notifies the office (garage.tech_note); an "approval needed" note raises
        // garage.needs_approval instead. Raised inside the note's transaction.
        await GarageNotify.RaiseAsync(conn, tx, cid, id, uid,
            req.NeedsApproval ? "garage.needs_approval" : "garage.tech_note",
            added.UserName, text, ct);
        // Nothing is visible to other sessions until this commit, including the raised
        // notification.
        await tx.CommitAsync(ct);
        // at comes back from Postgres as a DateTime with unspecified kind; it is marked UTC before
        // formatting, e.g. "2024-…T09:30:00.0000000+00:00" in round-trip form.
        var at = new DateTimeOffset(DateTime.SpecifyKind(added.At, DateTimeKind.Utc)).ToString("o", CultureInfo.InvariantCulture);
        return Results.Json(
            new JobTimelineEventDto(at, "NOTE", text, null, added.UserName, null, null, null, null, null),
            statusCode: StatusCodes.Status201Created);
    }
}
