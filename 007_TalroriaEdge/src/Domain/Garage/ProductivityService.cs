namespace Talroria.Edge.Domain.Garage;

/// <summary>技術者1人分の P&amp;L 行</summary>
public sealed record ProductivityLine(
    Guid TechnicianId,
    string Name,
    string Skill,
    string Presence,
    decimal SoldHours,
    decimal ClockedHours,
    decimal? EfficiencyPct,
    int Jobs);

/// <summary>P&amp;L 集計結果（担当あり行＋担当なし行＋月計）</summary>
public sealed record ProductivityResult(
    IReadOnlyList<ProductivityLine> Technicians,
    decimal UnassignedSoldHours,
    decimal TotalSoldHours,
    decimal TotalClockedHours,
    decimal? TotalEfficiencyPct,
    int TotalJobs);
