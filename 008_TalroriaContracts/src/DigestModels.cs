/*
 * Immutable records holding a digest's data: technician hours, advisor check-ins, stock shortfalls
 * and bookings, with people and stock grouped into sections.
 */
namespace Talroria.Contracts;

public sealed record DigestTechnician(string Name, decimal ClockedHours, decimal SoldHours, decimal? EfficiencyPct);
public sealed record DigestAdvisor(string Name, int CheckIns, decimal? Invoiced);
/// <summary>
/// TotalEfficiencyPct and TopAdvisor are nullable, so a digest can carry no value for them.
/// </summary>
public sealed record DigestPeople(bool ClockAvailable, IReadOnlyList<DigestTechnician> Technicians,
    decimal TotalClockedHours, decimal TotalSoldHours, decimal? TotalEfficiencyPct, DigestAdvisor? TopAdvisor);

/// <summary>
/// Needed and OnHand are strings, not numbers, with Negative as a separate flag.
/// </summary>
public sealed record DigestStockLine(string ItemCode, string ItemName, string Needed, string OnHand, bool Negative);
public sealed record DigestStock(int ShortfallCount, IReadOnlyList<DigestStockLine> Shortfalls, int LowStockItems);

public sealed record DigestBooking(string Time, string Name, string Plate, string Complaint);
