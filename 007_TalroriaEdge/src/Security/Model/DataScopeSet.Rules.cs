namespace Talroria.Edge.Security.Model;

public sealed partial class DataScopeSet
{
    /// <summary>True when any dimension other than the branch is narrowed (the rules beyond the old
    /// branch-only behaviour).</summary>
    public bool HasAdvanced =>
        Warehouses != null || CostCenters != null || JobCenters != null || ProjectCenters != null
        || PartyGroups != null || OwnOnly || DocStatuses != null || MaxAmount != null;

    /// <summary>The in-memory twin of <see cref="DocSql"/>: whether one document's facts fall inside
    /// every narrowed dimension.</summary>
    public bool Allows(DocFacts f)
    {
        if (IsUnrestricted) return true;
        if (Branches != null && (f.BranchId is not { } b || !Branches.Contains(b))) return false;
        if (Warehouses != null && f.WarehouseId is { } w && !Warehouses.Contains(w)) return false;
        if (PartyGroups != null && f.HasParty
            && (f.PartyTerritoryId is not { } t || !PartyGroups.Contains(t))) return false;
        // The centres are reached through the posted ledger, except on the user's own draft.
        var ownDraft = f.Status == "DRAFT" && f.CreatedBy == UserId;
        if (!ownDraft && !Centre(CostCenters, f.LedgerCostCenters)) return false;
        if (!ownDraft && !Centre(JobCenters, f.LedgerJobCenters)) return false;
        if (!ownDraft && !Centre(ProjectCenters, f.LedgerProjectCenters)) return false;
        if (OwnOnly && f.CreatedBy != UserId) return false;
        if (DocStatuses != null && !DocStatuses.Contains(f.Status, StringComparer.Ordinal)) return false;
        if (MaxAmount is { } max && f.GrandTotal > max) return false;
        return true;
    }

    private static bool Centre(Guid[]? allowed, Guid[] ledger) =>
        allowed == null || ledger.Any(allowed.Contains);
}
