/*
 * Shift record matching PosShiftDto's first three fields but without OpeningFloat.
 */
namespace Talroria.Contracts;

public record PosShiftOpenResult(Guid ShiftId, string Terminal, DateTime OpenedAt);
