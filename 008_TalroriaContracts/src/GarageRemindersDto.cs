namespace Talroria.Contracts;

/// <summary>One vehicle whose next service is due — derived from its most
/// recent job (<c>DueDate</c>, else +<c>SvcIntervalMonths</c> from the last
/// visit, else because its last odometer passed the <c>NextSvcKm</c> mark),
/// with when it was last reminded and any active snooze.</summary>
public record GarageReminderDto(
    Guid     VehicleId,
    string   Plate,
    string   Car,
    Guid?    PartyId,
    string?  CustomerName,
    string?  Mobile,
    string?  Service,
    string?  ServiceAr,
    string?  DueDate,     // "YYYY-MM-DD" or null when due by mileage only
    string?  DueBasis,    // "date" | "interval" | "mileage"
    string?  LastVisit,   // "YYYY-MM-DD"
    decimal? LastOdometer,
    Guid     JobId,
    string   JobNo,
    string?  LastRemindedOn,
    string?  SnoozedUntil,
    int      DaysOverdue);

/// <summary>One confirmed booking starting tomorrow, for the "send
/// tomorrow's reminders" action.</summary>
public record GarageTomorrowBookingDto(
    Guid    BookingId,
    int     BookingNo,
    string  StartsAt,      // "YYYY-MM-DD HH:mm"
    string? CustomerName,
    string? Mobile,
    string? Plate,
    string? Car,
    string? Complaint,
    string? ReminderSentAt);

/// <summary>Everything the reminders page needs in one read: the due list
/// for the window ending tomorrow (overdue rows included, so snoozing has
/// somewhere to show up again) and tomorrow's unreminded confirmed bookings.</summary>
public record GarageRemindersDto(
    string                        Today,
    string                        From,
    string                        To,
    string                        GarageName,
    IReadOnlyList<GarageReminderDto>        Rows,
    IReadOnlyList<GarageTomorrowBookingDto> TomorrowBookings);

/// <summary>Snooze request: days from today; null/0 clears an existing snooze.</summary>
public record GarageSnoozeRequest(int? Days);
