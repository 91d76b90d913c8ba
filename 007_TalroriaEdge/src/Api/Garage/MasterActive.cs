/*
 * Makes master records, workshop bays and garage complaint codes active or inactive, and reports
 * what still depends on each one. A PUT route changes the flag and a GET route only reports it.
 * Each master is one Kind entry in a static table that gives its table, its name SQL, whether it
 * is scoped to a company, an optional extra filter and an optional dependency check. FlipAsync
 * locks the row, runs the check only when an active row is being made inactive, refuses with 409
 * when there is a blocker, and otherwise updates the row and writes an audit row in the same
 * transaction. Bays and complaints are not table rows, so they go through ListKindProbeAsync and
 * FlipListKindAsync instead. BlockerAsync and GuardUpdateAsync let other save paths reuse the same
 * refusal rule.
 */
using System.Data;
using System.Security.Claims;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Api.Garage;

/// The one place where a master record, a workshop bay or a complaint from the garage's
/// complaints list is made active or inactive. What still depends on the record is checked
/// first, so the change is refused, allowed with a warning, or allowed.
public static class MasterActive
{
    /// <summary>
    /// The status words that ParseStatus, Clause and Filter share. Input is upper-cased before it
    /// is compared, so a query value such as "active" maps to Active.
    /// </summary>
    public const string Active = "ACTIVE", Inactive = "INACTIVE", All = "ALL";

    /// A record's name for display, from its code when the name is not filled in.
    private const string NameCol = "COALESCE(NULLIF(btrim(m.name), ''), m.code)";

    /// Keys of the two entities not in the masters file.
    internal const string BayKey = "bay", ComplaintKey = "complaint";
    /// <summary>
    /// Also used as the technician entry's permission in Kinds, so technicians and bays carry the
    /// same permission string.
    /// </summary>
    internal const string BayPerm = "garage.workshop.manage";
    internal const string ComplaintPerm = "settings.amend";

    /// The open job cards: not deleted, submitted or amended, and not in a state the
    /// workflow marks terminal.
    private const string OpenJobFrom =
        """
        FROM doc j
        LEFT JOIN workflow_definition wd ON wd.company_id = j.company_id AND wd.doc_type = 'JC' AND wd.is_active AND NOT wd.is_deleted
        LEFT JOIN workflow_state ws ON ws.definition_id = wd.id AND ws.code = j.workflow_state AND NOT ws.is_deleted
        WHERE j.company_id = @CompanyId AND j.doc_type = 'JC' AND NOT j.is_deleted AND j.status IN ('SUBMITTED','AMENDED')
          AND NOT COALESCE(ws.is_terminal, false)
        """;

    /// "ACTIVE", "INACTIVE" or "ALL"; the fallback and an error when raw names none of them.
    internal static (string Value, IResult? Error) ParseStatus(string? raw, string fallback = Active)
    {
        // A missing, empty or blank status is not an error: ParseStatus(null) gives ("ACTIVE",
        // null), and ParseStatus("  ", All) gives ("ALL", null).
        if (string.IsNullOrWhiteSpace(raw)) return (fallback, null);
        // Trimming and upper-casing make " inactive " match Inactive.
        var s = raw.Trim().ToUpperInvariant();
        // An unknown word such as "archived" still returns the fallback as its value, together
        // with a validation error. The caller chooses whether to return that error or keep going
        // with the fallback.
        return s is Active or Inactive or All
            ? (s, null)
            : (fallback, GarageErrors.Validation("STATUS_INVALID", "status must be active, inactive or all."));
    }

    /// The SQL filter for a status value: which rows a listing returns.
    internal static string Clause(string column)
        => $"(@Status = 'ALL' OR (@Status = 'ACTIVE' AND {column}) OR (@Status = 'INACTIVE' AND NOT {column}))";

    /// The same filter for lists that are held in memory.
    internal static IEnumerable<T> Filter<T>(IEnumerable<T> rows, string status, Func<T, bool> isActive)
        => status switch { Active => rows.Where(isActive), Inactive => rows.Where(r => !isActive(r)), _ => rows };

    /// The masters that can be made inactive, the rows they read, and what still depends on them.
    internal static readonly IReadOnlyList<Kind> Kinds =
    [
        new("customer", "customer", "party", NameCol, true,
            "m.kind IN ('CUSTOMER','BOTH')", "sales.amend", CustomerCheckAsync),
        new("supplier", "supplier", "party", NameCol, true,
            "m.kind IN ('SUPPLIER','BOTH')", "purchase.amend", SupplierCheckAsync),
        new("insurer", "insurer", "party", NameCol, true,
            "m.garage_is_insurer", "sales.amend", InsurerCheckAsync),
        new("item", "part or service", "item", NameCol, true,
            null, "inventory.amend", ItemCheckAsync),
        new("item-group", "item group", "item_group", NameCol, true,
            null, "inventory.amend", c => ItemsUseAsync(c, "group_id", "item group")),
        new("item-category", "item category", "item_category", NameCol, true,
            null, "inventory.amend", c => ItemsUseAsync(c, "category_id", "item category")),
        new("item-brand", "brand", "item_brand", NameCol, true,
            null, "inventory.amend", c => ItemsUseAsync(c, "brand_id", "brand")),
        new("uom", "unit", "uom", NameCol, false,
            null, "inventory.amend", c => ItemsUseAsync(c, "base_uom", "unit")),
        new("tax-code", "tax code", "tax_code", NameCol, false,
            null, "settings.amend", c => ItemsUseAsync(c, "vat_code_id", "tax code")),
        new("price-list", "price list", "price_list", NameCol, true,
            null, "inventory.amend", PriceListCheckAsync),
        new("discount-rule", "discount rule", "discount_rule", NameCol, true,
            null, "inventory.amend"),
        new("payment-mode", "payment mode", "payment_mode", NameCol, true,
            null, "settings.amend", PaymentModeCheckAsync),
        new("bank-account", "bank account", "bank_account", NameCol, true,
            null, "settings.amend"),
        new("cost-center", "cost centre", "cost_center", NameCol, true, null, "settings.amend"),
        new("job-center", "job centre", "job_center", NameCol, true, null, "settings.amend"),
        new("project-center", "project centre", "project_center", NameCol, true, null, "settings.amend"),
        new("territory", "territory", "territory", NameCol, true, null, "settings.amend"),
        new("payment-term", "payment term", "payment_term", NameCol, true,
            null, "settings.amend", PaymentTermCheckAsync),
        new("currency", "currency", "currency", NameCol, false,
            null, "settings.amend", CurrencyCheckAsync),
        new("warehouse", "warehouse", "warehouse", NameCol, true,
            null, "inventory.amend", WarehouseCheckAsync),
        new("branch", "branch", "branch", NameCol, true,
            null, "settings.amend", BranchCheckAsync),
        new("rack", "rack", "rack", "m.code", true,
            null, "inventory.amend"),
        new("account", "account", "account", NameCol, true,
            null, "accounting.amend", AccountCheckAsync),
        new("employee", "employee", "employee", NameCol, true,
            null, "employees.amend", EmployeeCheckAsync),
        new("department", "department", "department", NameCol, true,
            null, "employees.amend"),
        new("designation", "designation", "designation", "COALESCE(NULLIF(btrim(m.title), ''), m.code)", true,
            null, "employees.amend"),
        new("technician", "technician", "garage_technician", "(SELECT e.name FROM employee e WHERE e.id = m.employee_id)", true,
            null, BayPerm, TechnicianCheckAsync),
        new("user", "user", "app_user", "COALESCE(NULLIF(btrim(m.full_name), ''), m.username)", false,
            null, "security.amend", UserCheckAsync),
        new("role", "role", "role", "m.name", false,
            null, "security.amend", RoleCheckAsync),
        new("vehicle-make", "vehicle make", "garage_vehicle_make", "m.name", false,
            null, "garage.vehicles.amend"),
        new("vehicle-model", "vehicle model", "garage_vehicle_model", "m.name", false,
            null, "garage.vehicles.amend"),
    ];

    /// One master: its URL key, its word in messages, its table, the SQL that reads
    /// its name, whether it belongs to a company, any extra filter, the permission it
    /// writes under, and what still depends on it.
    internal sealed record Kind(
        string Key, string Word, string Table, string NameSql, bool Company,
        string? Filter, string Perm, Func<Ctx, Task<Verdict>>? Check = null);

    /// What a dependency check reads.
    internal sealed record Ctx(NpgsqlConnection Conn, NpgsqlTransaction Tx, Guid CompanyId,
        Guid UserId, Guid Id, string Name, Guid ActorId);

    /// Blocker set  -> refuse with 409 and this text.
    /// Blocker null -> allowed; Warning set means allowed with this warning.
    internal sealed record Verdict(string? Blocker = null, int Open = 0, string? Warning = null);

    /// <summary>
    /// Matches without regard to case, so "Customer" finds the "customer" entry. It returns null
    /// for "bay", "complaint" and unknown keys, because those are not in Kinds.
    /// </summary>
    internal static Kind? Find(string key)
        => Kinds.FirstOrDefault(k => string.Equals(k.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Registers one PUT and one GET for every Kinds key plus the bay and complaint keys. A route
    /// for a kind not listed here does not exist.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        // One pair of routes per master and per catalog.
        foreach (var k in Kinds.Select(x => x.Key).Append(BayKey).Append(ComplaintKey))
        {
            // The lambdas capture kind, so each registered route passes its own master key into
            // the shared handlers.
            var kind = k;
            // The doubled braces yield a literal {key} route parameter. For kind "customer" the
            // route is /garage/masters/customer/{key}/active. For masters the key is a Guid
            // string; for a bay it is the bay name and for a complaint it is the complaint code.
            api.MapPut($"/garage/masters/{kind}/{{key}}/active",
                    (string key, SetMasterActiveRequest req, IEntitlements ent,
                     NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
                        => SetActiveAsync(kind, key, req, ent, db, scope, ct));
            // Read-only counterpart of the PUT route. It runs the same lookup and dependency check
            // but changes nothing.
            api.MapGet($"/garage/masters/{kind}/{{key}}/usage",
                    (string key, IEntitlements ent, NpgsqlDataSource db,
                     RequestScope scope, CancellationToken ct)
                        => UsageAsync(kind, key, ent, db, scope, ct));
        }
    }

    /// The row for an id, or null. For a master that belongs to a company, a row in
    /// another company is treated exactly as one that does not exist.
    private static async Task<Row?> ReadAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        Kind k, Guid companyId, Guid id, bool forUpdate, CancellationToken ct)
    {
        // The SQL is built only from fields of the Kinds entries. The company condition is added
        // only when Company is true, and Filter narrows shared tables by role. For example,
        // reading a party id as "insurer" returns null when that party lacks garage_is_insurer,
        // even if it exists as a customer. FOR UPDATE OF m holds a PostgreSQL row lock until the
        // transaction ends, so concurrent flips of the same row run one after the other.
        var sql = $"SELECT m.is_active AS IsActive, {k.NameSql} AS Name FROM {k.Table} m\n" +
                  $"WHERE m.id = @Id AND NOT m.is_deleted {(k.Company ? "AND m.company_id = @CompanyId" : "")} {(k.Filter is null ? "" : "AND " + k.Filter)}\n" +
                  (forUpdate ? "FOR UPDATE OF m" : "");
        // Returns null when no row matches the id, the company scope and the filter. Callers map
        // that null to a 404.
        return await conn.QuerySingleOrDefaultAsync<Row>(
            new CommandDefinition(sql, new { Id = id, CompanyId = companyId }, transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Checks the garage gate and the body, resolves company and user from the request scope, then
    /// hands off to FlipAsync. FlipAsync owns the transaction and does all database work.
    /// </summary>
    public static async Task<IResult> SetActiveAsync(
        string kind, string key, SetMasterActiveRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        // A missing body is rejected before any database work, so no connection is opened for it.
        if (req is null) return GarageErrors.Validation("BODY_REQUIRED", "isActive is required.");
        // The reason is optional. When it is absent it stays null, and the audit payload stores a
        // null reason.
        var reason = req.Reason?.Trim();
        // The limit is measured after trimming, so 200 characters with surrounding spaces still
        // pass.
        if (reason is { Length: > 200 })
            return GarageErrors.Validation("REASON_TOO_LONG", "reason: up to 200 characters.");

        // The same user id is written as updated_by and is also passed as the actor to the checks.
        // That is how UserCheckAsync recognises a user trying to deactivate their own login.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The connection is disposed when the method returns, after FlipAsync has committed or
        // rolled back its transaction.
        await using var conn = await db.OpenConnectionAsync(ct);
        return await FlipAsync(conn, companyId, userId, kind, key, req.IsActive, reason, ct);
    }

    /// <summary>
    /// The transaction here is never committed. It exists only because ReadAsync and the checks
    /// take one, and it is rolled back on disposal since nothing is written.
    /// </summary>
    public static async Task<IResult> UsageAsync(
        string kind, string key, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // Same gate as SetActiveAsync.
        var gate = GarageAccess.Gate(ent);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Disposal of this transaction ends it with no changes.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Bays and complaints are tested before Find, because Find returns null for them and would
        // report an unknown kind.
        if (IsListKind(kind))
        {
            var (name, isActive, verdict, missing) = await ListKindProbeAsync(
                conn, tx, companyId, userId, kind, key, ct);
            // A bay name or complaint code that does not resolve becomes the 404 from the probe.
            if (missing is not null) return missing;
            // Bays and complaints have no Guid, so the id is Guid.Empty. The kind is lower-cased,
            // so a request for "BAY" reports "bay".
            return Results.Ok(new MasterUsageDto(kind.ToLowerInvariant(), Guid.Empty, name,
                isActive, verdict.Open, verdict.Warning, verdict.Blocker));
        }

        var k = Find(kind);
        if (k is null) return UnknownKind(kind);
        // A key that is not a Guid, such as "abc", is a validation error and the database is not
        // queried.
        if (!Guid.TryParse(key, out var id)) return GarageErrors.Validation("ID_INVALID", "The id is not valid.");
        // The read is done without a lock, because this route never updates the row.
        var row = await ReadAsync(conn, tx, k, companyId, id, false, ct);
        if (row is null) return ApiErrors.NotFound($"The {k.Word} was not found.");
        // A kind without a check reports an empty verdict: no blocker, zero open, no warning.
        // Unlike FlipAsync, the check runs even when the row is already inactive, so the usage
        // view shows what would block.
        var v = k.Check is null ? new Verdict()
            : await k.Check(new Ctx(conn, tx, companyId, userId, id, row.Name, userId));
        return Results.Ok(new MasterUsageDto(k.Key, id, row.Name,
            row.IsActive, v.Open, v.Warning, v.Blocker));
    }

    /// <summary>
    /// Used by both routes for a key that is neither in Kinds nor a bay or complaint.
    /// </summary>
    private static IResult UnknownKind(string kind) =>
        GarageErrors.Validation("KIND_UNKNOWN", $"'{kind}' is not a master that can be made inactive.");

    /// <summary>
    /// Bay and complaint keys are matched without regard to case, the same way Find matches keys.
    /// </summary>
    private static bool IsListKind(string kind) =>
        string.Equals(kind, BayKey, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(kind, ComplaintKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes an already open connection and starts its own transaction, so a caller must not
    /// already have one open on that connection. It returns 200 when the row is already in the
    /// requested state.
    /// </summary>
    internal static async Task<IResult> FlipAsync(
        NpgsqlConnection conn, Guid companyId, Guid userId, string kind, string key, bool to, string? reason,
        CancellationToken ct)
    {
        // Every early return below disposes this transaction without committing. That releases the
        // row lock and discards the transaction, so a refusal never leaves a partial write.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // The two garage catalogs that are not rows of a master table. The bay is a value in the
        // workshop settings row, and an inactive bay stays there, so a job filed on it stays
        // filed the way it always was.
        if (IsListKind(kind))
        {
            // The list-kind path runs its checks and writes inside this transaction. It commits
            // only when no error came back.
            var (done, err) = await FlipListKindAsync(conn, tx, companyId, userId, kind, key, to, reason, ct);
            if (err is not null) return err;
            await tx.CommitAsync(ct);
            return Results.Ok(done);
        }

        var k = Find(kind);
        if (k is null) return UnknownKind(kind);
        if (!Guid.TryParse(key, out var id))
            return GarageErrors.Validation("ID_INVALID", "The id is not valid.");

        // The row is locked here, so the check and the update below see the same active flag and
        // no other flip can change it in between.
        var row = await ReadAsync(conn, tx, k, companyId, id, true, ct);
        if (row is null) return ApiErrors.NotFound($"The {k.Word} was not found.");

        // This default covers activation, rows that are already inactive, and kinds without a
        // check. All of these give Open 0 and no warning.
        var verdict = new Verdict();
        // Only a real deactivation runs the check. For example, to=false on a row that is already
        // inactive skips the check, skips the update and still returns 200.
        if (!to && row.IsActive && k.Check is not null)
        {
            verdict = await k.Check(
                new Ctx(conn, tx, companyId, userId, id, row.Name, userId));
            // A blocker stops the change with 409 MASTER_IN_USE before anything is written.
            if (verdict.Blocker is not null)
                return ApiErrors.Conflict("MASTER_IN_USE", verdict.Blocker);
        }

        // When the flag already equals the request, no UPDATE and no audit row are written, so
        // repeating the same request leaves a single audit entry.
        if (row.IsActive != to)
        {
            // The UPDATE filters on id alone. Company scope and Filter were already enforced by
            // the locked read in this same transaction.
            var sql = $"UPDATE {k.Table} SET is_active = @To, updated_by = @UserId WHERE id = @Id";
            await conn.ExecuteAsync(new CommandDefinition(
                sql, new { To = to, UserId = userId, Id = id }, transaction: tx, cancellationToken: ct));
            // The audit row is written in the same transaction as the update, so they commit or
            // roll back together.
            await AuditAsync(conn, tx, companyId, userId, k.Key, id, row.Name, row.IsActive, to, reason, ct);
        }

        await tx.CommitAsync(ct);
        // A warning is reported only on deactivation. Open carries the check's count, which is 0
        // whenever the check was skipped.
        return Results.Ok(new MasterActiveResultDto(k.Key, id, row.Name, to,
            verdict.Open, to ? null : verdict.Warning));
    }

    /// Same blocking rule, for when other pages write these masters instead of this one.
    internal static async Task<IResult?> GuardUpdateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string kind, Guid id, bool? newActive, CancellationToken ct)
    {
        // A null result means the caller may go on with its own save. Otherwise the caller gets
        // the same 409 that FlipAsync would return.
        var blocker = await BlockerAsync(conn, tx, companyId, userId, kind, id, newActive, ct);
        return blocker is null ? null : ApiErrors.Conflict("MASTER_IN_USE", blocker);
    }

    /// The inactive-blocker on its own, or null when the change may go ahead.
    internal static async Task<string?> BlockerAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string kind, Guid id, bool? newActive, CancellationToken ct)
    {
        // Only enforce the deactivation guards; activating and saving others pass through.
        if (newActive != false) return null;
        // Unknown kinds, bays, complaints and kinds with no check all return null here, so they
        // never block another page's save.
        var k = Find(kind);
        if (k?.Check is null) return null;
        // The read runs in the caller's transaction and takes no lock. A row that is missing or
        // outside the company also returns null.
        var row = await ReadAsync(conn, tx, k, companyId, id, false, ct);
        // A row that is already inactive has no dependents to keep open; the save proceeds.
        if (row is null || !row.IsActive) return null;
        // Only the blocker is kept. Warnings and open counts from the check are dropped on this
        // path.
        var v = await k.Check(
            new Ctx(conn, tx, companyId, userId, id, row.Name, userId));
        return v.Blocker;
    }

    /// <summary>
    /// Returns the ExecuteAsync task without awaiting it, so callers await the insert themselves.
    /// The entity is "master." plus the kind, for example "master.bay". Bays and complaints pass a
    /// null id.
    /// </summary>
    internal static Task AuditAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string kind, Guid? id, string name, bool from, bool to, string? reason, CancellationToken ct)
    {
        // The event name, the entity ("master.customer"), the master's id and a payload:
        // what it was and why.
        const string sql = """
            INSERT INTO audit_log (company_id, user_id, event, entity, entity_id, data, updated_by, at)
            VALUES (@CompanyId, @UserId, 'garage.master.active', @Entity, @Id,
                    jsonb_build_object('kind', @Kind::text, 'name', @Name::text, 'from', @From, 'to', @To, 'reason', @Reason::text),
                    @UserId, clock_timestamp())
            """;
        // The ::text casts in the SQL give PostgreSQL a type for each parameter inside
        // jsonb_build_object, whose arguments are otherwise untyped. clock_timestamp() records the
        // moment of the insert, not the start of the transaction.
        return conn.ExecuteAsync(new CommandDefinition(sql,
            new { CompanyId = companyId, UserId = userId, Entity = "master." + kind,
                  Id = id, Kind = kind, Name = name, From = from, To = to, Reason = reason },
            transaction: tx, cancellationToken: ct));
    }

    /// <summary>
    /// Builds the singular or plural sentence. Uses(1, "open job", "customer") gives "1 open job
    /// uses this customer; it stays open." and Uses(3, ...) gives "3 open jobs use this customer;
    /// they stay open." Callers only call it when the count is above zero.
    /// </summary>
    internal static string Uses(int n, string noun, string what,
        string many = "they stay open", string one = "it stays open") =>
        $"{n} {noun}{(n == 1 ? "" : "s")} {(n == 1 ? "uses" : "use")} this {what}; {(n == 1 ? one : many)}.";

    /// How many open job cards match the predicate. A job that has already reached a state the
    /// workflow marks terminal is finished and does not count.
    private static Task<int> OpenJobsAsync(Ctx c, string predicate, object? extra = null)
    {
        // Any extra parameters are loaded first, then CompanyId, Id and Name are added, so
        // predicates can refer to @Id or @Name. No cancellation token is passed to this query.
        var p = new DynamicParameters(extra ?? new { });
        // The predicate is appended with AND after the WHERE clause of OpenJobFrom, so it narrows
        // the open-job set and cannot widen it.
        p.Add("CompanyId", c.CompanyId); p.Add("Id", c.Id); p.Add("Name", c.Name);
        return c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int " + OpenJobFrom + " AND " + predicate, p, transaction: c.Tx));
    }

    /// On a customer: the open job cards on it and a balance it still owes. Both only warn.
    private static async Task<Verdict> CustomerCheckAsync(Ctx c)
    {
        // Counts open job cards whose party is this customer.
        var jobs = await OpenJobsAsync(c, "j.party_id = @Id");
        var parts = new List<string>();
        if (jobs > 0) parts.Add(Uses(jobs, "open job", "customer"));

        // The balance is loaded for this one id. An id missing from the result counts as zero
        // through GetValueOrDefault.
        var balance = await GarageOwnerBalance.LoadAsync(c.Conn, c.Tx, c.CompanyId, [c.Id], CancellationToken.None);
        // Only a positive balance warns, so a zero or credit balance adds nothing.
        if (balance.GetValueOrDefault(c.Id) > 0m)
            parts.Add("This customer still has an unpaid balance; it stays on the statement.");

        // A customer is never blocked. Its warnings are joined with a space, and Open counts jobs
        // only.
        return new Verdict(Open: jobs, Warning: parts.Count == 0 ? null : string.Join(" ", parts));
    }

    private static async Task<Verdict> SupplierCheckAsync(Ctx c)
    {
        // Only a draft purchase document counts.
        const string q = "SELECT count(*)::int FROM doc d WHERE d.company_id = @CompanyId AND d.party_id = @Id AND NOT d.is_deleted\n" +
                         "  AND d.doc_type IN ('PO','PI','GRN','PR') AND d.status = 'DRAFT'";
        var n = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(q,
            new { CompanyId = c.CompanyId, Id = c.Id }, transaction: c.Tx));
        // Draft purchase documents only produce a warning; they never block the supplier.
        return new Verdict(Open: n, Warning: n > 0 ? Uses(n, "draft purchase document", "supplier") : null);
    }

    private static async Task<Verdict> InsurerCheckAsync(Ctx c)
    {
        // A claim on an open job card that the insurer has not been invoiced for yet.
        const string q = """
            SELECT count(*)::int FROM garage_insurance_claim x JOIN doc j ON j.id = x.garage_job_id
            WHERE x.company_id = @CompanyId AND x.insurer_party_id = @Id AND NOT x.is_deleted AND NOT j.is_deleted
              AND j.status IN ('SUBMITTED','AMENDED') AND x.insurer_invoice_id IS NULL
            """;
        // Counts claims on submitted or amended job cards that have no insurer invoice yet. This
        // query does not use OpenJobFrom, so the workflow's terminal states are not applied here.
        var n = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(q,
            new { CompanyId = c.CompanyId, Id = c.Id }, transaction: c.Tx));
        // An insurer with open claims is warned about, never refused.
        return new Verdict(Open: n, Warning: n > 0 ? Uses(n, "open claim", "insurer") : null);
    }

    /// <summary>
    /// EXISTS makes each job count once, even when the item appears on several of its lines.
    /// </summary>
    private static async Task<Verdict> ItemCheckAsync(Ctx c)
    {
        // The open job cards that have the item on one of their lines.
        var n = await OpenJobsAsync(c,
            "EXISTS (SELECT 1 FROM doc_line l WHERE l.doc_id = j.id AND l.item_id = @Id AND NOT l.is_deleted)");
        return new Verdict(Open: n, Warning: n > 0 ? Uses(n, "open job", "part or service") : null);
    }

    /// <summary>
    /// Shared by group, category, brand, unit and tax code. Column comes from the constant
    /// arguments in Kinds, and only active, non-deleted items are counted.
    /// </summary>
    private static async Task<Verdict> ItemsUseAsync(Ctx c, string column, string word)
    {
        var n = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
            $"SELECT count(*)::int FROM item i WHERE i.{column} = @Id AND i.is_active AND NOT i.is_deleted",
            new { Id = c.Id }, transaction: c.Tx));
        // Uses the "stays as it is" wording, because the items keep their reference and are not
        // closed.
        return new Verdict(Open: n, Warning: n > 0 ? Uses(n, "active item", word, "they stay as they are", "it stays as it is") : null);
    }

    private static async Task<Verdict> PriceListCheckAsync(Ctx c)
    {
        // The default flag is read before anything else, because a default price list is refused
        // outright.
        var isDefault = await c.Conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT is_default FROM price_list WHERE id = @Id", new { Id = c.Id }, transaction: c.Tx));
        // A one-argument Verdict fills Blocker, so this is a refusal, not a warning.
        if (isDefault)
            return new Verdict(c.Name + " is the company's default price list. Make another price list the default first.");
        // When the list is not the default, active parties that point at it only produce a
        // warning.
        var n = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM party p WHERE p.company_id = @CompanyId AND p.price_list_id = @Id AND p.is_active AND NOT p.is_deleted",
            new { CompanyId = c.CompanyId, Id = c.Id }, transaction: c.Tx));
        return new Verdict(Open: n, Warning: n > 0 ? Uses(n, "active customer", "price list", "they stay as they are", "it stays as it is") : null);
    }

    /// <summary>
    /// There are two refusals. The first applies when no other active payment mode would remain.
    /// The second applies when this mode is CASH and no other active CASH mode would remain.
    /// </summary>
    private static async Task<Verdict> PaymentModeCheckAsync(Ctx c)
    {
        var others = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM payment_mode WHERE company_id = @CompanyId AND id <> @Id AND is_active AND NOT is_deleted",
            new { CompanyId = c.CompanyId, Id = c.Id }, transaction: c.Tx));
        // For example, with only this mode active, others is 0 and the change is refused.
        if (others == 0)
            return new Verdict(c.Name + " is the only active payment mode. Add or activate another one first.");
        var (kind, code) = await c.Conn.QuerySingleAsync<(string Kind, string Code)>(new CommandDefinition(
            "SELECT kind, code FROM payment_mode WHERE id = @Id", new { Id = c.Id }, transaction: c.Tx));
        // With this mode as CASH and one other active CARD mode, the first test passes because
        // others is 1, but cashOthers is 0, so the change is refused.
        if (kind == "CASH")
        {
            var cashOthers = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
                "SELECT count(*)::int FROM payment_mode WHERE company_id = @CompanyId AND id <> @Id AND kind = 'CASH' AND is_active AND NOT is_deleted",
                new { CompanyId = c.CompanyId, Id = c.Id }, transaction: c.Tx));
            if (cashOthers == 0)
                return new Verdict($"{c.Name} is the default cash payment mode (the till, the day close and Quick Invoice use it). Activate another cash mode first.");
        }
        return new Verdict();
    }

    /// <summary>
    /// Only the default flag matters. Any other payment term is allowed with no warning.
    /// </summary>
    private static async Task<Verdict> PaymentTermCheckAsync(Ctx c)
    {
        var isDefault = await c.Conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT is_default FROM payment_term WHERE id = @Id", new { Id = c.Id }, transaction: c.Tx));
        return isDefault
            ? new Verdict(c.Name + " is the default payment term. Make another term the default first.")
            : new Verdict();
    }

    /// <summary>
    /// The currency is matched to the company through its code, not its id. The lookup reads the
    /// currency's code and then tests it against company.base_currency.
    /// </summary>
    private static async Task<Verdict> CurrencyCheckAsync(Ctx c)
    {
        var code = await c.Conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT code FROM currency WHERE id = @Id", new { Id = c.Id }, transaction: c.Tx));
        // When the code equals the company's base currency, the change is refused. Otherwise it is
        // allowed with no warning.
        var baseCurrency = await c.Conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT EXISTS (SELECT 1 FROM company WHERE id = @CompanyId AND base_currency = @Code)",
            new { CompanyId = c.CompanyId, Code = code }, transaction: c.Tx));
        return baseCurrency
            ? new Verdict(c.Name + " is the company's currency (Company Profile). Change the company's currency first.")
            : new Verdict();
    }

    /// <summary>
    /// The last active warehouse is refused first. After that, any active branch that uses this
    /// warehouse as its default also refuses it.
    /// </summary>
    private static async Task<Verdict> WarehouseCheckAsync(Ctx c)
    {
        var others = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM warehouse WHERE company_id = @CompanyId AND id <> @Id AND is_active AND NOT is_deleted",
            new { CompanyId = c.CompanyId, Id = c.Id }, transaction: c.Tx));
        if (others == 0)
            return new Verdict(c.Name + " is the only active warehouse. Add or activate another one first.");
        // LIMIT 1 means the message names one branch, even when several branches use this
        // warehouse as their default.
        var branch = await c.Conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT b.name FROM branch b WHERE b.company_id = @CompanyId AND b.default_warehouse_id = @Id AND b.is_active AND NOT b.is_deleted LIMIT 1",
            new { CompanyId = c.CompanyId, Id = c.Id }, transaction: c.Tx));
        return branch is not null
            ? new Verdict($"{c.Name} is the default warehouse of the branch {branch}. Choose another default warehouse for that branch first.")
            : new Verdict();
    }

    /// <summary>
    /// The last active branch is refused. Otherwise, open job cards filed on this branch only
    /// produce a warning.
    /// </summary>
    private static async Task<Verdict> BranchCheckAsync(Ctx c)
    {
        var others = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM branch WHERE company_id = @CompanyId AND id <> @Id AND is_active AND NOT is_deleted",
            new { CompanyId = c.CompanyId, Id = c.Id }, transaction: c.Tx));
        if (others == 0)
            return new Verdict(c.Name + " is the only active branch. Add or activate another one first.");
        var n = await OpenJobsAsync(c, "j.branch_id = @Id");
        return new Verdict(Open: n, Warning: n > 0 ? Uses(n, "open job", "branch") : null);
    }

    /// <summary>
    /// A system account is refused first. After that, an active payment mode posting to this
    /// account also refuses the change and is named in the message.
    /// </summary>
    private static async Task<Verdict> AccountCheckAsync(Ctx c)
    {
        var system = await c.Conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            "SELECT is_system FROM account WHERE id = @Id", new { Id = c.Id }, transaction: c.Tx));
        if (system)
            return new Verdict(c.Name + " is a system account the books depend on, so it cannot be made inactive.");
        var mode = await c.Conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT pm.name FROM payment_mode pm WHERE pm.account_id = @Id AND pm.is_active AND NOT pm.is_deleted LIMIT 1",
            new { Id = c.Id }, transaction: c.Tx));
        return mode is null ? new Verdict()
            : new Verdict(c.Name + " is the account of the payment mode " + mode + ". Change that payment mode first.");
    }

    /// <summary>
    /// Being an active technician refuses the change. Otherwise, open job cards that name this
    /// employee in salesman_id warn under the word "advisor".
    /// </summary>
    private static async Task<Verdict> EmployeeCheckAsync(Ctx c)
    {
        // An employee who is an active technician has to be made inactive as a technician first.
        if (await GarageWorkReader.IsActiveTechnicianAsync(c.Conn, c.Tx, c.CompanyId, c.Id, CancellationToken.None))
            return new Verdict(c.Name + " is an active technician. Make the technician inactive first.");
        // This warning text is worded for advisors even though the predicate checks salesman_id.
        var n = await OpenJobsAsync(c, "j.salesman_id = @Id");
        return new Verdict(Open: n, Warning: n > 0 ? Uses(n, "open job", "advisor") : null);
    }

    /// <summary>
    /// Any open job card among the technician's jobs refuses the change. The message names up to
    /// three jobs and counts the rest, so five open jobs read as "A, B, C and 2 more".
    /// </summary>
    private static async Task<Verdict> TechnicianCheckAsync(Ctx c)
    {
        var jobs = await GarageWorkReader.MineJobIdsAsync(c.Conn, c.Tx, c.CompanyId, c.Id, CancellationToken.None);
        // An empty id list returns before the query, so no ANY(@Ids) runs on an empty array.
        if (jobs.Length == 0) return new Verdict();
        // The ids are narrowed to open job cards by OpenJobFrom, ordered by doc_no, then reduced
        // with BaseNo before they are shown.
        var nos = (await c.Conn.QueryAsync<string>(new CommandDefinition(
                       "SELECT j.doc_no " + OpenJobFrom + " AND j.id = ANY(@Ids) ORDER BY j.doc_no",
                       new { CompanyId = c.CompanyId, Ids = jobs }, transaction: c.Tx)))
                   .Select(GarageWorkReader.BaseNo).ToList();
        return nos.Count == 0
            ? new Verdict()
            : new Verdict(
                $"{c.Name} is still working on {string.Join(", ", nos.Take(3))}"
                + $"{(nos.Count > 3 ? $" and {nos.Count - 3} more" : "")}. Reassign the work or clock out first.");
    }

    /// Whether this user is an active administrator and no other active user is one.
    public static async Task<bool> IsLastActiveAdminAsync(NpgsqlConnection conn, Guid userId, CancellationToken ct)
    {
        // Both queries run with no transaction and honour ct. The administrator role is recognised
        // only by the role name "Admin".
        const string self = """
            SELECT EXISTS (SELECT 1 FROM app_user u JOIN user_role ur ON ur.user_id = u.id AND NOT ur.is_deleted
                           JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted AND r.name = @Admin
                           WHERE u.id = @Id AND u.is_active AND NOT u.is_deleted)
            """;
        var mine = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(self,
            new { Id = userId, Admin = "Admin" }, cancellationToken: ct));
        // An inactive user, or one without the Admin role, is never the last administrator, so the
        // count is skipped.
        if (!mine) return false;

        const string others = """
            SELECT count(DISTINCT u.id)::int FROM app_user u JOIN user_role ur ON ur.user_id = u.id AND NOT ur.is_deleted
            JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted AND r.name = @Admin
            WHERE u.id <> @Id AND u.is_active AND NOT u.is_deleted
            """;
        var n = await conn.ExecuteScalarAsync<int>(new CommandDefinition(others,
            new { Id = userId, Admin = "Admin" }, cancellationToken: ct));
        // True only when no other active user holds the Admin role. For example, with one other
        // active admin n is 1 and the result is false.
        return n == 0;
    }

    /// <summary>
    /// The refusals run in order: the user's own login, the only active user, and then the only
    /// active administrator. The first one that applies wins.
    /// </summary>
    private static async Task<Verdict> UserCheckAsync(Ctx c)
    {
        // ActorId is the requesting user, so a user can never deactivate their own login through
        // this check.
        if (c.Id == c.ActorId)
            return new Verdict("You cannot make your own login inactive. Ask another administrator.");

        var others = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM app_user WHERE id <> @Id AND is_active AND NOT is_deleted",
            new { Id = c.Id }, transaction: c.Tx));
        if (others == 0)
            return new Verdict(c.Name + " is the only active user.");

        // Role membership is tested without looking at the target's own active flag. FlipAsync
        // only calls this check for an active user.
        var isAdmin = await c.Conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM user_role ur JOIN role r ON r.id = ur.role_id
                           WHERE ur.user_id = @Id AND NOT ur.is_deleted AND NOT r.is_deleted AND r.name = @Admin)
            """, new { Id = c.Id, Admin = "Admin" }, transaction: c.Tx));
        if (isAdmin)
        {
            var admins = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
                """
                SELECT count(DISTINCT u.id)::int FROM app_user u JOIN user_role ur ON ur.user_id = u.id AND NOT ur.is_deleted
                JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted AND r.name = @Admin
                WHERE u.id <> @Id AND u.is_active AND NOT u.is_deleted
                """, new { Id = c.Id, Admin = "Admin" }, transaction: c.Tx));
            // With no other active administrator, removing this one would leave nobody holding the
            // Admin role, so the change is refused.
            if (admins == 0)
                return new Verdict(c.Name + " is the only active administrator. Make another user an administrator first.");
        }
        return new Verdict();
    }

    private static async Task<Verdict> RoleCheckAsync(Ctx c)
    {
        // The Admin role may not be made inactive.
        if (c.Name == "Admin")
            return new Verdict("The Admin role cannot be made inactive.");
        // Counts distinct active users holding the role. A user with the role assigned twice
        // counts once.
        var n = await c.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
            """
            SELECT count(DISTINCT u.id)::int FROM user_role ur JOIN app_user u ON u.id = ur.user_id AND u.is_active AND NOT u.is_deleted
            WHERE ur.role_id = @Id AND NOT ur.is_deleted
            """, new { Id = c.Id }, transaction: c.Tx));
        // This is a warning, never a blocker. For example, n=1 gives "1 active user has this role;
        // ...", and n=0 gives no warning.
        return new Verdict(null, n, n <= 0 ? null
            : $"{n} active user{(n == 1 ? " has" : "s have")} this role; they keep their access until you change them. An inactive role cannot be given to anyone new.");
    }

    /// The open job cards filed on the bay.
    internal static Task<int> OpenJobsInBayAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string bay, CancellationToken ct) =>
        conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int " + OpenJobFrom + " AND NULLIF(btrim(j.extra->>'bay'), '') = @Bay",
            new { CompanyId = companyId, Bay = bay }, transaction: tx, cancellationToken: ct));

    /// <summary>
    /// BayInUse("Bay 2", 1) gives "A car is in Bay 2 now (1 open job). Move it to another bay
    /// first."
    /// </summary>
    internal static string BayInUse(string bay, int jobs) =>
        $"A car is in {bay} now ({jobs} open job{(jobs == 1 ? "" : "s")}). Move it to another bay first.";

    /// A bay or a complaint by its key: its name, whether it is active, what holds it, or a
    /// not-found error. A bay with open job cards on it is blocked; a complaint never is.
    private static async Task<(string? Name, bool IsActive, Verdict Verdict, IResult? Error)>
        ListKindProbeAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
            string kind, string key, CancellationToken ct)
    {
        // Bays live in the workshop settings row, not in a table, so they are looked up there by
        // name.
        if (string.Equals(kind, BayKey, StringComparison.OrdinalIgnoreCase))
        {
            var st = await GarageWorkshopSettings.ReadAsync(conn, tx, companyId, ct);
            // The key is trimmed and matched without regard to case. The stored spelling is
            // returned and used afterwards, so " bay 2 " resolves to "Bay 2".
            var bay = st.Bays.FirstOrDefault(b => string.Equals(b, key.Trim(), StringComparison.OrdinalIgnoreCase));
            if (bay is null) return (null, false, new Verdict(), ApiErrors.NotFound($"The bay \"{key}\" was not found."));
            // A bay is active unless it is listed in InactiveBays, and a null list counts as
            // empty.
            var active = !(st.InactiveBays ?? []).Contains(bay, StringComparer.OrdinalIgnoreCase);
            // Jobs are counted against the stored bay name. This runs for a bay in either state,
            // so the usage view also shows jobs on an inactive bay.
            var jobs = await OpenJobsInBayAsync(conn, tx, companyId, bay, ct);
            // A bay with any open job becomes a blocker whose Open holds the job count. The
            // positional order is Blocker first, then Open.
            return (bay, active, jobs == 0 ? new Verdict() : new Verdict(BayInUse(bay, jobs), jobs), null);
        }

        // Complaints are matched by code after trimming and without regard to case. The name
        // returned is NameEn.
        var complaints = await GarageComplaintsApi.ReadListAsync(conn, tx, companyId, ct);
        var row = complaints.FirstOrDefault(i => string.Equals(i.Code, key.Trim(), StringComparison.OrdinalIgnoreCase));
        if (row is null) return (null, false, new Verdict(), ApiErrors.NotFound($"The complaint {key} was not found."));
        // A complaint always returns an empty verdict, so it can always be made inactive.
        return (row.NameEn, row.IsActive, new Verdict(), null);
    }

    /// <summary>
    /// Returns either the result or an error and never commits. FlipAsync commits only when the
    /// error is null.
    /// </summary>
    private static async Task<(MasterActiveResultDto? Done, IResult? Error)> FlipListKindAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string kind, string key, bool to, string? reason, CancellationToken ct)
    {
        var (name, isActive, verdict, missing) = await ListKindProbeAsync(conn, tx, companyId, userId, kind, key, ct);
        if (missing is not null) return (null, missing);
        // This flag decides which store is written and which kind key is used in the audit row and
        // the result.
        var bay = string.Equals(kind, BayKey, StringComparison.OrdinalIgnoreCase);
        // Same rule as for masters: only an active item going inactive can be refused.
        if (!to && isActive && verdict.Blocker is not null)
            return (null, ApiErrors.Conflict("MASTER_IN_USE", verdict.Blocker));

        // No write and no audit when the bay or complaint is already in the requested state.
        if (isActive != to)
        {
            // A bay is written by its stored name. A complaint is written by the request key,
            // which is trimmed when the complaint has a name.
            if (bay) await GarageWorkshopSettings.SetBayActiveAsync(conn, tx, companyId, userId, name!, to, ct);
            else await GarageComplaintsApi.SetActiveAsync(conn, tx, companyId, userId, name is null ? key : key.Trim(), to, ct);
            // The audit row has a null entity_id, because these items have no Guid; they are
            // identified by name in the payload.
            await AuditAsync(conn, tx, companyId, userId, bay ? BayKey : ComplaintKey,
                null, name!, isActive, to, reason, ct);
        }
        // Guid.Empty stands in as the id. The warning is dropped on activation, and complaints
        // always report Open 0.
        return (new MasterActiveResultDto(bay ? BayKey : ComplaintKey, Guid.Empty, name!, to, verdict.Open, to ? null : verdict.Warning), null);
    }

    /// <summary>
    /// Dapper fills this record from the IsActive and Name column aliases used in ReadAsync.
    /// </summary>
    private sealed record Row(bool IsActive, string Name);
}
