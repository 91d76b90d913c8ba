/*
 * Immutable records carry collections read results: collected and due totals, per-party lateness
 * trends and credit-limit excess, with nullable decimals where a figure may be absent.
 */
namespace Talroria.Edge.Domain;
public sealed record CollectionStats(decimal Collected, decimal Due, decimal? Effectiveness, decimal? PriorEffectiveness);
public sealed record PayerTrend(Guid PartyId, string Code, string Name, decimal? DaysLateBefore, decimal? DaysLateNow, decimal? Change, decimal PaidNow, decimal Overdue, string Status);
public sealed record CreditBreach(Guid PartyId, string Code, string Name, decimal Balance, decimal Limit, decimal Excess, decimal UtilisationPct);
