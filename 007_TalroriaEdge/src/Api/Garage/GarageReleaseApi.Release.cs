using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using Results = Microsoft.AspNetCore.Http.Results;

namespace Talroria.Edge.Api.Garage;

public static partial class GarageReleaseApi
{
    /// <summary>POST /garage/jobs/{id}/release — lets the vehicle leave: a gate pass numbered from the branch's GP series,
    /// the odometer out, and the figures owed at that moment. The gate's verdict (<see cref="GatherAsync"/>) stops a release
    /// with an open balance or unbilled work unless a holder of garage.release.override gives a reason. A repeated
    /// idempotency key with the same request answers the earlier release; a declined estimate's vehicle goes back with
    /// nothing owed (<see cref="ReleaseDeclinedAsync"/>). Written from the route map and the methods this class holds.</summary>
    public static async Task<IResult> ReleaseAsync(
        Guid id, JobReleaseRequest? req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, DocNumbering numbering,
        CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } gated) return gated;
        var (request, invalid) = Normalise(req);
        if (invalid is not null) return invalid;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var canSee = GarageAccess.CanSeePrices(user);
        var payloadHash = PayloadHash(id, request!);

        await using var conn = await db.OpenConnectionAsync(ct);
        try
        {
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
            await GarageJobLock.LockAsync(conn, tx, id, ct);
            if (request!.IdempotencyKey is { } key && await StoredByKeyAsync(conn, tx, companyId, key, ct) is { } stored)
                return stored.PayloadHash == payloadHash
                    ? Results.Ok(await ReplayAsync(conn, tx, companyId, stored.Id, canSee, ct))
                    : IdempotencyConflict();

            var (job, error) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, id, user, true, ct);
            if (error is not null) return error;
            if (job!.VehicleId is not { } vehicleId)
                return GarageErrors.Validation("GARAGE_NO_VEHICLE", "Job card " + BaseNo(job.DocNo) + " has no vehicle to release.");
            if (await ExistingReleaseAsync(conn, tx, companyId, id, ct) is { } existing) return AlreadyReleased(existing.GatePassNo);
            if (job.Status is not ("SUBMITTED" or "AMENDED"))
                return await DeclinedEstimateAsync(conn, tx, job, ct)
                    ? await ReleaseDeclinedAsync(conn, tx, companyId, userId, job, vehicleId, request, payloadHash, numbering, ct)
                    : NotOpen(job);

            var facts = await GatherAsync(conn, tx, companyId, id, ClosedForBilling(job), ct);
            var isOverride = facts.Verdict.NeedsOverride;
            if (isOverride)
            {
                if (!request.Override) return BlockedResult(facts, canSee, await BaseMoneyAsync(conn, tx, companyId, ct));
                if (user is not null && !user.Has(OverrideKey))
                    return ApiErrors.Forbidden($"Missing permission {OverrideKey}: only a manager can release a vehicle with an open balance or unbilled work.");
                if (GarageRelease.OverrideReasonError(request.OverrideReasonCode ?? "", request.OverrideReason) is { } why)
                    return GarageErrors.Validation("GARAGE_OVERRIDE_REASON", why);
            }

            var (readingError, gatePassNo, readingId, warnings) =
                await GatePassAndOdometerOutAsync(conn, tx, companyId, userId, job, vehicleId, request, numbering, ct);
            if (readingError is not null) return readingError;

            var releaseId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO garage_release
                  (company_id, branch_id, garage_job_id, garage_vehicle_id, kind, gate_pass_no, released_to_name, released_to_phone,
                   reading_id, fuel_level, outstanding_amount, unbilled_line_count, is_override, override_by, override_reason_code,
                   override_reason, checklist, released_by, note, idempotency_key, payload_hash, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @JobId, @VehicleId, 'RELEASE', @GatePassNo, @ReleasedToName, @ReleasedToPhone,
                   @ReadingId, @FuelLevel, @Outstanding, @Unbilled, @IsOverride, @OverrideBy, @ReasonCode,
                   @Reason, @Checklist::jsonb, @UserId, @Note, @IdempotencyKey, @PayloadHash, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId, job.BranchId, JobId = job.Id, VehicleId = vehicleId, GatePassNo = gatePassNo,
                    request.ReleasedToName, request.ReleasedToPhone, ReadingId = readingId, FuelLevel = request.FuelLevelOut,
                    Outstanding = facts.Balances.Total, Unbilled = facts.UnbilledLineCount, IsOverride = isOverride,
                    OverrideBy = isOverride ? userId : (Guid?)null,
                    ReasonCode = isOverride ? request.OverrideReasonCode : null, Reason = isOverride ? request.OverrideReason : null,
                    Checklist = JsonSerializer.Serialize(request.Checklist ?? new List<string>()), UserId = userId,
                    Note = request.Note ?? "", request.IdempotencyKey, PayloadHash = payloadHash,
                }, tx, cancellationToken: ct));
            var releasedAt = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition(
                "SELECT released_at FROM garage_release WHERE id = @Id", new { Id = releaseId }, tx, cancellationToken: ct));
            // The release delivers the car: the job takes its Deliver move here, or the answer warns that none applied.
            var deliver = (await WorkflowEngine.PositionAsync(conn, tx, companyId, id, user, ct)).Moves
                .FirstOrDefault(m => m.ToStateCode == GarageRelease.DeliveredState);
            var delivered = deliver is not null && (await WorkflowEngine.ApplyAsync(
                conn, tx, companyId, id, deliver.TransitionId, user, "Released " + gatePassNo, ct, true)).Ok;
            if (!delivered) warnings.Add(GarageRelease.WarningWorkflowNotMoved);
            await tx.CommitAsync(ct);
            return Results.Created($"/api/v1/garage/releases/{releaseId}",
                new JobReleaseResult(releaseId, gatePassNo, GarageAccess.Iso(releasedAt), canSee ? facts.Balances.Total : null,
                    facts.UnbilledLineCount, isOverride, delivered ? GarageRelease.DeliveredState : job.WorkflowState ?? "", warnings));
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation && ex.ConstraintName == JobUniqueIndex)
        { return AlreadyReleased(null); }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation && ex.ConstraintName == IdempotencyIndex)
        { return IdempotencyConflict(); }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        { return ApiErrors.Conflict("CONCURRENT_UPDATE", "This job is being updated by someone else. Try again in a moment."); }
    }

    /// <summary>The release's gate pass number and its OUT odometer reading, shared by both release paths; a refused
    /// reading comes back as the error to answer with.</summary>
    static async Task<(IResult? Error, string GatePassNo, Guid? ReadingId, List<string> Warnings)> GatePassAndOdometerOutAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, GarageEstimatesApi.JobRow job, Guid vehicleId,
        JobReleaseRequest request, DocNumbering numbering, CancellationToken ct)
    {
        // The gate pass number is taken from the branch's "GP" series inside the transaction,
        // before the reading is written, so the reading note can quote it.
        string gatePassNo = await numbering.AllocateAsync(conn, tx, companyId, job.BranchId, "GP", userId, ct);
        // Warnings are returned to the caller without blocking the release.
        List<string> warnings = [];
        Guid? readingId = null;
        // When no odometer is sent, no reading is written and reading_id stays null.
        if (request.OdometerOut is { } odometer)
        {
            // An OUT-phase ODO_KM reading on this job, taken at the current UTC time, with a note
            // that names the gate pass.
            ReadingWrite reading = new(
                vehicleId, "ODO_KM", odometer, DateTimeOffset.UtcNow, job.Id, "OUT", "Released " + gatePassNo, false, null, "");
            ReadingWriteOutcome outcome = await VehicleReadingStore.RecordAsync(conn, tx, companyId, userId, reading, ct);
            // A first refusal for going below the last reading is retried with confirmation, and
            // the note quotes the last value: a last value of 45210.5 is written as "45,210.5".
            if (outcome.ErrorCode == "READING_BELOW_LAST")
            {
                // The reading taken at the gate is kept even below the last one, noting the earlier value.
                outcome = await VehicleReadingStore.RecordAsync(conn, tx, companyId, userId, reading with
                {
                    Note = "Below last reading " + outcome.LastValue?.ToString("#,0.####", CultureInfo.InvariantCulture)
                        + " - recorded at release " + gatePassNo,
                    ConfirmBelowLast = true,
                }, ct);
                // The warning is added even though the retry may itself still fail; in that case
                // the error check below returns before the warning is seen.
                warnings.Add("READING_BELOW_LAST");
            }
            // Any other refusal, or a failed retry, ends the release with a validation error and
            // nothing is committed here.
            if (outcome.ErrorCode is not null)
                return (GarageErrors.Validation(outcome.ErrorCode, outcome.ErrorMessage ?? "The odometer reading was refused."), gatePassNo, null, warnings);
            // Stored on the release so the gate pass can show the odometer reading out.
            readingId = outcome.ReadingId;
        }
        return (null, gatePassNo, readingId, warnings);
    }
}
