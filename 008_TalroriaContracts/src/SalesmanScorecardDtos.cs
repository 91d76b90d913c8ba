/*
 * Immutable positional records carrying a salesman scorecard result, its leakage and target rows,
 * and the request and result of an exception rule run.
 */
namespace Talroria.Contracts;

public sealed record LeakageRow(string DocNo, string Customer, string Salesman,
    decimal PolicyCapPct, decimal GivenPct, decimal ExcessAed, string? ApprovedBy, bool SelfApproved);

public sealed record TargetRow(string Salesman, decimal RevenueTarget, decimal RevenueAchieved,
    decimal RevenuePct, decimal GpTarget, decimal GpAchieved, decimal GpPct, bool HasTarget);

/// <summary>
/// Record equality compares the array members by reference, so two results holding equal rows in
/// separate arrays are not equal.
/// </summary>
public sealed record SalesmanScorecardResult(string Title, string Crumb, SalesmanRow[] Rows, SalesmanRow Totals,
    LeakageRow[] Leakage, decimal LeakageTotal, TargetRow[] Targets, bool TargetsConfigured, long Ms, string Note);

/// <summary>
/// Leaving AsOf out of the constructor call sets it to null.
/// </summary>
public sealed record ExceptionRunRequest(string? AsOf = null);
public sealed record ExceptionRunResult(int RulesTotal, int RulesEvaluated, int Raised, string[] NotEvaluable, long Ms);
