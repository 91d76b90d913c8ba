/*
 * Wraps a single decimal, DayBasis, so record equality compares only that value.
 */
namespace Talroria.Contracts;

public record HrConfigDto(
    decimal DayBasis
);
