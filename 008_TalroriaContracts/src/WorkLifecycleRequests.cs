/*
 * Positional request records for work lifecycle actions on lines, parts, manual time, voiding and
 * subwork marks. Four of the five accept an optional idempotency key, and times are passed as
 * strings rather than DateTime.
 */
using System;


namespace Talroria.Contracts;


/// <summary>
/// Done defaults to true when a caller omits it.
/// </summary>
public record WorkLineDoneRequest(
    Guid LineKey,
    bool Done = true,
    Guid? TechnicianId = null,
    string? IdempotencyKey = null);

/// <summary>
/// Taken likewise defaults to true.
/// </summary>
public record WorkPartTakenRequest(
    Guid LineKey,
    bool Taken = true,
    Guid? TechnicianId = null,
    string? Note = null,
    string? IdempotencyKey = null);

public record WorkManualTimeRequest(
    Guid TechnicianId,
    Guid? LineKey,
    string From,
    string To,
    string Reason,
    string? IdempotencyKey = null);

public record WorkVoidRequest(
    string Reason);

public record WorkSubworkMarkRequest(
    Guid DocId,
    string Mark,
    Guid? LineKey = null,
    string? OccurredAt = null,
    string? Note = null,
    string? IdempotencyKey = null);
