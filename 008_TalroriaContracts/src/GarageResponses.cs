/*
 * Immutable response records for the day-close view and for driver assignment.
 */
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// The last three parameters are optional, defaulting to false and zero, so they must stay after
/// the required ones.
/// </summary>
public record GarageDayCloseDto(
    string Date,
    string Today,
    string Scope,
    string Currency,
    int Decimals,
    int Receipts,
    int Refunds,
    decimal Other,
    IReadOnlyList<GarageDayCloseModeDto> Modes,
    IReadOnlyList<GarageDayCloseRecordDto> Closes,
    bool Closed,
    bool CanClose,
    bool CanReopen,
    bool CanSeeAll,
    decimal Tolerance,
    bool PostVariance = false,
    decimal OpeningFloat = 0m,
    decimal OpeningFloatDefault = 0m);

/// <summary>
/// Repeats JobDriverRequest's two fields and adds a DraftsUpdated count.
/// </summary>
public record JobDriverDto(string DriverName, string DriverMobile, int DraftsUpdated);
