using System;
using System.Globalization;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// The facts Job Centre reads to decide which one flag a card wears
/// (Job Centre) — one fold, one reading, the same
/// one every screen of Job Centre shows.
/// </summary>
public sealed record JobFlagInput(bool Terminal, string? StateCode,
    DateOnly? PromisedOn, string? HoldNote, int ExtraPendingLineCount,
    DateTimeOffset? EstimateIssuedAt, bool HasClaim, string? LpoNo);

/// <summary>
/// The job's one flag: Code is the stable token (Job Centre filters and groups by
/// it); Text is the displayed reason; Note is the amber line under it that the
/// observed card carries only for the estimate.
/// </summary>
public sealed record JobFlag(string Code, string? Text, string? Note, int? OverdueDays)
{
    /// <summary>
    /// Code is "NONE" so filters and groups always get a token, never null.
    /// </summary>
    public static readonly JobFlag None = new(GarageJobFlag.NoneCode, null, null, null);
}

/// <summary>
/// The flag a job card wears (Job Centre). ONE fold,
/// ONE walk, ONE reading — the same one Job Centre's card, the board, and the run
/// sheet show — and the priority order of that walk is the rule itself.
/// Pure: the loaded facts ride in.
/// </summary>
public static class GarageJobFlag
{
    public const string Overdue = "OVERDUE";
    public const string DueToday = "DUE_TODAY";
    public const string HoldReason = "HOLD_REASON";
    public const string ExtraWaiting = "EXTRA_WAITING";
    public const string EstimateSent = "ESTIMATE_SENT";
    public const string AwaitingLpo = "AWAITING_LPO";
    public const string NoneCode = "NONE";

    /// <summary>The most a hold-reason flag shows.</summary>
    public const int HoldNoteMax = 60;

    public static JobFlag Resolve(JobFlagInput f, GarageClock clock)
    {
        var work = !f.Terminal;
        // Null state stays null, so none of the state-based flags below can match it.
        var state = f.StateCode?.Trim().ToUpperInvariant();

        // Order of the checks is the priority: an overdue or due-today job shows that flag even
        // when it is on hold, has extra work waiting or an estimate out. Terminal jobs skip the
        // date checks and the extra-work check.
        if (work)
        {
            var overdue = GarageReportMath.OverdueDays(f.PromisedOn, clock.Today);
            if (overdue is { } days)
                return new JobFlag(Overdue, "Overdue", null, days);
        }
        if (work && GarageReportMath.DueToday(f.PromisedOn, clock.Today))
            return new JobFlag(DueToday, "Due today", null, null);

        if (state == "ON_HOLD" && !string.IsNullOrWhiteSpace(f.HoldNote))
        {
            var note = f.HoldNote!.Trim();
            // Hold notes over 60 characters are cut to the first 60 with no ellipsis; a blank or
            // whitespace note on an on-hold job falls through to the later checks.
            return new JobFlag(HoldReason, note.Length <= HoldNoteMax ? note : note[..HoldNoteMax], null, null);
        }

        if (work && f.ExtraPendingLineCount > 0)
            return new JobFlag(ExtraWaiting, "Extra work waiting", null, null);

        if (state == "AWAITING_APPROVAL")
        {
            // the time the estimate went out, in the yard's clock
            var note = f.EstimateIssuedAt is { } at
                ? TimeZoneInfo.ConvertTime(at, clock.Zone).ToString("HH:mm", CultureInfo.InvariantCulture)
                : null;
            // With no issue time the flag still shows, just without the amber note.
            return new JobFlag(EstimateSent, "Estimate sent", note, null);
        }

        var finished = state == "WORK_DONE" || state == "INVOICED";
        // Only claim jobs that are work-done or invoiced wait on an LPO; a blank or whitespace LPO
        // number counts as missing.
        if (f.HasClaim && finished && string.IsNullOrWhiteSpace(f.LpoNo))
            return new JobFlag(AwaitingLpo, "Awaiting LPO", null, null);

        return JobFlag.None;
    }
}
