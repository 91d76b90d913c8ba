/*
 * Serves the HTTP endpoints that list, create, edit and soft-delete a company's custom field
 * definitions, plus a helper that fetches the active fields of one scope. Each request resolves
 * the company (and, for writes, the user) from RequestScope and opens its own connection. Every
 * query filters by company_id and skips rows marked is_deleted. Create and update clean their
 * input the same way and then read the row back through the shared Select, so responses show what
 * was stored.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

/// <summary>
/// Custom fields.
///
/// One generic store (<c>custom_field</c>) rather than a column on every table:
/// definitions covering document types, items and customers/suppliers are
/// table-driven data, so a new custom field never waits on a release.
///
/// Removing a field hides it (<c>is_deleted</c>); the data stays, and creating
/// a field with the same key again restores it.
/// </summary>
public static class CustomFieldsApi
{
    /// <summary>
    /// Shared by listing and read-back: callers append further AND conditions and, for lists, the
    /// ORDER BY, so it must end inside the WHERE clause. The aliases match Row's property names,
    /// which is how Dapper fills Row, and options are cast to text so they arrive as a JSON string.
    /// </summary>
    private const string Select = @"SELECT id AS Id, scope AS Scope, scope_key AS ScopeKey, field_key AS FieldKey,
       label AS Label, label_ar AS LabelAr, data_type AS DataType, options::text AS OptionsJson,
       help_text AS HelpText, is_required AS IsRequired, show_on_form AS ShowOnForm,
       sort_order AS SortOrder, is_active AS IsActive
FROM custom_field
WHERE company_id = @CompanyId AND NOT is_deleted";

    /// <summary>
    /// The {id:guid} constraint means a non-GUID id never reaches UpdateAsync or DeleteAsync.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaCustomFields(this IEndpointRouteBuilder api)
    {
        api.MapGet("/custom-fields", ListAsync);
        api.MapPost("/custom-fields", CreateAsync);
        api.MapPut("/custom-fields/{id:guid}", UpdateAsync);
        api.MapDelete("/custom-fields/{id:guid}", DeleteAsync);
        return api;
    }

    /// <summary>
    /// The filters are optional and combine. No scope lists every scope. A scope key also returns
    /// the fields whose key is empty, which apply to every key. Inactive fields are hidden unless
    /// includeInactive is true.
    /// </summary>
    public static async Task<IResult> ListAsync(string? scope, string? scopeKey, bool? includeInactive,
        NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var scopeNorm = Norm(scope);
        if (scopeNorm is not null && !Scopes.Contains(scopeNorm))
            return ApiErrors.Validation("scope must be DOCUMENT, PARTY or ITEM.");

        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Only fixed SQL fragments are appended; the values themselves always go in as parameters.
        var sql = Select
            + (scopeNorm is null ? "" : "\n  AND scope = @Scope")
            + (scopeKey is null ? "" : "\n  AND (scope_key = @ScopeKey OR scope_key = '')")
            + (includeInactive == true ? "" : "\n  AND is_active")
            + "\nORDER BY sort_order, label";
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            sql, new { CompanyId = companyId, Scope = scopeNorm, ScopeKey = Norm(scopeKey) }, cancellationToken: ct));
        return Results.Ok(rows.Select(ToDto).ToList());
    }

    public static async Task<IResult> CreateAsync(CreateCustomFieldRequest req,
        NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // The checks run in order and the first failure is returned before any database work, so a
        // missing scope is reported even when the label is also blank.
        var scope = Norm(req.Scope);
        if (scope is null || !Scopes.Contains(scope))
            return ApiErrors.Validation("Choose what this field belongs to: a document, a customer/supplier, or an item.");
        if (string.IsNullOrWhiteSpace(req.Label))
            return ApiErrors.Validation("Give the field a name — that is what people will see on the form.");

        // A missing type defaults to text.
        var dataType = (req.DataType ?? "text").Trim().ToLowerInvariant();
        if (!DataTypes.Contains(dataType))
            return ApiErrors.Validation("Choose a field type: text, number, date, yes/no or a list of choices.");

        // Options are cleaned and stored whatever the type, but only a list type must have at
        // least one.
        var options = CleanOptions(req.Options);
        if (dataType == "list" && options.Count == 0)
            return ApiErrors.Validation("A list field needs at least one choice.");

        // Item fields always get an empty scope key, whatever was sent, so ValidateScopeKey has
        // nothing to reject for ITEM.
        var scopeKey = ScopeKeyFor(scope, req.ScopeKey);
        var scopeKeyError = ValidateScopeKey(scope, scopeKey);
        if (scopeKeyError is not null) return ApiErrors.Validation(scopeKeyError);

        // An explicit key is only trimmed and lower-cased, so "Cost Centre" sent as the key fails
        // IsValidKey because of the space, while the same text sent as the label becomes
        // cost_centre.
        var key = string.IsNullOrWhiteSpace(req.FieldKey) ? KeyFromLabel(req.Label) : req.FieldKey.Trim().ToLowerInvariant();
        if (!IsValidKey(key))
            return ApiErrors.Validation("The field's short name must start with a letter and use only letters, numbers and underscores.");

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A removed field owning this key is restored instead, keeping its old id.
        var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, bool IsDeleted)?>(new CommandDefinition(@"
SELECT id, is_deleted FROM custom_field
WHERE company_id = @CompanyId AND scope = @Scope AND scope_key = @ScopeKey AND field_key = @Key",
            new { CompanyId = companyId, Scope = scope, ScopeKey = scopeKey, Key = key }, cancellationToken: ct));

        // The lookup includes deleted rows, so a matching live field is refused here and a deleted
        // one is reused rather than duplicated.
        if (existing is { IsDeleted: false })
            return ApiErrors.Validation($"A field called \"{req.Label.Trim()}\" already exists here. Choose another name.");

        Guid id;
        // Restoring overwrites every setting with the new request. It makes the field active again
        // unless IsActive is false, and it keeps the scope, scope key and key that matched.
        if (existing is { IsDeleted: true, Id: var restoreId })
        {
            id = restoreId;
            await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE custom_field
SET is_deleted = false, is_active = COALESCE(@IsActive, true), label = @Label, label_ar = @LabelAr,
    data_type = @DataType, options = @Options::jsonb, help_text = @HelpText,
    is_required = @IsRequired, show_on_form = @ShowOnForm, sort_order = @SortOrder,
    updated_by = @UserId
WHERE id = @Id",
                Params(id, req.Label, req.LabelAr, dataType, options, req.HelpText, req.IsRequired,
                    req.ShowOnForm, req.SortOrder, userId, req.IsActive), cancellationToken: ct));
        }
        else
        {
            // A new field defaults to active when IsActive is not sent, and the database generates
            // the id that is returned.
            id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(@"
INSERT INTO custom_field
  (company_id, scope, scope_key, field_key, label, label_ar, data_type, options,
   help_text, is_required, show_on_form, sort_order, is_active, updated_by)
VALUES
  (@CompanyId, @Scope, @ScopeKey, @Key, @Label, @LabelAr, @DataType, @Options::jsonb,
   @HelpText, @IsRequired, @ShowOnForm, @SortOrder, COALESCE(@IsActive, true), @UserId)
RETURNING id",
                new
                {
                    CompanyId = companyId, Scope = scope, ScopeKey = scopeKey, Key = key,
                    Label = req.Label.Trim(), LabelAr = Blank(req.LabelAr), DataType = dataType,
                    Options = JsonSerializer.Serialize(options), HelpText = Blank(req.HelpText),
                    IsRequired = req.IsRequired, ShowOnForm = req.ShowOnForm, SortOrder = req.SortOrder,
                    IsActive = req.IsActive, UserId = userId,
                },
                cancellationToken: ct));
        }

        // The response comes from the stored row, for example the options as cleaned and saved,
        // not from the request.
        var saved = await LoadAsync(conn, companyId, id, ct);
        return saved is null ? ApiErrors.NotFound("The field could not be read back after saving.") : Results.Created($"/api/v1/custom-fields/{id}", ToDto(saved));
    }

    public static async Task<IResult> UpdateAsync(Guid id, UpdateCustomFieldRequest req,
        NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // Update repeats Create's label, type and options checks but never touches scope, scope
        // key or field key, so those are fixed once a field exists.
        if (string.IsNullOrWhiteSpace(req.Label))
            return ApiErrors.Validation("Give the field a name — that is what people will see on the form.");

        var dataType = (req.DataType ?? "text").Trim().ToLowerInvariant();
        if (!DataTypes.Contains(dataType))
            return ApiErrors.Validation("Choose a field type: text, number, date, yes/no or a list of choices.");

        var options = CleanOptions(req.Options);
        if (dataType == "list" && options.Count == 0)
            return ApiErrors.Validation("A list field needs at least one choice.");

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // is_active keeps its current value when IsActive is not sent. Because of the company and
        // is_deleted conditions, another company's field or a removed one counts as not found.
        var affected = await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE custom_field
SET label = @Label, label_ar = @LabelAr, data_type = @DataType, options = @Options::jsonb,
    help_text = @HelpText, is_required = @IsRequired, show_on_form = @ShowOnForm,
    sort_order = @SortOrder, is_active = COALESCE(@IsActive, is_active), updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new
            {
                Id = id, CompanyId = companyId, Label = req.Label.Trim(), LabelAr = Blank(req.LabelAr),
                DataType = dataType, Options = JsonSerializer.Serialize(options), HelpText = Blank(req.HelpText),
                IsRequired = req.IsRequired, ShowOnForm = req.ShowOnForm, SortOrder = req.SortOrder,
                IsActive = req.IsActive, UserId = userId,
            },
            cancellationToken: ct));
        if (affected == 0) return ApiErrors.NotFound("That field no longer exists — reload the list.");

        var saved = await LoadAsync(conn, companyId, id, ct);
        return saved is null ? ApiErrors.NotFound("That field no longer exists — reload the list.") : Results.Ok(ToDto(saved));
    }

    /// <summary>
    /// Removes a field. Soft delete only: the values already keyed to it stay
    /// put so nothing is lost, and bringing the field back restores them.
    /// </summary>
    public static async Task<IResult> DeleteAsync(Guid id, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // A delete also deactivates the field, so a later restore through CreateAsync sets
        // activity afresh. Deleting the same field twice returns NotFound the second time.
        var affected = await conn.ExecuteAsync(new CommandDefinition(@"
UPDATE custom_field SET is_deleted = true, is_active = false, updated_by = @UserId
WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));
        return affected == 0 ? ApiErrors.NotFound("That field no longer exists — reload the list.") : Results.Ok(new OkDto(true));
    }

    /// <summary>The active fields of one scope: those for the given scope key plus those that apply to every key.</summary>
    internal static async Task<IReadOnlyList<CustomFieldDto>> ForScopeAsync(NpgsqlConnection conn, Guid companyId,
        string scope, string? scopeKey, CancellationToken ct)
    {
        // A null or blank scope key becomes the empty string, so only the fields that apply to
        // every key come back. Unlike ListAsync, the scope is used as given and is not normalised,
        // so callers must pass it in upper case.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(@"
SELECT id AS Id, scope AS Scope, scope_key AS ScopeKey, field_key AS FieldKey,
       label AS Label, label_ar AS LabelAr, data_type AS DataType, options::text AS OptionsJson,
       help_text AS HelpText, is_required AS IsRequired, show_on_form AS ShowOnForm,
       sort_order AS SortOrder, is_active AS IsActive
FROM custom_field
WHERE company_id = @CompanyId AND NOT is_deleted
  AND scope = @Scope AND (scope_key = @ScopeKey OR scope_key = '') AND is_active
ORDER BY sort_order, label",
            new { CompanyId = companyId, Scope = scope, ScopeKey = Norm(scopeKey) ?? "" }, cancellationToken: ct));
        return rows.Select(ToDto).ToList();
    }

    /// <summary>
    /// Parameter object for the restore UPDATE. It trims the label and turns blank optional texts
    /// into null, the same as the insert path.
    /// </summary>
    private static object Params(Guid id, string label, string? labelAr, string dataType,
        IReadOnlyList<string> options, string? help, bool required, bool showOnForm, int sort, Guid userId, bool? isActive = null)
        => new
        {
            Id = id, Label = label.Trim(), LabelAr = Blank(labelAr), DataType = dataType,
            Options = JsonSerializer.Serialize(options), HelpText = Blank(help),
            IsRequired = required, ShowOnForm = showOnForm, SortOrder = sort, UserId = userId, IsActive = isActive,
        };

    /// <summary>
    /// Returns null if the row is missing, belongs to another company or is deleted, because Select
    /// already filters those out.
    /// </summary>
    private static Task<Row?> LoadAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
        => conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(Select + "\n  AND id = @Id",
            new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>An item field applies to every item, so its scope key is always empty.</summary>
    internal static string ScopeKeyFor(string scope, string? raw)
        => scope == "ITEM" ? "" : (Norm(raw) ?? "");

    /// <summary>
    /// Returns a message for an unacceptable key, or null when the key is fine. DOCUMENT needs a
    /// key that DocProfiles.For recognises. PARTY accepts CUSTOMER, SUPPLIER, or empty for both.
    /// ITEM always passes.
    /// </summary>
    private static string? ValidateScopeKey(string scope, string scopeKey) => scope switch
    {
        "DOCUMENT" when scopeKey.Length == 0 => "Choose which document this field belongs to (for example Tax Invoice).",
        "DOCUMENT" when DocProfiles.For(scopeKey) is null => $"'{scopeKey}' is not a document type that can carry custom fields.",
        "PARTY" when scopeKey is not ("" or "CUSTOMER" or "SUPPLIER") => "A party field applies to customers, to suppliers, or to both.",
        _ => null,
    };

    /// <summary>A short machine name from a label: "Branch Manager" → branch_manager.</summary>
    internal static string KeyFromLabel(string label)
    {
        // Only ASCII letters and digits are kept. Spaces, hyphens and underscores become an
        // underscore, and other characters vanish with no separator, so "Dept. No-2" becomes
        // dept_no_2.
        var sb = new System.Text.StringBuilder();
        foreach (var c in label.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c) && c < 128) sb.Append(c);
            else if (c is ' ' or '-' or '_')
            {
                // A separator is skipped at the start and after another separator, so "a -- b"
                // gives a_b.
                if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
            }
        }
        var key = sb.ToString().Trim('_');
        // Cutting at 40 characters can leave a trailing underscore. It is trimmed, so the key
        // still fits IsValidKey's 40-character limit.
        if (key.Length > 40) key = key[..40].TrimEnd('_');
        // A key that is empty or starts with a digit, as from an all-Arabic label or "3 Day
        // Terms", becomes field_ plus eight random hex characters. The same label therefore yields
        // a different key each time.
        if (key.Length == 0 || !char.IsLetter(key[0])) key = "field_" + Guid.NewGuid().ToString("N")[..8];
        return key;
    }

    /// <summary>
    /// A lower-case letter followed by up to 39 lower-case letters, digits or underscores, so at
    /// most 40 characters.
    /// </summary>
    internal static bool IsValidKey(string key) => Regex.IsMatch(key, "^[a-z][a-z0-9_]{0,39}$");

    /// <summary>
    /// Null becomes an empty list. Entries are trimmed, blanks dropped and case-insensitive
    /// duplicates removed keeping the first, and at most 100 are kept, so [" Red", "red", "",
    /// "Blue"] becomes ["Red", "Blue"].
    /// </summary>
    private static List<string> CleanOptions(IReadOnlyList<string>? options)
        => (options ?? Array.Empty<string>()).Select(o => (o ?? "").Trim()).Where(o => o.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();

    /// <summary>
    /// Norm upper-cases codes such as scope, while Blank only trims free text. Both turn
    /// whitespace-only input into null.
    /// </summary>
    private static string? Norm(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim().ToUpperInvariant();
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Both lists are matched case-sensitively, which is why scope is upper-cased and data type
    /// lower-cased before the checks.
    /// </summary>
    internal static readonly string[] Scopes = ["DOCUMENT", "PARTY", "ITEM"];
    internal static readonly string[] DataTypes = ["text", "number", "date", "yesno", "list"];

    private sealed class Row
    {
        public Guid Id { get; set; }
        public string Scope { get; set; } = "";
        public string ScopeKey { get; set; } = "";
        public string FieldKey { get; set; } = "";
        public string Label { get; set; } = "";
        public string? LabelAr { get; set; }
        public string DataType { get; set; } = "text";
        public string OptionsJson { get; set; } = "[]";
        public string? HelpText { get; set; }
        public bool IsRequired { get; set; }
        public bool ShowOnForm { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
    }

    private static CustomFieldDto ToDto(Row r)
    {
        List<string> options;
        // Options JSON that is unreadable or null yields an empty list instead of failing the
        // whole request.
        try { options = JsonSerializer.Deserialize<List<string>>(r.OptionsJson) ?? new(); }
        catch (JsonException) { options = new(); }
        return new CustomFieldDto(r.Id, r.Scope, r.ScopeKey, r.FieldKey, r.Label, r.LabelAr,
            r.DataType, options, r.HelpText, r.IsRequired, r.ShowOnForm, r.SortOrder, r.IsActive);
    }
}
