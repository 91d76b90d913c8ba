/*
 * Validates a company's garage insurance settings and merges them into the stored
 * "garage.insurance" app setting. The request passes the entitlement gate, then the VAT mode
 * check, then an optional check of the excess item, and is finally upserted into app_setting. The
 * response is the settings DTO read back after the write.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using static Talroria.Edge.Api.Garage.GarageAccess;

namespace Talroria.Edge.Api.Garage;

public static partial class GarageInsuranceApi
{
    /// POST saves garage.insurance app_setting (merged). Excess Item must be an active
    /// service item with a VAT code; a newly chosen item must not already be on any
    /// submitted, amended or cancelled document.
    public static async Task<IResult> SaveSettingsAsync(IEntitlements ent, GarageInsuranceSettingsDto req,
        RequestScope scope, NpgsqlDataSource db, CancellationToken ct)
    {
        // A non-null result from Gate means the caller lacks access, and it is returned unchanged
        // before any database work.
        var denied = Gate(ent);
        if (denied is not null) return denied;
        if (req is null) return GarageErrors.Validation("EXCESS_VAT_MODE_INVALID", "Send the insurance settings.");

        // The mode is upper-cased before IsMode, so "inclusive" is accepted and stored as
        // "INCLUSIVE".
        var mode = Clean(req.DefaultExcessVatMode)?.ToUpperInvariant();
        if (mode is null || !InsuranceExcessMath.IsMode(mode))
            return GarageErrors.Validation("EXCESS_VAT_MODE_INVALID", "Excess VAT must be Excess + VAT (EXCLUSIVE) or Excess incl. VAT (INCLUSIVE).");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);

        Guid? excessItemId = null;
        var code = Clean(req.ExcessItemCode);
        if (code is not null)
        {
            // The code is matched case-insensitively within the company, ignoring deleted items.
            // The result is a nullable tuple, so "no row" is distinguishable from a row with null
            // columns.
            var item = await conn.QuerySingleOrDefaultAsync<(Guid id, string itemType, bool isActive, Guid? vatCodeId)?>(
                new CommandDefinition(
                    """
                    SELECT id, item_type, is_active, vat_code_id FROM item
                    WHERE company_id = @CompanyId AND upper(code) = upper(@Code) AND NOT is_deleted
                    """,
                    new { CompanyId = companyId, Code = code }, cancellationToken: ct));
            if (item is null || item.Value.itemType != "SERVICE" || !item.Value.isActive || item.Value.vatCodeId is null)
                return GarageErrors.Validation("EXCESS_ITEM_INVALID", "The excess item must be an active service item with a VAT code (Inventory ▸ Items).");
            excessItemId = item.Value.id;
            var cur = await GarageInsuranceClaims.LoadSettingAsync(conn, null, companyId, ct);
            // The usage check runs only when the item differs from the stored one. Re-saving the
            // current excess item therefore succeeds even after it appears on submitted documents.
            if (cur.ExcessItemId != excessItemId)
            {
                var used = await conn.ExecuteScalarAsync<bool>(
                    new CommandDefinition(
                        """
                        SELECT EXISTS (SELECT 1 FROM doc_line l JOIN doc d ON d.id = l.doc_id
                               WHERE l.item_id = @ItemId AND d.company_id = @CompanyId AND NOT l.is_deleted AND NOT d.is_deleted
                                 AND d.status IN ('SUBMITTED', 'AMENDED', 'CANCELLED'))
                        """,
                        new { ItemId = excessItemId, CompanyId = companyId }, cancellationToken: ct));
                if (used)
                    return GarageErrors.Validation("EXCESS_ITEM_INVALID", "That item is already on invoices or other documents. Choose an item used only for the insurance excess.");
            }
        }

        var patch = new Dictionary<string, object?>
        {
            ["defaultExcessVatMode"] = mode,
            ["insurerShareExemptFromRelease"] = req.InsurerShareExemptFromRelease,
            ["excessItemId"] = excessItemId?.ToString()
        };
        // Null entries are dropped. With no code, excessItemId stays null and is omitted, so the
        // stored excess item is kept rather than cleared.
        var patchJson = JsonSerializer.Serialize(
            patch.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!));
        // The jsonb || operator merges top-level keys, and the incoming values win. Keys absent
        // from the patch survive, and a soft-deleted row is revived.
        await conn.ExecuteAsync(
            new CommandDefinition(
                """
                INSERT INTO app_setting (company_id, key, value, updated_by)
                VALUES (@CompanyId, @Key, @Patch::jsonb, @UserId)
                ON CONFLICT (company_id, key) DO UPDATE
                SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
                """,
                new { CompanyId = companyId, Key = "garage.insurance", Patch = patchJson, UserId = userId }, cancellationToken: ct));
        // Re-reading through SettingsDtoAsync returns the merged result, not just the fields sent
        // in this request.
        return Results.Ok(await SettingsDtoAsync(conn, companyId, ct));
    }
}

