namespace Talroria.Edge.Api;

/// <summary>
/// One tile of the owner's overview. <c>Tone</c> is a semantic hint for the display and
/// <c>Route</c> is the screen the tile links into.
/// </summary>
public sealed record OverviewTile(
    string Key,
    string Label,
    decimal? Value,
    decimal? Prior,
    decimal? ChangePct,
    string Delta,
    string Tone,
    string Sub,
    string Route);

/// <summary>One point of the monthly sales / gross-profit trend.</summary>
public sealed record OverviewTrendPoint(string Month, decimal Sales, decimal GrossProfit);

/// <summary>One branch of the sales, gross profit and margin comparison.</summary>
public sealed record OverviewBranch(
    Guid? Id,
    string Name,
    decimal Sales,
    decimal GrossProfit,
    decimal? MarginPct,
    decimal Prior,
    decimal? ChangePct,
    decimal? SharePct);

/// <summary>One item that needs the owner's attention.</summary>
public sealed record OverviewDecision(
    Guid Id,
    string RuleCode,
    string RuleName,
    string Category,
    string Severity,
    string EntityType,
    Guid? EntityId,
    string EntityLabel,
    decimal AmountAtStake,
    string DetectedAt);

/// <summary>
/// One analytics section that is unavailable, with the reason.
/// </summary>
public sealed record AnalyticsUnavailable(string Section, string Reason);
