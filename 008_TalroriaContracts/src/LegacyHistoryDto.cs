/*
 * Immutable record with value equality that carries one vehicle's legacy visits plus counts, an
 * optional invoiced total and optional date strings.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public record LegacyHistoryDto(
    Guid VehicleId,
    IReadOnlyList<LegacyVisitDto> Visits,
    int Total,
    int ClosedCount,
    int OpenCount,
    decimal? InvoicedTotal,
    string? FirstVisitDate,
    string? LastVisitDate,
    bool AmountsHidden);
