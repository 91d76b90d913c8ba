namespace Talroria.Contracts;

// The exception inbox: logged exceptions with per-category totals of the
// amount at stake.

public sealed record ExceptionDto(Guid Id, string Code, string Name, string Category, string Severity, string EntityType, Guid? EntityId,
    string EntityLabel, decimal AmountAtStake, string Status, string DetectedAt, string? Note, string Owner);

/// <summary>
/// Count and AmountAtStake summarise the exceptions in one category.
/// </summary>
public sealed record ExceptionCategoryTotal(string Category, int Count, decimal AmountAtStake);

/// <summary>
/// TotalAtStake and Count are sent as their own fields beside Rows.
/// </summary>
public sealed record ExceptionListResult(ExceptionDto[] Rows, ExceptionCategoryTotal[] ByCategory, decimal TotalAtStake, int Count);
