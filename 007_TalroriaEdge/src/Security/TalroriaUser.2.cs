using System.Security.Claims;

namespace Talroria.Edge.Security;

public sealed record TalroriaUser(
    Guid UserId,
    string Username,
    IReadOnlySet<string> Roles,
    IReadOnlySet<string> Permissions,
    bool CanSeeCost,
    bool CanEditPrice,
    decimal? MaxDiscountPct,
    bool CreditOverride,
    IReadOnlyList<Guid> AllowedBranchIds,
    bool AllBranches)
{

    /// <summary>"Admin" passes every permission check, and an admin's own <c>CanSeeCost=false</c> or
    /// <c>MaxDiscountPct</c> is not used to refuse them -- hence the separate <c>Effective*</c> surface below.</summary>
    public bool IsAdmin => Roles.Contains("Admin");

    public bool Has(string permKey) => IsAdmin || Permissions.Contains(permKey);

    public bool CanUseBranch(Guid branchId) => EffectiveAllBranches || AllowedBranchIds.Contains(branchId);

    public bool EffectiveCanSeeCost => IsAdmin || CanSeeCost;
    public bool EffectiveCanEditPrice => IsAdmin || CanEditPrice;
    public bool EffectiveCreditOverride => IsAdmin || CreditOverride;
    public decimal? EffectiveMaxDiscountPct => IsAdmin ? null : MaxDiscountPct;
    public bool EffectiveAllBranches => IsAdmin || AllBranches;
}
