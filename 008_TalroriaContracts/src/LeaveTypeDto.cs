/*
 * Positional record that returns one leave type; DaysPerYear may be null.
 */
namespace Talroria.Contracts;

public record LeaveTypeDto(Guid Id, string Code, string Name, string NameAr, bool IsPaid, decimal? DaysPerYear,
    bool ProRata, int EligibleAfterMonths, bool IsActive, bool IsBuiltin);
