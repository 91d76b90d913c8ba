/*
 * Creates and updates job centers and project centers, which are two separate per-company trees in
 * the job_center and project_center tables. Every write handler follows the same order: it checks
 * the JobCosting entitlement, validates the required fields, reads the company and user from the
 * request scope, and opens a connection. It then resolves an optional parent code to an id,
 * rejects cycles on update, writes the row, and returns it reloaded through the matching by-id
 * loader. Job centers may be linked to a garage job card through garage_job_id, and such centers
 * get extra restrictions. NormalizeCode and QueryListAsync come from SettingsMastersApi through
 * the static using.
 */
using Dapper;

using Npgsql;

using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

using static Talroria.Edge.Api.SettingsMastersApi;

namespace Talroria.Edge.Api;

internal static class DimensionCentersApi
{
  /// <summary>
  /// Returns 201 Created with the reloaded row. The checks run in order: entitlement, required
  /// fields, reserved job-card prefixes, then parent resolution, and any failure returns before the
  /// insert.
  /// </summary>
  public static async Task<IResult> CreateJobCenterAsync(CreateJobCenterRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
  {
    // FeatureGate yields a non-null result when the company lacks the feature, so the request
    // stops before any database work.
    var gate = ApiErrors.FeatureGate(ent, Feature.JobCosting);
    if (gate != null) return gate;
    if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
    if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

    var companyId = await scope.CompanyIdAsync(ct);
    var userId = await scope.UserIdAsync(ct);
    await using var conn = await db.OpenConnectionAsync(ct);

    // Codes starting with a garage job prefix are reserved for job cards.
    var series = await conn.QueryAsync<(string Prefix, string Separator)>(new CommandDefinition(
      """
      SELECT prefix, separator FROM numbering_series
      WHERE company_id = @CompanyId AND doc_type = 'JC' AND NOT is_deleted
      """, new { CompanyId = companyId }, cancellationToken: ct));
    // Each non-deleted JC numbering series contributes one reserved prefix, and the first series
    // whose prefix the code matches rejects the request. With no such series, no code is reserved.
    foreach (var s in series)
    {
      var reserved = ServiceOrders.ReservedPrefixFor(s.Prefix, s.Separator);
      if (ServiceOrders.IsReservedJobCenterCode(req.Code, reserved))
        return ApiErrors.Validation($"Codes starting with '{reserved}' are reserved for job cards.");
    }

    // A blank ParentCode resolves to a null parent, so the new center becomes a root.
    var parent = await ResolveJobCenterAsync(conn, companyId, req.ParentCode, ct);
    if (parent.Error != null) return parent.Error;

    // Uniqueness is left to the database: a duplicate code fails the INSERT with SQLSTATE 23505,
    // and the catch below turns that into a validation error.
    try
    {
      // The stored code is the normalized form and the name is trimmed, and a new center always
      // starts active.
      var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
        """
        INSERT INTO job_center (company_id, code, name, parent_id, is_active, updated_by)
        VALUES (@CompanyId, @Code, @Name, @ParentId, true, @UpdatedBy)
        RETURNING id
        """, new { CompanyId = companyId, Code = NormalizeCode(req.Code), Name = req.Name.Trim(), parent.ParentId, UpdatedBy = userId }, cancellationToken: ct));

      var resource = $"/api/v1/settings/job-centers/{id}";
      // Reloading through the joined query fills ParentCode, ParentName and GarageJobState, so the
      // response reflects the stored state rather than echoing the request.
      var dto = await LoadJobCenterByIdAsync(conn, companyId, id, ct);
      return Results.Created(resource, dto);
    }
    catch (PostgresException ex) when (ex.SqlState == "23505")
    {
      // The message quotes the normalized code, which is the value the database compared.
      return ApiErrors.Validation($"job center code '{NormalizeCode(req.Code)}' already exists.");
    }
  }

  /// <summary>
  /// Only name, parent and active flag are written, so a center's code cannot change after
  /// creation. IsActive is always taken from the request, so a client must resend the current flag
  /// to keep it.
  /// </summary>
  public static async Task<IResult> UpdateJobCenterAsync(Guid id, UpdateJobCenterRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
  {
    var gate = ApiErrors.FeatureGate(ent, Feature.JobCosting);
    if (gate != null) return gate;
    if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
    var companyId = await scope.CompanyIdAsync(ct);
    var userId = await scope.UserIdAsync(ct);
    await using var conn = await db.OpenConnectionAsync(ct);

    // The tuple is nullable, so a missing, deleted or other-company row reads as null. GarageDocNo
    // is null when no doc row matches the LEFT JOIN.
    var row = await conn.QuerySingleOrDefaultAsync<(string Code, Guid? ParentId, bool IsActive, Guid? GarageJobId, string GarageDocNo)?>(new CommandDefinition(
      """
      SELECT c.code, c.parent_id, c.is_active, c.garage_job_id, d.doc_no
      FROM job_center c
      LEFT JOIN doc d ON d.id = c.garage_job_id
      WHERE c.id = @Id AND c.company_id = @CompanyId AND NOT c.is_deleted
      """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
    if (row is null) return ApiErrors.NotFound($"Job center {id} not found.");

    // The parent is resolved before the guard below, because the guard compares the resolved
    // ParentId with the stored one.
    var parent = await ResolveJobCenterAsync(conn, companyId, req.ParentCode, ct);
    if (parent.Error != null) return parent.Error;

    // Guard: don't let generic management fight the card's auto-sync. Name
    // edits flow through to the job-card centre from either side, but what the
    // card centre IS (its active flag) and where it sits (parented under the
    // job-center node) are owned by the operations layer.
    if (row.Value.GarageJobId != null
      && (req.IsActive != row.Value.IsActive || parent.ParentId != row.Value.ParentId))
    {
      // When the linked doc has no number, the message falls back to the center's own code.
      return ApiErrors.Validation($"Job center '{row.Value.Code}' belongs to job card {row.Value.GarageDocNo ?? row.Value.Code} and is managed by it: " +
        "its active flag and parent cannot be changed here (cancel or amend the job card instead).");
    }

    var parentId = parent.ParentId;
    // Rejects a parent equal to this center or lying anywhere in its subtree. Example: B is a
    // child of A and C is a child of B; setting A's parent to C walks A's descendants B then C,
    // finds C, and refuses.
    if (parentId == id || (parentId.HasValue && await IsJobCenterDescendantAsync(conn, companyId, id, parentId.Value, ct)))
      return ApiErrors.Validation("parent job center cannot be this job center or its child.");

    // The WHERE clause repeats the company and deletion filters, so the write cannot reach another
    // company's row.
    await conn.ExecuteAsync(new CommandDefinition(
      """
      UPDATE job_center
      SET name = @Name, parent_id = @ParentId, is_active = @IsActive, updated_by = @UpdatedBy
      WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
      """, new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), parent.ParentId, req.IsActive, UpdatedBy = userId }, cancellationToken: ct));

    // Reloads through the by-id loader so the response carries the parent code, parent name and
    // garage job state.
    var dto = await LoadJobCenterByIdAsync(conn, companyId, id, ct);
    return Results.Ok(dto);
  }

  /// <summary>
  /// Lists every non-deleted center of the company with active ones first, then by code.
  /// GarageJobState is NULL for unlinked centers, CANCELLED if either the doc status or
  /// workflow_state is CANCELLED, DELIVERED for a delivered workflow, and OPEN otherwise. A deleted
  /// parent leaves ParentCode and ParentName null.
  /// </summary>
  internal static Task<List<JobCenterDto>> LoadJobCentersAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    => QueryListAsync<JobCenterDto>(conn, """
      SELECT c.id AS Id, c.code AS Code, c.name AS Name,
             p.code AS ParentCode, p.name AS ParentName, c.is_active AS IsActive, c.garage_job_id AS GarageJobId,
             CASE WHEN c.garage_job_id IS NULL THEN NULL
                  WHEN j.status = 'CANCELLED' OR j.workflow_state = 'CANCELLED' THEN 'CANCELLED'
                  WHEN j.workflow_state = 'DELIVERED' THEN 'DELIVERED'
                  ELSE 'OPEN' END AS GarageJobState
      FROM job_center c
      LEFT JOIN job_center p ON p.id = c.parent_id AND NOT p.is_deleted
      LEFT JOIN doc j ON j.id = c.garage_job_id AND j.company_id = c.company_id
      WHERE c.company_id = @CompanyId AND NOT c.is_deleted
      ORDER BY c.is_active DESC, c.code
      """, companyId, ct);

  /// <summary>
  /// Uses the same projection as the list for one id. Dapper's QuerySingleAsync throws when no row
  /// matches, so callers use it only after confirming the row exists or has just been inserted.
  /// </summary>
  private static Task<JobCenterDto> LoadJobCenterByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    => conn.QuerySingleAsync<JobCenterDto>(new CommandDefinition(
      """
      SELECT c.id AS Id, c.code AS Code, c.name AS Name,
             p.code AS ParentCode, p.name AS ParentName, c.is_active AS IsActive, c.garage_job_id AS GarageJobId,
             CASE WHEN c.garage_job_id IS NULL THEN NULL
                  WHEN j.status = 'CANCELLED' OR j.workflow_state = 'CANCELLED' THEN 'CANCELLED'
                  WHEN j.workflow_state = 'DELIVERED' THEN 'DELIVERED'
                  ELSE 'OPEN' END AS GarageJobState
      FROM job_center c
      LEFT JOIN job_center p ON p.id = c.parent_id AND NOT p.is_deleted
      LEFT JOIN doc j ON j.id = c.garage_job_id AND j.company_id = c.company_id
      WHERE c.id = @Id AND c.company_id = @CompanyId AND NOT c.is_deleted
      """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

  /// <summary>
  /// Returns (null, null) for a blank code, (id, null) for a match, and (null, error) otherwise.
  /// Only active, non-deleted centers with no garage job link can be parents, and the code is
  /// normalized before matching the stored form.
  /// </summary>
  private static async Task<(Guid? ParentId, IResult? Error)> ResolveJobCenterAsync(NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
  {
    if (string.IsNullOrWhiteSpace(code)) return (null, null);
    var parentId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
      SELECT id FROM job_center
      WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
        AND garage_job_id IS NULL
      """, new { CompanyId = companyId, Code = NormalizeCode(code) }, cancellationToken: ct));
    return parentId is null ? (null, ApiErrors.Validation($"parentCode '{code.Trim()}' is not an active job center, or it belongs to a job card (job-card centres cannot be parents).")) : (parentId, null);
  }

  /// <summary>
  /// Starts from the direct children of jobCenterId and follows parent_id links downward, skipping
  /// deleted rows. It ends only because the tree has no cycles, which the check in
  /// UpdateJobCenterAsync maintains.
  /// </summary>
  private static Task<bool> IsJobCenterDescendantAsync(NpgsqlConnection conn, Guid companyId, Guid jobCenterId, Guid possibleChildId, CancellationToken ct)
    => conn.ExecuteScalarAsync<bool>(new CommandDefinition(
      """
      WITH RECURSIVE descendants AS (
        SELECT id
        FROM job_center
        WHERE parent_id = @JobCenterId AND company_id = @CompanyId AND NOT is_deleted
        UNION ALL
        SELECT c.id
        FROM job_center c
        JOIN descendants d ON d.id = c.parent_id
        WHERE c.company_id = @CompanyId AND NOT c.is_deleted
      )
      SELECT EXISTS (SELECT 1 FROM descendants WHERE id = @PossibleChildId)
      """, new { CompanyId = companyId, JobCenterId = jobCenterId, PossibleChildId = possibleChildId }, cancellationToken: ct));

  /// <summary>
  /// Follows the same flow as CreateJobCenterAsync but has no reserved-prefix check and no job-card
  /// link.
  /// </summary>
  public static async Task<IResult> CreateProjectCenterAsync(CreateProjectCenterRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
  {
    var gate = ApiErrors.FeatureGate(ent, Feature.JobCosting);
    if (gate != null) return gate;
    if (string.IsNullOrWhiteSpace(req.Code)) return ApiErrors.Validation("code is required.");
    if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");

    var companyId = await scope.CompanyIdAsync(ct);
    var userId = await scope.UserIdAsync(ct);
    await using var conn = await db.OpenConnectionAsync(ct);

    var parent = await ResolveProjectCenterAsync(conn, companyId, req.ParentCode, ct);
    if (parent.Error != null) return parent.Error;

    try
    {
      var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
        """
        INSERT INTO project_center (company_id, code, name, parent_id, is_active, updated_by)
        VALUES (@CompanyId, @Code, @Name, @ParentId, true, @UpdatedBy)
        RETURNING id
        """, new { CompanyId = companyId, Code = NormalizeCode(req.Code), Name = req.Name.Trim(), parent.ParentId, UpdatedBy = userId }, cancellationToken: ct));

      var resource = $"/api/v1/settings/project-centers/{id}";
      var dto = await LoadProjectCenterByIdAsync(conn, companyId, id, ct);
      return Results.Created(resource, dto);
    }
    catch (PostgresException ex) when (ex.SqlState == "23505")
    {
      return ApiErrors.Validation($"project center code '{NormalizeCode(req.Code)}' already exists.");
    }
  }

  /// <summary>
  /// Follows the same flow as UpdateJobCenterAsync but has no job-card guard, so any project
  /// center's parent and active flag can be changed here.
  /// </summary>
  public static async Task<IResult> UpdateProjectCenterAsync(Guid id, UpdateProjectCenterRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
  {
    var gate = ApiErrors.FeatureGate(ent, Feature.JobCosting);
    if (gate != null) return gate;
    if (string.IsNullOrWhiteSpace(req.Name)) return ApiErrors.Validation("name is required.");
    var companyId = await scope.CompanyIdAsync(ct);
    var userId = await scope.UserIdAsync(ct);
    await using var conn = await db.OpenConnectionAsync(ct);

    // A plain existence check is enough here, since no stored value is needed for a guard.
    var exists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
      SELECT EXISTS (SELECT 1 FROM project_center WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted)
      """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));
    if (!exists) return ApiErrors.NotFound($"Project center {id} not found.");
    var parent = await ResolveProjectCenterAsync(conn, companyId, req.ParentCode, ct);
    if (parent.Error != null) return parent.Error;
    var parentId = parent.ParentId;
    // Applies the same cycle rule as job centers: this center itself, or any center in its
    // subtree, cannot become its parent.
    if (parentId == id || (parentId.HasValue && await IsProjectCenterDescendantAsync(conn, companyId, id, parentId.Value, ct)))
      return ApiErrors.Validation("parent project center cannot be this project center or its child.");

    await conn.ExecuteAsync(new CommandDefinition(
      """
      UPDATE project_center
      SET name = @Name, parent_id = @ParentId, is_active = @IsActive, updated_by = @UpdatedBy
      WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
      """, new { Id = id, CompanyId = companyId, Name = req.Name.Trim(), parent.ParentId, req.IsActive, UpdatedBy = userId }, cancellationToken: ct));

    var dto = await LoadProjectCenterByIdAsync(conn, companyId, id, ct);
    return Results.Ok(dto);
  }

  /// <summary>
  /// Lists the company's non-deleted project centers with active ones first, then by code. A
  /// deleted parent leaves ParentCode and ParentName null.
  /// </summary>
  internal static Task<List<ProjectCenterDto>> LoadProjectCentersAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    => QueryListAsync<ProjectCenterDto>(conn, """
      SELECT c.id AS Id, c.code AS Code, c.name AS Name,
             p.code AS ParentCode, p.name AS ParentName, c.is_active AS IsActive
      FROM project_center c
      LEFT JOIN project_center p ON p.id = c.parent_id AND NOT p.is_deleted
      WHERE c.company_id = @CompanyId AND NOT c.is_deleted
      ORDER BY c.is_active DESC, c.code
      """, companyId, ct);

  /// <summary>
  /// Throws if the row is absent, so it is only called after the existence check or an insert has
  /// succeeded.
  /// </summary>
  private static Task<ProjectCenterDto> LoadProjectCenterByIdAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    => conn.QuerySingleAsync<ProjectCenterDto>(new CommandDefinition(
      """
      SELECT c.id AS Id, c.code AS Code, c.name AS Name,
             p.code AS ParentCode, p.name AS ParentName, c.is_active AS IsActive
      FROM project_center c
      LEFT JOIN project_center p ON p.id = c.parent_id AND NOT p.is_deleted
      WHERE c.id = @Id AND c.company_id = @CompanyId AND NOT c.is_deleted
      """, new { Id = id, CompanyId = companyId }, cancellationToken: ct));

  /// <summary>
  /// Unlike job centers, any active, non-deleted project center can be a parent. A blank code means
  /// a root center.
  /// </summary>
  private static async Task<(Guid? ParentId, IResult? Error)> ResolveProjectCenterAsync(NpgsqlConnection conn, Guid companyId, string? code, CancellationToken ct)
  {
    if (string.IsNullOrWhiteSpace(code)) return (null, null);
    var parentId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
      SELECT id FROM project_center
      WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted
      """, new { CompanyId = companyId, Code = NormalizeCode(code) }, cancellationToken: ct));
    return parentId is null ? (null, ApiErrors.Validation($"parentCode '{code.Trim()}' is not an active project center.")) : (parentId, null);
  }

  /// <summary>
  /// Walks the project_center subtree below projectCenterId in the same way as the job-center
  /// query, and likewise relies on the tree staying acyclic.
  /// </summary>
  private static Task<bool> IsProjectCenterDescendantAsync(NpgsqlConnection conn, Guid companyId, Guid projectCenterId, Guid possibleChildId, CancellationToken ct)
    => conn.ExecuteScalarAsync<bool>(new CommandDefinition(
      """
      WITH RECURSIVE descendants AS (
        SELECT id
        FROM project_center
        WHERE parent_id = @ProjectCenterId AND company_id = @CompanyId AND NOT is_deleted
        UNION ALL
        SELECT c.id
        FROM project_center c
        JOIN descendants d ON d.id = c.parent_id
        WHERE c.company_id = @CompanyId AND NOT c.is_deleted
      )
      SELECT EXISTS (SELECT 1 FROM descendants WHERE id = @PossibleChildId)
      """, new { CompanyId = companyId, ProjectCenterId = projectCenterId, PossibleChildId = possibleChildId }, cancellationToken: ct));
}
