/*
 * Incoming clock body: only Kind and IdempotencyKey are required. Every other member defaults to
 * null when omitted, and OccurredAt stays an unparsed string.
 */
using System.Text.Json.Serialization;

namespace Talroria.Edge.Api.Garage;

public sealed record AttendanceClockRequest(
    string Kind,
    [property: JsonPropertyName("idempotency_key")] string IdempotencyKey,
    [property: JsonPropertyName("occurred_at")] string? OccurredAt = null,
    bool? Offline = null,
    decimal? Lat = null,
    decimal? Lng = null,
    [property: JsonPropertyName("accuracy_m")] decimal? AccuracyM = null,
    string? Device = null);
