using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Talroria.Migrate.Sources.Selmetix;

/// <summary>
/// The voucher-date rules: an explicit transaction date inside the books stands; a date
/// outside them, or none, is rejected. A repair is proposed from the voucher's own ledger
/// rows or, failing that, from the numbering — the most recent correct voucher before this
/// number, for type streams that have an (almost) gap-free run.
/// </summary>
public static class DateRules
{
    /// The host's date rule for the source document's own date (absent for OpeningBalance).
    /// Returns the source date, also when it is outside the books (then with a rejection).
    public static DateOnly? Check(
        ReplayEval e, DateTime? date, IEnumerable<GlRow> gl,
        string voucherNo, string type, EvalContext ctx)
    {
        // A missing date gives null with a rejection, so the caller has no date to fall back on.
        if (date is null)
        {
            e.Reject("DATE_MISSING", "The document has no date.");
            return null;
        }
        // The time of day is dropped, so any timestamp on MaxDate's day passes.
        var d = DateOnly.FromDateTime(date.Value);
        // Both bounds are inclusive. With MinDate 2016-12-01, 2016-11-30 is rejected and
        // 2016-12-01 passes.
        if (d < ctx.MinDate || d > ctx.MaxDate)
            e.Reject("DATE_OUT_OF_RANGE", $"Date {d:yyyy-MM-dd} is outside the books ({ctx.MinDate:yyyy-MM-dd} to {ctx.MaxDate:yyyy-MM-dd}).");
        return d;
    }

    /// Whether a check emitted a date-range rejection.
    public static bool IsBad(ReplayEval e) =>
        e.Issues.Any(i => i.Code is "DATE_OUT_OF_RANGE" or "DATE_MISSING");

    /// A repaired date for a voucher whose own date is missing or out of range, for the
    /// source rules' DateProposal: the first of the voucher's ledger rows inside the books,
    /// else the gap-free numbering; opening documents fall back to the first day of the books.
    public static (DateOnly Date, string Evidence)? Propose(
        IEnumerable<GlRow> gl, string voucherNo, string type, EvalContext ctx, bool opening = false)
    {
        // The first in-range row in the given order wins, not the earliest date. Row order
        // therefore decides the proposal.
        foreach (var row in gl)
        {
            var d = DateOnly.FromDateTime(row.Date);
            if (d >= ctx.MinDate && d <= ctx.MaxDate)
                return (d, "the Selmetix ledger rows of this voucher carry this date");
        }
        // Voucher numbers that do not parse as integers, such as "SI-12", skip the numbering
        // repair.
        if (long.TryParse(voucherNo, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            && ctx.SaneDates.TryGetValue(type, out var sane) && sane.Count > 0)
        {
            DateOnly? candidate = null;
            // Keys come in ascending order, so this keeps the date of the largest number strictly
            // below this one. With {10→Mar 3, 14→Mar 5}, number 15 gets Mar 5, and number 10 gets
            // nothing.
            foreach (var (n, date) in sane)
            {
                if (n >= number) break;
                candidate = date;
            }
            if (candidate is { } d)
                return (d, "the date of the previous voucher number");
        }
        // Only opening documents take the books' first day.
        if (!opening) return null;
        return (ctx.MinDate, "opening balances start on the first day of the books");
    }
}
