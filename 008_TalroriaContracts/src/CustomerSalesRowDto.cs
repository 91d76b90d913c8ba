namespace Talroria.Contracts;

/// <summary>
/// One customer line for the sales leaderboard.
/// </summary>
public sealed record CustomerSalesRowDto(
    string Key,
    Guid PartyId,
    string Label,
    string Phone,
    int Jobs,
    int Invoices,
    decimal? Revenue,
    decimal? Owes,
    string LastVisitOn,
    int? DaysSince,
    decimal? SharePct);
