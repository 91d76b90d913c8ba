/*
 * Pieces the till counter handlers (PosCounterApi) call: who in the company holds the POS
 * override, the party-cleanup mark for a customer created at the till, and the created-row answer.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Api;

/// <summary>A created row's id, its parent's id (Guid.Empty when it has none) and the row as stored.</summary>
internal sealed record OkWithId(Guid Id, Guid ParentId, object? Data);

/// <summary>
/// Customers created at the till wait for a manager to tidy them up (merge a duplicate, set a
/// credit limit). The mark is written on the party in the caller's transaction, so a rollback
/// or retry drops it together with the party row.
/// </summary>
internal static class PartyCleanupQueue
{
    public static Task QueueDirectAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid partyId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition("""
            UPDATE party
            SET extra = COALESCE(extra, '{}'::jsonb) || jsonb_build_object('cleanupQueuedAt', now())
            WHERE id = @Id
            """, new { Id = partyId }, transaction: tx, cancellationToken: ct));
}

public static partial class PosApi
{
    /// <summary>Who may act for the till beyond their own rights.</summary>
    /// <param name="OverrideIds">Active users whose role in the company is Admin or allows <c>pos.override</c>.</param>
    internal sealed record PosAccess(IReadOnlySet<Guid> OverrideIds);

    internal static async Task<PosAccess> LoadPosAccessAsync(NpgsqlConnection conn, Guid companyId, CancellationToken ct)
    {
        var ids = await conn.QueryAsync<Guid>(new CommandDefinition("""
            SELECT u.id
            FROM app_user u
            WHERE u.is_active AND NOT u.is_deleted AND NOT u.is_locked
              AND EXISTS (
                    SELECT 1 FROM user_role ur
                    JOIN role r ON r.id = ur.role_id AND NOT r.is_deleted
                    LEFT JOIN role_permission rp ON rp.role_id = r.id AND rp.perm_key = 'pos.override' AND rp.allowed AND NOT rp.is_deleted
                    WHERE ur.user_id = u.id AND ur.company_id = @CompanyId AND NOT ur.is_deleted
                      AND (r.name = 'Admin' OR rp.id IS NOT NULL))
            """, new { CompanyId = companyId }, cancellationToken: ct));
        return new PosAccess(ids.ToHashSet());
    }
}
