namespace Talroria.Edge.Domain.Garage;

/// <summary>One day's payments for a source and payment mode, with their count and amount.</summary>
public sealed record PaymentDayGroup(DateOnly Day, string Source, string Mode, int Payments, decimal Amount);

/// <summary>On-account amount for one day.</summary>
public sealed record OnAccountDay(DateOnly Day, decimal Amount);
