using System.Text.Json;
using Npgsql;
using Dapper;
using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Group-level targets for the Time-Motion Scorecard's Group
/// targets section — one <see cref="GarageTargetsDto"/> per company,
/// stored in `app_setting` under `garage.targets` (no schema add;
/// git-egen mønster som `sales.color.*`,
/// `servicebooking.statuses`).
/// </summary>
/// <remarks>
/// Turns the team KPIs into managed levers: a target per lever
/// (approval rate, comeback, utilisation, efficiency, margin,
/// collection days, repeat rate, on-time delivery, turnaround).
/// The conventional defaults (70/3/65/85/35/30/40/
/// 85/3) stay as <see cref="Defaults"/> when nothing is saved.
/// Validation: each target must lie in its range (efficiency up
/// to 200, days up to 365, the rest up to 100) with at most one
/// decimal. On reading, a stored field out of range falls back to
/// its default, so the cockpit never runs on nonsense.
/// </remarks>
public static class GarageTargets
{
    public const string SettingKey = "garage.targets";

    /// <summary>
    /// The saved targets for the company, or the conventional
    /// defaults when nothing valid is stored.
    /// </summary>
    public static async Task<GarageTargetsDto> LoadAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        CancellationToken ct)
    {
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
            SELECT value::text FROM app_setting
            WHERE company_id = @C AND key = @K AND NOT is_deleted
            """, new { C = companyId, K = SettingKey }, tx,
            cancellationToken: ct));

        // No row, or only a soft-deleted one, reads as null here, so the company runs on the
        // defaults until something is saved.
        if (string.IsNullOrWhiteSpace(raw)) return Defaults;
        // Unparseable JSON also yields the defaults rather than an error; parseable JSON goes
        // through Read, which falls back field by field.
        try { return Read(JsonSerializer.Deserialize<JsonElement>(raw)); }
        catch (JsonException) { return Defaults; }
    }

    /// <summary>
    /// Stores the targets for the company (the handler validates
    /// through <see cref="Validate"/> first).
    /// </summary>
    public static async Task SaveAsync(
        NpgsqlConnection conn,
        Guid companyId,
        Guid? userId,
        GarageTargetsDto targets,
        CancellationToken ct)
    {
        // The upsert on (company_id, key) resets is_deleted, so a save after a soft delete becomes
        // visible to LoadAsync again.
        const string sql = """
            INSERT INTO app_setting (company_id, key, value, updated_by)
            VALUES (@C, @K, @V::jsonb, @U)
            ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by
            """;
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            C = companyId,
            K = SettingKey,
            V = JsonSerializer.Serialize(targets, Json),
            U = userId,
        }, cancellationToken: ct));
    }

    /// <summary>
    /// Web defaults write camelCase names such as approvalRatePct, which are the exact names Read
    /// looks up; other naming would make every field fall back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads a targets value, keeping the default for each field
    /// that isn't an in-range number.
    /// </summary>
    public static GarageTargetsDto Read(JsonElement row)
    {
        // Each field is judged on its own: a missing, non-numeric, negative or over-max value
        // takes only that field's default. For example, efficiencyPct 250 reads as 85 while the
        // other fields keep their stored values.
        decimal Pick(string name, decimal fallback, decimal max)
        {
            if (!row.TryGetProperty(name, out var element)
                || element.ValueKind != JsonValueKind.Number
                || !element.TryGetDecimal(out var value)
                || value < 0
                || value > max)
            {
                return fallback;
            }

            return value;
        }

        // This check must come before any Pick call, because TryGetProperty throws on an array,
        // string or other non-object value.
        if (row.ValueKind != JsonValueKind.Object) return Defaults;

        var defaults = Defaults;
        return new GarageTargetsDto(
            Pick("approvalRatePct", defaults.ApprovalRatePct, 100),
            Pick("comebackRatePct", defaults.ComebackRatePct, 100),
            Pick("utilisationPct", defaults.UtilisationPct, 100),
            Pick("efficiencyPct", defaults.EfficiencyPct, 200),
            Pick("grossMarginPct", defaults.GrossMarginPct, 100),
            Pick("collectionDays", defaults.CollectionDays, 365),
            Pick("repeatRatePct", defaults.RepeatRatePct, 100),
            Pick("onTimePct", defaults.OnTimePct, 100),
            Pick("turnaroundDays", defaults.TurnaroundDays, 365));
    }

    /// <summary>
    /// Validates incoming targets: required, each within its range
    /// and with at most one decimal — the error carries the reason
    /// so the UI can say what to rewrite.
    /// </summary>
    public static (GarageTargetsDto? Value, string? ErrorCode, string? ErrorMessage) Validate(
        GarageTargetsDto? input)
    {
        if (input is null)
        {
            return (null, "TARGETS_REQUIRED", "The targets are missing.");
        }

        // Comeback rate is the only target allowed to be 0. The maxima match the ones Read applies
        // when loading.
        var fields = new (string Name, decimal Value, decimal Min, decimal Max)[]
        {
            ("Approval rate", input.ApprovalRatePct, 1, 100),
            ("Comeback rate", input.ComebackRatePct, 0, 100),
            ("Technician utilisation", input.UtilisationPct, 1, 100),
            ("Labour efficiency", input.EfficiencyPct, 1, 200),
            ("Gross margin", input.GrossMarginPct, 1, 100),
            ("Collection days", input.CollectionDays, 1, 365),
            ("Repeat customers", input.RepeatRatePct, 1, 100),
            ("On-time delivery", input.OnTimePct, 1, 100),
            ("Turnaround days", input.TurnaroundDays, 1, 365),
        };

        foreach (var (name, value, min, max) in fields)
        {
            // Rounding to one decimal must give back the same value: 70.5 passes, 70.25 fails.
            // Only the first failing field is reported.
            if (value < min || value > max || Math.Round(value, 1) != value)
            {
                // The 0.# format prints whole bounds without a decimal point, for example "between
                // 1 and 365".
                return (null, "TARGET_INVALID",
                    $"{name} must be between {min:0.#} and {max:0.#}, with at most one decimal.");
            }
        }

        return (input, null, null);
    }

    /// <summary>
    /// The conventional defaults: 70 % approval, 3 % comebacks,
    /// 65 % utilisation, 85 % efficiency, 35 % gross margin, 30
    /// collection days, 40 % repeat, 85 % on-time, 3 turnaround
    /// days.
    /// </summary>
    public static GarageTargetsDto Defaults { get; } = new(70, 3, 65, 85, 35, 30, 40, 85, 3);
}
