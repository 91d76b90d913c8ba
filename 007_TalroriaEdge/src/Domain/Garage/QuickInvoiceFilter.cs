namespace Talroria.Edge.Domain.Garage;

/// <summary>Filters for the quick-invoice queue.</summary>
public sealed record QuickInvoiceFilter(DateOnly? From = null, DateOnly? To = null, string? Q = null,
    IReadOnlyList<string>? Statuses = null, Guid? DocId = null, string? Party = null, int Page = 1, int Size = 25);
