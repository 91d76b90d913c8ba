using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

// The driver who brought the vehicle in. It lives in doc.extra under driverName and driverMobile.
//
// Editing it is not a save_*. It is a correction to who brought the vehicle in, so it goes through its own
// endpoint.
//
// Two rules make that safe. The name follows into the drafts issued from the job, but only the untouched
// copies, those still holding the name they were made under or none at all; a draft the desk has given a
// different driver is left alone. The change is also recorded in audit_log as from, to, who and when,
// because once the name is rewritten in extra the old value survives nowhere else.
public static class GarageDriver
{
    public const int NameMax = 80;

    public const int MobileMax = 30;

    public const string Event = "garage.job.driver";

    public static readonly string[] DocTypes =
        ["SQ", "SO", "PFI", "SI", "DN", "AWV", "SR"];

    // Digits and the separators a customer would write are kept and everything else is rejected.
    static readonly Regex MobilePattern = new(@"^[0-9 +\-]{1,30}$", RegexOptions.CultureInvariant);

    static readonly Regex Spaces = new(@"\s+", RegexOptions.CultureInvariant);

    // null when this object does not set it, so the job card can say "not set" rather than print a blank.
    public static (string? Name, string? Mobile) Of(JsonObject? extra) =>
        (Text(extra, "driverName"), Text(extra, "driverMobile"));

    /// <summary>
    /// A non-string value such as a number is treated as unset, as is a blank string.
    /// </summary>
    static string? Text(JsonObject? o, string key) =>
        o?[key] is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s)
            ? s.Trim()
            : null;

    // The two rules in one place, so the write, the copy and the request can never disagree about what a
    // value is allowed to look like.
    public static (string? Name, string? Mobile, string? Error) Clean(string? name, string? mobile,
                                                                       string field = "")
    {
        // Runs of whitespace collapse to one space before the length check, so "A   B" counts as
        // three characters.
        string n = Spaces.Replace((name ?? "").Trim(), " ");
        if (n.Length > NameMax)
            return (null, null, $"{field}driverName must be {NameMax} characters or fewer.");
        // Checked after trimming and collapsing; a tab or newline is already turned into a space,
        // so this catches the other control characters.
        if (n.Any(char.IsControl))
            return (null, null, $"{field}driverName has a character that cannot be printed.");

        string m = "";
        if (!string.IsNullOrWhiteSpace(mobile))
        {
            // A number pasted out of a CRM can carry invisible format characters: a byte-order mark, a soft
            // hyphen, a word joiner. They are dropped, and PlateParser.NormalizeDigits folds the digits, so
            // a pasted number and a typed one agree.
            string unicode = new(mobile.Where(
                c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).ToArray());
            // The pattern is checked after normalising, so a value is judged by the form that will
            // be stored; the pattern's {1,30} also enforces MobileMax.
            m = Spaces.Replace(PlateParser.NormalizeDigits(unicode).Trim(), " ");
            if (m.Length > 0 && !MobilePattern.IsMatch(m))
                return (null, null,
                        $"{field}driverMobile may contain only digits, spaces, '+' and '-' (max {MobileMax}).");
        }
        // An empty name or mobile becomes null, and Write removes the key for null, so clearing a
        // field deletes it from extra.
        return (n.Length == 0 ? null : n, m.Length == 0 ? null : m, null);
    }

    public static void Write(JsonObject extra, string? name, string? mobile)
    {
        if (name is null) extra.Remove("driverName");
        else extra["driverName"] = name;
        if (mobile is null) extra.Remove("driverMobile");
        else extra["driverMobile"] = mobile;
    }

    // Copies the job's driver onto a document issued from the job that has none yet. Only the two driver
    // keys pass through, never the rest of the job's extra.
    public static async Task<bool> CopyJobDriverToDocAsync(
        NpgsqlConnection conn
      , NpgsqlTransaction tx
      , Guid companyId
      , Guid docId
      , CancellationToken ct)
    {
        // The document must hold neither key yet and the job at least one, so nothing already set is
        // overwritten.
        const string sql = """
            UPDATE doc d
            SET extra = COALESCE(d.extra, '{}'::jsonb)
                        || jsonb_strip_nulls(jsonb_build_object(
                             'driverName', left(NULLIF(btrim(j.extra->>'driverName'), ''), @NameMax),
                             'driverMobile', left(NULLIF(btrim(j.extra->>'driverMobile'), ''), @MobileMax)))
            FROM doc j
            WHERE d.id = @DocId AND d.company_id = @CompanyId AND NOT d.is_deleted
              AND d.doc_type = ANY(@Types)
              AND j.id = d.garage_job_id AND j.company_id = d.company_id AND NOT j.is_deleted
              AND NULLIF(btrim(d.extra->>'driverName'), '') IS NULL AND NULLIF(btrim(d.extra->>'driverMobile'), '') IS NULL
              AND (NULLIF(btrim(j.extra->>'driverName'), '') IS NOT NULL OR NULLIF(btrim(j.extra->>'driverMobile'), '') IS NOT NULL)
            """;
        // The update only happens when the document holds neither driver key, so calling this
        // twice copies once and the second call returns false.
        int n = await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            DocId = docId,
            CompanyId = companyId,
            Types = DocTypes,
            NameMax,
            MobileMax
        }, tx, cancellationToken: ct));
        // True only when a row was actually updated; a document of another type, one whose job has
        // no driver, or one that already carries a driver all give false.
        return n > 0;
    }

    // Only the drafts that are still a copy of the driver, or carry none. A row past DRAFT is left alone,
    // and so is a draft that named a different driver on purpose, which the where clause catches because
    // its name is no longer the one being replaced.
    public static async Task<int> FollowToDraftsAsync(
        NpgsqlConnection conn
      , NpgsqlTransaction tx
      , Guid companyId
      , Guid jobId
      , Guid userId
      , string? oldName
      , string? oldMobile
      , string? newName
      , string? newMobile
      , CancellationToken ct)
    {
        // Both keys are removed before the new object is merged, and jsonb_strip_nulls drops a
        // null, so clearing the name removes driverName rather than storing a JSON null.
        const string sql = """
            UPDATE doc d
            SET extra = ((COALESCE(d.extra, '{}'::jsonb) - 'driverName') - 'driverMobile')
                        || jsonb_strip_nulls(jsonb_build_object(
                             'driverName', left(@NewName::text, @NameMax), 'driverMobile', left(@NewMobile::text, @MobileMax))),
                updated_by = @UserId
            WHERE d.company_id = @CompanyId AND d.garage_job_id = @JobId AND NOT d.is_deleted
              AND d.status = 'DRAFT' AND d.doc_type = ANY(@Types)
              AND ((COALESCE(NULLIF(btrim(d.extra->>'driverName'), ''), '') = COALESCE(@OldName::text, '')
                    AND COALESCE(NULLIF(btrim(d.extra->>'driverMobile'), ''), '') = COALESCE(@OldMobile::text, ''))
                   OR (NULLIF(btrim(d.extra->>'driverName'), '') IS NULL AND NULLIF(btrim(d.extra->>'driverMobile'), '') IS NULL))
            """;
        // Old values are compared trimmed and with null and empty treated alike, matching how Text
        // reads them, so a draft copied as "Ann" matches an old value of "Ann" even if stored with
        // spaces.
        int n = await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            CompanyId = companyId,
            JobId = jobId,
            UserId = userId,
            Types = DocTypes,
            NameMax,
            MobileMax,
            OldName = oldName,
            OldMobile = oldMobile,
            NewName = newName,
            NewMobile = newMobile
        }, tx, cancellationToken: ct));
        return n;
    }

    // The reason a driver can no longer change, or null.
    internal static async Task<string?> LockedWhyAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
                                                        Guid companyId, Guid jobId, CancellationToken ct)
    {
        // The shared edit lock decides first: a reopened job may correct its driver even while invoiced.
        GarageJobEditLock.State lock_ = await GarageJobEditLock.ReadAsync(conn, tx, companyId, jobId, ct);
        // A locked job is refused even if it was reopened before; the lock is checked ahead of the
        // reopened flag.
        if (lock_.Locked) return $"{lock_.Reason} The driver can be changed again once it is reopened.";
        // A reopened job skips the invoice check below, so its driver can change while a submitted
        // invoice exists.
        if (lock_.Reopened) return null;

        // Otherwise a submitted or amended invoice fixes the driver.
        const string sql = """
            SELECT EXISTS (SELECT 1 FROM doc si WHERE si.company_id = @CompanyId AND si.garage_job_id = @JobId AND si.doc_type = 'SI'
                 AND si.status IN ('SUBMITTED', 'AMENDED') AND NOT si.is_deleted)
            """;
        bool invoiced = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(sql,
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
        return invoiced
            ? "The job is invoiced, so its driver cannot be added or changed. "
                + "A manager can reopen the job with a reason first."
            : null;
    }

    public static async Task<IResult> UpdateAsync(
        Guid id
      , JobDriverRequest? req
      , IEntitlements ent
      , NpgsqlDataSource db
      , RequestScope scope
      , CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } locked) return locked;
        if (req is null) return ApiErrors.Validation("A request body is required.");

        (string? name, string? mobile, string? bad) = Clean(req.DriverName, req.DriverMobile);
        if (bad is not null) return ApiErrors.Validation(bad);

        Guid companyId = await scope.CompanyIdAsync(ct);
        Guid userId = await scope.UserIdAsync(ct);
        TalroriaUser user = await scope.UserAsync(ct);

        await using NpgsqlConnection conn = await db.OpenConnectionAsync(ct);
        await using NpgsqlTransaction tx = await conn.BeginTransactionAsync(ct);

        (GarageEstimatesApi.JobRow job, IResult? fail) = await GarageEstimatesApi.LoadJobAsync(
            conn, tx, companyId, id, user, forUpdate: true, ct: ct);
        if (fail is not null) return fail;
        // A cancelled job is refused even when the driver is unchanged, before any lock check.
        if (job.Status == "CANCELLED")
            return ApiErrors.Conflict("JOB_NOT_OPEN", $"Job card {GarageJobList.JobNoOf(job.DocNo)} is "
                + "cancelled, so its driver cannot be changed.");

        // The extra is read inside the same transaction as the write, so the old values put in the
        // audit row and used to match drafts are the ones this update replaces.
        string currentRaw = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT extra::text FROM doc WHERE id = @Id AND company_id = @CompanyId",
            new { Id = id, CompanyId = companyId }, tx, cancellationToken: ct));
        // A missing, blank or non-object extra starts from an empty object, so the old driver
        // reads as none and the write keeps only the driver keys.
        JsonObject extra = string.IsNullOrWhiteSpace(currentRaw)
            ? new JsonObject()
            : JsonNode.Parse(currentRaw) as JsonObject ?? new JsonObject();
        (string? oldName, string? oldMobile) = Of(extra);

        // Only a real change is checked against the lock and audited, so resending the same driver
        // to a locked or invoiced job still succeeds without writing anything.
        if (oldName != name || oldMobile != mobile)
        {
            string? why = await LockedWhyAsync(conn, tx, companyId, id, ct);
            if (why is not null) return ApiErrors.Conflict("JOB_LOCKED", why);

            Write(extra, name, mobile);
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET extra = @Extra::jsonb, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId",
                new { Extra = extra.ToJsonString(), UserId = userId, Id = id, CompanyId = companyId }, tx,
                cancellationToken: ct));

            // Its own event, so an audit reader filtering for garage.job.driver gets every name the job has
            // gone out under. The data holds from and to, because once extra is rewritten this row is the
            // only place the old value survives.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)
                VALUES (@CompanyId, @UserId, 'garage.job.driver', 'doc', @Id,
                        jsonb_build_object('from', jsonb_build_object('name', @OldName::text, 'mobile', @OldMobile::text),
                                           'to', jsonb_build_object('name', @NewName::text, 'mobile', @NewMobile::text)),
                        @UserId, clock_timestamp())
                """, new
            {
                CompanyId = companyId,
                UserId = userId,
                Id = id,
                OldName = oldName,
                OldMobile = oldMobile,
                NewName = name,
                NewMobile = mobile
            }, tx, cancellationToken: ct));
        }

        // Same comparison as the one guarding the write; when nothing changed no draft is touched
        // and the response reports zero.
        int drafts = oldName == name && oldMobile == mobile
            ? 0
            : await FollowToDraftsAsync(conn, tx, companyId, id, userId,
                                        oldName, oldMobile, name, mobile, ct);

        await tx.CommitAsync(ct);
        return Results.Ok(new JobDriverDto(name, mobile, drafts));
    }
}
