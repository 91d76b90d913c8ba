namespace Talroria.Edge.Api.Garage;

/// <summary>
/// The accountant's reports for a garage: what was brought in, what it cost, and what no invoice
/// has yet covered.
/// </summary>
/// <param name="AsOf">the latest posting date to count, inclusive; null is everything there is</param>
internal sealed record DailyQuery(string? Date = null, string? Branch = null, string? AsOf = null);

/// <param name="From">first date, inclusive</param>
/// <param name="To">last date, inclusive</param>
/// <param name="Q">free text search</param>
/// <param name="Branch">department id</param>
/// <param name="Payer">which payer</param>
/// <param name="Party">the payer's party id</param>
/// <param name="AsOf">the latest posting date to count, inclusive; null is everything there is</param>
internal sealed record VehicleSalesQuery(
    string? From = null, string? To = null, string? Branch = null, string? Payer = null,
    string? Party = null, string? Q = null, string? AsOf = null);

/// <param name="AsOf">the latest posting date to count, inclusive; null is everything there is</param>
internal sealed record BusinessQuery(
    string? From = null, string? To = null, string? By = null, string? Branch = null, string? Payer = null,
    string? AsOf = null);
