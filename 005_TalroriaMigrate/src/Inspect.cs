namespace Talroria.Migrate;

/// <summary>
/// What a source database holds, with row counts, before anything is written anywhere.
/// </summary>
public sealed record InspectResult(
    string Database,
    string? CompanyName,
    string? CompanyTrn,
    DateTime? BooksBegin,
    IReadOnlyDictionary<string, long> Counts,
    // First and last transaction date, where the source has any.
    DateTime? FirstDate,
    DateTime? LastDate,
    IReadOnlyList<Finding> Findings);

/// <summary>A number the operator should read before going further.</summary>
public sealed record Finding(string Code, string Area, long Count, decimal Amount, string Text);
