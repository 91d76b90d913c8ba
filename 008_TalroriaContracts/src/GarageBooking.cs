/*
 * Immutable records that carry garage booking data: an incoming booking request, the saved booking
 * with its warnings, a dated list of bookings, and a conversion request naming a job.
 */
namespace Talroria.Contracts;

/// <summary>
/// StartsAt is a plain string rather than a date type, so this record enforces no time format.
/// </summary>
public record GarageBookingRequest(
    string StartsAt,
    int? ExpectedMinutes,
    Guid? PartyId,
    string CustomerName,
    string CustomerMobile,
    Guid? VehicleId,
    string Plate,
    string Vin,
    string Complaint,
    string Bay,
    Guid? AdvisorId,
    string Source,
    string Note);

public record GarageBookingSavedDto(
    GarageBookingDto Booking,
    IReadOnlyList<GarageBookingWarning> Warnings);

/// <summary>
/// One warning can refer to several bookings at once through their numbers in BookingNos.
/// </summary>
public record GarageBookingWarning(
    string Code,
    string Message,
    IReadOnlyList<int> BookingNos);

public record GarageBookingListDto(
    string From,
    string To,
    string Today,
    IReadOnlyList<GarageBookingDto> Rows);

public record GarageBookingConvertRequest(
    Guid JobId);
