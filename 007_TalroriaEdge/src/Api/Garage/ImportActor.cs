using System;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// What the caller is and whether they may write: the resolved company and
/// user, the optional branch, and the two permission routes — the
/// entitlements and the legal-catalog grids.
/// </summary>
internal sealed record ImportActor(
    Guid CompanyId,
    Guid UserId,
    Guid? BranchId,
    TalroriaUser? User,
    IEntitlements Ent,
    NpgsqlDataSource Db,
    RequestScope Scope,
    IUserContextAccessor Users,
    SecuritySchema Schema,
    IAuditWriter Audit)
{
    /// <summary>
    /// Who the caller is — company, user, branch — the entitlements handle
    /// and the two permission routes.
    /// </summary>
    public static async Task<ImportActor> CreateAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IUserContextAccessor users, SecuritySchema schema, IAuditWriter audit,
        CancellationToken ct)
        => new(
            await scope.CompanyIdAsync(ct),
            await scope.UserIdAsync(ct),
            await scope.BranchIdAsync(ct),
            await scope.UserAsync(ct),
            ent, db, scope, users, schema, audit);

    /// <summary>
    /// The caller's gate: <see cref="TalroriaUser.Has"/> with the legal-catalog
    /// grids where the company has a catalog, and otherwise the entitlements.
    /// </summary>
    public async Task<bool> MayAsync(string permKey, CancellationToken ct)
    {
        // The catalog route can only grant, never deny: if the company has a catalog but the user
        // is unresolved or lacks the key in the grids, the check still falls through to the
        // entitlements. The catalog lookup runs first on every call, even when no user is
        // resolved.
        if (await Schema.HasPermCatalogAsync(ct) && User is { } usr && usr.Has(permKey))
            return true;
        // Reached when there is no catalog, no resolved user, or the grids refuse the key: the
        // licence must carry the garage and the signed-in user must hold the key.
        return GarageAccess.Gate(Ent) is null && await Scope.PermissionAsync(permKey, ct);
    }
}
