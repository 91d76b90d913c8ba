/*
 * Maps the access-control administration endpoints and implements each one as a static handler.
 * Each handler resolves the company through RequestScope, opens a connection from the
 * NpgsqlDataSource and runs Dapper queries. Saving scope rules, field rules or approval limits
 * follows one pattern: validate the whole request, snapshot the subject's live rows, soft-delete
 * them, insert the new set inside one transaction, snapshot again after commit, then write the
 * before/after pair to PermissionChangeLog. The segregation-of-duties policy is a single JSON row
 * in app_setting, upserted without a transaction. EffectiveAsync combines a user's roles, grants,
 * resolved data scope and field access into ALLOW, DENY and INFO findings, using LoadFactsAsync
 * for the per-document check.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Security;
using Talroria.Edge.Security.Model;

namespace Talroria.Edge.Api;

/// <summary>
/// Deep access control: data scopes, field masking, per-document-type approval limits,
/// segregation of duties - and the diagnostics that explain a denial.
///
/// Every change writes a readable line to the permission change log.
/// </summary>
internal static class SecurityModelApi
{
    /// <summary>
    /// Accepted data-scope dimension codes; SaveScopeRulesAsync upper-cases the submitted dimension
    /// and rejects anything not in this list. The first six take lists of master ids, and the last
    /// three are a flag, a status list and an amount.
    /// </summary>
    private static readonly string[] Dimensions =
        ["BRANCH", "WAREHOUSE", "COST_CENTER", "JOB_CENTER", "PROJECT_CENTER", "PARTY_GROUP", "OWN_RECORDS", "DOC_STATUS", "MAX_AMOUNT"];
    /// <summary>
    /// Allowed values for a DOC_STATUS rule, compared after upper-casing. CatalogAsync also renders
    /// them in title case for its description, for example SUBMITTED becomes Submitted.
    /// </summary>
    private static readonly string[] DocStatuses = ["DRAFT", "SUBMITTED", "AMENDED", "CANCELLED"];

    /// <summary>
    /// Registers every handler on the given route builder and returns that same builder so the call
    /// can be chained. Each GET/PUT pair shares one path, and the PUT takes the complete
    /// replacement set for that subject.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaSecurityModel(this IEndpointRouteBuilder api)
    {
        api.MapGet("/security/me", MeAsync);                     // signed-in user: own scopes and masked fields, for the UI
        api.MapGet("/security/catalog", CatalogAsync);
        api.MapGet("/security/scope-options", ScopeOptionsAsync); // branches, projects, groups to pick from
        api.MapGet("/security/scope-rules", GetScopeRulesAsync);
        api.MapPut("/security/scope-rules", SaveScopeRulesAsync);
        api.MapGet("/security/field-rules", GetFieldRulesAsync);
        api.MapPut("/security/field-rules", SaveFieldRulesAsync);
        api.MapGet("/security/approval-limits", GetLimitsAsync);
        api.MapPut("/security/approval-limits", SaveLimitsAsync);
        api.MapGet("/security/sod-policy", GetSodAsync);
        api.MapPut("/security/sod-policy", SaveSodAsync);
        api.MapGet("/security/permission-changes", ChangesAsync);
        api.MapGet("/security/effective-access", EffectiveAsync);
        return api;
    }

    /// <summary>What the signed-in user is limited to, in one call: the dimensions their data
    /// access is restricted by, the fields masked for them, and whether they are restricted at all.</summary>
    public static async Task<IResult> MeAsync(
        RequestScope scope,
        CancellationToken ct)
    {
        // With no signed-in user the response is an empty, unrestricted result rather than an
        // error.
        var me = await scope.UserAsync(ct);
        if (me == null) return Results.Ok(new MyAccessDto([], false, []));
        var set = me.EffectiveScope;
        // The read and write lists are concatenated and then de-duplicated, so a dimension
        // restricted for both appears only once.
        var dims = set.Read.RestrictedDimensions()
            .Concat(set.Write.RestrictedDimensions()).Distinct().ToList();
        // The Note slot of each row is left null; only the field key and its formatted access
        // level are reported.
        var fields = me.EffectiveFields.Rules
            .Select(r => new FieldRuleDto(r.Key, FieldAccessSet.Format(r.Value), null)).ToList();
        // The restricted flag comes from the whole effective set's IsUnrestricted, not from
        // whether the dimension list is empty.
        return Results.Ok(new MyAccessDto(dims, !set.IsUnrestricted, fields));
    }

    /// <summary>
    /// Static description for the admin UI. It lists every FieldCatalog entry, with whether the
    /// field can be masked and the JSON names it maps to, and then one entry per dimension in the
    /// same order as Dimensions, each with its value kind: ids, flag, text or amount.
    /// </summary>
    public static IResult CatalogAsync() => Results.Ok(new SecurityModelCatalogDto(
        FieldCatalog.All.Select(f => new FieldCatalogEntryDto(
            f.Key, f.Label, f.Group, f.Description, f.CanMask, f.JsonNames.ToList())).ToList(),
        new()
        {
            new("BRANCH", "Branches", "ids", "Only vouchers and reports of these branches."),
            new("WAREHOUSE", "Warehouses", "ids", "Only stock vouchers of these warehouses (vouchers with no warehouse stay visible)."),
            new("COST_CENTER", "Cost centres", "ids", "Only vouchers posted to these cost centres."),
            new("JOB_CENTER", "Job centres", "ids", "Only vouchers posted to these job centres."),
            new("PROJECT_CENTER", "Project centres", "ids", "Only vouchers posted to these project centres."),
            new("PARTY_GROUP", "Customer / supplier groups", "ids", "Only parties of these territories and their vouchers."),
            new("OWN_RECORDS", "Own records only", "flag", "Only vouchers this user created."),
            new("DOC_STATUS", "Document status", "text", $"Only vouchers in these statuses ({string.Join(", ", DocStatuses.Select(s => char.ToUpper(s[0]) + s[1..].ToLower()))})."),
            new("MAX_AMOUNT", "Amount ceiling", "amount", "Only vouchers up to this total.")
        }));

    public static async Task<IResult> ScopeOptionsAsync(
        NpgsqlDataSource db,
        RequestScope scope,
        CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Local helper, called once per master table, that reads the company's non-deleted rows
        // ordered by name and tags each row with a display type. The table name and type are
        // written into the SQL text from the fixed arguments below; only the company id is a
        // parameter.
        async Task<List<ScopeOptionDto>> List(string table, string type) => [.. await conn.QueryAsync<ScopeOptionDto>(
            $"SELECT id AS Id, code AS Code, name AS Name, '{type}' AS Type FROM {table} WHERE company_id = @C AND NOT is_deleted ORDER BY name",
            new { C = companyId }, cancellationToken: ct)];

        // The six lists are awaited one after another on the same connection, in the argument
        // order of ScopeOptionsDto. Territories are offered under the Group type, matching the
        // PARTY_GROUP dimension.
        return Results.Ok(new ScopeOptionsDto(
            await List("branch", "Branch"), await List("warehouse", "Warehouse"),
            await List("cost_center", "Cost centre"), await List("job_center", "Job centre"),
            await List("project_center", "Project centre"), await List("territory", "Group")));
    }

    /// <summary>
    /// The comparison is case-sensitive, so every caller upper-cases the kind before this check.
    /// </summary>
    private static bool ValidSubject(string kind) => kind == "ROLE" || kind == "USER";

    /// <summary>
    /// Looks up a role or user name by id, ignoring soft-deleted rows; any kind other than ROLE is
    /// looked up as a user. A null name means the subject does not exist, and a found name is
    /// reused in the change-log summary.
    /// </summary>
    private static async Task<(string? name, bool exists)> SubjectAsync(
        NpgsqlConnection conn,
        string kind,
        Guid id,
        CancellationToken ct)
    {
        var name = kind == "ROLE"
            ? await conn.ExecuteScalarAsync<string?>("SELECT name FROM role WHERE id = @Id AND NOT is_deleted", new { Id = id }, cancellationToken: ct)
            : await conn.ExecuteScalarAsync<string?>("SELECT username::text FROM app_user WHERE id = @Id AND NOT is_deleted", new { Id = id }, cancellationToken: ct);
        return (name, name != null);
    }

    public static async Task<IResult> GetScopeRulesAsync(string subjectKind, Guid subjectId, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // A missing kind becomes an empty string, so it fails validation instead of throwing.
        // Upper-casing lets role or Role pass.
        subjectKind = (subjectKind ?? "").ToUpperInvariant();
        if (!ValidSubject(subjectKind)) return ApiErrors.Validation("subjectKind must be ROLE or USER.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Returns only the live rules of this company and subject, ordered by dimension. This is
        // the same query that SnapshotRulesAsync runs for the before and after snapshots.
        var rows = await conn.QueryAsync<ScopeRuleRow>("""
            SELECT id AS Id, subject_kind AS SubjectKind, subject_id AS SubjectId, dimension AS Dimension,
                   value_ids AS ValueIds, value_text AS ValueText, max_amount AS MaxAmount,
                   applies_to AS AppliesTo, note AS Note, is_active AS IsActive
            FROM data_scope_rule
            WHERE company_id = @C AND subject_kind = @K AND subject_id = @S AND NOT is_deleted
            ORDER BY dimension
            """, new { C = companyId, K = subjectKind, S = subjectId }, cancellationToken: ct);
        return Results.Ok(new DataScopeRulesDto(subjectKind, subjectId, rows.Select(ToDto).ToList()));
    }

    /// <summary>
    /// Maps a stored row to the API shape, dropping the row id, the subject and the IsActive flag.
    /// </summary>
    private static DataScopeRuleDto ToDto(ScopeRuleRow r) => new(r.Dimension, r.ValueIds.ToList(),
        r.ValueText.ToList(), r.MaxAmount, r.AppliesTo, r.Note);

    /// <summary>Replace a subject's data-scope rules atomically: every listed dimension is validated
    /// against the tenant's own masters (a branch id from another company is rejected, not stored)
    /// and the whole set lands in one transaction. Saving an empty list clears the scoping.</summary>
    public static async Task<IResult> SaveScopeRulesAsync(SaveDataScopeRulesRequest req, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, HttpContext http, CancellationToken ct)
    {
        var kind = (req.SubjectKind ?? "").ToUpperInvariant();
        if (!ValidSubject(kind)) return ApiErrors.Validation("subjectKind must be ROLE or USER.");
        var companyId = await scope.CompanyIdAsync(ct);
        // The actor may be null; its id then goes into updated_by and into the log as null.
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The subject must exist before any rule is checked, and its name is kept for the
        // change-log summary.
        var (name, exists) = await SubjectAsync(conn, kind, req.SubjectId, ct);
        if (!exists) return ApiErrors.NotFound($"{kind.ToLowerInvariant()} not found.");

        // Holds the upper-cased dimensions already seen, so a dimension cannot be listed twice.
        // The ON CONFLICT target below keys the table on one row per subject and dimension.
        var seen = new HashSet<string>();
        // Validation covers the whole list before anything is written, so one bad rule returns an
        // error and leaves the stored rules untouched. A null Rules list counts as empty, which
        // passes validation and clears every rule.
        foreach (var rule in req.Rules ?? [])
        {
            var dim = (rule.Dimension ?? "").ToUpperInvariant();
            if (!Dimensions.Contains(dim)) return ApiErrors.Validation($"Unknown data-scope dimension '{rule.Dimension}'.");
            if (!seen.Add(dim)) return ApiErrors.Validation($"Dimension {dim} is listed twice.");
            // AppliesTo is compared exactly as sent, without upper-casing, so read is rejected
            // while READ passes.
            if (rule.AppliesTo != "READ" && rule.AppliesTo != "WRITE" && rule.AppliesTo != "BOTH")
                return ApiErrors.Validation("appliesTo must be READ, WRITE or BOTH.");

            // Flags and the two kinds of value carry no ids to check against a table.
            switch (dim)
            {
                case "OWN_RECORDS":
                    continue;
                case "DOC_STATUS":
                    // Statuses are upper-cased before the check, so draft is accepted. An empty
                    // list is rejected.
                    var statuses = (rule.ValueText ?? []).Select(s => s.ToUpperInvariant()).ToList();
                    if (statuses.Count == 0 || statuses.Any(s => !DocStatuses.Contains(s)))
                        return ApiErrors.Validation($"DOC_STATUS needs one or more of {string.Join(", ", DocStatuses)}.");
                    continue;
                case "MAX_AMOUNT":
                    // A null amount and any negative amount fail; zero passes.
                    if (rule.MaxAmount is null or < 0) return ApiErrors.Validation("MAX_AMOUNT needs a non-negative amount.");
                    continue;
            }

            // All other dimensions are lists of ids of one of the company's own masters.
            if ((rule.ValueIds?.Count ?? 0) == 0)
                return ApiErrors.Validation($"{dim} needs at least one value (an empty list would hide everything - remove the rule instead).");
            // Maps the remaining id dimensions to their master table. PARTY_GROUP is the only
            // dimension that can reach the default arm, so it maps to territory.
            var table = dim switch
            {
                "BRANCH" => "branch", "WAREHOUSE" => "warehouse", "COST_CENTER" => "cost_center",
                "JOB_CENTER" => "job_center", "PROJECT_CENTER" => "project_center", _ => "territory"
            };
            // Counts how many of the distinct submitted ids are live rows of this company in that
            // table. Duplicates are removed first, so A, A needs only one match. Example: ids A
            // and B, where B belongs to another company, give found = 1 against 2 distinct ids,
            // and the request is rejected.
            var found = await conn.ExecuteScalarAsync<int>(
                $"SELECT COUNT(*)::int FROM {table} WHERE company_id = @C AND id = ANY(@Ids) AND NOT is_deleted",
                new { C = companyId, Ids = rule.ValueIds!.Distinct().ToArray() }, cancellationToken: ct);
            if (found != rule.ValueIds!.Distinct().Count())
                return ApiErrors.Validation($"{dim} lists a value that does not exist in this company.");
        }

        // Taken before the transaction begins and used as the before side of the change log.
        var before = await SnapshotRulesAsync(conn, companyId, kind, req.SubjectId, ct);
        // The soft delete and every insert share this transaction, so either the whole new set is
        // stored or the old set remains.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Soft-deletes every live rule of the subject first, so any dimension left out of the
        // request ends up removed.
        await conn.ExecuteAsync("UPDATE data_scope_rule SET is_deleted = true, updated_by = @U WHERE company_id = @C AND subject_kind = @K AND subject_id = @S AND NOT is_deleted",
            new { C = companyId, K = kind, S = req.SubjectId, U = actor?.UserId }, tx, cancellationToken: ct);
        // Each rule is upserted on company, subject kind, subject and dimension, so a row
        // soft-deleted just above is revived with is_deleted = false and the new values instead of
        // being duplicated. Ids and status texts are de-duplicated, and statuses are upper-cased,
        // in line with the validation above.
        foreach (var rule in req.Rules ?? [])
            await conn.ExecuteAsync("""
                INSERT INTO data_scope_rule (company_id, subject_kind, subject_id, dimension, value_ids, value_text, max_amount, applies_to, note, is_active, updated_by)
                VALUES (@C, @K, @S, @Dim, @Ids, @Txt, @Max, @Applies, @Note, true, @U)
                ON CONFLICT (company_id, subject_kind, subject_id, dimension) DO UPDATE
                SET value_ids = EXCLUDED.value_ids, value_text = EXCLUDED.value_text, max_amount = EXCLUDED.max_amount,
                    applies_to = EXCLUDED.applies_to, note = EXCLUDED.note, is_active = true, is_deleted = false,
                    updated_by = EXCLUDED.updated_by
                """, new
                {
                    C = companyId, K = kind, S = req.SubjectId, Dim = rule.Dimension!.ToUpperInvariant(),
                    Ids = (rule.ValueIds ?? []).Distinct().ToArray(),
                    Txt = (rule.ValueText ?? []).Select(s => s.ToUpperInvariant()).Distinct().ToArray(),
                    Max = rule.MaxAmount, Applies = rule.AppliesTo, rule.Note, U = actor?.UserId
                }, tx, cancellationToken: ct);
        await tx.CommitAsync(ct);

        // Read after commit on the same connection, so it reflects what was stored. It serves both
        // as the after side of the log and as the response body.
        var after = await SnapshotRulesAsync(conn, companyId, kind, req.SubjectId, ct);
        // Example summary: a role named Sales limited by BRANCH and DOC_STATUS logs role 'Sales':
        // data access limited by BRANCH, DOC_STATUS, and an empty after-set logs unrestricted. The
        // log is written after commit, outside the transaction.
        await PermissionChangeLog.WriteAsync(conn, companyId, actor?.UserId, actor?.Username, "DATA_SCOPE",
            kind, req.SubjectId, name, $"{kind.ToLowerInvariant()} '{name}': data access {(after.Count == 0 ? "unrestricted" : "limited by " + string.Join(", ", after.Select(a => a.Dimension)))}",
            JsonSerializer.SerializeToNode(before), JsonSerializer.SerializeToNode(after), http.Connection.RemoteIpAddress?.ToString());

        return Results.Ok(new DataScopeRulesDto(kind, req.SubjectId, after.Select(ToDto).ToList()));
    }

    /// <summary>
    /// Live rules of one subject ordered by dimension, materialised as a list so the callers can
    /// count it and serialize it into the log.
    /// </summary>
    private static async Task<List<ScopeRuleRow>> SnapshotRulesAsync(NpgsqlConnection conn, Guid companyId, string kind, Guid subjectId, CancellationToken ct)
        => (await conn.QueryAsync<ScopeRuleRow>("""
            SELECT id AS Id, subject_kind AS SubjectKind, subject_id AS SubjectId, dimension AS Dimension,
                   value_ids AS ValueIds, value_text AS ValueText, max_amount AS MaxAmount,
                   applies_to AS AppliesTo, note AS Note, is_active AS IsActive
            FROM data_scope_rule
            WHERE company_id = @C AND subject_kind = @K AND subject_id = @S AND NOT is_deleted ORDER BY dimension
            """, new { C = companyId, K = kind, S = subjectId }, cancellationToken: ct)).AsList();

    public static async Task<IResult> GetFieldRulesAsync(string subjectKind, Guid subjectId, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        subjectKind = (subjectKind ?? "").ToUpperInvariant();
        if (!ValidSubject(subjectKind)) return ApiErrors.Validation("subjectKind must be ROLE or USER.");
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Rows are read straight into the response shape. Saving never stores FULL rows, so a
        // field missing from this list was either never restricted or was set to FULL.
        var rows = await conn.QueryAsync<FieldRuleDto>("""
            SELECT field_key AS FieldKey, access AS Access, note AS Note FROM field_access_rule
            WHERE company_id = @C AND subject_kind = @K AND subject_id = @S AND NOT is_deleted ORDER BY field_key
            """, new { C = companyId, K = subjectKind, S = subjectId }, cancellationToken: ct);
        return Results.Ok(new FieldRulesDto(subjectKind, subjectId, rows.AsList()));
    }

    public static async Task<IResult> SaveFieldRulesAsync(SaveFieldRulesRequest req, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, HttpContext http, CancellationToken ct)
    {
        var kind = (req.SubjectKind ?? "").ToUpperInvariant();
        if (!ValidSubject(kind)) return ApiErrors.Validation("subjectKind must be ROLE or USER.");
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The subject must exist; its name is kept for the log summary.
        var (name, exists) = await SubjectAsync(conn, kind, req.SubjectId, ct);
        if (!exists) return ApiErrors.NotFound($"{kind.ToLowerInvariant()} not found.");

        // Validate every row before deleting anything: a half-applied rule set would be worse than
        // the one being replaced.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys are resolved through FieldCatalog.Find and de-duplicated by the catalog key,
        // ignoring case.
        foreach (var rule in req.Rules ?? [])
        {
            var field = FieldCatalog.Find(rule.FieldKey ?? "");
            if (field == null) return ApiErrors.Validation($"Unknown field '{rule.FieldKey}'.");
            if (!seen.Add(field.Key)) return ApiErrors.Validation($"Field {field.Key} is listed twice.");
            // Access is upper-cased for the check, so masked passes. MASKED is also limited to
            // fields that the catalog marks as maskable.
            var access = (rule.Access ?? "").ToUpperInvariant();
            if (access is not ("FULL" or "READONLY" or "MASKED" or "HIDDEN"))
                return ApiErrors.Validation("access must be FULL, READONLY, MASKED or HIDDEN.");
            if (access == "MASKED" && !field.CanMask)
                return ApiErrors.Validation($"'{field.Label}' cannot be masked; use HIDDEN or READONLY.");
        }

        // Snapshot of the current field rules for the before side of the log, taken before the
        // transaction.
        var before = await SnapshotFieldsAsync(conn, companyId, kind, req.SubjectId, ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Soft-deletes all live field rules of the subject, so any field omitted from the request
        // returns to having no rule.
        await conn.ExecuteAsync("UPDATE field_access_rule SET is_deleted = true, updated_by = @U WHERE company_id = @C AND subject_kind = @K AND subject_id = @S AND NOT is_deleted",
            new { C = companyId, K = kind, S = req.SubjectId, U = actor?.UserId }, tx, cancellationToken: ct);
        // FULL entries are skipped because having no row already means no limit, so the stored set
        // only ever holds READONLY, MASKED and HIDDEN. The key is looked up in the catalog again
        // so the catalog's own key is stored, and the access is upper-cased; validation above has
        // already resolved every key and access value.
        foreach (var rule in (req.Rules ?? []).Where(r => !string.Equals(r.Access, "FULL", StringComparison.OrdinalIgnoreCase)))
            await conn.ExecuteAsync("""
                INSERT INTO field_access_rule (company_id, subject_kind, subject_id, field_key, access, note, updated_by)
                VALUES (@C, @K, @S, @Key, @Access, @Note, @U)
                ON CONFLICT (company_id, subject_kind, subject_id, field_key) DO UPDATE
                SET access = EXCLUDED.access, note = EXCLUDED.note, is_deleted = false, updated_by = EXCLUDED.updated_by
                """, new { C = companyId, K = kind, S = req.SubjectId, Key = FieldCatalog.Find(rule.FieldKey!)!.Key,
                    Access = rule.Access!.ToUpperInvariant(), rule.Note, U = actor?.UserId }, tx, cancellationToken: ct);
        await tx.CommitAsync(ct);

        var after = await SnapshotFieldsAsync(conn, companyId, kind, req.SubjectId, ct);
        // The summary lists each stored field as key=ACCESS, or says unrestricted when no rows
        // remain after the save.
        await PermissionChangeLog.WriteAsync(conn, companyId, actor?.UserId, actor?.Username, "FIELD_ACCESS",
            kind, req.SubjectId, name, $"{kind.ToLowerInvariant()} '{name}': field access {(after.Count == 0 ? "unrestricted" : string.Join(", ", after.Select(a => $"{a.FieldKey}={a.Access}")))}",
            JsonSerializer.SerializeToNode(before), JsonSerializer.SerializeToNode(after), http.Connection.RemoteIpAddress?.ToString());
        // Responds with the post-commit snapshot, so FULL entries from the request do not appear
        // in it.
        return Results.Ok(new FieldRulesDto(kind, req.SubjectId, after));
    }

    /// <summary>
    /// Live field rules of one subject ordered by field key, used for both log snapshots and the
    /// save response.
    /// </summary>
    private static async Task<List<FieldRuleDto>> SnapshotFieldsAsync(NpgsqlConnection conn, Guid companyId, string kind, Guid subjectId, CancellationToken ct)
        => (await conn.QueryAsync<FieldRuleDto>("""
            SELECT field_key AS FieldKey, access AS Access, note AS Note FROM field_access_rule
            WHERE company_id = @C AND subject_kind = @K AND subject_id = @S AND NOT is_deleted ORDER BY field_key
            """, new { C = companyId, K = kind, S = subjectId }, cancellationToken: ct)).AsList();

    public static async Task<IResult> GetLimitsAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Every live approval limit of the company with its role name, sorted by role name and
        // then by document type.
        var rows = await conn.QueryAsync<ApprovalLimitDto>("""
            SELECT al.id AS Id, al.role_id AS RoleId, r.name AS RoleName, al.doc_type AS DocType, al.max_amount AS MaxAmount
            FROM approval_limit al JOIN role r ON r.id = al.role_id
            WHERE al.company_id = @C AND NOT al.is_deleted ORDER BY r.name, al.doc_type
            """, new { C = companyId }, cancellationToken: ct);
        return Results.Ok(rows.AsList());
    }

    /// <summary>Replace one role's approval limits. A limit without a document type
    /// (<see cref="ApprovalLimitDto.DocType"/> = null) covers every document type.</summary>
    public static async Task<IResult> SaveLimitsAsync(SaveApprovalLimitsRequest req, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, HttpContext http, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The role is looked up by id and must not be soft-deleted; its name is used in the log
        // and in the response.
        var roleName = await conn.ExecuteScalarAsync<string?>("SELECT name FROM role WHERE id = @Id AND NOT is_deleted", new { Id = req.RoleId }, cancellationToken: ct);
        if (roleName == null) return ApiErrors.NotFound("Role not found.");
        var limits = req.Limits ?? [];
        // Negative ceilings are rejected; zero is accepted.
        if (limits.Any(l => l.MaxAmount < 0)) return ApiErrors.Validation("Limits must not be negative.");
        // Duplicates are found on the upper-cased document type, with null mapped to *, so sale
        // and SALE clash and two limits without a type also clash. Example: types SALE, sale and
        // null give 2 distinct values against 3 limits, which is rejected.
        if (limits.Select(l => (l.DocType ?? "*").ToUpperInvariant()).Distinct().Count() != limits.Count)
            return ApiErrors.Validation("A document type is listed twice.");

        // Snapshot of the role's current limits for the before side of the log.
        var before = await GetLimitsRaw(conn, companyId, req.RoleId, ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Soft-deletes all of the role's live limits, so the request fully replaces them.
        await conn.ExecuteAsync("UPDATE approval_limit SET is_deleted = true, updated_by = @U WHERE company_id = @C AND role_id = @R AND NOT is_deleted",
            new { C = companyId, R = req.RoleId, U = actor?.UserId }, tx, cancellationToken: ct);
        // Plain inserts create a new row for each limit. A blank or whitespace-only document type
        // is stored as null, meaning every type; any other type is trimmed and upper-cased.
        foreach (var l in limits)
            await conn.ExecuteAsync("INSERT INTO approval_limit (company_id, role_id, doc_type, max_amount, updated_by) VALUES (@C, @R, @T, @M, @U)",
                new { C = companyId, R = req.RoleId, T = string.IsNullOrWhiteSpace(l.DocType) ? null : l.DocType!.Trim().ToUpperInvariant(), M = l.MaxAmount, U = actor?.UserId }, tx, cancellationToken: ct);
        await tx.CommitAsync(ct);

        var after = await GetLimitsRaw(conn, companyId, req.RoleId, ct);
        // Example: limits of 5000 with no type and 1200.50 for SALE render as SALE<=1200.5,
        // all<=5000. PostgreSQL puts nulls last in an ascending sort, and the 0.## format drops
        // trailing zeros and keeps at most two decimals.
        await PermissionChangeLog.WriteAsync(conn, companyId, actor?.UserId, actor?.Username, "APPROVAL_LIMIT",
            "ROLE", req.RoleId, roleName, $"role '{roleName}': approval limits {(after.Count == 0 ? "none" : string.Join(", ", after.Select(a => $"{a.DocType ?? "all"}<={a.MaxAmount:0.##}")))}",
            JsonSerializer.SerializeToNode(before), JsonSerializer.SerializeToNode(after), http.Connection.RemoteIpAddress?.ToString());
        // Response rows carry a null Id because the snapshot reads only document type and amount.
        return Results.Ok(after.Select(a => new ApprovalLimitDto(null, req.RoleId, roleName, a.DocType, a.MaxAmount)).ToList());
    }

    private static async Task<List<LimitRaw>> GetLimitsRaw(NpgsqlConnection conn, Guid companyId, Guid roleId, CancellationToken ct)
        => (await conn.QueryAsync<LimitRaw>("SELECT doc_type AS DocType, max_amount AS MaxAmount FROM approval_limit WHERE company_id = @C AND role_id = @R AND NOT is_deleted ORDER BY doc_type",
            new { C = companyId, R = roleId }, cancellationToken: ct)).AsList();

    public static async Task<IResult> GetSodAsync(NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The policy is stored as JSON under a fixed key per company. When no live row exists, a
        // null string is handed to SodPolicy.Parse.
        var json = await conn.ExecuteScalarAsync<string?>("SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted",
            new { C = companyId, K = "security.sod-policy" }, cancellationToken: ct);
        return Results.Ok(new SodPolicyDto(SodPolicy.Parse(json).ForbidSelfApprovalAlways));
    }

    public static async Task<IResult> SaveSodAsync(SodPolicyDto req, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, HttpContext http, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        var actor = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The previous value is read first for the before side of the log; it is null when the
        // setting has never been stored.
        var before = await conn.ExecuteScalarAsync<string?>("SELECT value::text FROM app_setting WHERE company_id = @C AND key = @K AND NOT is_deleted",
            new { C = companyId, K = "security.sod-policy" }, cancellationToken: ct);

        // The stored JSON holds just the one flag, under the camel-case name
        // forbidSelfApprovalAlways.
        var json = JsonSerializer.Serialize(new { forbidSelfApprovalAlways = req.ForbidSelfApprovalAlways });
        // Upserts on company and key, which also revives a soft-deleted setting. This is a single
        // statement with no transaction, and the log entry is written separately afterwards.
        await conn.ExecuteAsync("""
            INSERT INTO app_setting (company_id, key, value, updated_by) VALUES (@C, @K, @V::jsonb, @U)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, updated_by = EXCLUDED.updated_by, is_deleted = false
            """, new { C = companyId, K = "security.sod-policy", V = json, U = actor?.UserId }, cancellationToken: ct);
        // The change is logged with the company itself as the subject, and the before JSON is
        // parsed back into a node only when a previous value existed.
        await PermissionChangeLog.WriteAsync(conn, companyId, actor?.UserId, actor?.Username, "SOD_POLICY",
            "COMPANY", companyId, "Segregation of duties", "no self-approval for anyone: " + (req.ForbidSelfApprovalAlways ? "on" : "off"),
            before == null ? null : JsonNode.Parse(before), JsonNode.Parse(json), http.Connection.RemoteIpAddress?.ToString());
        // Echoes the request rather than reading the stored row back.
        return Results.Ok(req);
    }

    /// <summary>The permission/access change trail, newest first, filterable by subject.</summary>
    public static async Task<IResult> ChangesAsync(string? subjectKind, Guid? subjectId, int? limit, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A null kind or id makes its filter condition true, so with neither filter the whole
        // company trail is returned. The kind is upper-cased to match stored values. The limit
        // defaults to 100 and is clamped to 1..500, so 0 becomes 1 and 1000 becomes 500.
        var rows = await conn.QueryAsync<PermissionChangeDto>("""
            SELECT id AS Id, changed_at AS ChangedAt, actor_name AS ActorName, change_kind AS ChangeKind,
                   subject_kind AS SubjectKind, subject_id AS SubjectId, subject_name AS SubjectName, summary AS Summary
            FROM permission_change_log
            WHERE company_id = @C AND NOT is_deleted
              AND (@K::text IS NULL OR subject_kind = @K) AND (@S::uuid IS NULL OR subject_id = @S)
            ORDER BY changed_at DESC, id DESC LIMIT @Take
            """, new { C = companyId, K = subjectKind?.ToUpperInvariant(), S = subjectId, Take = Math.Clamp(limit ?? 100, 1, 500) }, cancellationToken: ct);
        return Results.Ok(rows.AsList());
    }

    /// <summary>The explainer: everything that decides what a user can do, in one place -
    /// the permissions granted through their roles, their data scopes and their field masks -
    /// and, given a route, a document and/or a field, whether that one action is allowed and
    /// precisely why.</summary>
    public static async Task<IResult> EffectiveAsync(Guid userId, string? perm, string? method, string? route, Guid? docId, string? fieldKey, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Reads the user by id together with the account flags; a null result means there is no
        // live user with that id.
        var u = await conn.QuerySingleOrDefaultAsync<(string username, bool isActive, bool isLocked, bool canSeeCost, bool canEditPrice, bool creditOverride, decimal? maxDiscountPct)?>(
            "SELECT username::text, is_active, is_locked, can_see_cost, can_edit_price, credit_override, max_discount_pct FROM app_user WHERE id = @Id AND NOT is_deleted",
            new { Id = userId }, cancellationToken: ct);
        if (u == null) return ApiErrors.NotFound("User not found.");

        // Every allowed permission key paired with the role that grants it, across the user's live
        // roles. A key granted by two roles appears twice.
        var grants = (await conn.QueryAsync<(string role, string permKey)>("""
            SELECT r.name, rp.perm_key FROM user_role ur JOIN role r ON r.id = ur.role_id
            JOIN role_permission rp ON rp.role_id = r.id
            WHERE ur.user_id = @U AND NOT ur.is_deleted AND NOT r.is_deleted AND NOT rp.is_deleted AND rp.allowed
            """, new { U = userId }, cancellationToken: ct)).AsList();
        // Role names are fetched separately, so roles without any granted permission are still
        // listed.
        var roles = (await conn.QueryAsync<string>("SELECT r.name FROM user_role ur JOIN role r ON r.id = ur.role_id WHERE ur.user_id = @U AND NOT ur.is_deleted AND NOT r.is_deleted ORDER BY r.name",
            new { U = userId }, cancellationToken: ct)).AsList();
        // Admin status depends only on holding a role named Admin, matched without regard to case.
        var isAdmin = roles.Contains("Admin", StringComparer.OrdinalIgnoreCase);

        // The user's branch assignments and the admin flag go into DataScopeResolver, which builds
        // the read and write scopes; FieldAccessSet resolves field access from the same user and
        // admin flag.
        var branchIds = (await conn.QueryAsync<Guid>("SELECT branch_id FROM user_branch WHERE user_id = @U AND NOT is_deleted",
            new { U = userId }, cancellationToken: ct)).AsList();
        var userScope = await DataScopeResolver.ResolveAsync(conn, userId, isAdmin, branchIds, ct);
        var fields = await FieldAccessSet.ResolveAsync(conn, userId, isAdmin, ct);

        // Findings are added in a fixed order: account, role, route, data scope, permission,
        // document, field.
        var findings = new List<EffectiveFinding>();
        // Account problems are reported but do not stop the later checks, so a deactivated user
        // still gets the full explanation.
        if (!u.Value.isActive) findings.Add(new("Account", "DENY", "The login is deactivated, so every request is refused."));
        if (u.Value.isLocked) findings.Add(new("Account", "DENY", "The login is locked by an administrator."));
        if (isAdmin) findings.Add(new("Role", "INFO", "Holds the Admin role: passes every permission check and is never limited by data or field rules."));

        // An explicit perm takes priority. Only when it is absent is the required permission
        // derived from the route, with the method defaulting to GET.
        var needed = perm;
        if (needed == null && route != null)
        {
            needed = PermissionCatalog.Required(method ?? "GET", route);
            findings.Add(new("Route", "INFO", needed != null
                ? $"{(method ?? "GET").ToUpperInvariant()} {route} needs permission '{needed}'."
                : $"{(method ?? "GET").ToUpperInvariant()} {route} needs no route-level permission (document and party routes check the type inside the handler)."));
            // The route's scope class decides whether a restricted user can open the screen at
            // all. The check is skipped for Admins and for unrestricted users.
            var cls = ScopeCoverage.Classify(method ?? "GET", route);
            if (!userScope.IsUnrestricted && !isAdmin)
            {
                // The screen is closed when it is company-wide, or when it is branch-scoped and
                // the user's scope has HasAdvanced set. Example: BranchScoped with HasAdvanced
                // true gives DENY, while BranchScoped with HasAdvanced false gives ALLOW.
                var closed = cls == ScopeClass.CompanyWide
                    || (cls == ScopeClass.BranchScoped && userScope.HasAdvanced);
                findings.Add(new("Data scope", closed ? "DENY" : "ALLOW",
                    !closed ? "The screen applies this user's data access."
                    : $"The screen is {(cls == ScopeClass.CompanyWide ? "company-wide" : "branch-only")} and this user's data access ({string.Join(", ", userScope.Read.RestrictedDimensions())}) is limited, so it is closed."));
            }
        }

        // Runs for both an explicit perm and a perm derived from the route; a route needing no
        // permission leaves needed null and skips this step.
        if (needed != null)
        {
            // Permission keys are matched ignoring case, and each granting role is named only
            // once.
            var viaRole = grants.Where(g => string.Equals(g.permKey, needed, StringComparison.OrdinalIgnoreCase)).Select(g => g.role).Distinct().ToList();
            findings.Add(new("Permission", isAdmin || viaRole.Count > 0 ? "ALLOW" : "DENY",
                isAdmin ? $"'{needed}' is allowed because the user is an Admin."
                : viaRole.Count > 0 ? $"'{needed}' is granted by role {string.Join(", ", viaRole.Select(v => $"'{v}'"))}."
                : $"'{needed}' is not granted by any of the user's roles ({(roles.Count == 0 ? "none assigned" : string.Join(", ", roles))})."));
        }

        // Skipped for Admins, who are not limited by data rules. Without a docId no document
        // finding is produced.
        if (docId is { } docGuid && !isAdmin)
        {
            var facts = await LoadFactsAsync(conn, companyId, docGuid, ct);
            // A document that is not in this company gives an INFO finding, not a DENY.
            if (facts == null) findings.Add(new("Document", "INFO", "No such document in this company."));
            else
            {
                // The document is checked twice, against the read scope for see and the write
                // scope for change, which produces two findings.
                foreach (var (set, verb) in new[] { (userScope.Read, "see"), (userScope.Write, "change") })
                {
                    var why = new List<string>();
                    // A branch rule denies a document with no branch as well as one on a branch
                    // that is not allowed.
                    if (set.Branches != null && !(facts.BranchId is { } b && set.Branches.Contains(b))) why.Add("its branch is outside the allowed branches");
                    // A warehouse rule only applies when the document has a warehouse; a null
                    // warehouse passes.
                    if (set.Warehouses != null && facts.WarehouseId is { } w && !set.Warehouses.Contains(w)) why.Add("its warehouse is outside the allowed warehouses");
                    // The party-group rule only applies to documents with a party, and a party
                    // without a territory fails it.
                    if (set.PartyGroups != null && facts.HasParty && !(facts.PartyTerritoryId is { } t && set.PartyGroups.Contains(t))) why.Add("its customer/supplier is outside the allowed groups");
                    // Under own-records-only, a document with no recorded creator counts as
                    // created by someone else.
                    if (set.OwnOnly && (facts.CreatedBy is { } c ? c != userId : true)) why.Add("it was created by someone else");
                    // The status must be one of the allowed statuses exactly as stored.
                    if (set.DocStatuses != null && !set.DocStatuses.Contains(facts.Status)) why.Add($"its status '{facts.Status}' is not an allowed status");
                    // Example: a total of 1,500.00 against a ceiling of 1,000.00 adds the reason;
                    // a total equal to the ceiling passes.
                    if (set.MaxAmount is { } cap && facts.GrandTotal > cap) why.Add($"its total {facts.GrandTotal:N2} is above the ceiling {cap:N2}");
                    // When Allows refuses but none of the checks above gave a reason, the centre
                    // explanation is used as the fallback.
                    if (why.Count == 0 && !set.Allows(facts)) why.Add("it is posted to a cost, job or project centre outside the allowed centres");
                    // ALLOW requires both Allows and an empty reason list, so any disagreement
                    // between the two is reported as DENY.
                    var allowed = set.Allows(facts) && why.Count == 0;
                    findings.Add(new("Document", allowed ? "ALLOW" : "DENY",
                        allowed ? $"May {verb} this document."
                        : $"May not {verb} this document: {string.Join("; ", why)}."));
                }
            }
        }

        // Masked fields: one row per catalog field, with the reason it is (or is not) limited.
        var maskedFields = new List<EffectiveFieldDto>();
        // Every catalog field gets a row, even with full access. The Full test comes first, so an
        // Admin with full access reads No rule: full access rather than Administrator.
        foreach (var f in FieldCatalog.All)
        {
            var access = fields.For(f.Key);
            var why = access == FieldAccess.Full ? "No rule: full access"
                : isAdmin ? "Administrator"
                : $"A field rule on the user or one of the user's roles sets this field to {FieldAccessSet.Format(access).ToLowerInvariant()}";
            maskedFields.Add(new(f.Key, f.Label, FieldAccessSet.Format(access), why));
        }
        // An unknown fieldKey adds no finding rather than an error. This check also runs for
        // Admins, and any access other than Full is reported as DENY.
        if (fieldKey != null && FieldCatalog.Find(fieldKey) is var hitted && hitted != null)
        {
            var access = fields.For(hitted.Key);
            findings.Add(new("Field", access == FieldAccess.Full ? "ALLOW" : "DENY",
                access == FieldAccess.Full ? $"'{hitted.Label}' is fully visible and editable."
                : $"'{hitted.Label}' is {FieldAccessSet.Format(access).ToLowerInvariant()} for this user (set on a role or on the user)."));
        }

        // The restricted dimensions merge read and write in the same way as MeAsync.
        return Results.Ok(new EffectiveAccessDto(userId, u.Value.username, u.Value.isActive, u.Value.isLocked, roles, isAdmin,
            userScope.Read.RestrictedDimensions().Concat(userScope.Write.RestrictedDimensions()).Distinct().ToList(),
            maskedFields, findings));
    }

    /// <summary>
    /// Returns null when the document does not belong to this company, so another tenant's document
    /// is reported as missing.
    /// </summary>
    private static async Task<DataScopeSet.DocFacts?> LoadFactsAsync(NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct)
    {
        // The party join is a LEFT JOIN, so hasParty comes from the document's party_id, and the
        // territory is null when there is no party.
        var row = await conn.QuerySingleOrDefaultAsync<(Guid? branch, Guid? warehouse, Guid? createdBy, string status, decimal total, bool hasParty, Guid? territory)?>(
            "SELECT d.branch_id, d.warehouse_id, d.created_by, d.status, d.grand_total, d.party_id IS NOT NULL, p.territory_id " +
            "FROM doc d LEFT JOIN party p ON p.id = d.party_id WHERE d.id = @Id AND d.company_id = @C",
            new { Id = docId, C = companyId }, cancellationToken: ct);
        if (row == null) return null;
        // Collects distinct centre triples from the document's live ledger entries. Each centre
        // kind is then gathered separately, with nulls dropped and duplicates removed.
        var refs = (await conn.QueryAsync<(Guid? cc, Guid? jc, Guid? pc)>(
            "SELECT DISTINCT cost_center_id, job_center_id, project_center_id FROM gl_entry WHERE doc_id = @Id AND NOT is_deleted",
            new { Id = docId }, cancellationToken: ct)).AsList();
        var r = row.Value;
        return new DataScopeSet.DocFacts(r.branch, r.warehouse, r.createdBy, r.status, r.total, r.territory, r.hasParty,
            refs.Where(x => x.cc != null).Select(x => x.cc!.Value).Distinct().ToArray(),
            refs.Where(x => x.jc != null).Select(x => x.jc!.Value).Distinct().ToArray(),
            refs.Where(x => x.pc != null).Select(x => x.pc!.Value).Distinct().ToArray());
    }

    /// <summary>
    /// Document type and ceiling only; used for the before/after snapshots and the log summary of
    /// SaveLimitsAsync.
    /// </summary>
    private sealed record LimitRaw(string? DocType, decimal MaxAmount);
}
