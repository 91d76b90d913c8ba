using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Сводка по прошлым визитам единицы техники: количество визитов и работ,
/// даты первого и последнего визита, валюта, суммы по счетам и разбивка по
/// плательщикам.
/// </summary>
public record VehicleHistorySummaryDto(
    int VisitCount,
    int JobCount,
    int QuickInvoiceCount,
    string? FirstVisitDate,
    string? LastVisitDate,
    string? Currency,
    decimal? InvoicedTotal,
    decimal? OutstandingTotal,
    decimal? OwnerOutstanding,
    bool HasForeignCurrency,
    IReadOnlyList<VehiclePayerTotalDto> ByPayer,
    int LegacyVisitCount = 0,
    decimal? LegacyInvoicedTotal = null);

/// <summary>
/// Element of <see cref="VehicleHistorySummaryDto.ByPayer"/> — totals per Payer
/// for the unit of equipment.
/// </summary>
public record VehiclePayerTotalDto(
    Guid PartyId,
    string? PartyCode,
    string? PartyName,
    decimal? Invoiced,
    decimal? Outstanding);
