namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// Count, Net, Vat, Amount and MonthToDate are nullable, so a line may leave any of them unset.
/// </summary>
public sealed record DailyLine(
    string Section,
    string Metric,
    int? Count,
    decimal? Net,
    decimal? Vat,
    decimal? Amount,
    decimal? MonthToDate,
    string Note);
