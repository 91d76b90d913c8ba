/*
 * Handles the gate-house lookup and the one-time exit recording for released vehicles. CheckAsync
 * turns a typed pass number, job number or plate into up to ten pass rows, and reduces them to one
 * status. It tries exact matches first and runs a substring search only when those find nothing.
 * ExitAsync locks one release row, refuses revoked or already-exited passes, and records the exit
 * as an audit_log row inside the same transaction. Both handlers share PassSql, which limits every
 * read to the caller's company and allowed branches. It works out revocation and exit state from
 * other rows, not from columns on the release itself.
 */
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// The gate pass: one number that opens exactly one thing, and it locks once
/// the car has left. The phone is the whole gate-house.
public static class GarageGateApi
{
    /// <summary>
    /// Event name of the audit_log row that marks an exit. PassSql reads the earliest such row back
    /// as ExitedAt, so a single row is what turns VALID into EXITED.
    /// </summary>
    public const string ExitEvent = "garage.gate.exit";

    /// Job numbers can carry an amendment suffix ("/A1"); the gate shows the
    /// plain number.
    private static readonly Regex AmendSuffix = new(@"/A\d+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Registers the three gate routes. The exit route only matches a GUID release id, so other
    /// path values never reach ExitAsync. The pass list reuses the release API's list handler.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/gate/check", CheckAsync);
        api.MapPost("/garage/gate/{releaseId:guid}/exit", ExitAsync);
        api.MapGet("/garage/gate/passes", GarageReleaseApi.ListAsync);
    }

    // ---------------------------------------------------------- status rules

    /// Non-revoked pass + exited-at ⇒ EXITED (lock-on-exit).
    private static string StatusOf(PassRow r) =>
        r.Revoked ? "REVOKED" : r.ExitedAt is null ? "VALID" : "EXITED";

    /// <summary>
    /// The amendment suffix is removed only at the end of the job number, so "DJ-1058/A1" becomes
    /// "DJ-1058". A null gate pass number becomes an empty string, while a null ExitedAt stays
    /// null.
    /// </summary>
    private static GateCheckPassDto ToDto(PassRow r) =>
        new(
            ReleaseId: r.ReleaseId,
            GatePassNo: r.GatePassNo ?? "",
            ReleasedAt: GarageAccess.Iso(r.ReleasedAt),
            JobNo: AmendSuffix.Replace(r.JobNo ?? "", ""),
            Plate: r.Plate,
            Make: r.Make,
            Model: r.Model,
            Colour: r.Colour,
            CustomerName: r.CustomerName,
            ReleasedToName: r.ReleasedToName,
            Status: StatusOf(r),
            ExitedAt: r.ExitedAt is { } t ? GarageAccess.Iso(t) : null,
            ExitedBy: r.ExitedBy);

    /// Plates display with dashes/spaces ("B 1234 AB"); the scanner and the
    /// guard's keyboard don't always. A squashed comparison lets every
    /// reasonable reading of the number in the gate-house find the car.
    private static string Squash(string text) =>
        Regex.Replace(text, "[^A-Za-z0-9]", "").ToUpperInvariant();

    // ---------------------------------------------------------------- check

    public static async Task<IResult> CheckAsync(
        string? q, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // The entitlement check runs before anything else, even before empty input is handled.
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        var text = (q ?? "").Trim();
        // Blank or whitespace-only input returns NOT_FOUND with an empty list without opening a
        // connection.
        if (text.Length == 0)
            return Results.Ok(new GateCheckResultDto(text, "NOT_FOUND", new List<GateCheckPassDto>()));

        var companyId = await scope.CompanyIdAsync(ct);
        var (allBranches, allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);

        // Squash("b-1234 ab") gives "B1234AB", which is compared with the plate after the same
        // stripping of non-alphanumerics is done in SQL.
        var squashed = Squash(text);

        List<PassRow> rows;
        await using (var conn = await db.OpenConnectionAsync(ct))
        {
            // Exact numbers first ("GP-0042", "DJ-1058", "B1234AB"), then a
            // squashed LIKE so a partial plate still finds the car
            // ("1234" finds "B 1234 AB").
            rows = (await conn.QueryAsync<PassRow>(new CommandDefinition(PassSql + @"
  AND (upper(r.gate_pass_no) = upper(@Text) OR upper(jc.doc_no) = upper(@Text)
       OR regexp_replace(upper(v.plate_display), '[^A-Z0-9]', '', 'g') = @Squashed)
ORDER BY r.released_at DESC
LIMIT 10",
                new
                {
                    CompanyId = companyId,
                    AllBranches = allBranches,
                    AllowedBranchIds = allowedBranchIds.ToArray(),
                    Text = text,
                    Squashed = squashed,
                },
                cancellationToken: ct))).ToList();

            // Runs only when the exact search found nothing and at least three alphanumerics
            // remain, so "12" stays NOT_FOUND instead of matching many plates. Escaping uses
            // backslash, PostgreSQL's default LIKE escape, so "50%" becomes the pattern "%50\%%".
            // Job numbers are not searched by substring here.
            if (rows.Count == 0 && squashed.Length >= 3)
            {
                // Plates display with dashes/spaces ("B-1234-AB"); a guard may
                // type any reading. `%` and `_` are LIKE wildcards, so the
                // typed substring is escaped before LIKE.
                static string Like(string s) =>
                    s.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
                rows = (await conn.QueryAsync<PassRow>(new CommandDefinition(PassSql + @"
  AND (upper(r.gate_pass_no) LIKE @Like OR regexp_replace(upper(v.plate_display), '[^A-Z0-9]', '', 'g') LIKE @SquashedLike)
ORDER BY r.released_at DESC
LIMIT 10",
                    new
                    {
                        CompanyId = companyId,
                        AllBranches = allBranches,
                        AllowedBranchIds = allowedBranchIds.ToArray(),
                        Like = "%" + Like(text.ToUpperInvariant()) + "%",
                        SquashedLike = "%" + squashed + "%",
                    },
                    cancellationToken: ct))).ToList();
            }
        }

        var passes = rows.Select(ToDto).ToList();

        // ONE MATCH ⇒ that status. Several ⇒ MANY (the guard refines);
        // NONE ⇒ NOT_FOUND (a pass from another garage lands here too, so one
        // garage's guard can't even see another's passes).
        var status = passes.Count switch { 0 => "NOT_FOUND", 1 => passes[0].Status, _ => "MANY" };

        // The trimmed query is echoed back with the status. The list holds at most ten passes,
        // newest release first.
        return Results.Ok(new GateCheckResultDto(text, status, passes));
    }

    // ----------------------------------------------------------------- exit

    public static async Task<IResult> ExitAsync(
        Guid releaseId, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var (allBranches, allowedBranchIds) = await GarageAccess.BranchScopeAsync(scope, ct);

        // One connection and transaction cover the lock, the checks and the audit insert, so the
        // row lock holds until commit.
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Lock the pass row so two guards scanning at once can't both read "not
        // exited" and both succeed.
        var locked = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(@"
SELECT id FROM garage_release
WHERE id = @Id AND company_id = @CompanyId AND kind = 'RELEASE' AND NOT is_deleted
  AND (@AllBranches OR branch_id = ANY(@AllowedBranchIds))
FOR UPDATE",
            new { Id = releaseId, CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray() },
            transaction: tx, cancellationToken: ct));

        if (locked is null)
            // Out of this garage's scope lands here too — it must not be able to
            // tell "theirs but wrong branch" from "not there".
            return ApiErrors.NotFound("This gate pass was not found.");

        // The scope filter repeats the lock query. The inner joins in PassSql also require the job
        // document and the vehicle row to exist.
        var row = await conn.QuerySingleAsync<PassRow>(new CommandDefinition(PassSql + @"
  AND r.id = @Id",
            new { Id = releaseId, CompanyId = companyId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray() },
            transaction: tx, cancellationToken: ct));

        // Revocation is checked before exit, so a revoked pass reports GATE_PASS_REVOKED even if
        // it also has an exit row. Either conflict returns before commit, and disposing the
        // uncommitted transaction rolls it back.
        if (row.Revoked)
            return ApiErrors.Conflict("GATE_PASS_REVOKED", "This gate pass was taken back by the garage. Do not let the car out.");
        if (row.ExitedAt is { } earlier)
            return ApiErrors.Conflict("ALREADY_EXITED", $"This car already left through the gate ({GarageAccess.Iso(earlier)}).");

        // The exit is the audit_log row itself. Its database timestamp becomes the reported exit
        // time, and the earliest such row is what later reads see as ExitedAt.
        var at = await conn.ExecuteScalarAsync<DateTime>(new CommandDefinition(@"
INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data)
VALUES (@CompanyId, @UserId, 'garage.gate.exit', 'garage_release', @Id, jsonb_build_object('gatePassNo', @No, 'plate', @Plate))
RETURNING at",
            new { CompanyId = companyId, UserId = userId, Id = releaseId, No = row.GatePassNo, Plate = row.Plate },
            transaction: tx, cancellationToken: ct));
        // Committing releases the row lock. A second guard waiting on FOR UPDATE then reads the
        // new audit row and gets ALREADY_EXITED.
        await tx.CommitAsync(ct);

        // The name lookup runs after commit and outside the transaction, using the same
        // full-name-else-username rule as PassSql, so a failure here cannot undo a recorded exit.
        var exitedBy = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT COALESCE(NULLIF(btrim(full_name), ''), username) FROM app_user WHERE id = @UserId",
            new { UserId = userId }, cancellationToken: ct));

        return Results.Ok(new GateExitResultDto(releaseId, row.GatePassNo ?? "", GarageAccess.Iso(at), exitedBy));
    }

    // Columns the pass reads share — kept in one place so every pass query
    // stays the same.
    private const string PassSql = @"SELECT r.id AS ReleaseId, r.gate_pass_no AS GatePassNo, r.released_at AS ReleasedAt,
       CASE WHEN jc.status = 'DRAFT' THEN COALESCE((SELECT est.est_no FROM garage_job_estimate est WHERE est.garage_job_id = jc.id AND NOT est.is_deleted LIMIT 1), jc.doc_no) ELSE jc.doc_no END AS JobNo,
       v.plate_display AS Plate,
       v.make AS Make, v.model AS Model, v.colour AS Colour, p.name AS CustomerName, r.released_to_name AS ReleasedToName,
       EXISTS (SELECT 1 FROM garage_release x WHERE x.revokes_id = r.id AND x.kind = 'REVOKE' AND NOT x.is_deleted) AS Revoked,
       e.at AS ExitedAt, COALESCE(NULLIF(btrim(u.full_name), ''), u.username) AS ExitedBy
FROM garage_release r
JOIN doc jc ON jc.id = r.garage_job_id AND jc.company_id = r.company_id
JOIN garage_vehicle v ON v.id = r.garage_vehicle_id
LEFT JOIN party p ON p.id = jc.party_id
LEFT JOIN LATERAL (SELECT a.at, a.user_id FROM audit_log a
                   WHERE a.company_id = r.company_id AND a.event = 'garage.gate.exit' AND a.entity = 'garage_release'
                     AND a.entity_id = r.id AND NOT a.is_deleted
                   ORDER BY a.at LIMIT 1) e ON TRUE
LEFT JOIN app_user u ON u.id = e.user_id
WHERE r.company_id = @CompanyId AND r.kind = 'RELEASE' AND NOT r.is_deleted
  AND (@AllBranches OR r.branch_id = ANY(@AllowedBranchIds))";

    /// The joined, denormalised row the UI needs (columns are aliased to the
    /// property names).
    private sealed class PassRow
    {
        public Guid ReleaseId { get; set; }
        public string? GatePassNo { get; set; }
        public DateTime ReleasedAt { get; set; }
        /// <summary>
        /// For a DRAFT job this holds an estimate number when one exists, otherwise the job
        /// document number.
        /// </summary>
        public string? JobNo { get; set; }
        /// <summary>
        /// Plate and Make come from the inner-joined vehicle row.
        /// </summary>
        public string Plate { get; set; } = null!;
        public string Make { get; set; } = null!;
        public string? Model { get; set; }
        public string? Colour { get; set; }
        public string? CustomerName { get; set; }
        public string? ReleasedToName { get; set; }
        /// <summary>
        /// True when any non-deleted REVOKE release row points at this one through revokes_id.
        /// </summary>
        public bool Revoked { get; set; }
        /// <summary>
        /// Time of the earliest non-deleted exit audit row for this release, or null while the pass
        /// is unused.
        /// </summary>
        public DateTime? ExitedAt { get; set; }
        /// <summary>
        /// The recording user's full name when it is not blank, else their username. It is null
        /// when there is no exit row.
        /// </summary>
        public string? ExitedBy { get; set; }
    }
}
