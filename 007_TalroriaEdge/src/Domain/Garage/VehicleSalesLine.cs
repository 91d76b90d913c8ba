using System;

namespace Talroria.Edge.Domain.Garage;

/// <summary>One vehicle's activity totals.</summary>
public sealed record VehicleSalesLine(Guid? AssetId, string? Plate, string? VehicleText, string? OwnerName,
    int Visits, int Invoices, decimal Invoiced, decimal Received, decimal Owes, DateOnly LastVisitOn);

/// <summary>One invoice with its outstanding amount.</summary>
public sealed record VehicleSalesInvoice(Guid DocId, Guid VisitId, Guid? AssetId, string? Plate, string? Make, string? Model,
    int? Year, string? OwnerName, DateOnly Date, string Status, string Currency, decimal GrandTotal, decimal Outstanding);
