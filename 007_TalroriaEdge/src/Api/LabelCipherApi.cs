using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Cost-code configuration + encode/decode. Reveal, change keyword, encode and decode
/// all require the can-see-cost permission — the cost *value* is the secret, not
/// the keyword alone.
/// </summary>
internal static class LabelCipherApi
{
    /// <summary>
    /// Changing this changes which printed labels can still be decoded.
    /// </summary>
    private const int RotationReadMonths = 12; // superseded keys still decode only this long

    internal sealed class CipherRow
    {
        public Guid Id { get; set; }
        public string Method { get; set; } = "LETTER_SUB";
        public string KeyMaterial { get; set; } = "";
        public string SourceRate { get; set; } = "MAVG";
        public int Decimals { get; set; } = 2;
        public string? Wrapper { get; set; }
        public string? ExtraPayload { get; set; }
        public DateTime? EffectiveFrom { get; set; }
    }

    /// <summary>GET /api/label-cipher — current config (text only) + the plaintext
    /// keyword if the viewer can see cost, audited.</summary>
    public static async Task<IResult> GetAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, IAuditWriter audit,
        Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.NetcomsBilling);
        if (gate is not null) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var user = await users.GetAsync(ct);
        var canSeeCost = user?.EffectiveCanSeeCost ?? false;

        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await CurrentAsync(conn, companyId, ct);

        // The view is audited before the config is returned, including when nothing is configured
        // and when the viewer may not see the keyword.
        await audit.WriteAsync("label.cipher.view", "label_cost_cipher", row?.Id,
            new { configured = row != null, canSeeCost }, ct);

        if (row == null)
            return Results.Ok(new LabelCipherDto(false, "LETTER_SUB", "MAVG", 2, null, null, null, canSeeCost, null));

        // The keyword is opened even for viewers without can-see-cost, so a legacy row is still
        // upgraded on their read; it is only withheld from the response.
        var keyword = await OpenKeyAsync(conn, protection, companyId, row, ct);
        return Results.Ok(new LabelCipherDto(
            true, row.Method, row.SourceRate, row.Decimals, row.Wrapper, row.ExtraPayload,
            row.EffectiveFrom?.ToString("yyyy-MM-dd"),
            canSeeCost, canSeeCost ? keyword : null));
    }

    /// <summary>PUT /api/label-cipher — replace the active config. Requires
    /// can-see-cost (a keyword can't be set without it) and validates the keyword.</summary>
    public static async Task<IResult> SaveAsync(
        LabelCipherSaveRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, IAuditWriter audit,
        Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.NetcomsBilling);
        if (gate is not null) return gate;

        var user = await users.GetAsync(ct);
        if (user?.EffectiveCanSeeCost != true)
            return Forbidden("cost-code configuration requires the can-see-cost permission.");

        var method = (req.Method ?? "LETTER_SUB").Trim().ToUpperInvariant();
        if (method != "LETTER_SUB")
            return ApiErrors.Validation("only LETTER_SUB is supported at present.");
        var kwErr = CostCipher.ValidateKeyword(req.Keyword);
        if (kwErr != null) return ApiErrors.Validation(kwErr);

        var sourceRate = (req.SourceRate ?? "MAVG").Trim().ToUpperInvariant();
        if (sourceRate is not ("MAVG" or "LAST_PURCHASE" or "STANDARD" or "LANDED"))
            return ApiErrors.Validation("sourceRate must be MAVG, LAST_PURCHASE, STANDARD or LANDED.");

        // Out-of-range values are clamped rather than rejected: -1 becomes 0 and 7 becomes 4.
        var decimals = Math.Clamp(req.Decimals, 0, 4);
        // The keyword is stored trimmed and upper-cased, so keywords differing only by case or
        // surrounding spaces are the same key.
        var keyword = req.Keyword.Trim().ToUpperInvariant();
        var companyId = await scope.CompanyIdAsync(ct);
        // Protection is scoped by companyId, so material from one company does not open under
        // another.
        var protectedKeyword = ProtectedSecret.Protect(protection, companyId, keyword);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Opening a corrupted or unreadable legacy secret must fail before we retire the active key.
        var current = await CurrentAsync(conn, companyId, ct);
        // The result is discarded: the call only proves the current key material can be opened
        // (and upgrades a legacy value in place) before it is retired.
        if (current != null) await OpenKeyAsync(conn, protection, companyId, current, ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        // Runs before the INSERT so the company never has two rows with superseded_at NULL at
        // once; CurrentAsync reads with QuerySingleOrDefault and would throw if two were active.
        // Both statements share one transaction, so a failed insert leaves the old key active.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE label_cost_cipher SET superseded_at = now(), updated_by = @UserId " +
            "WHERE company_id = @CompanyId AND superseded_at IS NULL AND NOT is_deleted",
            new { CompanyId = companyId, UserId = userId }, tx, cancellationToken: ct));

        var id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            "INSERT INTO label_cost_cipher\r\n" +
            "  (company_id, method, key_material, source_rate, decimals, wrapper, extra_payload, created_by, updated_by)\r\n" +
            "VALUES (@CompanyId, @Method, @Key, @SourceRate, @Decimals, @Wrapper, @Extra, @UserId, @UserId)\r\n" +
            "RETURNING id",
            new
            {
                CompanyId = companyId, Method = method, Key = protectedKeyword, SourceRate = sourceRate,
                Decimals = (short)decimals,
                Wrapper = string.IsNullOrWhiteSpace(req.Wrapper) ? null : req.Wrapper!.Trim(),
                Extra = string.IsNullOrWhiteSpace(req.ExtraPayload) ? null : req.ExtraPayload!.Trim(),
                UserId = userId,
            }, tx, cancellationToken: ct));

        await tx.CommitAsync(ct);

        await audit.WriteAsync("label.cipher.change", "label_cost_cipher", id,
            new { method, sourceRate, decimals }, ct);

        // EffectiveFrom is returned as null here because the row's default value is not read back
        // after the insert.
        return Results.Ok(new LabelCipherDto(true, method, sourceRate, decimals,
            string.IsNullOrWhiteSpace(req.Wrapper) ? null : req.Wrapper!.Trim(),
            string.IsNullOrWhiteSpace(req.ExtraPayload) ? null : req.ExtraPayload!.Trim(),
            null, true, keyword));
    }

    /// <summary>POST /api/label/decode — decode a printed code back to cost; tries each
    /// key still inside its rotation window against the code, never logs the cost value.</summary>
    public static async Task<IResult> DecodeAsync(
        LabelDecodeRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, IAuditWriter audit,
        Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.NetcomsBilling);
        if (gate is not null) return gate;

        var user = await users.GetAsync(ct);
        if (user?.EffectiveCanSeeCost != true)
            return Forbidden("decoding the cost code requires the can-see-cost permission.");
        if (string.IsNullOrWhiteSpace(req.Code))
            return ApiErrors.Validation("code is required.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Try the active key first (fast path for in-shop scans), then any key still
        // inside its rotation window — a label printed before a rotation must keep
        // decoding until superseded keys age out (drift 4.67).
        var keys = (await conn.QueryAsync<CipherRow>(new CommandDefinition(
            $"SELECT id AS Id, method AS Method, key_material AS KeyMaterial, source_rate AS SourceRate,\r\n" +
            $"       decimals AS Decimals, wrapper AS Wrapper, extra_payload AS ExtraPayload,\r\n" +
            $"       effective_from AS EffectiveFrom\r\n" +
            $"FROM label_cost_cipher\r\n" +
            $"WHERE company_id = @CompanyId AND NOT is_deleted\r\n" +
            $"  AND (superseded_at IS NULL OR superseded_at >= now() - interval '{RotationReadMonths} months')\r\n" +
            $"ORDER BY superseded_at DESC NULLS FIRST",
            new { CompanyId = companyId }, cancellationToken: ct))).AsList();

        decimal? cost = null;
        // The first key whose decode yields a value wins. A code that happens to decode under more
        // than one key returns the cost from the newest one.
        foreach (var key in keys)
        {
            var keyword = await OpenKeyAsync(conn, protection, companyId, key, ct);
            cost = CostCipher.Decode(req.Code, keyword, key.Wrapper, key.Method);
            if (cost.HasValue) break;
        }

        // Only whether a match occurred is recorded, never the cost. The audit target is the first
        // row tried, which is the active key when one exists, not necessarily the key that
        // matched.
        await audit.WriteAsync("label.cost.decode", "label_cost_cipher", keys.Count > 0 ? keys[0].Id : null,
            new { matched = cost.HasValue }, ct);

        return Results.Ok(new LabelDecodeResult(cost, cost.HasValue));
    }

    /// <summary>GET /api/label/test-encode — encode a probe cost for the Test button
    /// (the live preview otherwise runs client-side and would round-trip each keystroke).</summary>
    public static Task<IResult> TestEncodeAsync(decimal? cost, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users,
        Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection, CancellationToken ct)
        => EncodeCoreAsync(ent, db, scope, users, cost ?? 0m, protection, ct);

    /// <summary>POST /api/label/encode-items — batch-encode a list of ITEM CODES at the
    /// ACTIVE key + configured source rate. The official Encode Service (drift 4.68) takes
    /// per-item costs SERVER-SIDE rather than trusting client-supplied values; this server-
    /// side resolution against the inventory's latest stock_ledger.mavg_after / rate
    /// reuses LabelCipherApi.CipherRow + OpenKeyAsync. Gated on can-see-cost — the same
    /// permission that already gates /encode and /decode (encode/decode/reveal are the
    /// same trust boundary).</summary>
    public static async Task<IResult> EncodeItemsAsync(LabelEncodeItemsRequest req,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IUserContextAccessor users,
        Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection,
        IAuditWriter audit, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.NetcomsBilling);
        if (gate is not null) return gate;

        var user = await users.GetAsync(ct);
        if (user?.EffectiveCanSeeCost != true)
            return Forbidden("encoding label cost codes requires the can-see-cost permission.");

        // Codes are normalised to upper case to match upper(i.code) in the query. Blanks are
        // dropped and duplicates collapsed before the cap of 500, so 600 entries with 200 repeats
        // still fit.
        var itemCodes = (req.ItemCodes ?? new List<string>())
            .Select(static c => (c ?? "").Trim().ToUpperInvariant())
            .Where(static c => c.Length > 0).Distinct().Take(500).ToArray();
        // An empty list returns an empty result without opening a connection or writing an audit
        // row.
        if (itemCodes.Length == 0)
            return Results.Ok(new LabelEncodeItemsResult(new List<LabelEncodedItemDto>()));

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var cipher = await CurrentAsync(conn, companyId, ct);
        if (cipher == null) return ApiErrors.Validation("no cost cipher is configured yet.");
        var keyword = await OpenKeyAsync(conn, protection, companyId, cipher, ct);

        // Latest stock_ledger row per item gives MAVG (after the most recent transaction)
        // and the most recent rate. DISTINCT ON is PostgreSQL-native.
        var rows = (await conn.QueryAsync<ItemCostRow>(new CommandDefinition(
            "WITH latest AS (\r\n" +
            "  SELECT DISTINCT ON (s.item_id)\r\n" +
            "         s.item_id, s.mavg_after, s.rate AS last_rate\r\n" +
            "  FROM stock_ledger s\r\n" +
            "  WHERE s.company_id = @CompanyId AND NOT s.is_deleted\r\n" +
            "  ORDER BY s.item_id, s.posted_at DESC, s.id DESC\r\n" +
            "),\r\n" +
            "last_in AS (\r\n" +
            "  SELECT DISTINCT ON (s.item_id)\r\n" +
            "         s.item_id, s.rate\r\n" +
            "  FROM stock_ledger s\r\n" +
            "  WHERE s.company_id = @CompanyId AND NOT s.is_deleted AND s.qty_in > 0\r\n" +
            "  ORDER BY s.item_id, s.posted_at DESC, s.id DESC\r\n" +
            ")\r\n" +
            "SELECT i.code AS ItemCode,\r\n" +
            "       CASE @SourceRate\r\n" +
            "         WHEN 'STANDARD' THEN COALESCE(i.standard_cost, 0)\r\n" +
            "         WHEN 'LAST_PURCHASE' THEN COALESCE(li.rate, l.last_rate, i.standard_cost, 0)\r\n" +
            "         ELSE COALESCE(l.mavg_after, i.standard_cost, 0)\r\n" +
            "       END AS Cost\r\n" +
            "FROM item i\r\n" +
            "LEFT JOIN latest l ON l.item_id = i.id\r\n" +
            "LEFT JOIN last_in li ON li.item_id = i.id\r\n" +
            "WHERE i.company_id = @CompanyId AND NOT i.is_deleted AND upper(i.code) = ANY(@ItemCodes)",
            new { CompanyId = companyId, ItemCodes = itemCodes, SourceRate = cipher.SourceRate },
            cancellationToken: ct))).AsList();

        // Items whose code matches no row are simply absent from the result, so the output can be
        // shorter than the request. Encode is not wrapped in a try here, unlike EncodeCoreAsync,
        // so an encode failure escapes this handler.
        var encoded = rows.Select(r => new LabelEncodedItemDto(
            r.ItemCode, CostCipher.Encode(r.Cost, keyword, cipher.Decimals, cipher.Wrapper, cipher.Method))).ToList();

        // Audit the batch only by SIZE + source rate (NEVER the keyword or the cost values) —
        // the official Encode exposes a printable artefact, not the key, so the audit row
        // records WHO encoded shelf-labels at what rate, not the code values themselves.
        await audit.WriteAsync("label.cost.encode", "label_cost_cipher", cipher.Id,
            new { count = encoded.Count, sourceRate = cipher.SourceRate }, ct);

        return Results.Ok(new LabelEncodeItemsResult(encoded));
    }

    /// <summary>DTO for the per-item latest-cost projection EncodeItemsAsync resolves —
    /// only the item code (returned by the join so the caller can map results back to a
    /// barcode regardless of inmemory order) and its resolved cost.</summary>
    private sealed record ItemCostRow(string ItemCode, decimal Cost);

    private static async Task<IResult> EncodeCoreAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IUserContextAccessor users, decimal cost,
        Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.NetcomsBilling);
        if (gate is not null) return gate;

        var user = await users.GetAsync(ct);
        if (user?.EffectiveCanSeeCost != true)
            return Forbidden("encoding the cost code requires the can-see-cost permission.");

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var row = await CurrentAsync(conn, companyId, ct);
        if (row == null) return ApiErrors.Validation("no cost cipher is configured yet.");
        var keyword = await OpenKeyAsync(conn, protection, companyId, row, ct);
        try
        {
            return Results.Ok(new LabelEncodeResult(CostCipher.Encode(cost, keyword, row.Decimals, row.Wrapper, row.Method)));
        }
        catch (Exception ex)
        {
            // Encoding errors are returned as validation failures carrying the exception message.
            return ApiErrors.Validation(ex.Message);
        }
    }

    private static async Task<CipherRow?> CurrentAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
        => await conn.QuerySingleOrDefaultAsync<CipherRow>(new CommandDefinition(
            "SELECT id AS Id, method AS Method, key_material AS KeyMaterial, source_rate AS SourceRate,\r\n" +
            "       decimals AS Decimals, wrapper AS Wrapper, extra_payload AS ExtraPayload,\r\n" +
            "       effective_from AS EffectiveFrom\r\n" +
            "FROM label_cost_cipher\r\n" +
            "WHERE company_id = @CompanyId AND superseded_at IS NULL AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct));

    internal static async Task<string> OpenKeyAsync(NpgsqlConnection conn, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection,
        Guid companyId, CipherRow row, CancellationToken ct)
    {
        // A legacy row holds the keyword unprotected. It is re-protected here and written back on
        // first read, so later reads take the protected path.
        var keyword = ProtectedSecret.UnprotectOrLegacy(protection, companyId, row.KeyMaterial);
        if (!ProtectedSecret.IsProtected(row.KeyMaterial))
        {
            var protectedKey = ProtectedSecret.Protect(protection, companyId, keyword);
            // The key_material = @LegacyKey guard makes the upgrade a no-op if another request
            // already rewrote the row, so concurrent readers never overwrite each other's
            // protected value. This write is outside any transaction the caller holds.
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE label_cost_cipher\r\n" +
                "SET key_material = @ProtectedKey, updated_at = now()\r\n" +
                "WHERE id = @Id AND company_id = @CompanyId AND key_material = @LegacyKey",
                new { ProtectedKey = protectedKey, row.Id, CompanyId = companyId, LegacyKey = row.KeyMaterial },
                cancellationToken: ct));
            // Updates the in-memory row so later use in the same request sees the protected value,
            // not the legacy text.
            row.KeyMaterial = protectedKey;
        }
        return keyword;
    }

    private static IResult Forbidden(string message)
        => Results.Json(new { error = "FORBIDDEN", message }, statusCode: StatusCodes.Status403Forbidden);
}
