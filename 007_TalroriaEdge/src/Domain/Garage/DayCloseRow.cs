namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One day of close summary rows.
/// </summary>
public sealed record DayCloseRow(DateOnly Day, int Closes, decimal Variance);
