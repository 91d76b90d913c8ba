namespace Talroria.Edge.Domain.Garage;

/// <summary>工賃効率ドリルダウン1件分（担当者帰属込み）</summary>
public sealed record LabourEfficiencyLine(
    Guid JobId,
    string DocNo,
    string Plate,
    DateOnly CompletedOn,
    Guid? TechnicianId,
    string? TechnicianName,
    decimal SoldHours,
    decimal ClockedHours,
    string Result,
    decimal? HoursOver);
