/*
 * Renames a master record's code and carries the change through every stored copy inside one
 * transaction. RenameAsync validates the request, locks the record and the new code, and updates
 * the master row. It then rewrites the plain columns listed in the type's ColumnRefs and the JSON
 * documents found through JsonTargets, where Rewrite walks each parsed document. The rename and
 * its audit row commit together, and any early return before the commit leaves the transaction
 * uncommitted, so disposing it rolls back the work done so far.
 */
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class MasterCodesApi
{
    /// <summary>
    /// POST master-codes/records/{type}/{id}/rename: gives one master record a new code and carries the
    /// change to every place that holds the old one (the registry's columns outside the master table, and
    /// the JSON fields of JsonTargets named by the type's JsonKeys), all in one transaction, with the
    /// change written to the record's code history (the audit row HistoryAsync reads).
    /// </summary>
    internal static async Task<IResult> RenameAsync(string type, Guid id, RenameMasterCodeRequest? req,
        NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users, SecuritySchema schema, CancellationToken ct)
    {
        if (MasterCodeRegistry.Find(type) is not { } d)
            return ApiErrors.NotFound($"'{type}' is not a master type that has a code.");
        if (await DenyAsync(users, schema, d, ct) is { } denied) return denied;
        // This check runs before normalising, so a blank or whitespace-only code is refused before
        // any connection is opened.
        if (req is null || string.IsNullOrWhiteSpace(req.NewCode)) return ApiErrors.Validation("The new code is required.");
        var newCode = MasterCodes.Normalize(req.NewCode, d);
        if (MasterCodes.ShapeError(newCode, d.Label) is { } shape) return ApiErrors.Validation(shape);

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        var row = await LoadRecordAsync(conn, tx, companyId, d, id, true, ct);
        if (row == null) return ApiErrors.NotFound($"The {d.Label.ToLowerInvariant()} was not found.");
        if (LockReason(d, row.Code, row.IsSystem, row.IsGroup) is { } locked) return ApiErrors.Conflict("CODE_LOCKED", locked);
        var oldCode = row.Code;
        // The comparison is ordinal, so a change only in letter case counts as a rename if
        // Normalize keeps the case.
        if (string.Equals(oldCode, newCode, StringComparison.Ordinal))
            return ApiErrors.Validation($"The code is already {newCode}.");

        // The same per-code lock and owner check a create takes, so two renames to one code cannot both pass.
        await MasterCodes.LockCodeAsync(conn, tx, companyId, d, newCode, ct);
        if (await MasterCodes.FindOwnerAsync(conn, tx, companyId, d, newCode, id, id, ct) is { } owner)
            return MasterCodes.DuplicateResult(d, newCode, owner);

        // For company-scoped types the company filter means an id belonging to another company
        // updates nothing.
        await conn.ExecuteAsync(new CommandDefinition(
            $"UPDATE {d.Table} SET code = @New, updated_by = @UserId WHERE id = @Id" + (d.CompanyScoped ? " AND company_id = @CompanyId" : ""),
            new { New = newCode, UserId = userId, Id = id, CompanyId = companyId }, tx, cancellationToken: ct));

        var updated = new List<MasterCodeCascadeDto>();
        // Columns outside the master table that hold this type's code (a table this database lacks is skipped).
        foreach (var r in d.ColumnRefs)
        {
            if (!await ColumnExistsAsync(conn, tx, r.Table, r.Column, ct)) continue;
            // A target table is limited to the current company only when it has a company_id
            // column; otherwise every row holding the old code is changed.
            var scoped = await ColumnExistsAsync(conn, tx, r.Table, "company_id", ct);
            var n = await conn.ExecuteAsync(new CommandDefinition(
                $"UPDATE {r.Table} SET {r.Column} = @New WHERE {r.Column} = @Old" + (scoped ? " AND company_id = @CompanyId" : ""),
                new { New = newCode, Old = oldCode, CompanyId = companyId }, tx, cancellationToken: ct));
            if (n > 0) Add(updated, r.What, n);
        }

        // JSON fields named by the type's keys (compared without case, '_' or '-'), and the parent keys
        // whose value is a code or a list of codes.
        var keys = new HashSet<string>(d.JsonKeys.Select(KeyForm), StringComparer.Ordinal);
        var parentKeys = new HashSet<string>((d.JsonParentKeys ?? []).Select(KeyForm), StringComparer.Ordinal);
        if (keys.Count + parentKeys.Count > 0)
        {
            foreach (var t in JsonTargets)
            {
                if (!await ColumnExistsAsync(conn, tx, t.Table, t.Column, ct)) continue;
                // The text search is a cheap prefilter that looks for the old code wrapped in
                // quotes, compared in lower case, so code A1 does not pick up A10. A key name or
                // an unrelated field equal to the code can still bring a row in, and Rewrite then
                // leaves it untouched. FOR UPDATE locks the candidate rows until commit.
                var candidates = await conn.QueryAsync<(Guid Id, string Json)>(new CommandDefinition(
                    $"SELECT id, {t.Column}::text FROM {t.Table} WHERE {t.ScopeSql} AND {t.Column} IS NOT NULL " +
                    $"AND strpos(lower({t.Column}::text), lower(@Needle)) > 0 FOR UPDATE",
                    new { CompanyId = companyId, Needle = "\"" + oldCode + "\"" }, tx, cancellationToken: ct));
                // This counts rewritten rows, not replaced values.
                long changed = 0;
                foreach (var (rowId, json) in candidates)
                {
                    var node = JsonNode.Parse(json);
                    // Parse gives null for a literal null document. Such rows, and rows with
                    // nothing to rewrite, are skipped without an update.
                    if (node is null || !Rewrite(node, keys, parentKeys, oldCode, newCode)) continue;
                    await conn.ExecuteAsync(new CommandDefinition(
                        $"UPDATE {t.Table} SET {t.Column} = @Json::jsonb WHERE id = @Id",
                        new { Json = node.ToJsonString(), Id = rowId }, tx, cancellationToken: ct));
                    changed++;
                }
                if (changed > 0) Add(updated, t.What, changed);
            }
        }

        // The audit row is written in the same transaction, so the history row exists exactly when
        // the rename commits. A blank reason is stored as null.
        await WriteAuditAsync(conn, tx, companyId, userId, RenamedEvent, d.Key.ToLowerInvariant(), id, new
        {
            typeKey = d.Key,
            oldCode,
            newCode,
            reason = string.IsNullOrWhiteSpace(req.Reason) ? null : req.Reason.Trim(),
            updated,
        }, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(new RenameMasterCodeResultDto(d.Key, id, oldCode, newCode, row.Name ?? "", updated));
    }

    /// <summary>Replaces the old code under the matching keys anywhere in the JSON; true when anything changed.</summary>
    private static bool Rewrite(JsonNode node, HashSet<string> keys, HashSet<string> parentKeys, string oldCode, string newCode)
    {
        var changed = false;
        switch (node)
        {
            case JsonObject o:
                // The properties are copied first because assigning o[name] while enumerating the
                // object itself would change the collection under the loop.
                foreach (var (name, value) in o.ToList())
                {
                    var k = KeyForm(name);
                    // A matching key whose value is not the code falls through to the later
                    // branches and finally to recursion.
                    if (keys.Contains(k) && IsCode(value, oldCode))
                    {
                        o[name] = newCode;
                        changed = true;
                    }
                    else if (parentKeys.Contains(k) && value is JsonArray list && list.Any(x => IsCode(x, oldCode)))
                    {
                        // Only the elements equal to the old code are replaced; other codes in the
                        // list are kept.
                        for (var i = 0; i < list.Count; i++)
                            if (IsCode(list[i], oldCode)) list[i] = newCode;
                        changed = true;
                    }
                    else if (parentKeys.Contains(k) && IsCode(value, oldCode))
                    {
                        o[name] = newCode;
                        changed = true;
                    }
                    else if (value is not null && Rewrite(value, keys, parentKeys, oldCode, newCode)) changed = true;
                }
                break;
            // Arrays have no keys of their own, so each element is searched recursively.
            case JsonArray a:
                foreach (var item in a)
                    if (item is not null && Rewrite(item, keys, parentKeys, oldCode, newCode)) changed = true;
                break;
        }
        return changed;
    }

    /// <summary>
    /// Only string values match, compared without case to agree with the lower-case SQL prefilter.
    /// Numbers, booleans and containers never count as the code.
    /// </summary>
    private static bool IsCode(JsonNode? value, string code) =>
        value is JsonValue v && v.TryGetValue<string>(out var s) && string.Equals(s, code, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, Item_Code and item-code both become itemcode.
    /// </summary>
    private static string KeyForm(string key) => key.Replace("_", "").Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Looks only in the connection's current schema, and runs inside the rename transaction.
    /// </summary>
    private static Task<bool> ColumnExistsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, string table, string column,
        CancellationToken ct) =>
        conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT EXISTS (SELECT 1 FROM information_schema.columns
                           WHERE table_schema = current_schema() AND table_name = @Table AND column_name = @Column)
            """, new { Table = table, Column = column }, tx, cancellationToken: ct));
}
