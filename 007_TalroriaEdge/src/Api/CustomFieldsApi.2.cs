/*
 * Serves the custom-field endpoints over the custom_field table. MapTalroriaCustomFields binds
 * list, create, update and delete. Each handler validates its input before any database work, then
 * resolves the company and user from the request scope, opens one connection and runs Dapper SQL.
 * Every read and write is limited to the caller's company and to rows not soft-deleted. Create
 * brings back a soft-deleted row with the same scope, scope key and short name rather than
 * inserting a new one. Create and update read the saved row back through LoadAsync and ToDto, so
 * they return the same shape as the list.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Printing;

namespace Talroria.Edge.Api;

/// <summary>
/// Custom fields — the merchant's own extra questions on a document, a customer/supplier or an
/// item (spec 6.3).
///
/// The word <em>code</em> never reaches the person: they see a name, and a short field name derived
/// from it. A field's scope and short name are fixed once it is created; its name, type, options
/// and flags can still be changed.
///
/// 3.10-O.6: <c>/api/v1/custom-fields</c>.
/// </summary>
public static class CustomFieldsApi
{
    /// <summary>
    /// Scopes holds upper-case values because scope input is compared only after Norm upper-cases
    /// it; DataTypes holds lower-case values because type input is lower-cased before the check.
    /// </summary>
    internal static readonly string[] Scopes = { "DOCUMENT", "PARTY", "ITEM" };
    internal static readonly string[] DataTypes = { "text", "number", "date", "yesno", "list" };

    /// <summary>One field as a merchant sees it — options stored as JSONB, read back as text.</summary>
    private sealed class Row
    {
        public Guid Id { get; set; }
        public string Scope { get; set; } = "";
        public string ScopeKey { get; set; } = "";
        public string FieldKey { get; set; } = "";
        public string Label { get; set; } = "";
        public string? LabelAr { get; set; }
        public string DataType { get; set; } = "text";
        /// <summary>
        /// Filled from options::text in Select; the "[]" default matches an empty choice list, and
        /// ToDto turns this text back into a list.
        /// </summary>
        public string OptionsJson { get; set; } = "[]";
        public string? HelpText { get; set; }
        public bool IsRequired { get; set; }
        public bool ShowOnForm { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Ends on an open WHERE with no ORDER BY, so callers append "\n  AND ..." filters and then
    /// their own ordering; every caller must supply a CompanyId parameter.
    /// </summary>
    private const string Select = """
        SELECT id AS Id, scope AS Scope, scope_key AS ScopeKey, field_key AS FieldKey,
               label AS Label, label_ar AS LabelAr, data_type AS DataType, options::text AS OptionsJson,
               help_text AS HelpText, is_required AS IsRequired, show_on_form AS ShowOnForm,
               sort_order AS SortOrder, is_active AS IsActive
        FROM custom_field
        WHERE company_id = @CompanyId AND NOT is_deleted
        """;

    /// <summary>
    /// Four routes share one path; update and delete take the id from the route, and the guid
    /// constraint keeps a malformed id from reaching the handlers.
    /// </summary>
    public static IEndpointRouteBuilder MapTalroriaCustomFields(this IEndpointRouteBuilder api)
    {
        api.MapGet("/custom-fields", ListAsync);
        api.MapPost("/custom-fields", CreateAsync);
        api.MapPut("/custom-fields/{id:guid}", UpdateAsync);
        api.MapDelete("/custom-fields/{id:guid}", DeleteAsync);

        return api;
    }

    public static async Task<IResult> ListAsync(
        string? scope, string? scopeKey, bool? includeInactive,
        NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // Scope is optional here: null or blank lists every scope, while any other value must be
        // one of Scopes once upper-cased.
        var scopeNorm = Norm(scope);
        if (scopeNorm != null && !Scopes.Contains(scopeNorm))
            return ApiErrors.Validation("scope must be DOCUMENT, PARTY or ITEM.");

        var companyId = await rs.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // A scopeKey also matches rows whose scope_key is empty, which are fields that apply to
        // every key. For example, scopeKey "customer" becomes "CUSTOMER" and returns CUSTOMER
        // fields and both-party fields, but not SUPPLIER ones. Inactive rows appear only when
        // includeInactive is exactly true.
        var sql = Select +
                  (scopeNorm == null ? "" : "\n  AND scope = @Scope") +
                  (scopeKey == null ? "" : "\n  AND (scope_key = @ScopeKey OR scope_key = '')") +
                  (includeInactive == true ? "" : "\n  AND is_active") +
                  "\nORDER BY sort_order, label";

        var rows = await conn.QueryAsync<Row>(new CommandDefinition(
            sql, new { CompanyId = companyId, Scope = scopeNorm, ScopeKey = Norm(scopeKey) }, cancellationToken: ct));

        return Results.Ok(rows.Select(ToDto).ToList());
    }

    public static async Task<IResult> CreateAsync(
        CreateCustomFieldRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // ---- validate -------------------------------------------------------------------
        var scope = Norm(req.Scope);
        if (scope == null || !Scopes.Contains(scope))
            return ApiErrors.Validation("Choose what this field belongs to: a document, a customer/supplier, or an item.");
        if (string.IsNullOrWhiteSpace(req.Label))
            return ApiErrors.Validation("Give the field a name — that is what people will see on the form.");

        // A missing type defaults to text; " List " passes as "list".
        var dataType = (req.DataType ?? "text").Trim().ToLowerInvariant();
        if (!DataTypes.Contains(dataType))
            return ApiErrors.Validation("Choose a field type: text, number, date, yes/no or a list of choices.");

        // Choices are cleaned for every type, and only list fields require at least one.
        var options = CleanOptions(req.Options);
        if (dataType == "list" && options.Count == 0)
            return ApiErrors.Validation("A list field needs at least one choice.");

        // An item field always gets an empty scope key, whatever the request sent.
        var scopeKey = ScopeKeyFor(scope, req.ScopeKey);
        var keyError = ValidateScopeKey(scope, scopeKey);
        if (keyError != null)
            return ApiErrors.Validation(keyError);

        // A given short name is only trimmed and lower-cased, so "My Field" fails IsValidKey
        // rather than being rewritten. Only a blank short name is derived from the label.
        var key = string.IsNullOrWhiteSpace(req.FieldKey) ? KeyFromLabel(req.Label) : req.FieldKey.Trim().ToLowerInvariant();
        if (!IsValidKey(key))
            return ApiErrors.Validation("The field's short name must start with a letter and use only letters, numbers and underscores.");

        // ---- write ----------------------------------------------------------------------
        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // The lookup deliberately includes soft-deleted rows. The nullable tuple comes back as
        // null when no row matches.
        var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, bool IsDeleted)?>(new CommandDefinition("""
            SELECT id, is_deleted FROM custom_field
            WHERE company_id = @CompanyId AND scope = @Scope AND scope_key = @ScopeKey AND field_key = @Key
            """, new { CompanyId = companyId, Scope = scope, ScopeKey = scopeKey, Key = key }, cancellationToken: ct));

        // Only a live row blocks creation; the message quotes the label, even when the clash came
        // from an explicit short name.
        if (existing is { IsDeleted: false })
            return ApiErrors.Validation($"A field called \"{req.Label.Trim()}\" already exists here. Choose another name.");

        Guid id;
        if (existing is { } deleted)
        {
            // A field that was deleted comes back under the same id.
            id = deleted.Id;
            // Revival overwrites every editable column with the request's values and turns the
            // field active again, undoing what DeleteAsync set. Scope, scope key and short name
            // already match, so they are left as they are.
            await conn.ExecuteAsync(new CommandDefinition("""
                UPDATE custom_field
                SET is_deleted = false, is_active = true, label = @Label, label_ar = @LabelAr,
                    data_type = @DataType, options = @Options::jsonb, help_text = @HelpText,
                    is_required = @IsRequired, show_on_form = @ShowOnForm, sort_order = @SortOrder,
                    updated_by = @UserId
                WHERE id = @Id
                """, Params(id, req.Label, req.LabelAr, dataType, options, req.HelpText,
                        req.IsRequired, req.ShowOnForm, req.SortOrder, userId), cancellationToken: ct));
        }
        else
        {
            // RETURNING id hands the generated id straight back, so no second query is needed to
            // find it.
            id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO custom_field
                  (company_id, scope, scope_key, field_key, label, label_ar, data_type, options,
                   help_text, is_required, show_on_form, sort_order, updated_by)
                VALUES
                  (@CompanyId, @Scope, @ScopeKey, @Key, @Label, @LabelAr, @DataType, @Options::jsonb,
                   @HelpText, @IsRequired, @ShowOnForm, @SortOrder, @UserId)
                RETURNING id
                """, new
            {
                CompanyId = companyId,
                Scope = scope,
                ScopeKey = scopeKey,
                Key = key,
                Label = req.Label.Trim(),
                LabelAr = Blank(req.LabelAr),
                DataType = dataType,
                Options = JsonSerializer.Serialize(options),
                HelpText = Blank(req.HelpText),
                req.IsRequired,
                req.ShowOnForm,
                req.SortOrder,
                UserId = userId,
            }, cancellationToken: ct));
        }

        // Reading back through Select keeps the Created body identical in shape to a list entry;
        // null here means the row was not visible after the write.
        var row = await LoadAsync(conn, companyId, id, ct);
        return row == null ? ApiErrors.NotFound("The field could not be read back after saving.")
            : Results.Created($"/api/v1/custom-fields/{id}", ToDto(row));
    }

    public static async Task<IResult> UpdateAsync(
        Guid id, UpdateCustomFieldRequest req, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        // Scope and key are fixed when the field is created.
        if (string.IsNullOrWhiteSpace(req.Label))
            return ApiErrors.Validation("Give the field a name — that is what people will see on the form.");

        // Update repeats the type and choice checks from create but never touches scope, scope_key
        // or field_key, which keeps those fixed after creation.
        var dataType = (req.DataType ?? "text").Trim().ToLowerInvariant();
        if (!DataTypes.Contains(dataType))
            return ApiErrors.Validation("Choose a field type: text, number, date, yes/no or a list of choices.");

        var options = CleanOptions(req.Options);
        if (dataType == "list" && options.Count == 0)
            return ApiErrors.Validation("A list field needs at least one choice.");

        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        // n counts matched rows. It is 0 when the id is unknown, belongs to another company or is
        // already soft-deleted, and all three cases give the same NotFound.
        var n = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE custom_field
            SET label = @Label, label_ar = @LabelAr, data_type = @DataType, options = @Options::jsonb,
                help_text = @HelpText, is_required = @IsRequired, show_on_form = @ShowOnForm,
                sort_order = @SortOrder, is_active = @IsActive, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new
        {
            Id = id,
            CompanyId = companyId,
            Label = req.Label.Trim(),
            LabelAr = Blank(req.LabelAr),
            DataType = dataType,
            Options = JsonSerializer.Serialize(options),
            HelpText = Blank(req.HelpText),
            req.IsRequired,
            req.ShowOnForm,
            req.SortOrder,
            req.IsActive,
            UserId = userId,
        }, cancellationToken: ct));

        if (n == 0) return ApiErrors.NotFound("That field no longer exists — reload the list.");

        // The row can still be missing if it was deleted between the update and this read, so null
        // is handled a second time.
        var row = await LoadAsync(conn, companyId, id, ct);
        return row == null ? ApiErrors.NotFound("That field no longer exists — reload the list.")
            : Results.Ok(ToDto(row));
    }

    public static async Task<IResult> DeleteAsync(
        Guid id, NpgsqlDataSource db, RequestScope rs, CancellationToken ct)
    {
        var companyId = await rs.CompanyIdAsync(ct);
        var userId = await rs.UserIdAsync(ct);
        // Clearing is_active as well keeps a deleted row out of any query that filters on
        // is_active alone.
        await using var conn = await db.OpenConnectionAsync(ct);

        // Soft-delete: the row stays, so creating the same field again brings it back.
        var n = await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE custom_field SET is_deleted = true, is_active = false, updated_by = @UserId
            WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
            """, new { Id = id, CompanyId = companyId, UserId = userId }, cancellationToken: ct));

        return n == 0 ? ApiErrors.NotFound("That field no longer exists — reload the list.")
            : Results.Ok(new OkDto(true));
    }

    /// <summary>Every active field asked on one screen. Used by the document form and the
    /// contact / item forms so a question someone added shows up wherever that kind of record is
    /// filled in, without anyone wiring it in by hand.</summary>
    internal static async Task<IReadOnlyList<CustomFieldDto>> ForScopeAsync(
        NpgsqlConnection conn, Guid companyId, string scope, string scopeKey, CancellationToken ct)
    {
        // Unlike ListAsync, scope is not normalized here, so callers must pass it upper-case. An
        // empty scopeKey makes both sides of the OR the same, which returns only fields that apply
        // to every key. Inactive fields are always left out.
        var rows = await conn.QueryAsync<Row>(new CommandDefinition(Select + """

              AND scope = @Scope AND (scope_key = @ScopeKey OR scope_key = '') AND is_active
            ORDER BY sort_order, label
            """, new { CompanyId = companyId, Scope = scope, ScopeKey = Norm(scopeKey) ?? "" }, cancellationToken: ct));
        return rows.Select(ToDto).ToList();
    }

    // =====================================================================================
    // Shared helpers
    // =====================================================================================

    private static object Params(Guid id, string label, string? labelAr, string dataType,
        IReadOnlyList<string> options, string? help, bool required, bool showOnForm, int sort, Guid userId) =>
    new
    {
        Id = id,
        Label = label.Trim(),
        LabelAr = Blank(labelAr),
        DataType = dataType,
        Options = JsonSerializer.Serialize(options),
        HelpText = Blank(help),
        IsRequired = required,
        ShowOnForm = showOnForm,
        SortOrder = sort,
        UserId = userId,
    };

    /// <summary>
    /// Filters on company and not-deleted but not on is_active, so an update that deactivates a
    /// field can still read it back.
    /// </summary>
    private static Task<Row?> LoadAsync(NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct) =>
        conn.QuerySingleOrDefaultAsync<Row>(new CommandDefinition(Select + "\n  AND id = @Id",
            new { CompanyId = companyId, Id = id }, cancellationToken: ct));

    /// <summary>For a party field the merchant picks <c>Customer</c> / <c>Supplier</c> / <c>Both</c>;
    /// for a document it is the document type; for an item there is nothing — an item is simply one item.</summary>
    internal static string ScopeKeyFor(string scope, string? raw)
    {
        // Non-item scope keys are trimmed and upper-cased, and blank becomes ""; for PARTY ""
        // means both customers and suppliers.
        var v = (Norm(raw) ?? "");
        return scope == "ITEM" ? "" : v;
    }

    private static string? ValidateScopeKey(string scope, string scopeKey)
    {
        // Returns null when the key is acceptable. ITEM has no case, so it always passes, which
        // relies on ScopeKeyFor having emptied its key.
        switch (scope)
        {
            case "DOCUMENT":
                if (scopeKey.Length == 0) return "Choose which document this field belongs to (for example Tax Invoice).";
                // A document key is accepted only when DocProfiles knows a profile for it.
                if (DocProfiles.For(scopeKey) == null)
                    return $"'{scopeKey}' is not a document type that can carry custom fields.";
                break;
            // The guarded PARTY case is tried first, so only "", CUSTOMER or SUPPLIER reach break;
            // any other party key falls through to the error case below.
            case "PARTY" when scopeKey is "" or "CUSTOMER" or "SUPPLIER":
                break;
            case "PARTY":
                return "A party field applies to customers, to suppliers, or to both.";
        }
        return null;
    }

    /// <summary>A short field name from the label, for the common case where the merchant never
    /// needs to see — or change — it. Only built when no short name is given; an update never
    /// changes it, so a later rename does not orphan data.</summary>
    internal static string KeyFromLabel(string label)
    {
        // Worked example: "Delivery Note - Ref" becomes "delivery_note_ref". Each space, hyphen or
        // underscore turns into one underscore, but only after some text and never twice in a row.
        var raw = label.Trim().ToLowerInvariant();
        var sb = new System.Text.StringBuilder();
        foreach (var ch in raw)
        {
            // The ch < 128 test keeps only ASCII letters and digits. Any other character, such as
            // "." or an Arabic letter, is dropped without adding a separator.
            if (char.IsLetterOrDigit(ch) && ch < 128) sb.Append(ch);
            else if (ch is ' ' or '-' or '_' && sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        var key = sb.ToString().Trim('_');
        // Cut to 40 characters, the most IsValidKey allows, then trailing underscores are trimmed
        // so a cut never leaves "name_".
        if (key.Length > 40) key = key[..40].TrimEnd('_');
        // A key that is empty or starts with a digit, for example from "3 day terms" or an
        // all-Arabic label, is replaced by "field_" plus eight random hex characters. Two such
        // creates therefore get different keys and never hit the duplicate check.
        if (key.Length == 0 || !char.IsLetter(key[0])) key = "field_" + Guid.NewGuid().ToString("N")[..8];
        return key;
    }

    /// <summary>
    /// Accepts 1 to 40 characters: a lower-case ASCII letter first, then lower-case letters, digits
    /// or underscores.
    /// </summary>
    internal static bool IsValidKey(string key) =>
        Regex.IsMatch(key, "^[a-z][a-z0-9_]{0,39}$");

    /// <summary>
    /// Null lists and null or blank entries are dropped, duplicates are removed ignoring case (the
    /// first spelling wins) and at most 100 are kept. For example, ["Red", " red ", "", "Blue"]
    /// becomes ["Red", "Blue"].
    /// </summary>
    private static List<string> CleanOptions(IReadOnlyList<string>? options) =>
        (options ?? Array.Empty<string>()).Select(o => (o ?? "").Trim()).Where(o => o.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToList();

    /// <summary>
    /// Norm upper-cases scopes and scope keys; Blank only trims, so labels and help text keep their
    /// case, and whitespace-only becomes null.
    /// </summary>
    private static string? Norm(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim().ToUpperInvariant();
    private static string? Blank(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    private static CustomFieldDto ToDto(Row r)
    {
        List<string> options;
        // Stored JSON that is malformed or the literal null gives an empty choice list rather than
        // failing the whole response.
        try { options = JsonSerializer.Deserialize<List<string>>(r.OptionsJson) ?? new List<string>(); }
        catch (JsonException) { options = new List<string>(); }

        return new CustomFieldDto(r.Id, r.Scope, r.ScopeKey, r.FieldKey, r.Label, r.LabelAr,
            r.DataType, options, r.HelpText, r.IsRequired, r.ShowOnForm, r.SortOrder, r.IsActive);
    }
}
