using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Security.Model;

/// <summary>
/// Resolves a user’s effective data scope into branch id/code sets, so the
/// org-structure endpoints (warehouses, racks, branches) can be trimmed.
/// Codes matter because warehouses reference branches by branch code, not branch id.
/// </summary>
public static class ScopeLists
{
    public sealed record Allowed(HashSet<Guid> BranchIds, HashSet<string> BranchCodes,
        HashSet<Guid>? WarehouseIds,    // non-null when warehouses are scoped
        bool BranchRestricted);         // the branch set genuinely narrows

    /// <summary>null = unrestricted (admin, or both branch & warehouse scope ALL).</summary>
    public static async Task<Allowed?> ResolveAsync(NpgsqlConnection conn, Guid companyId, TalroriaUser? user, CancellationToken ct)
    {
        if (user is null || user.IsAdmin) return null;
        var read = user.EffectiveScope.Read;
        if (read.Branches is null && read.Warehouses is null) return null;

        var ids = new HashSet<Guid>(read.Branches ?? Array.Empty<Guid>());
        var codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (read.Branches is { } bs)
        {
            var rows = await conn.QueryAsync<string>(new CommandDefinition(
                "SELECT code FROM branch WHERE company_id = @CompanyId AND id = ANY(@Ids)",
                new { CompanyId = companyId, Ids = bs.ToArray() }, cancellationToken: ct));
            foreach (var c in rows) codes.Add(c);
        }
        return new Allowed(ids, codes, read.Warehouses is null ? null : new HashSet<Guid>(read.Warehouses), read.Branches is not null);
    }

    public static List<BranchDto> Branches(Allowed? a, List<BranchDto> all)
        => a?.BranchRestricted == true ? all.Where(b => a.BranchIds.Contains(b.Id)).ToList() : all;

    public static List<WarehouseDto> Warehouses(Allowed? a, List<WarehouseDto> all) => a is null ? all
        : all.Where(w => a.WarehouseIds is not null
            ? a.WarehouseIds.Contains(w.Id) && (!a.BranchRestricted || (w.BranchCode is not null && a.BranchCodes.Contains(w.BranchCode)))
            : w.BranchCode is not null && a.BranchCodes.Contains(w.BranchCode)).ToList();

    /// <summary>Racks follow their warehouse — the warehouse already encodes both the branch and the
    /// warehouse-id restrictions, so filtering racks by warehouse code covers both.</summary>
    public static List<RackDto> Racks(Allowed? a, List<RackDto> all, IEnumerable<WarehouseDto> visibleWarehouses)
    {
        if (a is null) return all;
        var codes = new HashSet<string>(visibleWarehouses.Select(w => w.Code), StringComparer.OrdinalIgnoreCase);
        return all.Where(r => codes.Contains(r.WarehouseCode)).ToList();
    }

    /// <summary>May the caller see a row with this branch code?</summary>
    public static bool CodeVisible(Allowed? a, string? branchCode)
        => a is null || !a.BranchRestricted || string.IsNullOrEmpty(branchCode) || a.BranchCodes.Contains(branchCode);
}
