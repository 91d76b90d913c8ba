/*
 * Serves three job-card endpoints: reading who pays each billable line, changing those payers, and
 * previewing totals for billing only some lines. Every handler first passes the access gate,
 * resolves company and user from the request scope, and returns the result of
 * GarageEstimatesApi.LoadJobAsync as-is whenever it is not null. A line with no live
 * garage_job_line_payer row is billed to the job's own customer, and rows are soft-deleted rather
 * than removed. PutAsync writes changes under locks in a serializable transaction, then calls
 * BuildAsync in that same transaction, so its response shows the same view GetAsync returns,
 * including the new payers.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

public static class GarageLinePayerApi
{
    /// <summary>
    /// Error codes sent to clients: PayerLockedCode comes with a conflict result, the other two
    /// with validation results.
    /// </summary>
    public const string PayerInsuredCode = "GARAGE_PAYER_INSURED";
    public const string PayerInvalidCode = "GARAGE_PAYER_INVALID";
    public const string PayerLockedCode = "GARAGE_PAYER_LOCKED";

    public const string PayerInsuredMessage = "This job has an insurance claim: the insurance company " +
        "and the customer are already billed separately. Who pays cannot be split here.";

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{id:guid}/payers", GetAsync);
        api.MapPut("/garage/jobs/{id:guid}/payers", PutAsync);
        api.MapPost("/garage/jobs/{id:guid}/part-preview", PreviewAsync);
    }

    /// <summary>
    /// Returns true when the job has at least one non-deleted insurance claim in this company. It
    /// runs inside the caller's transaction, so PutAsync sees claims as of its own snapshot.
    /// </summary>
    internal static Task<bool> InsuredAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, CancellationToken ct)
    {
        return conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM garage_insurance_claim " +
            "WHERE company_id = @CompanyId AND garage_job_id = @JobId AND NOT is_deleted)",
            new { CompanyId = companyId, JobId = jobId }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// Returns a reason the user can read, or null when the party may pay. Checks run in this
    /// order: missing or deleted, not of kind CUSTOMER or BOTH, then inactive. Because of the
    /// company filter, a party from another company reads as not found.
    /// </summary>
    internal static async Task<string?> PartyProblemAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid partyId, CancellationToken ct)
    {
        var row = await conn.QuerySingleOrDefaultAsync<PartyRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, kind AS Kind, is_active AS IsActive, is_deleted AS IsDeleted
            FROM party WHERE id = @Id AND company_id = @CompanyId
            """,
            new { Id = partyId, CompanyId = companyId }, tx, cancellationToken: ct));
        if (row == null || row.IsDeleted) return "That customer was not found.";
        // Messages name the party by Name, then Code, then a generic phrase.
        var name = row.Name ?? row.Code ?? "That customer";
        if (row.Kind is not ("CUSTOMER" or "BOTH")) return $"{name} is not a customer.";
        if (!row.IsActive) return $"{name} is switched off. Switch the customer on first.";
        return null;
    }

    /// <summary>
    /// Filled by Dapper through the column aliases in both party queries.
    /// </summary>
    private sealed class PartyRow
    {
        public Guid Id { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string Kind { get; set; } = "";
        public bool IsActive { get; set; }
        public bool IsDeleted { get; set; }
    }

    public static async Task<IResult> GetAsync(Guid id, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var (_, scoped) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct);
        if (scoped != null) return scoped;

        // Repeatable read gives every query in BuildAsync one snapshot, so lines, payers and
        // summaries agree; the transaction only reads.
        await using var tx = await conn.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct);
        var dto = await BuildAsync(conn, tx, companyId, id, GarageAccess.CanSeePrices(user), ct);
        await tx.CommitAsync(ct);
        // BuildAsync returns null if the job is gone by the time it is loaded, even though the
        // scope check passed.
        return dto == null ? ApiErrors.NotFound($"Job card {id} not found.") : Results.Ok(dto);
    }

    /// <summary>
    /// Builds the payer view from billable lines only. Payers are keyed by line id, and every party
    /// they name is fetched in one query.
    /// </summary>
    internal static async Task<JobPayersDto?> BuildAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid jobId, bool canSee, CancellationToken ct)
    {
        var job = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, jobId, false, ct);
        if (job == null) return null;

        var states = (await JobLineStates.LoadAsync(conn, tx, companyId, jobId, ct))
            .Where(s => s.Billable).ToList();
        var payers = await GarageLinePayer.LoadAsync(conn, tx, companyId, jobId, ct);

        var partyIds = payers.Values.Distinct().ToArray();
        var parties = (await conn.QueryAsync<PartyRow>(new CommandDefinition(
            """
            SELECT id AS Id, code AS Code, name AS Name, kind AS Kind, is_active AS IsActive, is_deleted AS IsDeleted
            FROM party WHERE id = ANY(@Ids)
            """,
            new { Ids = partyIds }, tx, cancellationToken: ct)))
            .ToDictionary(p => p.Id);

        var lines = states.Select(s =>
        {
            // PayerId stays null for lines billed to the job customer. When a payer is set but no
            // party row came back, the code becomes an empty string rather than null. The last
            // flag marks lines with consumed quantity, the same test PutAsync uses to refuse a
            // change.
            var payerId = payers.TryGetValue(s.LineId, out var pid) ? (Guid?)pid : null;
            var party = payerId.HasValue ? parties.GetValueOrDefault(payerId.Value) : null;
            return new JobPayerLineDto(
                s.LineId, s.DocType, s.DocNo, s.LineNo, s.ItemCode, s.Description,
                s.Qty, s.ConsumedQty, GarageJobConvert.Mask(s.LineTotal, canSee),
                payerId, payerId == null ? null : party?.Code ?? "", party?.Name, s.ConsumedQty > 0);
        }).ToList();

        var summaries = new List<JobPayerSummaryDto>();
        // The job customer goes first so its summary leads, followed by each other payer in line
        // order. Only ids with a value produce a summary.
        var who = new List<Guid?> { job.PartyId };
        foreach (var s in states)
            if (payers.TryGetValue(s.LineId, out var pid) && !who.Contains(pid)) who.Add(pid);

        foreach (var id in who)
        {
            // Count and total come only from lines with open quantity. Example: a payer with three
            // lines, one at OpenQty 0, gets count 2 and the total of the other two.
            var theirs = states.Where(s => GarageLinePayer.PayerOf(payers, s.LineId, job.PartyId) == id).ToList();
            var open = theirs.Where(s => s.OpenQty > 0).ToList();
            var isCustomer = id == job.PartyId;
            var party = id.HasValue ? parties.GetValueOrDefault(id.Value) : null;
            if (id.HasValue)
                summaries.Add(new JobPayerSummaryDto(
                    id.Value, isCustomer ? job.PartyCode : party?.Code, isCustomer ? job.PartyName : party?.Name,
                    isCustomer, open.Count,
                    GarageJobConvert.Mask(JobPartBilling.OpenTotal(open), canSee)));
        }

        var insured = await InsuredAsync(conn, tx, companyId, jobId, ct);
        return new JobPayersDto(job.Id, job.DocNo, job.PartyId, job.PartyCode, job.PartyName,
            insured, lines, summaries, !canSee);
    }

    /// <summary>
    /// Cheap checks run before any database work. Example: two entries with the same LineId return
    /// DUPLICATE_LINE.
    /// </summary>
    public static async Task<IResult> PutAsync(Guid id, JobPayersRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var inputs = req?.Lines ?? [];
        if (inputs.Count == 0) return GarageErrors.Validation("LINES_REQUIRED", "Pick at least one line.");
        if (inputs.Select(i => i.LineId).Distinct().Count() != inputs.Count)
            return GarageErrors.Validation("DUPLICATE_LINE", "A line is named twice.");

        try
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(
                System.Data.IsolationLevel.Serializable, ct);
            // The job lock and the row locks on the named lines keep concurrent payer changes from
            // interleaving. Ids that match no doc_line lock nothing; LINE_NOT_FOUND catches them
            // later.
            await GarageJobLock.LockAsync(conn, tx, id, ct);

            await conn.ExecuteAsync(new CommandDefinition(
                "SELECT 1 FROM doc_line WHERE id = ANY(@Ids) FOR UPDATE",
                new { Ids = inputs.Select(i => i.LineId).ToArray() }, tx, cancellationToken: ct));

            // The scope check is repeated inside the transaction, passing true where the read
            // handlers pass false.
            var (_, scoped) = await GarageEstimatesApi.LoadJobAsync(conn, tx, companyId, id, user, true, ct);
            if (scoped != null) return scoped;

            var job = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, id, false, ct);
            if (job == null) return ApiErrors.NotFound($"Job card {id} not found.");

            var refusal = GarageJobConvert.NotBillable(job);
            if (refusal != null) return refusal.ToResult();

            var states = (await JobLineStates.LoadAsync(conn, tx, companyId, id, ct))
                .Where(s => s.Billable).ToDictionary(s => s.LineId);
            var before = await GarageLinePayer.LoadAsync(conn, tx, companyId, id, ct);
            // Working copy, updated after each write so it stays in step with the table, while
            // before keeps the state read at the start.
            var payers = new Dictionary<Guid, Guid>(before);
            var insured = await InsuredAsync(conn, tx, companyId, id, ct);
            // Caches each party's check, including a null meaning no problem, so a party named on
            // many lines is queried once.
            var checkedParties = new Dictionary<Guid, string?>();

            // Every return inside this loop skips the commit, so writes already made for earlier
            // lines are rolled back when the transaction is disposed.
            foreach (var chosen in inputs)
            {
                if (!states.TryGetValue(chosen.LineId, out var s))
                    return GarageErrors.Validation("LINE_NOT_FOUND",
                        "One of the lines is not a line of this job. Reload the job and try again.");

                // Choosing the job's own customer is stored as no row. Example: job customer A,
                // request A for a line whose row names B, gives target null and current B, so that
                // row is soft-deleted.
                var target = chosen.PartyId == job.PartyId ? null : chosen.PartyId;
                var current = payers.TryGetValue(s.LineId, out var cur) ? (Guid?)cur : null;
                // Unchanged lines are skipped before the invoiced check, so resending the current
                // payer of an invoiced line succeeds.
                if (target == current) continue;

                if (s.ConsumedQty > 0)
                    return ApiErrors.Conflict(PayerLockedCode,
                        $"{s.Description ?? s.ItemCode ?? $"Line {s.LineNo}"} is already invoiced, " +
                        "so who pays it cannot change.");

                // Insurance and party checks apply only when moving a line to another party;
                // moving it back to the job customer is allowed even on an insured job.
                if (target != null)
                {
                    if (insured) return GarageErrors.Validation(PayerInsuredCode, PayerInsuredMessage);
                    if (!checkedParties.TryGetValue(target.Value, out var problem))
                        checkedParties[target.Value] = problem = await PartyProblemAsync(conn, tx, companyId, target.Value, ct);
                    if (problem != null) return GarageErrors.Validation(PayerInvalidCode, problem);
                }

                // Three write cases: current row and target customer means soft-delete, current
                // row and new party means update in place, no row means insert.
                if (current != null && target == null)
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE garage_job_line_payer SET is_deleted = true, updated_by = @UserId
                        WHERE company_id = @CompanyId AND garage_job_id = @JobId AND line_key = @LineKey AND NOT is_deleted
                        """,
                        new { CompanyId = companyId, JobId = id, s.LineKey, UserId = userId }, tx, cancellationToken: ct));
                else if (current != null)
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        UPDATE garage_job_line_payer SET party_id = @PartyId, source_line_id = @LineId, updated_by = @UserId
                        WHERE company_id = @CompanyId AND garage_job_id = @JobId AND line_key = @LineKey AND NOT is_deleted
                        """,
                        new { CompanyId = companyId, JobId = id, s.LineId, s.LineKey, PartyId = target, UserId = userId }, tx, cancellationToken: ct));
                else
                {
                    // Rows are matched by line key while the dictionary is keyed by line id, so
                    // any live row with this key is soft-deleted first and only the inserted row
                    // stays live for it.
                    await conn.ExecuteAsync(new CommandDefinition(
                        "UPDATE garage_job_line_payer SET is_deleted = true, updated_by = @UserId " +
                        "WHERE company_id = @CompanyId AND garage_job_id = @JobId AND line_key = @LineKey AND NOT is_deleted",
                        new { CompanyId = companyId, JobId = id, s.LineKey, UserId = userId }, tx, cancellationToken: ct));
                    await conn.ExecuteAsync(new CommandDefinition(
                        """
                        INSERT INTO garage_job_line_payer (company_id, garage_job_id, source_line_id, line_key, party_id, updated_by)
                        VALUES (@CompanyId, @JobId, @LineId, @LineKey, @PartyId, @UserId)
                        """,
                        new { CompanyId = companyId, JobId = id, s.LineId, s.LineKey, PartyId = target, UserId = userId }, tx, cancellationToken: ct));
                }

                if (target == null) payers.Remove(s.LineId); else payers[s.LineId] = target.Value;
            }

            // Rebuilt inside the same transaction, so the response includes this request's writes
            // before they are committed.
            var dto = await BuildAsync(conn, tx, companyId, id, GarageAccess.CanSeePrices(user), ct);
            await tx.CommitAsync(ct);
            return Results.Ok(dto);
        }
        catch (PostgresException pe) when (pe.SqlState is "40P01" or "40001")
        {
            // SQLSTATE 40P01 is a deadlock and 40001 a serialization failure; the transaction is
            // not committed and the client is asked to retry.
            return ApiErrors.Conflict("CONCURRENT_UPDATE",
                "This job is being updated by someone else. Try again in a moment.");
        }
    }

    public static async Task<IResult> PreviewAsync(Guid id, JobPartPreviewRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } blocked) return blocked;

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        var canSee = GarageAccess.CanSeePrices(user);

        // Reads without a transaction and writes nothing.
        await using var conn = await db.OpenConnectionAsync(ct);
        var (_, scoped) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, id, user, false, ct);
        if (scoped != null) return scoped;

        var states = await JobLineStates.LoadAsync(conn, null, companyId, id, ct);
        var choices = (req?.Lines ?? [])
            .Select(l => (LineId: l.LineId, Qty: l.Qty)).ToList();
        // An empty choice list returns an empty preview with total 0, or a null total when prices
        // are hidden.
        if (choices.Count == 0)
            return Results.Ok(new JobPartPreviewResult([], canSee ? 0 : null, !canSee));

        // Pick checks the chosen lines and quantities against the line states and returns either
        // the lines to take or a refusal with its own code and message.
        var (take, refusal) = JobPartBilling.Pick(states, choices);
        if (refusal != null) return GarageErrors.Validation(refusal.Code, refusal.Message);

        // Preview prices the taken quantities. Each line total and the grand total are masked when
        // the user may not see prices.
        var (lines, total) = JobPartBilling.Preview(states, take);
        return Results.Ok(new JobPartPreviewResult(
            lines.Select(l => new JobPartPreviewLineDto(l.LineKey, l.Qty, GarageJobConvert.Mask(l.Amount, canSee))).ToList(),
            GarageJobConvert.Mask(total, canSee), !canSee));
    }
}
