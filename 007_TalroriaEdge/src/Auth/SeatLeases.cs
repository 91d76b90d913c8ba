using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Auth;

/// <summary>Outcome of an admin seat attempt.</summary>
public enum SeatAcquireStatus { Acquired, LimitReached }

public sealed record SeatAcquireResult(
    SeatAcquireStatus Status,
    Guid LeaseId,
    Guid DeviceId,
    int Cap,
    int InUse)
{
    public static SeatAcquireResult Acquired(Guid leaseId, Guid deviceId, int cap, int inUse) =>
        new(SeatAcquireStatus.Acquired, leaseId, deviceId, cap, inUse);
    public static SeatAcquireResult Full(int cap, int inUse) =>
        new(SeatAcquireStatus.LimitReached, Guid.Empty, Guid.Empty, cap, inUse);
}

/// <summary>
/// Persistent live-seat leases (kind ∈ DESKTOP | WEB | MOBILE | POS). Each kind
/// has its OWN independent concurrency pool with its own cap
/// (<c>IEntitlements.Cap(Limit)</c>); there is no cross-kind fallback. A device
/// holds at most one live lease per kind it admits. Leases persist across
/// restarts and expire if not renewed, so a crash can't wedge a seat.
///
/// Pool semantics:
///   DESKTOP / WEB / MOBILE — COUNT(*) of live leases of the kind.
///   POS    (register/terminal) — COUNT(DISTINCT device_id), one seat per device.
///
/// When a device takes a fresh POS seat, its live POS leases are released
/// first in the same transaction.
/// </summary>
public sealed class SeatLeases
{
    // Single source of truth for the stale window: every SQL "live lease"
    // predicate (acquire / CountInUse / DbSeatCounter) is rendered from this constant.
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);
    /// <summary>
    /// This literal must stay equal to StaleAfter by hand; changing one without the other splits
    /// the live-lease window between C# callers and SQL.
    /// </summary>
    private const string StaleInterval = "interval '10 minutes'";

    private readonly NpgsqlDataSource _db;
    private readonly IEntitlements _ent;

    public SeatLeases(NpgsqlDataSource db, IEntitlements ent)
    {
        _db = db;
        _ent = ent;
    }

    internal static Limit LimitFor(string kind) => kind switch
    {
        SeatKinds.Desktop => Limit.Desktop,
        SeatKinds.Web     => Limit.WebBrowser,
        SeatKinds.Mobile  => Limit.LicenseMobile,
        SeatKinds.Pos     => Limit.Pos,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "unknown seat kind"),
    };

    // Counting predicates (single source, DbSeatCounter mirrors): per-device
    // kinds = COUNT of live leases; POS = COUNT(DISTINCT device_id).
    private const string KindInUseSql = $@"SELECT COUNT(*)::int FROM seat_lease
WHERE kind = @Kind AND released_at IS NULL AND NOT is_deleted
  AND heartbeat_at >= now() - {StaleInterval}";
    private const string PosInUseSql =
        $@"SELECT COUNT(DISTINCT device_id)::int FROM seat_lease
WHERE kind = '{SeatKinds.Pos}' AND released_at IS NULL AND NOT is_deleted
  AND heartbeat_at >= now() - {StaleInterval}";
    /// <summary>
    /// DbSeatCounter runs these exact strings, so its counts match what AcquireAsync checks against
    /// the cap.
    /// </summary>
    internal const string CounterKindSql = KindInUseSql;
    internal const string CounterPosSql = PosInUseSql;

    /// <summary>
    /// Acquire an admin seat for a (user, kind, device). Idempotent renew on a
    /// live lease for the same user/device/kind. Competing acquirers of the same
    /// kind are serialized by a transaction-scoped advisory lock. Sweeps expired
    /// leases of the kind (and releases this device's live POS leases on a fresh
    /// POS acquire) in the same transaction so a crashed holder frees its seat
    /// for whoever asks next.
    /// </summary>
    public async Task<SeatAcquireResult> AcquireAsync(Guid userId, string kind,
        string deviceLabel, CancellationToken ct = default)
    {
        // The kind is normalized before lookup, so "pos " and "POS" resolve to the same pool and
        // the same advisory lock key.
        kind = (kind ?? string.Empty).Trim().ToUpperInvariant();
        var limit = LimitFor(kind); // throws for unknown kind
        if (string.IsNullOrWhiteSpace(deviceLabel))
            throw new ArgumentException("device label / terminal is required", nameof(deviceLabel));
        // The fingerprint is prefixed with the kind, so one terminal label used for two kinds
        // yields two separate device rows.
        var fingerprint = kind + ":" + deviceLabel.Trim();
        // The cap is read before the lock is taken, so an entitlement change during the
        // transaction is not seen by this attempt.
        var cap = _ent.Cap(limit);

        await using var conn = await _db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Serialize competing acquirers PER KIND so the cap check + insert/
        // renewal is race-free; different kinds never block each other.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtext('talroria.seat_lease.' || @Kind))",
            new { Kind = kind }, transaction: tx, cancellationToken: ct));

        // Sweep expired leases of THIS kind first (crash recovery): a holder
        // that stopped heartbeating must not keep its seat forever.
        await conn.ExecuteAsync(new CommandDefinition(
            $@"UPDATE seat_lease SET released_at = now()
WHERE kind = @Kind AND released_at IS NULL AND NOT is_deleted
  AND heartbeat_at < now() - {StaleInterval}",
            new { Kind = kind }, transaction: tx, cancellationToken: ct));

        // Upsert-or-revive THIS device (unique fingerprint = kind + register/terminal).
        var deviceId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            @"INSERT INTO device (fingerprint, kind, name, last_seen)
VALUES (@Fingerprint, @Kind, @Name, now())
ON CONFLICT (fingerprint) DO UPDATE
  SET last_seen = now(), is_active = true, is_deleted = false
RETURNING id",
            new { Fingerprint = fingerprint, Kind = kind, Name = deviceLabel.Trim() },
            transaction: tx, cancellationToken: ct));

        // Idempotent renew: this user already holds a live seat of kind on this device.
        var renewId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            @"SELECT id FROM seat_lease
WHERE user_id = @UserId AND device_id = @DeviceId AND kind = @Kind
  AND released_at IS NULL AND NOT is_deleted
LIMIT 1",
            new { UserId = userId, DeviceId = deviceId, Kind = kind }, transaction: tx, cancellationToken: ct));
        // A renew returns Acquired even when the pool is at or over cap, because the held seat is
        // already counted.
        if (renewId is { } holdingRenew)
        {
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE seat_lease SET heartbeat_at = now() WHERE id = @Id",
                new { Id = holdingRenew }, transaction: tx, cancellationToken: ct));
            var usedRenew = await CountInUseAsync(conn, tx, kind, ct);
            await tx.CommitAsync(ct);
            return SeatAcquireResult.Acquired(holdingRenew, deviceId, cap, usedRenew);
        }

        // Releasing first means the device's old leases drop out of COUNT(DISTINCT device_id). The
        // device then re-enters the count through the new insert, so a rebind never needs a spare
        // seat.
        if (kind == SeatKinds.Pos)
        {
            // A POS device taking a fresh POS seat first releases its live POS
            // leases, so the device rebinds to the new holder.
            await conn.ExecuteAsync(new CommandDefinition(
                $@"UPDATE seat_lease SET released_at = now()
WHERE kind = '{SeatKinds.Pos}' AND device_id = @DeviceId AND released_at IS NULL AND NOT is_deleted",
                new { DeviceId = deviceId }, transaction: tx, cancellationToken: ct));
        }
        var inUse = await CountInUseAsync(conn, tx, kind, ct);
        // Counting happens after the sweep and POS release under the lock. With cap 0, every fresh
        // acquire is refused.
        if (inUse >= cap)
        {
            // The transaction is committed instead of rolled back so the sweep and device upsert
            // still take effect on a refusal.
            await tx.CommitAsync(ct); // persist the sweep/revive; still full
            return SeatAcquireResult.Full(cap, inUse);
        }

        var leaseId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            @"INSERT INTO seat_lease (user_id, device_id, kind)
VALUES (@UserId, @DeviceId, @Kind)
RETURNING id",
            new { UserId = userId, DeviceId = deviceId, Kind = kind },
            transaction: tx, cancellationToken: ct));
        await tx.CommitAsync(ct);
        // For POS this returned count can overstate by one when the same device already held a
        // lease under another user; that lease was released above, so the pool count itself stays
        // correct.
        return SeatAcquireResult.Acquired(leaseId, deviceId, cap, inUse + 1);
    }

    /// <summary>Renew a live seat's heartbeat. False if the lease is gone/released.</summary>
    public async Task<bool> HeartbeatAsync(Guid leaseId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct);
        // No staleness check is made here, so a lease past the window but not yet swept can still
        // be revived by a heartbeat.
        var n = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE seat_lease SET heartbeat_at = now()
WHERE id = @Id AND released_at IS NULL AND NOT is_deleted",
            new { Id = leaseId }, cancellationToken: ct));
        // A false result tells the caller the seat is gone, and it must acquire again.
        return n > 0;
    }

    /// <summary>Release a live seat. False if the lease is already gone/released.</summary>
    public async Task<bool> ReleaseAsync(Guid leaseId, CancellationToken ct = default)
    {
        await using var conn = await _db.OpenConnectionAsync(ct);
        var n = await conn.ExecuteAsync(new CommandDefinition(
            @"UPDATE seat_lease SET released_at = now()
WHERE id = @Id AND released_at IS NULL AND NOT is_deleted",
            new { Id = leaseId }, cancellationToken: ct));
        return n > 0;
    }

    /// <summary>
    /// Live seats in `kind`'s pool, same predicate as acquire. POS counts
    /// DISTINCT devices (terminal dedup); every other kind counts live leases.
    /// </summary>
    private static Task<int> CountInUseAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        string kind, CancellationToken ct) => conn.ExecuteScalarAsync<int>(new CommandDefinition(
        kind == SeatKinds.Pos ? PosInUseSql : KindInUseSql,
        new { Kind = kind }, transaction: tx, cancellationToken: ct));
}
