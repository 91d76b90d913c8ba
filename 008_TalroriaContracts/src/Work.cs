/*
 * Request and response records that form a JSON contract for work timesheets and for assigning,
 * unassigning and clocking technicians on lines. Each property pins its JSON key with
 * JsonPropertyName, so the camelCase keys hold whatever naming policy the serializer uses.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Talroria.Contracts;

/// <summary>
/// One timesheet entry. Date is a string, so its format is whatever the producer writes. LineKey is
/// nullable, so a row can have no line.
/// </summary>
public record WorkTimesheetRowDto(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("technicianId")] Guid TechnicianId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("jobId")] Guid JobId,
    [property: JsonPropertyName("jobNo")] string JobNo,
    [property: JsonPropertyName("lineKey")] Guid? LineKey,
    [property: JsonPropertyName("lineLabel")] string LineLabel,
    [property: JsonPropertyName("hours")] decimal Hours,
    [property: JsonPropertyName("hasManual")] bool HasManual);

/// <summary>
/// TotalHours is carried as its own field and is not computed from Rows here.
/// </summary>
public record WorkTimesheetDto(
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("to")] string To,
    [property: JsonPropertyName("rows")] List<WorkTimesheetRowDto> Rows,
    [property: JsonPropertyName("totalHours")] decimal TotalHours);

/// <summary>
/// Record equality compares these List members by reference, so two requests with equal contents
/// but separate lists are not equal.
/// </summary>
public record WorkAssignRequest(
    [property: JsonPropertyName("lineKeys")] List<Guid> LineKeys,
    [property: JsonPropertyName("technicianIds")] List<Guid> TechnicianIds,
    [property: JsonPropertyName("estHours")] decimal? EstHours = null,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey = null);

/// <summary>
/// Has the same targets as the assign request but no hour estimate.
/// </summary>
public record WorkUnassignRequest(
    [property: JsonPropertyName("lineKeys")] List<Guid> LineKeys,
    [property: JsonPropertyName("technicianIds")] List<Guid> TechnicianIds,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey = null);

/// <summary>
/// Action is a free string that this record does not check. Every other field may be left out:
/// LineDone defaults to false and the rest default to null.
/// </summary>
public record WorkClockRequest(
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("technicianId")] Guid? TechnicianId = null,
    [property: JsonPropertyName("lineKey")] Guid? LineKey = null,
    [property: JsonPropertyName("lineDone")] bool LineDone = false,
    [property: JsonPropertyName("note")] string Note = null,
    [property: JsonPropertyName("idempotencyKey")] string IdempotencyKey = null);
