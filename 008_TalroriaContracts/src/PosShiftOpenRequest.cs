/*
 * Request to open a shift on a terminal with an opening float; Date may be omitted.
 */
namespace Talroria.Contracts;

public record PosShiftOpenRequest(string Terminal, decimal OpeningFloat, string? Date = null);
