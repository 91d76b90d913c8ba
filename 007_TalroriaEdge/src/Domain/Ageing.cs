/*
 * Immutable records hold an ageing report: amounts split into age buckets and per party, sides
 * that combine totals, buckets, parties and top concentration rows, and monthly trend points.
 */
namespace Talroria.Edge.Domain;

public sealed record AgeBucket(string Key, string Label, decimal Amount, decimal Share);

public sealed record AgeingParty(
    Guid PartyId,
    string Code,
    string Name,
    decimal NotDue,
    decimal B1To30,
    decimal B31To60,
    decimal B61To90,
    decimal Over90,
    decimal Total,
    decimal Overdue);

public sealed record ConcentrationRow(string Name, decimal Amount, decimal Share);

/// <summary>
/// The two share fields are nullable while every amount is not, so a side can carry its totals with
/// no share value set.
/// </summary>
public sealed record AgeingSide(
    string Kind,
    decimal Total,
    decimal Overdue,
    decimal? OverdueShare,
    List<AgeBucket> Buckets,
    List<AgeingParty> Parties,
    int PartyCount,
    List<ConcentrationRow> Top,
    decimal? Top5Share,
    decimal LedgerBalance,
    decimal Unmatched);

public sealed record TrendPoint(string Month, string AsOf, decimal? Dso, decimal? Dpo);
