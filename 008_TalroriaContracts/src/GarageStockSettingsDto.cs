namespace Talroria.Contracts;

/// <summary>
/// The garage stock costing settings. Fields left null are not set.
/// </summary>
public record GarageStockSettingsDto(
    string? Mode = null,
    bool? CountReserved = null,
    bool? AllowBelowZero = null);
