namespace Talroria.Contracts;

/// <summary>
/// Request body for creating or updating a Satış Akışı sales plan.
/// </summary>
public record SaPlanRequest(
    Guid? SalesmanId = null,
    string? Period = null,
    int? DailyVisitTarget = null,
    int? TargetVisits = null,
    decimal? TargetSales = null,
    decimal? TargetCollection = null,
    int? TargetNewCustomers = null,
    string? Notes = null,
    string? GenerateFrom = null
);
