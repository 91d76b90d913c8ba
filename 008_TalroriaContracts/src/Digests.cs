namespace Talroria.Contracts;

/// <summary>
/// The ops‑digest model — the single aggregated view the API hands to every channel.
/// It is the composition of what the
/// dashboard already has — today's money, bookings, active lanes per department, stock,
/// who is in, and attention — plus tomorrow and a const‑driven attention count.
///
/// Money fields ride the agreed end‑to‑end shape: a display string built server‑side
/// (<c>Currency.Format</c>) and, where the caller holds <c>amount.view</c>, a raw
/// <c>decimal?</c> with its <c>(Currency, CurrencyDecimals)</c> for a client re‑format.
///
/// Everything here is present for any caller that can see digests; the notifier itself runs
/// service‑to‑service and therefore delivers the amounts to admins&amp;owners only.
/// </summary>

/// <summary>One department's week: jobs that finished then, and those promised for today.</summary>
public sealed record DigestDepartmentDaily(
    string DepartmentId,
    string Label,
    int FinishedThatDay,
    int DueToday,
    int Active);

/// <summary>A monthly money series, for the visual and text notifiers.</summary>
public sealed record DigestMoneyMonthly(
    IReadOnlyList<string> Labels,
    IReadOnlyList<decimal?> Values,
    string? Total,
    decimal? TotalMinor);

/// <summary>One department's load over the coming days: jobs promised that day, and active.</summary>
public sealed record DigestDepartmentLoad(
    string DepartmentId,
    string Label,
    IReadOnlyList<int> Booked,
    int Active);

/// <summary>Who is in, by department — empty list for a department nobody worked.</summary>
public sealed record DigestPeopleDept(string DepartmentId, string Label, int Count);

/// <summary>Non‑regular stock, counted by status.</summary>
public sealed record DigestStockState(string Code, int Count);

/// <summary>Tomorrow's one‑liner: the day's bookings and the reminders due at the 06:00 pass.</summary>
public sealed record DigestTomorrow(
    string? Date,
    int BookingCount,
    IReadOnlyList<DigestBooking> Bookings,
    int RemindersDue);

/// <summary>One attention reason and how many objects have it.</summary>
public sealed record DigestAttentionItem(string Code, int Count);

/// <summary>What needs a human today: jobs whose money is off (unconvertible line,
/// draft or revoked invoice), the day not closed though it has passed 06:00, unlinked bookings,
/// and the same facts as a count list.</summary>
public sealed record DigestAttention(
    int JobsWithMoneyProblems,
    bool DayNotClosed,
    int UnlinkedBookings,
    IReadOnlyList<DigestAttentionItem> Items);

/// <summary>The ops digest — today and tomorrow.
/// <c>Notes</c> lists what a per‑user scope had to narrow and omit; it is empty under full scope.</summary>
public sealed record DigestModel(
    string Date,
    string Weekday,
    string? CompanyName,
    string? Currency,
    int CurrencyDecimals,
    bool AmountsHidden,
    string GeneratedAt,
    DigestHeadline Headline,
    DigestMoney Money,
    DigestWorkshop Workshop,
    DigestPeople People,
    DigestStock Stock,
    DigestTomorrow Tomorrow,
    DigestAttention Attention,
    IReadOnlyList<string> Notes);
