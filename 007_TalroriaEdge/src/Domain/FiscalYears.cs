using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// Fiscal-year definition and maintenance.
/// 
/// The hard requirement this exists for: every document MUST have a fiscal year
/// covering its date, because year-end closing works off fiscal_year rows. A
/// document dated in a year nobody defined is not a close-hygiene warning — it
/// slips out of CLOSING and is silently frozen into the next year's opening
/// balance with nothing to re-open. So the year is created the moment that date
/// crosses into the year nobody defined, and the first document of a new
/// financial year therefore happens normally; nobody pre-creates years or
/// remembers to.
/// </summary>
public static class FiscalYears
{
    /// <summary>
    /// The furthest ahead of today a document date may sit. Generous — a company
    /// posting tomorrow's supplier invoice is normal — but not infinite: a typo'd
    /// date in year 2099 would otherwise mint hundreds of empty years and leave
    /// the real one orphaned.
    /// </summary>
    public const int MaxYearsAhead = 10;

    /// <summary>The fiscal year containing a date, for a given fiscal start month.</summary>
    public static (DateOnly Start, DateOnly End) YearContaining(DateOnly date, int startMonth)
    {
        // An out-of-range start month is clamped rather than rejected: 0 acts as January and 13 as
        // December.
        var m = Math.Clamp(startMonth, 1, 12);
        // In a March-start FY, 1 June 2026 belongs to the year 2026-03-01..2027-02-28.
        var fyStartYear = date.Month >= m ? date.Year : date.Year - 1;
        // With start month 3 and a date of 15 January 2027, the year is 2026, giving 2026-03-01 to
        // 2027-02-28.
        var start = new DateOnly(fyStartYear, m, 1);
        // End is the day before the next start, so a leap day is included without special
        // handling.
        return (start, start.AddYears(1).AddDays(-1));
    }

    /// <summary>The year beginning the day after `previousEnd`, ending before the next start-month boundary.</summary>
    public static (DateOnly Start, DateOnly End, string Name) NextYearAfter(DateOnly previousEnd, int startMonth)
    {
        // The month is clamped here too, so both helpers agree on a bad setting.
        var m = Math.Clamp(startMonth, 1, 12);
        // The new year begins the day after the previous one ends, so the chain has no gap even
        // when the previous end is off the boundary.
        var start = previousEnd.AddDays(1);
        // Snap to the configured month so a year stays a clean 12 months rather
        // than drifting if something was decided mid-year.
        var onBoundary = new DateOnly(start.Year, m, 1);
        // A start that is already on the boundary moves a full year on. For example, previousEnd
        // 2027-02-28 with month 3 gives a start of 2027-03-01 and an end of 2028-02-29.
        if (onBoundary <= start) onBoundary = onBoundary.AddYears(1);
        var end = onBoundary.AddDays(-1);
        // The name comes from the end year, so a March-start year ending in 2028 is named FY2028.
        var name = $"FY{end.Year}";
        return (start, end, name);
    }

    /// <summary>
    /// Make sure a year covers <paramref name="date"/>, creating it if not.
    /// Returns true when a year was created, so the caller can log the boundary
    /// crossing. Idempotent: safe to call on every write.
    /// </summary>
    public static async Task<bool> EnsureCoveringAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, DateOnly date, DateOnly today, CancellationToken ct)
    {
        // Dates more than MaxYearsAhead past today, or before 2000, create nothing and return
        // false; the caller cannot tell this from an already covered date.
        if (date.Year > today.Year + MaxYearsAhead || date.Year < 2000)
            return false;                       // out of range → a year-row error, not noise

        // Dates travel as text and are parsed with ParseIso, which keeps the Npgsql date mapping
        // out of the comparison.
        var years = (await conn.QueryAsync<YearRow>(new CommandDefinition(
            "SELECT starts::text AS Starts, ends::text AS Ends, name AS Name\r\n" +
            "FROM fiscal_year\r\n" +
            "WHERE company_id = @CompanyId AND NOT is_deleted\r\n" +
            "ORDER BY starts",
            new { CompanyId = companyId }, tx, cancellationToken: ct))).AsList();

        if (years.Any(y => y.Start <= date && y.End >= date))
            return false;                       // already covered — the common case

        // A missing company row or a null fiscal_start falls back to January.
        var startMonth = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT fiscal_start::int FROM company WHERE id = @CompanyId",
            new { CompanyId = companyId }, tx, cancellationToken: ct)) ?? 1;

        // No years at all (a brand-new or wiped company): seed the one containing
        // this date, so the chain still starts cleanly.
        if (years.Count == 0)
        {
            var (start, end) = YearContaining(date, startMonth);
            return await InsertAsync(conn, tx, companyId, $"FY{end.Year}", start, end, ct);
        }

        // Extend from the latest year forward until the date is covered. A date
        // beyond the next year in one jump (a bulk import dated a year ahead)
        // creates them one at a time, keeping the chain contiguous.
        var last = years[^1];
        // Only dates past the last year's end extend the chain; earlier uncovered dates return
        // false with nothing created.
        if (date <= last.End) return false;     // a gap or a date before the first year is left alone

        bool created = false;
        var cursor = last.End;
        int guard = 0;
        // At most 12 years are created per call. A date further ahead is left uncovered and
        // returns true if any year was made.
        while (guard++ < 12 && cursor < date)
        {
            var (start, end, name) = NextYearAfter(cursor, startMonth);
            // The duplicate check looks only at names loaded before the loop, not at years
            // inserted in this loop.
            if (years.Any(y => y.Name == name))
            {
                // For example, a clash on FY2028 for a year starting 1 March becomes FY2028-0301.
                name = $"FY{end.Year}-{start:MMdd}";   // disambiguate a duplicate name deterministically
            }
            // The cursor advances even when the insert was a conflict no-op, so the loop still
            // ends.
            if (await InsertAsync(conn, tx, companyId, name, start, end, ct))
                created = true;
            cursor = end;
        }
        return created;
    }

    /// <summary>
    /// Ensure the current year and the next one exist, so a document dated
    /// tomorrow (or the first day of a new year) never needs a fire drill.
    /// Returns how many were created. Called at startup.
    /// </summary>
    public static async Task<int> EnsureCurrentAndNextAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly today, CancellationToken ct)
    {
        int made = 0;
        // The first call covers today; the second covers the day after the year that contains
        // today.
        if (await EnsureCoveringAsync(conn, tx, companyId, today, today, ct)) made++;

        // "Next" = one day past whichever year covers today. EnsureCoveringAsync
        // extends the chain, so even for a lapsed company this pre-builds forward.
        var covering = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT max(ends)::text FROM fiscal_year\r\n" +
            "WHERE company_id = @CompanyId AND NOT is_deleted AND starts <= @Today::date AND ends >= @Today::date",
            new { CompanyId = companyId, Today = Iso(today) }, tx, cancellationToken: ct));
        // The lookup is null when today is still uncovered, for example when today is more than 12
        // years past the last year; the next-year step is then skipped.
        if (covering != null &&
            await EnsureCoveringAsync(conn, tx, companyId, ParseIso(covering).AddDays(1), today, ct))
            made++;

        return made;
    }

    private static async Task<bool> InsertAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, string name, DateOnly start, DateOnly end, CancellationToken ct)
    {
        // ON CONFLICT DO NOTHING, not a check-then-insert: two documents of one
        // batch may both notice the gap, and the second insert must be a no-op.
        var rows = await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO fiscal_year (company_id, name, starts, ends, is_closed)
            VALUES (@CompanyId, @Name, @Starts::date, @Ends::date, false)
            ON CONFLICT (company_id, name) DO NOTHING
            """, new { CompanyId = companyId, Name = name, Starts = Iso(start), Ends = Iso(end) }, tx, cancellationToken: ct));
        // Zero rows means the name already existed, so the result is reported as not created even
        // if that row has other dates.
        return rows > 0;
    }

    /// <summary>
    /// Edge start-up maintenance: pre-create the current and next fiscal year for
    /// every company so a new year begins with no fire drill and no document
    /// dated into a gap. Also runs lazily on every sales write, so this is the
    /// belt to that braces — a company that posts rarely still gets its next year
    /// built the day it starts, rather than the first morning of the new year.
    /// Never fails the boot: the lazy path covers anything this misses.
    /// </summary>
    public static IHost EnsureFiscalYears(this IHost app)
    {
        var log = app.Services.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()
            ?.CreateLogger(typeof(FiscalYears));
        try
        {
            // Every failure in this block, including a missing data source, is caught below and
            // only logged.
            var ds = app.Services.GetRequiredService<NpgsqlDataSource>();
            using var conn = ds.OpenConnection();
            // Uses the server's local date, so near midnight the result depends on the host's time
            // zone.
            var today = DateOnly.FromDateTime(DateTime.Today);
            var companies = conn.Query<Guid>("SELECT id FROM company WHERE NOT is_deleted").AsList();
            int made = 0;
            foreach (var companyId in companies)
            {
                // One transaction per company, so a failure stops the loop but keeps the years
                // already committed for earlier companies.
                using var tx = conn.BeginTransaction();
                // The async call is blocked on synchronously, because this runs during startup
                // outside an async context.
                made += EnsureCurrentAndNextAsync(conn, tx, companyId, today, CancellationToken.None).GetAwaiter().GetResult();
                tx.Commit();
            }
            log?.LogInformation("Financial years: {Made} added for {Companies} company(ies).", made, companies.Count);
        }
        catch (Exception ex)
        {
            // The floor: posting still works without the pre-built year, because
            // SalesPosting/ReceiptPosting create a missing year on demand. Losing
            // this pass costs a log line, not the day.
            log?.LogError(ex, "Financial-year check failed; Edge continues (a missing year is created when the first document needs it).");
        }
        return app;
    }


    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Only the first ten characters are read, so a value with a time part still parses as a date.
    /// </summary>
    private static DateOnly ParseIso(string s) => DateOnly.ParseExact(s[..10], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private sealed class YearRow
    {
        public string Starts { get; set; } = "";
        public string Ends { get; set; } = "";
        public string Name { get; set; } = "";
        public DateOnly Start => ParseIso(Starts);
        public DateOnly End => ParseIso(Ends);
    }
}
