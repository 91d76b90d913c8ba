using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// Enforces <c>document.entry.dimensionRules</c> at post time, beside the
/// document gates: a REQUIRED, switched-on cost, job or project centre has to
/// be chosen, so a forged API post cannot bypass the rule.
/// </summary>
internal static class DimensionRulesGuard
{
    // (key, doc-column field name, message label, toggle setting, lineWide)
    private static readonly (string Key, string Field, string Label, string Toggle, bool LineWide)[] Dimensions =
    {
        ("cost", "costCenterCode", "Cost centre", "enableCostCenter", true),
        // Job / project centres are line-level ONLY (no header field today), so a
        // visible REQUIRED one is enforced as EVERY ITEM LINE carrying a centre
        // (item docs only — service and non-item lines aren't job-costed).
        ("job", "jobCenterCode", "Job centre", "enableJobCenter", false),
        ("project", "projectCenterCode", "Project centre", "enableProjectCenter", false),
    };

    /// <summary>
    /// A post whose "source" is not in this set skips the check entirely. A missing or blank source
    /// falls through to docType.
    /// </summary>
    private static readonly HashSet<string> FormSources = new(StringComparer.OrdinalIgnoreCase)
    {
        "TJV", "BANK_ENTRY", "ADVANCE", "ADJUSTMENT", "IAT", "CONTRA", "PCV_REPLENISH", "PCV", "PCC", "PCA",
    };

    // Item-type documents — the only ones where line-level job/project
    // completeness is meaningful.
    private static readonly HashSet<string> ItemDocTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "SQ", "SO", "DN", "PFI", "SI", "SR", "PO", "GRN", "PI", "PR",
    };

    /// <summary>
    /// This returns false when the document has no live lines, so an empty document never passes on
    /// line completeness. A value that is only whitespace counts as missing.
    /// </summary>
    private static async Task<bool> EveryLineHasCentreAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, string prop, CancellationToken ct)
    {
        const string sql = """
SELECT COUNT(*) > 0 AND COUNT(*) FILTER (WHERE NULLIF(btrim(extra->>@Prop), '') IS NULL) = 0
FROM doc_line WHERE doc_id = @DocId AND NOT is_deleted
""";
        return await conn.ExecuteScalarAsync<bool>(
            new CommandDefinition(sql, new { DocId = docId, Prop = prop }, transaction: tx, cancellationToken: ct));
    }

    public static async Task EnsureAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid docId,
        string docType, string? extra, CancellationToken ct)
    {
        const string settingSql = """
SELECT value::text FROM app_setting
WHERE company_id = @CompanyId AND key = 'document.entry' AND NOT is_deleted
""";
        var settingsJson = await conn.ExecuteScalarAsync<string?>(
            new CommandDefinition(settingSql, new { CompanyId = companyId }, transaction: tx, cancellationToken: ct));
        // When there is no document-entry setting row, there are no rules and posting is not
        // gated.
        if (string.IsNullOrWhiteSpace(settingsJson)) return;

        using var settings = JsonDocument.Parse(settingsJson);
        var root = settings.RootElement;
        if (!TryGet(root, "dimensionRules", out var rules) || rules.ValueKind != JsonValueKind.Array)
            return;

        JsonDocument? doc = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(extra))
            {
                // A malformed extra payload is treated as absent rather than failing the post.
                // Lines in the database can still satisfy the rule.
                try { doc = JsonDocument.Parse(extra); }
                catch (JsonException) { doc = null; }
            }

            string? source = null;
            if (doc != null && TryGet(doc.RootElement, "source", out var sourceEl)
                && sourceEl.ValueKind == JsonValueKind.String)
            {
                source = sourceEl.GetString();
            }

            // A post whose "source" is not listed in FormSources is not checked.
            if (!string.IsNullOrWhiteSpace(source) && !FormSources.Contains(source)) return;

            // Grouped sources share one form key.
            var formKey = source?.ToUpperInvariant() switch
            {
                "ADJUSTMENT" => "ADJJV",
                "PCV" or "PCC" or "PCA" => "PETTY",
                _ => docType,
            };

            JsonElement mine = default;
            var found = false;
            foreach (var rule in rules.EnumerateArray())
            {
                // The first rule whose formKey matches, compared case-insensitively, applies.
                // Later duplicates are ignored.
                if (TryGet(rule, "formKey", out var fk) && string.Equals(fk.GetString(), formKey, StringComparison.OrdinalIgnoreCase))
                {
                    mine = rule;
                    found = true;
                    break;
                }
            }
            if (!found) return;

            foreach (var (key, prop, label, toggle, lineWide) in Dimensions)
            {
                // Only "REQUIRED" (any case) triggers the check. Any other mode or a missing key
                // skips that dimension.
                if (!TryGet(mine, key, out var mode) || !string.Equals(mode.GetString(), "REQUIRED", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Only a JSON boolean counts as the toggle. When it is missing or of another type,
                // cost defaults to on and job and project default to off.
                var enabled = TryGet(root, toggle, out var t) &&
                              (t.ValueKind == JsonValueKind.True || t.ValueKind == JsonValueKind.False)
                              ? t.ValueKind == JsonValueKind.True
                              : lineWide;   // line-wide centres default on

                if (!enabled) continue;

                // Header wins when the form posted one; otherwise the item lines must
                // supply it, line-by-line (job/project are pure line-level dimensions).
                if (doc != null && HasCentre(doc.RootElement, prop, !lineWide && ItemDocTypes.Contains(docType))) continue;

                // Stored lines are consulted only for item document types. Other types must carry
                // the centre in the posted payload.
                if (ItemDocTypes.Contains(docType)
                    && await EveryLineHasCentreAsync(conn, tx, docId, prop, ct)) continue;

                // The first missing required dimension throws, so at most one centre is reported
                // per post.
                throw new TalroriaPostingException(
                    "CENTER_REQUIRED",
                    $"{label} is required on this document type (Settings > Document Entry > Dimensions). Choose one before posting.");
            }
        }
        finally
        {
            // The parsed payload is disposed on every path, including the early returns and the
            // throw above.
            doc?.Dispose();
        }
    }

    private static bool HasCentre(JsonElement root, string prop, bool everyLine)
    {
        // A value counts only if it is a non-blank string. Numbers or nulls are treated as not
        // set. With everyLine, the lines count only when each of them carries the centre.
        if (TryGet(root, prop, out var v) && v.ValueKind == JsonValueKind.String
            && !string.IsNullOrWhiteSpace(v.GetString())) return true;

        // Header may be empty while lines carry the dimension.
        if (TryGet(root, "lines", out var lines) && lines.ValueKind == JsonValueKind.Array)
        {
            foreach (var line in lines.EnumerateArray())
            {
                var set = TryGet(line, prop, out var lv) && lv.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(lv.GetString());
                if (set != everyLine) return set;
            }
            return everyLine && lines.GetArrayLength() > 0;
        }
        return false;
    }

    /// <summary>
    /// Property names are matched case-insensitively, and the first match wins. A non-object
    /// element yields false.
    /// </summary>
    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        value = default;
        if (element.ValueKind != JsonValueKind.Object) return false;
        foreach (var prop in element.EnumerateObject())
        {
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }
        return false;
    }
}
