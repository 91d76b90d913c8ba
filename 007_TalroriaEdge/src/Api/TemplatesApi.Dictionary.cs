/*
 * Supplies the support code behind the template endpoints: the designer's dictionary and sample
 * endpoints, the set of custom keys a lint pass may reference, kind and document-type validation,
 * the JSON error responses, and the SQL helpers that the write handlers run inside their
 * transactions. DictionaryAsync and SampleAsync fill in a default kind and document type, validate
 * them, and build a sample through BuildSampleAsync; the dictionary then adds custom fields and
 * the extras from LoadExtrasAsync. CustomKeysAsync flattens those same extras into one set of
 * prefixed key names. Each Bad* helper checks one property of a layout JSON object and returns the
 * first message it finds, or null if the property is acceptable. The name, default and clear
 * helpers all match on kind plus doc_type with IS NOT DISTINCT FROM, so a null document type
 * matches only rows whose doc_type is also null.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Talroria.Contracts;
using Talroria.Edge.Api;
using Talroria.Edge.Data;
using Talroria.Edge.Printing;
using Talroria.Edge.Security;
using Dapper;
using Npgsql;
using System.Text.Json;

namespace Talroria.Edge.Api;

/// <summary>
/// Print templates — the user's own saved layouts plus the dictionary and preview the designer
/// works against.
/// </summary>
public static partial class TemplatesApi
{
    /// <summary>
    /// The extra dictionary entries: party and item custom fields for documents, and the active
    /// text variables for every kind. A database without these tables yields empty lists.
    /// </summary>
    internal static async Task<TemplateDictionary.DictionaryExtras> LoadExtrasAsync(
        NpgsqlConnection conn, Guid companyId, string kind, string? docType, CancellationToken ct)
    {
        IReadOnlyList<CustomFieldDto> party = Array.Empty<CustomFieldDto>();
        IReadOnlyList<CustomFieldDto> item  = Array.Empty<CustomFieldDto>();
        IReadOnlyList<TextVariableDto> vars = Array.Empty<TextVariableDto>();
        // 42P01 is PostgreSQL's undefined-table state, and the catch keeps whatever was already
        // loaded. For example, if the item lookup fails that way, the party list stays filled
        // while the item and variable lists stay empty.
        try
        {
            if (kind != "LABEL")
            {
                // A purchase-family document type reads supplier fields; every other type, and a
                // null document type, reads customer fields.
                var side = (docType is null ? null : DocProfiles.For(docType)?.Family) == DocFamily.Purchase ? "SUPPLIER" : "CUSTOMER";
                party = await CustomFieldsApi.ForScopeAsync(conn, companyId, "PARTY", side, ct);
                item  = await CustomFieldsApi.ForScopeAsync(conn, companyId, "ITEM", null, ct);
            }
            // Text variables are loaded for labels as well as documents. The false argument is
            // passed through unchanged.
            vars = await TextVariablesApi.ActiveAsync(conn, companyId, false, ct);
        }
        catch (PostgresException ex) when (ex.SqlState == "42P01") { /* table not there yet */ }
        return new TemplateDictionary.DictionaryExtras(party, item, vars);
    }

    // ----------------------------------------------- custom-intermediate cross-check
    /// <summary>
    /// The custom-fields and text-variables a validation pass may reference, for this company and
    /// document kind. Any failure yields an empty set.
    /// </summary>
    private static async Task<IReadOnlySet<string>> CustomKeysAsync(
        NpgsqlDataSource db, RequestScope scope, string kind, string? docType, CancellationToken ct)
    {
        // Every exception, including cancellation or a failed company lookup, gives an empty set,
        // so the lint then runs as if the company had no custom keys.
        try
        {
            var companyId = await scope.CompanyIdAsync(ct);
            await using var conn = await db.OpenConnectionAsync(ct);
            // For labels the bare keys are item fields; for documents they are the document-scope
            // fields of this document type.
            var defs = kind == "LABEL"
                ? await CustomFieldsApi.ForScopeAsync(conn, companyId, "ITEM", null, ct)
                : await CustomFieldsApi.ForScopeAsync(conn, companyId, "DOCUMENT", docType, ct);
            // The set is ordinal, so a reference that differs only in letter case does not match.
            var keys = new HashSet<string>(defs.Select(d => d.FieldKey), StringComparer.Ordinal);
            var ex = await LoadExtrasAsync(conn, companyId, kind, docType, ct);
            // For labels LoadExtrasAsync skips party and item fields, so only the vars entries are
            // added. For documents each source keeps its own prefix exactly as written, including
            // the underscore on item keys.
            foreach (var f in ex.Party) keys.Add("partyCustom." + f.FieldKey);
            foreach (var f in ex.Item) keys.Add("itemCustom_" + f.FieldKey);
            foreach (var v in ex.Vars) keys.Add("vars." + v.Key);
            return keys;
        }
        catch (Exception) { return new HashSet<string>(StringComparer.Ordinal); }
    }

    // ------------------------------------------------------------- dictionary + sample
    public static async Task<IResult> DictionaryAsync(
        string? kind, string? docType, Guid? docId,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // A blank kind falls back to DOCUMENT rather than failing.
        var kindNorm = string.IsNullOrWhiteSpace(kind) ? "DOCUMENT" : kind.Trim().ToUpperInvariant();
        if (kindNorm != "DOCUMENT" && kindNorm != "LABEL")
            return ApiErrors.Validation("kind must be DOCUMENT or LABEL.");

        // A blank document type becomes ITEM for labels and SI for documents.
        var docTypeNorm = string.IsNullOrWhiteSpace(docType)
            ? (kindNorm == "LABEL" ? "ITEM" : "SI")
            : docType.Trim().ToUpperInvariant();
        // Labels are checked with a null document type, which always passes, so a label request
        // with any docType text gets past this check.
        var bad = ValidateTemplateDocType(kindNorm, kindNorm == "LABEL" ? null : docTypeNorm);
        if (bad is not null) return ApiErrors.Validation(bad);
        var companyId = await scope.CompanyIdAsync(ct);
        // Real data needs the designers.view permission; without a signed-in user it is allowed.
        var user = await users.GetAsync(ct);
        var mayUseRealData = user is null || user.Has("designers.view");
        await using var conn = await db.OpenConnectionAsync(ct);
        // The sample, where it came from, and the id and number of any real document it used, all
        // feed the dictionary builder below.
        var (sample, source, sampleDocId, sampleDocNo) =
            await BuildSampleAsync(conn, user!, companyId, kindNorm, docTypeNorm, docId, mayUseRealData, ct);
        // Custom fields on the item (or this document type) show up as extra dictionary entries.
        var custom = kindNorm == "LABEL"
            ? await CustomFieldsApi.ForScopeAsync(conn, companyId, "ITEM", null, ct)
            : await CustomFieldsApi.ForScopeAsync(conn, companyId, "DOCUMENT", docTypeNorm, ct);
        // Labels pass a null document type here as well; LoadExtrasAsync then returns only text
        // variables for them.
        var extras = await LoadExtrasAsync(conn, companyId, kindNorm, kindNorm == "LABEL" ? null : docTypeNorm, ct);
        var dict = TemplateDictionaryBuilder.Build(kindNorm, kindNorm == "LABEL" ? null : docTypeNorm,
                                                   sample, source, sampleDocId, sampleDocNo, custom, extras);
        // The builder returning null for a type that passed validation is reported as a validation
        // error naming that type.
        return dict is null
            ? ApiErrors.Validation($"'{docTypeNorm}' is not a printable document type.")
            : Results.Ok(dict);
    }

    /// <summary>
    /// The dictionary the preview fills from — built on demand, never stored. `docId` picks a
    /// real document to preview against.
    /// </summary>
    public static async Task<IResult> SampleAsync(
        string? kind, string? docType, Guid? docId,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, CancellationToken ct)
    {
        // Unlike DictionaryAsync this has no explicit kind check. A kind such as "SHEET" is
        // rejected only through ValidateTemplateDocType's final return.
        var kindNorm = string.IsNullOrWhiteSpace(kind) ? "DOCUMENT" : kind.Trim().ToUpperInvariant();
        // Same defaults as DictionaryAsync: a label falls back to item data.
        var docTypeNorm = string.IsNullOrWhiteSpace(docType)
            ? (kindNorm == "LABEL" ? "ITEM" : "SI")
            : docType.Trim().ToUpperInvariant();
        var bad = ValidateTemplateDocType(kindNorm, kindNorm == "LABEL" ? null : docTypeNorm);
        if (bad is not null) return ApiErrors.Validation(bad);
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await users.GetAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (sample, source, sampleDocId, sampleDocNo) =
            await BuildSampleAsync(conn, user!, companyId, kindNorm, docTypeNorm, docId,
                                   mayUseRealData: user is null || user.Has("designers.view"), ct);
        // The sample is serialised with the shared WebJson options into a JsonElement, so the
        // response carries it as plain JSON.
        return Results.Ok(new TemplateSampleDto(source, sampleDocId, sampleDocNo,
            JsonSerializer.SerializeToElement(sample, WebJson)));
    }

    // ------------------------------------------------------------------ validation
    private static Talroria.Contracts.Feature FeatureFor(string kind) =>
        kind == "LABEL" ? Talroria.Contracts.Feature.DesignLabels : Talroria.Contracts.Feature.DesignTemplates;
    internal static string? ValidateTemplateDocType(string kind, string? docType)
    {
        // A document template needs a document type that DocProfiles.For resolves; a blank one
        // gets the prompt to choose one.
        if (kind == "DOCUMENT")
            return string.IsNullOrWhiteSpace(docType)
                ? "Choose which document this template is for (for example Tax Invoice)."
                : DocProfiles.For(docType)is not null
                    ? null
                    : $"'{docType}' is not a document type that can be printed with a template.";
        // Label types are matched ordinally against LabelDocTypes, so callers must pass an already
        // upper-cased value.
        if (kind == "LABEL")
            return string.IsNullOrWhiteSpace(docType)
                ? null
                : LabelDocTypes.Contains(docType, StringComparer.Ordinal)
                    ? null
                    : $"'{docType}' is not a supported label type.";
        return "kind must be DOCUMENT or LABEL.";
    }

    /// <summary>A `visibleWhen` condition — text of at most 300 characters that the linter accepts.</summary>
    private static string? BadCondition(JsonElement obj, string where)
    {
        // A missing or JSON-null visibleWhen counts as no condition.
        if (!obj.TryGetProperty("visibleWhen", out var w) || w.ValueKind == JsonValueKind.Null) return null;
        // A number, a boolean, or a string of 301 characters or more is rejected before the
        // expression is parsed.
        if (w.ValueKind != JsonValueKind.String || (w.GetString() ?? "").Length > 300)
            return $"{where}.visibleWhen must be a condition of at most 300 characters.";
        // The expression is parsed with an empty list of names, and any diagnostic text is
        // appended to the message.
        var lintDiag = TemplateExpr.Diagnose(w.GetString(), new List<string>());
        return lintDiag is null ? null : $"{where}.visibleWhen is not a valid condition. {lintDiag}";
    }

    // ------------------------------------------------- responses

    private static IResult Reject(string kind, string? docType, JsonElement layout, IReadOnlySet<string>? customKeys = null)
    {
        // The CRUD handlers pass null for customKeys, so only this file's validate path supplies
        // the company's keys.
        var problems = TemplateValidator.Validate(kind, docType, layout, customKeys);
        var errors = problems.Where(p => p.Severity == "error").ToList();
        // Problems without an "error" severity never block a save; callers test the result for
        // null.
        if (errors.Count == 0) return null!;
        // `details` lists every problem so the editor can mark each one; `error.message` leads with
        // the first and counts the rest.
        var first = errors[0];
        // For example, three errors give " (and 2 more problems)" and two give " (and 1 more
        // problem)".
        var more = errors.Count > 1 ? $" (and {errors.Count - 1} more problem{(errors.Count == 2 ? "" : "s")})" : "";
        // The body lists every problem, warnings included, while the status and message come only
        // from the errors.
        return Results.Json(
            new TemplateProblemsError("VALIDATION", $"{first.Where}: {first.Message}{more}", problems),
            statusCode: StatusCodes.Status422UnprocessableEntity);
    }

    private static IResult Gone(Guid id) => Results.Json(
        new ApiError("TEMPLATE_GONE",
            "This template no longer exists — someone may have deleted it. Reload the list and choose another.", null, null),
        statusCode: StatusCodes.Status404NotFound);

    private static IResult NameTaken(string name) => Results.Json(
        new ApiError("VALIDATION",
            $"A template called \"{name.Trim()}\" already exists for this document. Choose a different name.", null, null),
        statusCode: StatusCodes.Status422UnprocessableEntity);

    /// <summary>
    /// The current version is reported alongside the expected one, so the editor can show both
    /// numbers.
    /// </summary>
    private static IResult Conflict(string name, int currentVersion, int expected) => Results.Json(
        new ApiError("TEMPLATE_CHANGED",
            $"Someone else saved \"{name}\" (now version {currentVersion}) while you were editing version {expected}. " +
            "Reload to see their changes, or use Save as copy to keep yours.", null, null),
        statusCode: StatusCodes.Status409Conflict);

    // ------------------------------------------ data helpers

    private static Task<bool> NameTakenAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string kind, string? docType,
        string name, Guid? excludeId, CancellationToken ct)
    {
        // Standard rows count as well as the company's own, so a new name cannot repeat a live
        // standard template of the same kind and document type. Names are compared
        // case-insensitively, deleted rows are ignored, and excludeId lets a rename skip its own
        // row.
        return conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
SELECT EXISTS (
  SELECT 1 FROM print_template t
  WHERE NOT t.is_deleted AND (t.company_id IS NULL OR t.company_id = @CompanyId)
    AND t.kind = @Kind AND t.doc_type IS NOT DISTINCT FROM @DocType
    AND lower(t.name) = lower(@Name) AND (@ExcludeId IS NULL OR t.id <> @ExcludeId))
""", new { CompanyId = companyId, Kind = kind, DocType = docType, Name = name.Trim(), ExcludeId = excludeId }, tx, cancellationToken: ct));
    }

    private static Task<bool> CompanyHasDefaultAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string kind, string? docType, CancellationToken ct)
    {
        // Only company-owned rows count, so a seeded standard default alone makes this false.
        return conn.ExecuteScalarAsync<bool>(new CommandDefinition("""
SELECT EXISTS (
  SELECT 1 FROM print_template
  WHERE company_id = @CompanyId AND kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
    AND is_default AND NOT is_deleted)
""", new { CompanyId = companyId, Kind = kind, DocType = docType }, tx, cancellationToken: ct));
    }

    private static Task<int> ClearDefaultsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string kind, string? docType, Guid userId,
        CancellationToken ct)
    {
        // Standard rows are never cleared because the filter requires this company's id. The
        // returned row count goes unused by the callers shown.
        return conn.ExecuteAsync(new CommandDefinition("""
UPDATE print_template
SET is_default = false, updated_by = @UserId
WHERE kind = @Kind AND doc_type IS NOT DISTINCT FROM @DocType
  AND is_default AND NOT is_deleted
  AND company_id = @CompanyId
""", new { CompanyId = companyId, Kind = kind, DocType = docType, UserId = userId }, tx, cancellationToken: ct));
    }

    private static async Task<Row> LoadAsync(
        NpgsqlConnection conn, Guid companyId, Guid id, CancellationToken ct)
    {
        // QuerySingleAsync throws when the row query returns nothing, so callers get an exception
        // rather than null.
        var sql = SelectRow(false) + "\n  AND t.id = @Id";
        var parameters = new { CompanyId = companyId, Id = id };
        return await conn.QuerySingleAsync<Row>(new CommandDefinition(sql, parameters, cancellationToken: ct));
    }

    private static TemplateDto ToDto(Row r)
    {
        // The root element is cloned because a JsonElement can no longer be read once its
        // JsonDocument is disposed at the end of this method.
        using var doc = JsonDocument.Parse(r.LayoutJson);
        return new TemplateDto(r.Id, r.Kind, r.DocType, r.Name, doc.RootElement.Clone(), r.IsDefault, r.Version,
                               r.IsSystem, r.OverridesStandard, r.UpdatedAt);
    }

    /// <summary>A condition a `when` property or an alert rule must hold — text, bounded, and one the linter accepts.</summary>
    private static string? BadCondition(JsonElement owner, string prop, string path)
    {
        if (!owner.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null) return null;
        // A JSON-null value counts as absent, but any other non-string, such as a number, is
        // rejected.
        if (v.ValueKind != JsonValueKind.String) return $"{path}.{prop} must be an expression (text).";
        var s = v.GetString() ?? "";
        // This overload allows up to 2000 characters, while the visibleWhen overload stops at 300.
        if (s.Length > 2000) return $"{path}.{prop} is too long.";
        // Empty or whitespace-only is permitted — it reads as "no condition". Nonblank must parse.
        if (s.Trim().Length > 0)
        {
            // Null is passed for the name list here, whereas the visibleWhen overload passes an
            // empty list.
            var lintDiag = TemplateExpr.Diagnose(s, null);
            if (lintDiag is not null) return $"{path}.{prop} is not a valid expression. {lintDiag}";
        }
        return null;
    }

    private static string? BadRules(JsonElement owner, string prop, string path)
    {
        if (!owner.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null) return null;
        // An eleventh rule, or a value that is an object rather than an array, fails with the same
        // message.
        if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() > 10)
            return $"{path}.{prop} must be a list of at most 10 rules.";
        var i = 0;
        foreach (var r in v.EnumerateArray())
        {
            // Paths are numbered from zero, for example "cell.rules[0].when", and the first bad
            // rule ends the scan.
            var rp = $"{path}.{prop}[{i++}]";
            if (r.ValueKind != JsonValueKind.Object) return $"{rp} must be an object.";
            // Unlike a lone condition, a rule's when must be present and nonblank; the call that
            // follows then enforces the length limit and parse check.
            if (!r.TryGetProperty("when", out var w) || w.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(w.GetString()))
                return $"{rp}.when needs a condition.";
            if (BadCondition(r, "when", rp) is { } badRuleWhen) return badRuleWhen;
            if (BadColor(r, "textColor", rp) is { } badText) return badText;
            if (BadColor(r, "fillColor", rp) is { } badFill) return badFill;
            // Bold is optional, but if present it must be a JSON boolean, so "true" as a string
            // fails.
            if (r.TryGetProperty("bold", out var b) && b.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{rp}.bold must be true or false.";
        }
        return null;
    }

    private static string? BadColor(JsonElement owner, string prop, string path)
    {
        if (!owner.TryGetProperty(prop, out var v)) return null;
        // A JSON-null colour fails here, because only a missing property counts as absent.
        if (v.ValueKind != JsonValueKind.String || !HexColorRe.IsMatch(v.GetString() ?? ""))
            return $"{path}.{prop} must be a hex colour (#RGB or #RRGGBB).";
        return null;
    }

    private static string? BadBorder(JsonElement owner, string path)
    {
        if (!owner.TryGetProperty("border", out var b)) return null;
        // A JSON-null border is rejected because it is not an object.
        if (b.ValueKind != JsonValueKind.Object) return $"{path}.border must be an object.";

        // Each side is optional, but any side that is present must be a JSON boolean.
        foreach (var side in new[] { "top", "right", "bottom", "left" })
            if (b.TryGetProperty(side, out var sv) && sv.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{path}.border.{side} must be a boolean.";

        if (BadColor(b, "color", path + ".border") is { } c) return c;

        // Zero is an accepted width; a negative number or a numeric string is not.
        if (b.TryGetProperty("width", out var w) && (w.ValueKind != JsonValueKind.Number || w.GetDecimal() < 0))
            return $"{path}.border.width must be a non-negative number (mm).";

        // The style must match a BorderStyles entry ordinally, so "Solid" fails.
        if (b.TryGetProperty("style", out var s) &&
            (s.ValueKind != JsonValueKind.String || !BorderStyles.Contains(s.GetString() ?? "", StringComparer.Ordinal)))
            return $"{path}.border.style must be solid, dashed or dotted.";

        return null;
    }

    private static string? BadFont(JsonElement owner, string path)
    {
        if (!owner.TryGetProperty("font", out var f) || f.ValueKind == JsonValueKind.Null) return null;
        if (f.ValueKind != JsonValueKind.Object) return $"{path}.font must be an object.";

        foreach (var flag in new[] { "italic", "underline", "strike" })
            if (f.TryGetProperty(flag, out var fv) && fv.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return $"{path}.font.{flag} must be true or false.";

        // Family must be one of the exact lower-case words, so "Sans" is rejected.
        if (f.TryGetProperty("family", out var fam) && (fam.ValueKind != JsonValueKind.String ||
            fam.GetString() is not ("sans" or "serif" or "mono")))
            return $"{path}.font.family must be sans, serif or mono.";

        return null;
    }
}
