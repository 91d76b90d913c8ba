/*
 * Records for a usage query: a filter with a date range, grouping, branch scope and row limit, and
 * result rows whose margin figures derive from cost and part sales only when parts are present.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record UsageFilter(
    DateOnly From,
    DateOnly To,
    string    GroupBy,
    string    ItemGroup,
    string    Kind,
    Guid?     PartyId,
    string    Make,
    IReadOnlyCollection<Guid> JobIds,
    bool      AllBranches,
    IReadOnlyCollection<Guid> Allowed,
    int       MaxRows,
    string?   ItemCode = null);

public sealed record UsageRow(
    string  Key,
    string  Label,
    Guid?   ItemId,
    string? ItemCode,
    string  ItemName,
    string  Kind,
    string  GroupName,
    string  Uom,
    decimal Qty,
    decimal QtyInvoiced,
    decimal QtyIssued,
    int     Jobs,
    decimal Cost,
    decimal Sales,
    decimal PartSales,
    bool    HasParts,
    string? LastSoldOn,
    string? Supplier)
{
    /// <summary>
    /// Null rather than zero for rows without parts; e.g. PartSales 150 and Cost 100 give 50.
    /// </summary>
    public decimal? Margin    => HasParts ? PartSales - Cost : null;
    public decimal? PartsCost => HasParts ? Cost : null;   // alias
    /// <summary>
    /// The margin is measured against PartSales, not total Sales, by passing both to GaragePct.One.
    /// </summary>
    public decimal? MarginPct => HasParts ? GaragePct.One(PartSales - Cost, PartSales) : null;
}
