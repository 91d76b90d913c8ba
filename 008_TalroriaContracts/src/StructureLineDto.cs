namespace Talroria.Contracts;

// ------------------------------------------------------------------
// Salary Structure per employee.
//
// Each line is an earning/deduction assigned to an employee.
//
// Vocabulary:
//   Kind:  EARNING | DEDUCTION
//   Calc:  FIXED | PER_DAY | PCT_BASIC
// ------------------------------------------------------------------

/// <summary>
/// A salary structure line as returned by the API, joined with the
/// pay-head master for convenience.
/// </summary>
public record StructureLineDto(
    Guid PayHeadId,
    string Code,
    string Name,
    string Kind,
    string Calc,
    decimal Value,
    decimal Amount,
    string EffectiveFrom,
    string EffectiveTo,
    string Note);
