/*
 * Holds seven optional dashboard inputs as strings, each null when omitted, compared by record
 * value equality.
 */
namespace Talroria.Edge.Api.Garage
{
    internal sealed record DashboardQuery(
        string? From = null,
        string? ProductivityFrom = null,
        string? Branch = null,
        string? Payer = null,
        string? AsOf = null,
        string? ExtrasDays = null,
        string? BoardSize = null);
}
