/*
 * Serves the edge server's update workflow over HTTP: status reporting, catalogue re-check with
 * staging of a newer build, launching the staged installer, and a health verify that can roll
 * back. Status combines the recovery record, the sync-peer check, the catalogue probe and any
 * staged build into one DTO. Apply refuses until download has staged an installer. Apply and
 * verify first consult gates backed by counts of live rows in sync_device and pos_shift, and those
 * gates return the blocking answer whenever the query fails.
 */
using Dapper;
using Microsoft.AspNetCore.Http.HttpResults;
using Npgsql;
using Talroria.Edge.Update;

namespace Talroria.Edge.Api;

public static class UpdateApi
{
    /// <summary>
    /// Registers four routes on the supplied builder. GetClientStatusAsync is not mapped here.
    /// </summary>
    public static void MapTalroriaUpdate(this IEndpointRouteBuilder api)
    {
        api.MapGet("/update/status", GetStatusAsync);
        api.MapPost("/update/verify", VerifyAsync);
        api.MapPost("/update/download", DownloadAsync);
        api.MapPost("/update/apply", ApplyAsync);
    }

    /// <summary>Cashier-device version check.</summary>
    public static async Task<IResult> GetClientStatusAsync(
        IUpdateCatalogProbe catalog, CancellationToken ct, string? currentVersion = null,
        bool refresh = false)
    {
        // A blank or missing version from the device falls back to this server's own
        // ProductVersion; anything else is trimmed before comparison.
        var current = string.IsNullOrWhiteSpace(currentVersion)
            ? BuildInfo.ProductVersion : currentVersion.Trim();
        // The interface's default bodies route both branches to LatestVersionAsync, so refresh
        // only differs when an implementation overrides these members.
        var probe = refresh ? await catalog.RefreshClientAsync(ct)
            : await catalog.LatestClientVersionAsync(ct);
        // Three-state result: null means the catalogue gave no version (no decision), true only
        // when the catalogue version compares strictly greater than the current one.
        bool? newer = string.IsNullOrWhiteSpace(probe.LatestVersion)
            ? null
            : Talroria.Contracts.ClientUpdatePolicy.CompareVersions(probe.LatestVersion, current) > 0;
        return TypedResults.Ok(new Talroria.Contracts.ClientUpdateStatusDto(
            current, probe.LatestVersion, newer,
            probe.Url?.AbsoluteUri, probe.Sha256, probe.Bytes, probe.Channel, probe.Detail));
    }

    public static async Task<IResult> GetStatusAsync(
        IUpdateRecovery recovery, IUpdateCatalogProbe catalog, ISyncPeerGate peers, IUpdateStaging staging,
        IPreviousBuildRestorer binaries, CancellationToken ct, bool refresh = false)
    {
        var record = recovery.Current();
        var singleSite = await peers.IsSingleSiteAsync(ct);
        var current = BuildInfo.ProductVersion;
        var probe = refresh ? await catalog.RefreshAsync(ct) : await catalog.LatestVersionAsync(ct);
        // An empty or null catalogue version yields null here, and the DTO below also reports null
        // rather than an empty string.
        bool? newer = string.IsNullOrEmpty(probe.LatestVersion) ? null
            : UpdateVersion.Compare(probe.LatestVersion!, current) > 0;
        StagedUpdate? st = null;
        // A failure reading the staging area is swallowed so status still answers; the staged
        // version and time then come back null.
        try { st = staging.Current(); } catch { st = null; }
        // CanApply mirrors the first two refusals in ApplyAsync, so the UI can hide install when
        // those checks would reject it.
        return TypedResults.Ok(new Talroria.Contracts.UpdateStatusDto(
            current, record.State.ToString(), record.Summary, record.NeedsAttention,
            record.SnapshotRunId, record.SnapshotTakenAt, record.FailedAt, record.RolledBackAt,
            singleSite, newer, string.IsNullOrEmpty(probe.LatestVersion) ? null : probe.LatestVersion,
            probe.Detail, st?.Version, st?.StagedAt, CanApply: staging.ApplyAllowed && binaries.IsAvailable,
            Channel: probe.Channel));
    }

    /// <summary>Re-check the catalogue and stage the newer signed build. Download-only.</summary>
    public static async Task<IResult> DownloadAsync(IUpdateCatalogProbe catalog, IUpdateStaging staging,
        CancellationToken ct)
    {
        // Always forces a fresh probe instead of using any cached catalogue result.
        var probe = await catalog.RefreshAsync(ct);
        if (string.IsNullOrWhiteSpace(probe.LatestVersion))
            return ApiErrors.Conflict("UPDATE_CHECK_UNAVAILABLE", probe.Detail);
        // An equal or older catalogue version is a normal Ok result with Staged false and nothing
        // staged, not an error.
        if (UpdateVersion.Compare(probe.LatestVersion, BuildInfo.ProductVersion) <= 0)
            return TypedResults.Ok(new Talroria.Contracts.UpdateDownloadResultDto(
                false, probe.LatestVersion, null, null, null,
                $"Already on {BuildInfo.ProductVersion} — the catalogue's {probe.LatestVersion} is not newer."));
        var r = await staging.StageAsync(probe, ct);
        // When staging returns no update, the reported version falls back to the probed catalogue
        // version and the file fields are null.
        return TypedResults.Ok(new Talroria.Contracts.UpdateDownloadResultDto(
            r.Staged, r.Update?.Version ?? probe.LatestVersion, r.Update?.FileName, r.Update?.Sha256,
            r.Update?.Bytes, r.Detail));
    }

    public static async Task<IResult> ApplyAsync(Talroria.Contracts.UpdateApplyRequestDto req,
        IUpdateStaging staging, IOpenShiftGate shifts, IPreviousBuildRestorer binaries, CancellationToken ct)
    {
        // Refusals run in a fixed order: site policy, rollback support, staged installer, then
        // open shift. Force bypasses only the shift check. A null request still runs that check,
        // because req?.Force != true is true.
        if (!staging.ApplyAllowed)
            return ApiErrors.Conflict("UPDATE_APPLY_DISABLED",
                "In-product installation is disabled on this site. The verified installer is staged for an administrator to run from the server.");
        if (!binaries.IsAvailable)
            return ApiErrors.Conflict("UPDATE_ROLLBACK_UNAVAILABLE",
                "In-product installation is blocked because this installation has no automatic previous-build restorer. Run the verified installer manually after taking a tested backup.");
        if (staging.Current() == null)
            return ApiErrors.Conflict("UPDATE_NOT_STAGED", "No verified installer is staged. Download the update first.");
        if (req?.Force != true && await shifts.HasOpenShiftAsync(ct))
            return ApiErrors.Conflict("POS_SHIFT_OPEN",
                "A POS shift is still open. Close the shift (Z-report) before installing, or re-send with force to install anyway.");
        var r = await staging.LaunchAsync(ct);
        return TypedResults.Ok(new Talroria.Contracts.UpdateApplyResultDto(r.Started, r.Version, r.Detail));
    }

    /// <summary>
    /// Bounds and default for the verify timeout, in seconds.
    /// </summary>
    private const int MinTimeoutSeconds = 5;
    private const int MaxTimeoutSeconds = 600;
    private const int DefaultTimeoutSeconds = 60;

    public static async Task<IResult> VerifyAsync(
        Talroria.Contracts.UpdateVerifyRequestDto req, IUpdateHealthGate gate, ISyncPeerGate peers,
        IPreviousBuildRestorer binaries, CancellationToken ct)
    {
        if (!binaries.IsAvailable)
            return ApiErrors.Conflict("UPDATE_ROLLBACK_UNAVAILABLE",
                "Automatic update rollback is unavailable on this in-place installation. The database was not changed.");
        if (!await peers.IsSingleSiteAsync(ct))
            return ApiErrors.Conflict("SYNC_PEERS_PRESENT",
                "Update verify/rollback is disabled while sync devices are registered — a rollback restore would corrupt multi-device/branch sync. "
                    + "Remove the sync devices first, or run this only on a single-site setup.");
        // Examples: a null request or field gives 60 s, 1 is raised to 5, and 1000 is cut to 600.
        var timeout = TimeSpan.FromSeconds(
            Math.Clamp(req?.TimeoutSeconds ?? DefaultTimeoutSeconds, MinTimeoutSeconds, MaxTimeoutSeconds));
        // The trial-balance check defaults to on when the request or its field is null.
        var r = await gate.VerifyAndRollbackAsync(new UpdateHealthRequest
        {
            Timeout = timeout, CheckTrialBalance = req?.CheckTrialBalance ?? true
        }, ct);
        // Only the snapshot's file name is returned, never its full path; a blank path becomes
        // null.
        return TypedResults.Ok(new Talroria.Contracts.UpdateVerifyResultDto(r.Healthy, r.RolledBack, r.Attempts,
            r.BinaryRolledBack, r.DatabaseRestored,
            string.IsNullOrWhiteSpace(r.SnapshotPath) ? null : Path.GetFileName(r.SnapshotPath), r.Detail));
    }
}

/// <summary>
/// Reports single-site only when no live sync device rows exist.
/// </summary>
public sealed class DbSyncPeerGate : ISyncPeerGate
{
    private readonly NpgsqlDataSource _db;
    public DbSyncPeerGate(NpgsqlDataSource db) { _db = db; }

    public async Task<bool> IsSingleSiteAsync(CancellationToken ct)
    {
        // Fail CLOSED: if we can't prove there are no sync peers, treat it as multi-site — a rollback
        // restore that corrupts sync is the one thing worse than a verify failure.
        try
        {
            await using var conn = await _db.OpenConnectionAsync(ct);
            var n = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT count(*) FROM sync_device WHERE NOT is_deleted", cancellationToken: ct));
            // Soft-deleted devices are excluded, so a site whose devices were all removed counts
            // as single-site.
            return n == 0;
        }
        catch { return false; }
    }
}

/// <summary>
/// Reports whether any POS shift is still open, for the apply endpoint's shift check.
/// </summary>
public sealed class DbOpenShiftGate : IOpenShiftGate
{
    private readonly NpgsqlDataSource _db;
    public DbOpenShiftGate(NpgsqlDataSource db) { _db = db; }

    public async Task<bool> HasOpenShiftAsync(CancellationToken ct)
    {
        // Fail CLOSED (installing while a shift is open risks corrupting the Z-report): if we can't
        // establish the shift state, assume one is open.
        try
        {
            await using var conn = await _db.OpenConnectionAsync(ct);
            var n = await conn.ExecuteScalarAsync<long>(new CommandDefinition(
                "SELECT count(*) FROM pos_shift WHERE closed_at IS NULL AND NOT is_deleted", cancellationToken: ct));
            // One unclosed, non-deleted shift is enough to block apply unless the request forces
            // it.
            return n > 0;
        }
        catch { return true; }
    }
}
