/*
 * Serves list, create, update and delete endpoints for one company's text variables, each scoped
 * by the company id resolved from the request scope. Every handler opens its own connection and,
 * after a write, reads the row back through the shared Select query, so responses match the list
 * shape. Create takes or derives a lowercase key, checks it against KeyRx, and revives a
 * soft-deleted row with that key rather than inserting a duplicate. Update never touches the key,
 * and delete only flags the row, so a key stays tied to its row within the company.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api;

/// <summary>
/// Company-wide text variables (slogans, addresses...). A variable dropped into a label
/// makes those few words dynamic, so editing one place changes every place that uses it.
/// </summary>
public static class TextVariablesApi
{
    /// <summary>How long a variable's text may be - these are slogans, not document bodies.</summary>
    internal const int MaxValueLength = 2000;

    /// <summary>
    /// Registers the four routes and returns the same builder for chaining; the guid route
    /// constraint means a non-guid id never reaches the update or delete handlers.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaTextVariables(this IEndpointRouteBuilder api)
    {
        api.MapGet("/print-variables", ListAsync);
        api.MapPost("/print-variables", CreateAsync);
        api.MapPut("/print-variables/{id:guid}", UpdateAsync);
        api.MapDelete("/print-variables/{id:guid}", DeleteAsync);
        return api;
    }

    /// <summary>
    /// Columns are aliased to the TextVariableDto property names for Dapper mapping, and the text
    /// ends inside the WHERE clause so callers can append " AND ..." filters and an ORDER BY.
    /// </summary>
    private const string Select = """
        SELECT id AS Id, var_key AS Key, label AS Label, value_text AS Value, value_ar AS ValueAr, sort_order AS SortOrder, is_active AS IsActive
        FROM print_text_variable WHERE company_id = @CompanyId AND NOT is_deleted
        """;

    public static async Task<IResult> ListAsync(
        NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The management list passes includeInactive true, so inactive variables appear while
        // deleted ones are still filtered out by Select.
        return Results.Ok(await ActiveAsync(conn, companyId, includeInactive: true, ct));
    }

    /// <summary>The company's variables that are not deleted, in display order; inactive ones only when asked for.</summary>
    internal static async Task<IReadOnlyList<TextVariableDto>> ActiveAsync(
        NpgsqlConnection conn, Guid companyId, bool includeInactive, CancellationToken ct) =>
        (await conn.QueryAsync<TextVariableDto>(new CommandDefinition(
            Select + (includeInactive ? "" : " AND is_active") + " ORDER BY sort_order, label",
            new { CompanyId = companyId }, cancellationToken: ct))).AsList();

    /// <summary>
    /// Returns the first problem message or null; a null Value or ValueAr counts as empty, so a
    /// 2000-character value passes and a 2001-character one fails.
    /// </summary>
    private static string? CheckBody(SaveTextVariableRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Label))
            return "Give the text a name, for example \"Company slogan\".";
        if ((req.Value ?? "").Length > MaxValueLength || (req.ValueAr ?? "").Length > MaxValueLength)
            return $"Keep the text under {MaxValueLength} characters.";
        return null;
    }

    public static async Task<IResult> CreateAsync(
        SaveTextVariableRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        if (CheckBody(req) is { } problem) return ApiErrors.Validation(problem);

        // A blank key is derived from the label; a given key is trimmed and lowercased first, so "
        // Slogan_1 " becomes "slogan_1" before the pattern check.
        var key = string.IsNullOrWhiteSpace(req.Key)
            ? CustomFieldsApi.KeyFromLabel(req.Label)
            : req.Key.Trim().ToLowerInvariant();
        // Accepts a lowercase letter followed by up to 39 letters, digits or underscores (1 to 40
        // characters), so "1abc" or "my-key" is rejected.
        if (!KeyRx.IsMatch(key))
            return ApiErrors.Validation("The short name must start with a letter and use only letters, numbers and underscores.");

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Revive a soft-deleted variable of the same name rather than trying to insert a
        // second row with the same (company, key).
        var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, bool IsDeleted)?>(new CommandDefinition(
            "SELECT id, is_deleted FROM print_text_variable WHERE company_id = @CompanyId AND var_key = @Key ORDER BY is_deleted LIMIT 1",
            new { CompanyId = companyId, Key = key }, cancellationToken: ct));
        // Ordering by is_deleted puts a live row (false) before a deleted one, so a live key is
        // always reported as taken even if a deleted twin also exists.
        if (existing is { IsDeleted: false })
            return ApiErrors.Validation($"A text with the short name \"{key}\" already exists. Choose another name.");

        var row = new { CompanyId = companyId, Key = key, Label = req.Label.Trim(),
                        Value = req.Value ?? "", ValueAr = Blank(req.ValueAr), req.SortOrder,
                        req.IsActive, UserId = userId };
        // A revived row keeps its old id and skips the insert; for a new row, a null IsActive
        // defaults to true through COALESCE.
        var id = existing is { IsDeleted: true } revived
            ? revived.Id
            : await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                """
                INSERT INTO print_text_variable (company_id, var_key, label, value_text, value_ar, sort_order, is_active, updated_by)
                VALUES (@CompanyId, @Key, @Label, @Value, @ValueAr, @SortOrder, COALESCE(@IsActive, true), @UserId) RETURNING id
                """, row, cancellationToken: ct));

        // Revival overwrites every editable field and clears the deleted flag, so nothing from the
        // deleted version's text survives.
        if (existing is { IsDeleted: true })
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE print_text_variable SET is_deleted = false, is_active = COALESCE(@IsActive, true), label = @Label, value_text = @Value,
                       value_ar = @ValueAr, sort_order = @SortOrder, updated_by = @UserId WHERE id = @Id
                """, new { id, row.Label, row.Value, row.ValueAr, row.SortOrder, row.IsActive, row.UserId }, cancellationToken: ct));

        // QuerySingleAsync expects exactly one row here; the row was just inserted or revived for
        // this company.
        var dto = await conn.QuerySingleAsync<TextVariableDto>(new CommandDefinition(
            Select + " AND id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        // Returns 201 with a location built from the id plus the freshly read row.
        return Results.Created($"/api/v1/print-variables/{id}", dto);
    }

    public static async Task<IResult> UpdateAsync(
        Guid id, SaveTextVariableRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        if (CheckBody(req) is { } problem) return ApiErrors.Validation(problem);

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // Renaming the short name would orphan every token already pasted into a label,
        // so it is create-only.
        var updated = await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE print_text_variable SET label = @Label, value_text = @Value, value_ar = @ValueAr, sort_order = @SortOrder,
                   is_active = COALESCE(@IsActive, is_active), updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId, Label = req.Label.Trim(),
                       Value = req.Value ?? "", ValueAr = Blank(req.ValueAr), req.SortOrder,
                       req.IsActive, UserId = userId }, cancellationToken: ct));
        // Zero rows means the id is unknown, belongs to another company or is deleted. Unlike
        // create, a null IsActive here keeps the current value.
        if (updated == 0) return ApiErrors.NotFound("That text no longer exists - reload the list.");

        var dto = await conn.QuerySingleAsync<TextVariableDto>(new CommandDefinition(
            Select + " AND id = @Id", new { CompanyId = companyId, Id = id }, cancellationToken: ct));
        return Results.Ok(dto);
    }

    public static async Task<IResult> DeleteAsync(
        Guid id, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Soft delete: the row and its key stay in the table so a later create with the same key
        // revives it; is_active is cleared too.
        var deleted = await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE print_text_variable SET is_deleted = true, is_active = false, updated_by = @UserId WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        // A second delete of the same id matches no row and returns not found.
        return deleted == 0
            ? ApiErrors.NotFound("That text no longer exists - reload the list.")
            : Results.Ok(new OkDto(true));
    }

    /// <summary>
    /// Null or whitespace-only ValueAr is stored as NULL; otherwise it is trimmed. Value itself is
    /// not passed through this.
    /// </summary>
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
    private static readonly System.Text.RegularExpressions.Regex KeyRx
        = new(@"^[a-z][a-z0-9_]{0,39}$", System.Text.RegularExpressions.RegexOptions.Compiled);
}
