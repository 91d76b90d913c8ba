/*
 * Saves a leave type; when omitted, it defaults to no pro-rating, no delay, and active.
 */
namespace Talroria.Contracts;

public record LeaveTypeSaveRequest(string Code, string Name, string NameAr, bool IsPaid, decimal? DaysPerYear,
    bool ProRata = false, int EligibleAfterMonths = 0, bool IsActive = true);
