/*
 * Keeps a shop's workshop profile as a small JSON row under garage.profile and turns the chosen
 * profile into the values of four other settings. The GET path reads the stored choice, falls back
 * to STANDARD, and compares every current lever with the profile's preset to report drift. The PUT
 * path validates the request, then in one transaction writes the preset levers only when a profile
 * is sent, merges the profile row, commits and answers with a fresh read. The new-install switch
 * reuses the same preset writer, and every write goes through Merge, which upserts and merges JSON
 * keys.
 */
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using System.Text.Json;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The workshop profile, one lever over the engines that shape the app: estimate-first,
/// the approval proof (garage.approval-proof), how a job opens (garage.workshop), and
/// what releases a machine (garage.release).
///
/// The human picks COMPACT, STANDARD or FULL and each profile writes all four knobs at
/// once, so the shop no longer assembles the engine from separate flags.
///
/// COMPACT is the one profile that turns AUTO_APPROVE on. The shop's own AUTO_APPROVE
/// value is stored next to the profile and kept when only the profile changes without
/// a new value being sent.
/// </summary>
internal static partial class GarageWorkshopProfile
{
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/settings/profile", GetAsync);
        api.MapPut("/garage/settings/profile", SaveAsync);
    }

    /// <summary>
    /// What the human last chose, told apart from the default. A shop that has never
    /// saved a profile has NO stored value rather than one equal to STANDARD.
    /// </summary>
    private static async Task<Stored> ReadStoredAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        // Yields null both when no row exists and when the row is soft-deleted; value::text
        // returns the raw JSON text.
        var raw = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT value::text FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted",
            new { CompanyId = companyId, Key = SettingKey }, cancellationToken: ct));

        if (string.IsNullOrWhiteSpace(raw)) return new Stored(); // Profile null, AutoApprove absent: NEVER SAVED

        // Unreadable or JSON-null content is treated as never saved, so the profile falls back to
        // STANDARD and the request does not fail.
        try   { return JsonSerializer.Deserialize<Stored>(raw, Json) ?? new Stored(); }
        catch (JsonException) { return new Stored(); }
    }

    /// <summary>
    /// The stored profile (STANDARD when none is stored), its AUTO_APPROVE value, and
    /// whether any lever now differs from what the profile writes.
    /// </summary>
    internal static async Task<WorkshopProfileDto> ReadAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var stored = await ReadStoredAsync(conn, companyId, ct);
        // The match is case-sensitive; saved values are uppercased in SaveAsync, so only
        // hand-written rows can miss it.
        var profile = stored.Profile is Compact or Standard or Full ? stored.Profile! : Standard;

        var preset      = PresetOf(profile);
        // With no stored value the preset's own value is used, which can never count as a
        // difference.
        var autoApprove = stored.AutoApprove ?? preset.AutoApprove;
        var proof       = await GarageApprovalProof.ReadPolicyAsync(conn, tx: null, companyId, ct);

        // Mirrors the choice made in WritePresetAsync, so a freshly written preset reads back as
        // matching: JUST_RECORD must be on all three channels, otherwise each channel must equal
        // the Recommended value.
        var proofOk = preset.Proof == "JUST_RECORD"
            ? proof.InPerson == preset.Proof && proof.Phone == preset.Proof && proof.WhatsApp == preset.Proof
            : proof.InPerson == GarageApprovalProof.Recommended.InPerson
              && proof.Phone  == GarageApprovalProof.Recommended.Phone
              && proof.WhatsApp == GarageApprovalProof.Recommended.WhatsApp;

        // An absent or empty workshop mode reads as SIMPLE.
        var mode = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT value->>'mode' FROM app_setting WHERE company_id = @CompanyId AND key = 'garage.workshop' AND NOT is_deleted",
            new { CompanyId = companyId }, cancellationToken: ct)) ?? "SIMPLE")
            .ToUpperInvariant();

        // The || chain stops awaiting once a mismatch is found. Example: STANDARD presets
        // AutoApprove false, so a shop that saved autoApprove true reports differs even when every
        // other lever matches.
        var differs = !proofOk
            || await GarageEstimateFirst.IsEnabledAsync(conn, tx: null, companyId, ct)
                != preset.EstimateFirst
            || mode != preset.Mode
            || await GarageRelease.PaymentRequiredAsync(conn, tx: null, companyId, ct)
                != preset.PaymentRequired
            || autoApprove != preset.AutoApprove;

        return new WorkshopProfileDto(profile, autoApprove, differs);
    }

    public static async Task<IResult> GetAsync(IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        // A denied caller gets the gate's result back before any company lookup or database work.
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        return Results.Ok(await ReadAsync(conn, companyId, ct));
    }

    public static async Task<IResult> SaveAsync(SaveWorkshopProfileRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (GarageAccess.Gate(ent) is { } denied) return denied;

        string? profile = null;
        if (req.Profile is not null)
        {
            // Trimming and uppercasing means input such as " full " is accepted as FULL.
            profile = req.Profile.Trim().ToUpperInvariant();
            if (profile is not (Compact or Standard or Full))
                return GarageErrors.Validation("PROFILE_INVALID",
                    "The workshop profile must be COMPACT, STANDARD or FULL.");
        }

        // At least one of the two fields must be sent; a null profile means the profile itself is
        // not being changed.
        if (profile is null && req.AutoApprove is null)
            return GarageErrors.Validation("PROFILE_EMPTY", "Nothing to save.");

        var companyId = await scope.CompanyIdAsync(ct);
        var userId    = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The preset levers and the profile row commit or roll back together.
        await using var tx   = await conn.BeginTransactionAsync(ct);

        var stored = await ReadStoredAsync(conn, companyId, ct);

        // Without a new profile the stored AUTO_APPROVE is kept; a new profile without a
        // value takes the preset's.
        var keepProfile = profile ?? (stored.Profile is Compact or Standard or Full ? stored.Profile! : Standard);
        // A value sent in the request always wins; otherwise the preset of the profile being saved
        // applies. Example: sending FULL without autoApprove stores false, and sending COMPACT
        // with autoApprove false keeps false.
        var autoApprove = req.AutoApprove
            ?? (profile is null ? stored.AutoApprove : null)
            ?? PresetOf(keepProfile).AutoApprove;

        // Sending only autoApprove leaves the four levers exactly as they are.
        if (profile is not null)
            await WritePresetAsync(conn, tx, companyId, userId, profile, ct);

        // The profile is written even when only autoApprove was sent: the stored one is repeated,
        // or STANDARD if none or an unknown one was stored.
        await Merge(conn, tx, companyId, userId, SettingKey, new { profile = keepProfile, autoApprove }, ct);
        await tx.CommitAsync(ct);

        // The read runs after commit on the same connection, so differs reflects the saved state.
        return Results.Ok(await ReadAsync(conn, companyId, ct));
    }

    /// <summary>
    /// Both properties are nullable so that "never saved" stays distinct from a saved STANDARD or a
    /// saved false.
    /// </summary>
    private sealed class Stored
    {
        public string? Profile { get; set; }
        public bool? AutoApprove { get; set; }
    }
}
