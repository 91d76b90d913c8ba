/*
 * Positional record holding one garage booking as plain values: ISO 8601 time strings, optional
 * party, vehicle and advisor ids with display text, and a row version.
 */
namespace Talroria.Contracts;

/// <summary>
/// Record equality compares field values, but OverlapsWith is compared by list reference rather
/// than by contents.
/// </summary>
public record GarageBookingDto(
    Guid   Id,
    int    BookingNo,
    string Status,          // booked/confirmed/arrived/invoiced/no_show/cancelled
    string StartsAt,        // ISO 8601
    string EndsAt,
    int    ExpectedMinutes,
    Guid?  PartyId,         string? PartyCode, string? CustomerName, string? CustomerMobile,
    Guid?  VehicleId,       string? Plate, string? Vin, string? VehicleLabel,
    string? Complaint,
    string? Bay,
    Guid?  AdvisorId,       string? AdvisorCode, string? AdvisorName,
    string? Source,
    string? Note,
    string? ReminderSentAt,
    Guid?  JobId,
    long   RowVersion,
    IReadOnlyList<int> OverlapsWith);
