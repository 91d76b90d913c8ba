/*
 * Carries one party's statement for a month as immutable positional data: month totals, Lpos
 * lines, brought-forward balance and count, total outstanding, ageing buckets and notes.
 */
namespace Talroria.Contracts;

/// <summary>
/// Parameters from Decimals onward are optional; when omitted, Decimals is 2, the text fields are
/// null and EmailReady is false.
/// </summary>
public sealed record GarageFleetStatementDto(
    Guid PartyId, string? PartyCode, string PartyName, string? PartyNameAr, string? Trn,
    string Month, string From, string To, string? Currency,
    int? CreditDays, decimal? CreditLimit, int CarCount,
    GarageFleetTotalsDto MonthTotals,
    IReadOnlyList<GarageFleetLpoDto> Lpos,
    decimal BroughtForward, int BroughtForwardCount, decimal TotalOutstanding,
    IReadOnlyList<GarageFleetAgeDto> Ageing, IReadOnlyList<string> Notes,
    int Decimals = 2,
    string? CompanyName = null, string? CompanyNameAr = null, string? CompanyPhone = null,
    string? PartyMobile = null, string? PartyEmail = null, bool EmailReady = false)
{
}
