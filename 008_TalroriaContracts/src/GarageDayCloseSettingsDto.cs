using System.Collections.Generic;

namespace Talroria.Contracts;

// Moved here from GarageDayClose.cs (that file's other types repeat ones built elsewhere; it stays out of the build).

/// <summary>
/// Decimals sits beside Currency, so the settings carry the rounding precision that goes with
/// the configured currency.
/// </summary>
public record GarageDayCloseSettingsDto(
    decimal Tolerance,
    bool PostVariance,
    string AccountCode,
    string AccountName,
    string Currency,
    int Decimals);

/// <summary>
/// Tolerance and PostVariance are nullable, so a request can leave either unset and still be a
/// valid shape.
/// </summary>
public record GarageDayCloseSettingsRequest(
    decimal? Tolerance,
    bool? PostVariance,
    string AccountCode);
