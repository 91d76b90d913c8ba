using System.Collections.Generic;

namespace Talroria.Edge.Domain;

/// <summary>The raw score inputs. Fields that can't be measured stay null.</summary>
public sealed record HealthInputs(
    decimal Sales, decimal PriorSales, decimal GrossProfit, decimal PriorGrossProfit,
    decimal? Cash = null, decimal? MonthlyOutgoings = null,
    decimal? ReceivablesTotal = null, decimal? ReceivablesOverdue = null,
    int? StockItems = null, int? StockProblems = null);

/// <summary>One scored component. Key is a stable machine identifier.</summary>
public sealed record HealthComponent(
    string Key, string Label, int Weight, decimal? Points,
    string Status, string Rule, string Reason);

/// <summary>The result of a health measurement. AvailableWeight reports how much of the model
/// could actually be measured.</summary>
public sealed record HealthScore(
    int? Score, string? Band, string Summary, int AvailableWeight,
    IReadOnlyList<HealthComponent> Components);
