namespace Talroria.Contracts;

/// <summary>
/// From and To are the only required fields. GroupBy, RankBy and Show take any string, and StarPct
/// 35m means 35 percent.
/// </summary>
public sealed record ProfitabilityRequest(
    string       From,
    string       To,
    string       GroupBy = "item",     // item | category | customer | biller | branch | day | month
    string       RankBy  = "gp",       // gp | margin | gmroi | qty | revenue
    string       Show    = "all",      // all | star | cow | puzzle | dog | drain | neversold
    string?      Branch  = null,
    bool         IncludeReturns = true,
    int?         TopN    = null,
    decimal      StarPct = 35m,        // GP% threshold
    decimal      DrainPct = 8m,
    int          NeverSoldDays = 90);
