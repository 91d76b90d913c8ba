/*
 * Declares immutable, data-only records for a job's event timeline, a customer's vehicles with
 * visit figures, and a customer's jobs with money amounts.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

public sealed record JobTimelineDto(
    Guid JobId,
    string Currency,
    bool AmountsHidden,
    IReadOnlyList<JobTimelineEventDto> Events);

/// <summary>
/// LastVisit is held as a string, not a date type, and LastOdometer may be null.
/// </summary>
public sealed record CustomerCarDto(
    Guid VehicleId,
    string Plate,
    string VehicleText,
    bool IsActive,
    int Visits,
    string? LastVisit,
    decimal? LastOdometer);

/// <summary>
/// JobValue, Invoiced and Outstanding are nullable, so a missing amount stays distinct from zero.
/// </summary>
public sealed record CustomerJobDto(
    Guid JobId,
    string DocNo,
    string Date,
    string Plate,
    string VehicleText,
    string StateCode,
    string StateName,
    decimal? JobValue,
    decimal? Invoiced,
    decimal? Outstanding,
    string MoneyStatus);
