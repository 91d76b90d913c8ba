/*
 * Serves four endpoints for the estimate text of a workshop job: reading and writing the company
 * defaults, and reading and saving one job's block. Each handler first passes GarageAccess.Gate.
 * The write handlers then check a permission and validate lengths with TooLong before they touch
 * the database. Both job handlers build their reply with DtoAsync, which uses a saved row or, when
 * there is none, the defaults, and adds the lock reason from LockedWhyAsync and the customer's
 * contacts. The job save runs in one transaction in this order: lock the job, reload it, check the
 * lock reason and the row version, validate the contact, save, build the reply, commit.
 */
using System.Data;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Opening note, scope of work and terms & conditions of a job's estimate.
///
/// A job card without a saved row still opens on text: <b>the GET fills the
/// card-order fields and the signature toggles from the company default
/// (<see cref="GarageEstimateText.Defaults"/>) without writing anything</b>, and
/// reports whether a row exists.
/// The PUT saves the whole block as one unit with UPSERT semantics - the first
/// write inserts the row, every later one applies the page's form.
///
/// One gate: GARAGE. The edit permission is garage.estimate.issue.
/// Who may write the <b>defaults</b> - the company-wide settings every new job
/// card opens on - is a second permission, settings.amend.
///
/// <b>Contact links.</b> When a <i>contact</i> is given, it must be a contact of the
/// job's customer, and when no name was typed the name is carried from that contact
/// on the server. Free text - no contact - sends a <c>null</c> link and is stored as typed.
/// </summary>
public static class GarageEstimateTextApi
{
    /// <summary>
    /// The job save checks this key. The reads need only the gate, and the settings save checks
    /// settings.amend instead.
    /// </summary>
    public const string EditPermission = "garage.estimate.issue";

    /// <summary>
    /// Registers the two settings routes and the two per-job routes. Because of the {jobId:guid}
    /// constraint, a job id that is not a GUID never reaches GetAsync or PutAsync.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/estimate-text-settings", GetSettingsAsync);
        api.MapPut("/garage/estimate-text-settings", PutSettingsAsync);
        api.MapGet("/garage/jobs/{jobId:guid}/estimate-text", GetAsync);
        api.MapPut("/garage/jobs/{jobId:guid}/estimate-text", PutAsync);
    }

    /// <summary>The company-wide defaults the estimate text starts from.</summary>
    public static async Task<IResult> GetSettingsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Reads outside any transaction, and the reply carries only the defaults, in the same
        // shape PutSettingsAsync accepts and returns.
        var d = await GarageEstimateText.ReadDefaultsAsync(conn, null, companyId, ct);
        return Results.Ok(ToDto(d));
    }

    /// <summary>
    /// Saves the company-wide defaults. Who may do this is not who may issue a quote:
    /// it writes the <b>settings</b> every later job card opens on, so it needs
    /// settings.amend. A user with garage.estimate.issue can still override the text
    /// on one card.
    /// </summary>
    public static async Task<IResult> PutSettingsAsync(
        EstimateTextSettingsDto? req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var user = await scope.UserAsync(ct);
        // Checked after the gate and before the body, so a user without settings.amend gets
        // Forbidden even when the body is missing or invalid.
        if (!GarageEstimatesApi.Has(user, "settings.amend"))
            return ApiErrors.Forbidden("Missing permission settings.amend.");
        if (req is null)
            return GarageErrors.Validation("BODY_REQUIRED", "Send the estimate text defaults.");

        // The ?? chain returns only the first failing field, in this order. A null text counts as
        // length 0 and passes.
        var bad = TooLong("Introduction", req.Introduction, 2000)
               ?? TooLong("Scope of work", req.ScopeOfWork, 4000)
               ?? TooLong("Terms & conditions", req.Terms, 4000);
        if (bad is not null) return bad;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Each text goes through Clean with the same limit TooLong enforced, and the three toggles
        // are stored as sent.
        await GarageEstimateText.WriteDefaultsAsync(conn, null, companyId, userId,
            new GarageEstimateText.Defaults(
                GarageEstimateText.Clean(req.Introduction, 2000),
                GarageEstimateText.Clean(req.ScopeOfWork, 4000),
                GarageEstimateText.Clean(req.Terms, 4000),
                req.ShowStamp, req.ShowSignature, req.ShowCustomerSignature), ct);

        // Read back on the same connection, so the reply shows what was stored rather than echoing
        // the request.
        var d = await GarageEstimateText.ReadDefaultsAsync(conn, null, companyId, ct);
        return Results.Ok(ToDto(d));
    }

    /// <summary>
    /// What the Estimate Text band shows: the saved row, or - when the job never had
    /// one - the card-order text filled from the company defaults, together with why
    /// the text is locked, the customer's contacts and the defaults.
    /// <b>Read-only, and lock-free</b>: it reads without a transaction.
    /// </summary>
    public static async Task<IResult> GetAsync(Guid jobId, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Loads the job for this company and user without a transaction. Any failure result from
        // the loader is returned as it is.
        var (job, jobFail) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (jobFail is not null) return jobFail;

        // No row is passed in, so DtoAsync reads the row itself and falls back to the defaults
        // when there is none.
        var dto = await DtoAsync(conn, null, companyId, job!, ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// Saves the text - UPSERT: the first save inserts the row. <b>Locks the job first,
    /// then reads inside the transaction</b>. The current row's version must equal the
    /// one the page loaded, or the call is refused with a conflict - a save never
    /// overwrites a colleague's text unseen.
    /// </summary>
    public static async Task<IResult> PutAsync(Guid jobId, SaveEstimateTextRequest? req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // Checked before the body and the lengths, so a user without the key is refused without
        // any validation messages.
        if (!GarageEstimatesApi.Has(user, EditPermission))
            return ApiErrors.Forbidden($"Missing permission {EditPermission}.");
        if (req is null)
            return GarageErrors.Validation("BODY_REQUIRED", "Send the estimate text.");

        // Lengths are measured after trimming. A 125-character name that is 120 characters once
        // its surrounding spaces go passes the 120 limit.
        var bad = TooLong("Attention", req.AttentionName, 120)
               ?? TooLong("Designation", req.AttentionDesignation, 80)
               ?? TooLong("Phone", req.AttentionPhone, 30)
               ?? TooLong("Introduction", req.Introduction, 2000)
               ?? TooLong("Scope of work", req.ScopeOfWork, 4000)
               ?? TooLong("Terms & conditions", req.Terms, 4000);
        if (bad is not null) return bad;

        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

            // Taken before the job and the text row are read, so the lock-reason and version
            // checks below work on what is read once the lock is held.
            await GarageJobLock.LockAsync(conn, tx, jobId, ct);
            var (locked, failInside) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, jobId, user, false, ct);
            if (failInside is not null) return failInside;
            var why = await LockedWhyAsync(conn, tx, locked!, ct);
            // A locked job is refused before the version check. A cancelled, closed or declined
            // job therefore reports why it is locked even when the page's version is stale.
            if (why is not null) return ApiErrors.Conflict("ESTIMATE_TEXT_LOCKED", why);

            var current = await GarageEstimateText.ReadAsync(conn, tx, jobId, ct, true);
            // Both sides may be null: a page that opened on defaults sends no version, which
            // matches only while no row exists. If a colleague saved first, the current version is
            // set, differs from the null sent, and the call is refused.
            if (current?.RowVersion != req.RowVersion)
                return ApiErrors.Conflict("ROW_VERSION_CONFLICT",
                    "The estimate details were changed by someone else. Reload them and try again.");

            // When a contact is picked, the server - not the page - checks it is a
            // contact of this job's customer. An id that belongs to nobody of this
            // customer is refused, because honouring it would print one customer's
            // contact on another customer's copy.
            var name = req.AttentionName;
            if (req.AttentionContactId is { } contactId)
            {
                // Uses the same query the page's choice list comes from, so only non-deleted
                // contacts of the job's party are accepted. A job with no party gets an empty
                // list, and any picked id is refused.
                var contacts = await ContactsAsync(conn, tx, companyId, locked!.PartyId, ct);
                var picked = contacts.FirstOrDefault(c => c.Id == contactId);
                if (picked is null)
                    return GarageErrors.Validation("CONTACT_INVALID",
                        "The contact is not a contact of this job's customer. Pick another or type a name.");
                // A pick settles the name; the page's own text wins only when it is given.
                if (string.IsNullOrWhiteSpace(name)) name = picked.Name;
            }

            // The last argument tells SaveAsync whether a row already exists, as found by the read
            // above. The contact id is stored as sent, and the name is either the typed one or the
            // contact's.
            var row = await GarageEstimateText.SaveAsync(conn, tx, companyId, jobId, userId,
                new GarageEstimateText.Values(
                    req.AttentionContactId, name, req.AttentionDesignation, req.AttentionPhone,
                    req.Introduction, req.ScopeOfWork, req.Terms,
                    req.ShowStamp, req.ShowSignature, req.ShowCustomerSignature),
                current is not null, ct);

            // Built inside the transaction from the returned row, so the reply shows the saved
            // values and the new version. The early returns above leave the transaction
            // uncommitted.
            var dto = await DtoAsync(conn, tx, companyId, locked!, ct, row);
            await tx.CommitAsync(ct);
            return Results.Ok(dto);
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.UniqueViolation)
        {
            // A colleague's first save raced this one.
            return ApiErrors.Conflict("ROW_VERSION_CONFLICT",
                "The estimate details were changed by someone else. Reload them and try again.");
        }
        catch (PostgresException ex) when (ex.SqlState == PostgresErrorCodes.DeadlockDetected)
        {
            // A deadlock between concurrent saves gets the shared concurrent-update result rather
            // than a version conflict.
            return GarageEstimatesApi.ConcurrentUpdate();
        }
    }

    /// <summary>Says why the estimate text is a record now, or null when it is still editable.</summary>
    internal static async Task<string?> LockedWhyAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, GarageEstimatesApi.JobRow job, CancellationToken ct)
    {
        // The checks run in this order and the first match wins, so a cancelled job reports
        // cancellation even if its workflow is also terminal.
        if (job.Status == "CANCELLED")
            return "This job card is cancelled. Its estimate details cannot change.";
        // A terminal state with no name still locks the text, and the message then says closed.
        if (job.WorkflowTerminal)
            return "This job is " + (job.WorkflowStateName ?? "closed") + ". Its estimate details cannot change.";
        // Only the status of the job's first estimate is checked here. A job with no such estimate
        // stays editable.
        var first = await GarageEstimateFirst.ForJobAsync(conn, tx, job.Id, ct);
        if (first?.Status == "DECLINED")
            return "Estimate " + first.EstNo + " was declined. Its details cannot change.";
        return null;
    }

    /// <summary>The customer's contacts, fetched for the attention choice.</summary>
    private static async Task<List<EstimateTextContactDto>> ContactsAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, Guid? partyId, CancellationToken ct)
    {
        // With no party there is no query, and the result is an empty list.
        if (partyId is null) return new List<EstimateTextContactDto>();
        // Primary contacts sort first, then by sort_order and name. Deleted contacts are left out.
        var rows = await conn.QueryAsync<EstimateTextContactDto>(new CommandDefinition(@"
SELECT id AS Id, name AS Name, role AS Role, mobile AS Mobile, is_primary AS IsPrimary
FROM garage_customer_contact
WHERE company_id = @CompanyId AND party_id = @PartyId AND NOT is_deleted
ORDER BY is_primary DESC, sort_order, name",
            new { CompanyId = companyId, PartyId = partyId }, tx, cancellationToken: ct));
        return rows.AsList();
    }

    /// <summary>The row when there is one, else the card-order defaults - so the page always opens on text (see class docs).</summary>
    private static async Task<EstimateTextDto> DtoAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, GarageEstimatesApi.JobRow job,
        CancellationToken ct, GarageEstimateText.Row? row = null)
    {
        // A row handed in by PutAsync is used as it is. Otherwise the saved row is read, and when
        // there is none the values come from the defaults.
        row ??= await GarageEstimateText.ReadAsync(conn, tx, job.Id, ct);
        var values = row?.Values ?? await GarageEstimateText.FromDefaultsAsync(conn, tx, companyId, job.Id, ct, true);
        var defaults = await GarageEstimateText.ReadDefaultsAsync(conn, tx, companyId, ct);
        // Exists is true only for a real row, and RowVersion is null otherwise. The page must send
        // that null back for its first save to pass the version check in PutAsync.
        return new EstimateTextDto(
            job.Id, row is not null, row?.RowVersion,
            values.AttentionContactId, values.AttentionName, values.AttentionDesignation, values.AttentionPhone,
            values.Introduction, values.ScopeOfWork, values.Terms,
            values.ShowStamp, values.ShowSignature, values.ShowCustomerSignature,
            await LockedWhyAsync(conn, tx, job, ct), await ContactsAsync(conn, tx, companyId, job.PartyId, ct),
            ToDto(defaults));
    }

    private static EstimateTextSettingsDto ToDto(GarageEstimateText.Defaults d) =>
        new(d.Introduction, d.ScopeOfWork, d.Terms, d.ShowStamp, d.ShowSignature, d.ShowCustomerSignature);

    /// <summary>
    /// Returns a validation result when the trimmed text is longer than max, and null otherwise, so
    /// callers can chain the checks with ??.
    /// </summary>
    private static IResult? TooLong(string label, string? text, int max) =>
        (text?.Trim().Length ?? 0) > max
            ? GarageErrors.Validation("TEXT_TOO_LONG", $"{label} is {max} characters at most.")
            : null;
}
