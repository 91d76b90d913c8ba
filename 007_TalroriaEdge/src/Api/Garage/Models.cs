/*
 * Response shapes for attendance: one recorded clock event, and an employee's current state that
 * embeds a list of those events. Members marked with JsonPropertyName are written in snake_case,
 * and the rest follow the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// Times travel as strings, not date types. VoidsEventId points to another event's Id, while Voided
/// flags this event itself.
/// </summary>
public sealed record AttendanceEventDto(
    Guid Id,
    Guid EmployeeId,
    string Kind,
    [property: JsonPropertyName("occurred_at")] string OccurredAt,
    [property: JsonPropertyName("recorded_at")] string RecordedAt,
    string Source,
    [property: JsonPropertyName("is_manual")] bool IsManual,
    [property: JsonPropertyName("is_offline")] bool IsOffline,
    string? Reason,
    [property: JsonPropertyName("voids_event_id")] Guid? VoidsEventId,
    decimal? Lat,
    decimal? Lng,
    [property: JsonPropertyName("accuracy_m")] decimal? AccuracyM,
    [property: JsonPropertyName("distance_m")] decimal? DistanceM,
    [property: JsonPropertyName("away_from_site")] bool AwayFromSite,
    [property: JsonPropertyName("no_location")] bool NoLocation,
    bool Voided);

/// <summary>
/// Since is a string like the event times, and Events reuses AttendanceEventDto unchanged.
/// </summary>
public sealed record AttendanceMeDto(
    [property: JsonPropertyName("employee_id")] Guid EmployeeId,
    [property: JsonPropertyName("employee_name")] string EmployeeName,
    string State,
    string Since,
    [property: JsonPropertyName("today_worked_minutes")] int TodayWorkedMinutes,
    [property: JsonPropertyName("today_break_minutes")] int TodayBreakMinutes,
    IReadOnlyList<AttendanceEventDto> Events);
