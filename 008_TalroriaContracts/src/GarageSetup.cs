using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Body for a garage setup-wizard action. Each action takes either just the
/// `Action` name or an additional `Step` key the action expects.
/// </summary>
public record GarageSetupActionRequest(string Action, string? Step = null);

/// <summary>
/// Generic paged response wrapper — shape `{ items, total, page, size }`.
/// </summary>
public record PagedResult<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Page,
    int Size);
