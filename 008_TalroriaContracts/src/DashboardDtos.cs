/*
 * Immutable records that carry dashboard data: stock shortfalls, late and waiting jobs,
 * yesterday's collections, summary tiles and segment counts.
 */
namespace Talroria.Contracts;

/// <summary>
/// Negative defaults to false, so callers can leave it out; quantities travel as strings.
/// </summary>
public sealed record DashboardStockWarningDto(Guid ItemId, string ItemCode, string ItemName, string Needed, string Available, bool Negative = false);
public sealed record DashboardLateCarDto(Guid JobId, string DocNo, string Plate, string VehicleText, string PartyName, int DaysLate);
/// <summary>
/// Amount and DaysWaiting are nullable, so a missing value stays distinct from zero.
/// </summary>
public sealed record DashboardWaitingCarDto(Guid JobId, string DocNo, string Plate, string PartyName, decimal? Amount, int? DaysWaiting);
public sealed record DashboardYesterdayDto(string Day, decimal? CollectedTotal, IReadOnlyList<DashboardModeDto> CollectedByMode);
public sealed record DashboardTileDto(string Code, string Name, int Count, decimal? Amount, int TodayCount);
public sealed record DashboardSegmentDto(string Code, int Count);
