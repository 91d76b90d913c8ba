namespace Talroria.Contracts;

// ------------------------------------------------------------------
// Pay Head master (user-definable earning/deduction heads).
// These heads feed the salary structure.
//
// Vocabulary:
//   Kind:  EARNING | DEDUCTION
//   Calc:  FIXED | PER_DAY | PCT_BASIC
//
// AccountCode is the optional GL head this pay head maps to.
// ------------------------------------------------------------------

/// <summary>
/// A pay head (earning or deduction) as returned by the API.
/// </summary>
public record PayHeadDto(
    Guid Id,
    string Code,
    string Name,
    string NameAr,
    string Kind,
    string Calc,
    decimal DefaultValue,
    string AccountCode,
    bool IsActive,
    bool IsBuiltin);

/// <summary>
/// Create/update request for a pay head.
/// </summary>
public record PayHeadSaveRequest(
    string Code,
    string Name,
    string NameAr,
    string Kind,
    string Calc,
    decimal DefaultValue,
    string? AccountCode = null,
    bool IsActive = true);
