namespace Talroria.Edge.Domain;

/// <summary>
/// What a submitted document reports back: its id, its number and its posted totals.
/// </summary>
public sealed record SubmitResult(
    Guid DocId,
    string DocNo,
    decimal TotalDebit,
    decimal TotalCredit);
