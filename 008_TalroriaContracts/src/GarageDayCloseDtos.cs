using System;
using System.Collections.Generic;

namespace Talroria.Contracts;

/// <summary>
/// Per-vehicle state of the start-of-day reminder: the day it was last shown and the day
/// it is snoozed until.
/// </summary>
public record GarageReminderMarkDto(
    Guid VehicleId,
    string LastRemindedOn,
    string SnoozedUntil);

/// <summary>
/// Totals for one payment kind within a day close. Counted and Variance are null when no count was
/// entered for that kind; Expected is carried as given and not checked against Collected and
/// Refunds here.
/// </summary>
public record GarageDayCloseModeDto(
    string Kind,
    decimal Collected,
    decimal Refunds,
    decimal Expected,
    decimal? Counted,
    decimal? Variance,
    // Money paid out of the drawer in the mode, and the opening float.
    decimal? Out = null,
    decimal? Opening = null);

/// <summary>
/// One line of a journal document written by a day close.
/// </summary>
public record GarageDayCloseJournalLineDto(string Kind, decimal Amount);

/// <summary>
/// One journal document the day was closed with, together with its lines.
/// </summary>
public record GarageDayCloseJournalDto(
    Guid DocId,
    string DocNo,
    IReadOnlyList<GarageDayCloseJournalLineDto> Lines);

/// <summary>
/// One end-of-day close. Dates travel in their textual form.
/// </summary>
/// <param name="CashierId">
/// Which cashier this close belongs to.
/// </param>
public record GarageDayCloseRecordDto(
    Guid CashierId,
    string Cashier,
    string ClosedAt,
    bool Reopen,
    string Note,
    int Receipts,
    IReadOnlyList<GarageDayCloseModeDto> Modes,
    bool ChangedSince,
    Guid? JournalDocId = null,
    string? JournalNo = null,
    IReadOnlyList<GarageDayCloseJournalDto>? Journals = null);
