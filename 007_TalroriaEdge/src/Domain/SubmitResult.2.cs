namespace Talroria.Edge.Domain;

/// <summary>Result of a successful Post — non-null means posted (distinguishes success from idempotent no-op).</summary>
public sealed record SubmitResult(Guid DocId, string DocNo, decimal TotalDebit, decimal TotalCredit);
