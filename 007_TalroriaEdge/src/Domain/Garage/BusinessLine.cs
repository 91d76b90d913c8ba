using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>One period's production / invoicing / cash-collection numbers.</summary>
public sealed record BusinessLine(string Period, DateOnly From, DateOnly To, int JobsOpened, int JobsDelivered,
    int Invoices, decimal Net, decimal Vat, decimal Invoiced, decimal Collected, decimal? AvgDaysInGarage);
