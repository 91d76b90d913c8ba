using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Data;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The Garage onboarding ("Set up Garage"): one <c>app_setting</c> document per
/// company (key <c>garage.setup</c>) holding the step-checklist progress and the
/// start/offer/dismiss/completion dates. The state is evaluated live against the
/// company's facts (bays, technicians, job cards, demo mode), so a company that is
/// already in use without having touched the checklist reads as already set up
/// (<c>ALREADY_SET_UP</c>).
/// </summary>
public static class GarageSetupApi
{
    /// <summary>
    /// The single <c>app_setting</c> holding the progress. Row absent ≡ nothing done.
    /// </summary>
    public const string SettingKey = "garage.setup";

    // ----- states -------------------------------------------------------------
    public const string New            = "NEW";
    public const string InProgress     = "IN_PROGRESS";
    public const string Done           = "DONE";
    public const string Dismissed      = "DISMISSED";
    public const string AlreadySetUp   = "ALREADY_SET_UP";

    // ----- per-step values ----------------------------------------------------
    public const string StepDone    = "DONE";
    public const string StepSkipped = "SKIPPED";
    public static readonly string[] StepIds =
        ["company", "labour", "workshop", "catalogue", "numbers", "users", "backup", "opening"];

    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/setup", GetAsync);
        api.MapPut("/garage/setup", PutAsync);
    }

    /// <summary>
    /// Pure evaluation: the marked steps, the steps still open, the top-level state,
    /// the card's gate and the first-day prompt's gate. The explicit marks
    /// (StepDone/StepSkipped) are the progress; "already set up" needs evidence that
    /// the company is in use (bays, technicians, job cards or demo data).
    /// </summary>
    internal static GarageSetupDto Evaluate(Stored stored, GarageSetupFactsDto facts)
    {
        // Mark only — DONE/SKIPPED; any other content is inert.
        var steps = StepIds.Where(stored.Steps.ContainsKey)
            .ToDictionary(id => id, id => stored.Steps[id], StringComparer.Ordinal);
        // Steps with no DONE/SKIPPED mark, in StepIds order; these are the steps still open. The
        // card is offered only while this list is non-empty.
        var derivedDone = StepIds.Where(id => !steps.ContainsKey(id)).ToList();

        // "already" needs evidence the platform is in use — demos count.
        var evidence = facts.Bays > 0 || facts.Technicians > 0 || facts.Jobs > 0 || facts.Demo;
        // A startedAt stamp alone counts as progress, so a company with zero marks but a stamp is
        // IN_PROGRESS rather than NEW or ALREADY_SET_UP.
        var anyStep = stored.StartedAt is not null || steps.Count > 0;
        // Order decides precedence: completion beats dismissal, dismissal beats progress, and
        // progress beats evidence. For example, a company with 3 bays that dismissed the card
        // reads DISMISSED, and one that only pressed RESET reads IN_PROGRESS.
        var state = stored.CompletedAt is not null ? Done
                  : stored.Dismissed   ? Dismissed
                  : anyStep            ? InProgress
                  : evidence           ? AlreadySetUp
                  :                      New;

        // The card is offered while new or in progress with steps still open; the
        // first-day prompt shows only for a new setup that has not been offered yet.
        var offered = (state is New or InProgress) && derivedDone.Count > 0;
        // This is true only with no completion, no dismissal, no start, no marks and no evidence,
        // and when the card has never been offered.
        var isFirstDay = state == New && stored.OfferedAt is null;
        return new GarageSetupDto(state, offered, isFirstDay, steps, derivedDone, facts, stored.CompletedAt);
    }

    /// <summary>
    /// Steps holds only known ids with DONE or SKIPPED; the dates are the raw stored strings.
    /// </summary>
    internal sealed record Stored(Dictionary<string, string> Steps, string? StartedAt,
        string? OfferedAt, bool Dismissed, string? CompletedAt)
    {
        /// <summary>
        /// An ordinal comparer keeps step ids case-sensitive, matching StepIds.
        /// </summary>
        public static Stored Empty => new(new(StringComparer.Ordinal), null, null, false, null);
    }

    /// <summary>Lenient read: whatever <c>garage.setup</c> holds, known steps only and
    /// the known mark values only; malformed JSON → empty progress.</summary>
    internal static async Task<Stored> ReadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingKey }, tx, cancellationToken: ct));
        // There is no row (or only a deleted one), so nothing has been done.
        if (string.IsNullOrWhiteSpace(json)) return Stored.Empty;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var steps = new Dictionary<string, string>(StringComparer.Ordinal);
            // Unknown step ids, non-string values and values other than DONE/SKIPPED are dropped.
            // If a step appears twice, the last occurrence wins.
            if (root.TryGetProperty("steps", out var sElem) && sElem.ValueKind == JsonValueKind.Object)
                foreach (var p in sElem.EnumerateObject())
                    if (StepIds.Contains(p.Name)
                        && p.Value.ValueKind == JsonValueKind.String
                        && p.Value.GetString() is StepDone or StepSkipped)
                        steps[p.Name] = p.Value.GetString()!;
            return new Stored(steps,
                Str(root, "startedAt"), Str(root, "offeredAt"),
                root.TryGetProperty("dismissed", out var d) && d.ValueKind == JsonValueKind.True,
                Str(root, "completedAt"));
        }
        catch (JsonException)
        {
            // Malformed content reads as empty progress, and the next PUT overwrites it with a
            // well-formed document.
            return Stored.Empty;
        }

        static string? Str(JsonElement root, string name)
            => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// The live facts: the bays configured in the workshop settings, the workshop's
    /// technicians, the company's non-deleted job cards (doc_type JC), and whether the
    /// data is demo data (DataMode.IsDemo).
    /// </summary>
    internal static async Task<GarageSetupFactsDto> FactsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        var workshop = await GarageWorkshopSettings.ReadAsync(conn, tx, companyId, ct);
        var technicians = await GarageWorkReader.TechniciansAsync(conn, tx, companyId, null, ct);
        var jobs = await conn.ExecuteScalarAsync<int>(new CommandDefinition(
            "SELECT count(*)::int FROM doc WHERE company_id = @CompanyId AND doc_type = 'JC' AND NOT is_deleted",
            new { CompanyId = companyId }, tx, cancellationToken: ct));
        return new GarageSetupFactsDto(workshop.Bays.Count, technicians.Count, jobs, DataMode.IsDemo);
    }

    /// <summary>GET /api/garage/setup — the progress travelling with the live facts.</summary>
    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } forbidden) return forbidden;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var stored = await ReadAsync(conn, null, companyId, ct);
        var facts = await FactsAsync(conn, null, companyId, ct);
        return Results.Ok(Evaluate(stored, facts));
    }

    /// <summary>
    /// PUT /api/garage/setup — the garage's marks: step done/skipped/reopened,
    /// offered, dismissed, reset, and the manual "mark set up complete" path.
    /// OFFERED sets its date once; COMPLETE stamps the completion date; any step mark,
    /// RESET and COMPLETE stamp startedAt if it is not set yet; RESET clears the
    /// dismissal and the completion; STEP_OPEN reopens a finished step.
    /// </summary>
    public static async Task<IResult> PutAsync(GarageSetupActionRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } forbidden) return forbidden;
        var action = (req.Action ?? "").Trim().ToUpperInvariant();
        var step = req.Step?.Trim();
        // The step is checked only for step actions. An unknown action with any step falls through
        // to SETUP_ACTION_INVALID.
        if (action is "STEP_DONE" or "STEP_SKIP" or "STEP_OPEN"
            && (step is null || !StepIds.Contains(step)))
            return GarageErrors.Validation("SETUP_STEP_INVALID",
                "Step must be one of: " + string.Join(", ", StepIds) + ".");
        if (action is not ("STEP_DONE" or "STEP_SKIP" or "STEP_OPEN" or "OFFERED" or "DISMISS" or "RESET" or "COMPLETE"))
            return GarageErrors.Validation("SETUP_ACTION_INVALID",
                "Action must be STEP_DONE, STEP_SKIP, STEP_OPEN, OFFERED, DISMISS, RESET or COMPLETE.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The read, the write and the facts query share one transaction so the read-modify-write
        // works from a single snapshot.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // A per-company transaction lock serialises concurrent PUTs, including the first insert.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext(@CompanyId::text || ':' || @Key))",
            new { CompanyId = companyId, Key = SettingKey }, tx, cancellationToken: ct));
        var stored = await ReadAsync(conn, tx, companyId, ct);

        // Work on a copy so the values read from the database stay as read.
        var steps = new Dictionary<string, string>(stored.Steps, StringComparer.Ordinal);
        // The round-trip "o" format keeps full precision and the UTC marker in the stored strings.
        var now = DateTime.UtcNow.ToString("o");
        var startedAt = stored.StartedAt;
        var offeredAt = stored.OfferedAt;
        var dismissed = stored.Dismissed;
        var completedAt = stored.CompletedAt;
        switch (action)
        {
            case "STEP_DONE": steps[step!] = StepDone; startedAt ??= now; break;
            case "STEP_SKIP": steps[step!] = StepSkipped; startedAt ??= now; break;
            case "STEP_OPEN": steps.Remove(step!); startedAt ??= now; break;
            // OFFERED keeps the first date, and once it is set the first-day prompt no longer
            // shows.
            case "OFFERED":   offeredAt ??= now; break;
            case "DISMISS":   dismissed = true; break;
            // RESET keeps the step marks and offeredAt. Stamping startedAt keeps the state at
            // IN_PROGRESS instead of falling back to NEW or ALREADY_SET_UP.
            case "RESET":     dismissed = false; completedAt = null; startedAt ??= now; break;
            // COMPLETE always overwrites any earlier completion date.
            case "COMPLETE":  completedAt = now; startedAt ??= now; break;
        }
        // Every step marked ⇒ quietly complete; reopening one clears the completion stamp.
        if (action is "STEP_DONE" or "STEP_SKIP" && StepIds.All(steps.ContainsKey) && completedAt is null)
            completedAt = now;
        else if (action == "STEP_OPEN")
            completedAt = null;

        // The Web defaults write camelCase names (startedAt, offeredAt, completedAt), which are
        // the names ReadAsync looks for.
        var json = JsonSerializer.Serialize(new { steps, startedAt, offeredAt, dismissed, completedAt }, WebJson);
        // This upsert also revives a soft-deleted row by clearing is_deleted, since ReadAsync
        // ignores deleted rows.
        await conn.ExecuteAsync(new CommandDefinition(
            "INSERT INTO app_setting (company_id, key, value, updated_by)\r\n"
            + "VALUES (@CompanyId, @Key, @Value::jsonb, @UserId)\r\n"
            + "ON CONFLICT (company_id, key) DO UPDATE SET value = EXCLUDED.value, is_deleted = false, updated_by = EXCLUDED.updated_by",
            new { CompanyId = companyId, Key = SettingKey, Value = json, UserId = userId }, tx, cancellationToken: ct));

        // The response is evaluated from the values just written, not re-read from the table.
        var saved = new Stored(steps, startedAt, offeredAt, dismissed, completedAt);
        // Facts are read inside the transaction before the commit, so they match the state being
        // saved.
        var facts = await FactsAsync(conn, tx, companyId, ct);
        await tx.CommitAsync(ct);
        return Results.Ok(Evaluate(saved, facts));
    }
}
