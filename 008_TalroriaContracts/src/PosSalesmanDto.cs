/*
 * Two immutable positional records carry salesman data and per-employee commission values.
 */
namespace Talroria.Contracts;

public record PosSalesmanDto(
    string Code,
    string Name,
    decimal CommissionPct);

/// <summary>
/// Record equality compares both EmployeeCode and Pct by value.
/// </summary>
public record PosSalesmanCommissionDto(
    string EmployeeCode,
    decimal Pct);
