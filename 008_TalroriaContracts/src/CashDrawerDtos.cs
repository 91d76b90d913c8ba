/*
 * Request and result records for a cash-drawer kick; Reason defaults to "DEMAND" when omitted.
 */
namespace Talroria.Contracts;

public record CashDrawerKickRequestDto(Guid? ShiftId, string Terminal, string Reason = "DEMAND");
public record CashDrawerKickResultDto(bool Kicked, string Printer, string Detail);
