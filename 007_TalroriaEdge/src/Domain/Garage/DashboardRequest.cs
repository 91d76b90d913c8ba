/*
 * Positional record bundling a start date, payer, two counts and visibility flags; CanSeeInsurance
 * defaults to true when omitted.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record DashboardRequest(
    DateOnly From,
    string Payer,
    int ExtrasDays,
    int BoardSize,
    bool CanSeePrices,
    bool CanSeeCost,
    bool CanSeeInsurance = true);
