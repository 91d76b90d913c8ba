using System;

namespace Talroria.Contracts;

/// <summary>
/// Lean projection of a quick invoice (or credit note) row.
/// </summary>
public sealed record QuickInvoiceReportRowDto(
    Guid DocId,
    string DocType,
    string DocNo,
    string Date,
    string Status,
    string? PartyName,
    string? Plate,
    string? VehicleText,
    decimal? OdometerIn,
    string? AdvisorName,
    string? Complaint,
    int PhotoCount,
    decimal? Taxable,
    decimal? VatTotal,
    decimal? GrandTotal,
    decimal? Received,
    decimal? Outstanding,
    string PaymentStatus);
