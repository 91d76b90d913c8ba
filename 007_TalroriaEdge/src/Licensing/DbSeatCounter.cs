using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;

namespace Talroria.Edge.Licensing;

/// <summary>
/// Edge-local seat projection. Live seat = un-released, unexpired
/// (&lt; <see cref="SeatLeases.StaleAfter"/>: stale), non-deleted LEASE of that KIND:
/// desktop/web/mobile pools = COUNT(*) of those live leases; the POS pool =
/// COUNT(DISTINCT device_id) (terminal dedup). Seat truth lives in the same
/// DB as users/plans.
/// </summary>
public sealed class DbSeatCounter : ISeatCounter
{
    private readonly NpgsqlDataSource _db;

    public DbSeatCounter(NpgsqlDataSource db) => _db = db;

    public int InUse(Limit l)
    {
        using var conn = _db.OpenConnection();
        // Each call opens its own connection outside any lock, so a count can drift from a
        // concurrent acquire's view.
        return l switch
        {
            Limit.Desktop => conn.ExecuteScalar<int>(
                SeatLeases.CounterKindSql, new { Kind = SeatKinds.Desktop }),
            Limit.WebBrowser => conn.ExecuteScalar<int>(
                SeatLeases.CounterKindSql, new { Kind = SeatKinds.Web }),
            Limit.LicenseMobile => conn.ExecuteScalar<int>(
                SeatLeases.CounterKindSql, new { Kind = SeatKinds.Mobile }),
            Limit.Pos => conn.ExecuteScalar<int>(SeatLeases.CounterPosSql),
            // Licensee installations = ACTIVE, non-deleted device records of any kind.
            Limit.LicenseInstallation => conn.ExecuteScalar<int>(
                "SELECT COUNT(*)::int FROM device WHERE is_active AND NOT is_deleted"),
            Limit.Company => conn.ExecuteScalar<int>(
                "SELECT COUNT(*)::int FROM company WHERE NOT is_deleted"),
            Limit.Branch => conn.ExecuteScalar<int>(
                "SELECT COUNT(*)::int FROM branch WHERE NOT is_deleted"),
            _ => 0,
        };
    }
}
