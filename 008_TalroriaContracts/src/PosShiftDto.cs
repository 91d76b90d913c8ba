/*
 * Record for a till shift with its terminal, open time and opening float.
 */
namespace Talroria.Contracts;

public record PosShiftDto(Guid ShiftId, string Terminal, DateTime OpenedAt, decimal OpeningFloat);
