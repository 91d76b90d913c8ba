using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The member's access window for the financial digest: whether prices and costs may be
/// seen, and which branches are in scope.
/// </summary>
public sealed record DigestAccess(bool CanSeePrices, bool CanSeeCost, bool AllBranches, IReadOnlyCollection<Guid> AllowedBranchIds)
{
    /// <summary>
    /// The owner sees prices and costs across all branches. The allowed-branch list is empty
    /// because AllBranches bypasses the branch check.
    /// </summary>
    public static DigestAccess Owner { get; } = new(true, true, true, Array.Empty<Guid>());
}
