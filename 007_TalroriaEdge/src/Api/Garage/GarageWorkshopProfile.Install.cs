using Dapper;
using Npgsql;
using System.Text.Json;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>The profile presets and the writers shared by the save and the new-install switch, apart
/// from the endpoints because first-run setup (Auth/AuthApi.cs) applies the new-install default.</summary>
internal static partial class GarageWorkshopProfile
{
    public const string SettingKey  = "garage.profile";
    public const string Compact     = "COMPACT";
    public const string Standard    = "STANDARD";
    public const string Full        = "FULL";

    /// <summary>
    /// The values a profile writes into each lever.
    /// </summary>
    internal sealed record Preset(
        bool   EstimateFirst,
        string Proof,
        string Mode,
        bool   PaymentRequired,
        bool   AutoApprove);

    /// <summary>
    /// Any string other than COMPACT or FULL, including an unknown one, gets the STANDARD values;
    /// the arguments run EstimateFirst, Proof, Mode, PaymentRequired, AutoApprove.
    /// </summary>
    internal static Preset PresetOf(string profile) => profile switch
    {
        Compact  => new(false, "JUST_RECORD",
                        "SIMPLE",      false, true),
        Full     => new(true,  "RECOMMENDED",
                        "FULL",        true,  false),
        _        => new(false, "RECOMMENDED",
                        "SIMPLE",      false, false),
    };
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so the anonymous {
    /// profile, autoApprove } written by Merge reads back into Stored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The one-time switch onto a brand-new install: COMPACT is written only while
    /// neither the profile setting nor any job card exists, so it never runs again
    /// once either does.
    /// </summary>
    internal static async Task<bool> ApplyNewInstallDefaultAsync(
        NpgsqlConnection conn, Guid companyId, Guid? userId, CancellationToken ct)
    {
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Neither check filters is_deleted, so a soft-deleted profile row or any JC document still
        // blocks the switch.
        var fresh = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            @"SELECT NOT EXISTS (SELECT 1 FROM app_setting WHERE company_id = @CompanyId AND key = @Key)
   AND NOT EXISTS (SELECT 1 FROM doc WHERE company_id = @CompanyId AND doc_type = 'JC')",
            new { CompanyId = companyId, Key = SettingKey }, transaction: tx, cancellationToken: ct));

        if (!fresh)
        {
            // Nothing has been written yet; rolling back only ends the transaction.
            await tx.RollbackAsync(ct);
            return false;
        }

        await WritePresetAsync(conn, tx, companyId, userId, Compact, ct);
        await Merge(conn, tx, companyId, userId, SettingKey,
            new { profile = Compact, autoApprove = PresetOf(Compact).AutoApprove }, ct);
        await tx.CommitAsync(ct);
        return true;
    }

    /// <summary>
    /// The four levers and nothing else, one row each. Shared between the human's save
    /// and the first-use switch so that a profile means the same thing whichever door
    /// it came in by.
    /// </summary>
    private static async Task WritePresetAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid? userId, string profile, CancellationToken ct)
    {
        var preset = PresetOf(profile);

        // Estimate-first goes through GarageEstimateFirst, while the other three levers are plain
        // setting rows written by Merge.
        await GarageEstimateFirst.SetEnabledAsync(conn, tx, companyId, userId, preset.EstimateFirst, ct);

        var (inPerson, phone, whatsApp) = preset.Proof == "JUST_RECORD"
            ? ("JUST_RECORD", "JUST_RECORD", "JUST_RECORD")
            : (GarageApprovalProof.Recommended.InPerson, GarageApprovalProof.Recommended.Phone, GarageApprovalProof.Recommended.WhatsApp);
        await Merge(conn, tx, companyId, userId, "garage.approval-proof",
            new { inPerson, phone, whatsApp }, ct);

        await Merge(conn, tx, companyId, userId, "garage.workshop", new { mode = preset.Mode }, ct);
        await Merge(conn, tx, companyId, userId, "garage.release",
            new { paymentRequired = preset.PaymentRequired }, ct);
    }

    /// <summary>
    /// Upsert on (company_id, key): jsonb || replaces only the top-level keys in the patch and
    /// keeps the rest. Example: {"mode":"FULL","x":1} patched with {"mode":"SIMPLE"} becomes
    /// {"mode":"SIMPLE","x":1}. The update also clears is_deleted, and COALESCE covers a null value
    /// column.
    /// </summary>
    private static Task Merge(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        Guid? userId, string key, object patch, CancellationToken ct)
    {
        const string sql = @"INSERT INTO app_setting (company_id, key, value, updated_by)
VALUES (@CompanyId, @Key, @Patch::jsonb, @UserId)
ON CONFLICT (company_id, key) DO UPDATE
SET value = COALESCE(app_setting.value, '{}'::jsonb) || EXCLUDED.value, is_deleted = false, updated_at = now(), updated_by = EXCLUDED.updated_by";

        return conn.ExecuteAsync(new CommandDefinition(sql,
            new { CompanyId = companyId, Key = key, UserId = userId,
                  Patch = JsonSerializer.Serialize(patch, Json) },
            transaction: tx, cancellationToken: ct));
    }
}
