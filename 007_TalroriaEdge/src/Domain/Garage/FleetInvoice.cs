/*
 * Fleet invoicing records: each invoice with its outstanding balance, summed totals including
 * amounts received, and invoices grouped per plate with their totals.
 */
namespace Talroria.Edge.Domain.Garage;

public sealed record FleetInvoice(Guid Id, string No, DateOnly Date, string Plate, string? JobNo, string? Lpo, decimal Amount, decimal Vat, decimal Total, decimal Outstanding, string? ManualRef = null);

public sealed record FleetTotals(int Count, decimal Amount, decimal Vat, decimal Total, decimal Received, decimal Outstanding);

public sealed record FleetCar(string Plate, FleetTotals Totals, IReadOnlyList<FleetInvoice> Invoices);
