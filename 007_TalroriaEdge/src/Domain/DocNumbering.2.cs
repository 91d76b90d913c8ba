using System.Globalization;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// Allocates the next document number for a (company, doc_type) series inside
/// the caller's transaction. A branch series is preferred over the company-wide
/// one, and the counter is written back as an absolute <c>next_no</c>.
///
/// The period token resolves from the series' <c>period_kind</c> against the
/// document's own date:
/// <list type="bullet">
///   <item><c>none</c> — no token (the default).</item>
///   <item><c>fy</c> — the <c>fiscal_year</c> row whose range contains the date.</item>
///   <item><c>year</c> / <c>month</c> — the document date.</item>
/// </list>
/// The counter resets to <c>start_no</c> when the series has a period kind and
/// the resolved period is later than its stored <c>period_key</c>; the stored
/// <c>period_key</c> then moves to the resolved period. A document from an earlier
/// period takes the next number free in that period and leaves the series as it is.
/// </summary>
public sealed class DocNumbering
{
    internal enum PeriodKind
    {
        None = 0,
        FiscalYear = 1,
        Year = 2,
        Month = 3
    }

    private sealed class SeriesRow
    {
        public Guid Id { get; set; }
        public string Prefix { get; set; }
        public string Suffix { get; set; }
        public string Separator { get; set; }
        public short Pad { get; set; }
        public long NextNo { get; set; }
        public long StartNo { get; set; }
        public string? PeriodKind { get; set; }
        public string? PeriodKey { get; set; }
    }

    public async Task<string> AllocateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid? branchId, string docType,
        Guid userId, CancellationToken ct, DateTime? docDate = null)
    {
        // Null until a series row is found. Branch rows are tried before the company-wide row.
        SeriesRow? series = null;

        // Branch series first.
        if (branchId is not null)
            series = await conn.QuerySingleOrDefaultAsync<SeriesRow>(new CommandDefinition(
                """
                SELECT id AS Id, prefix AS Prefix, suffix AS Suffix, separator AS Separator,
                       pad AS Pad, next_no AS NextNo, start_no AS StartNo,
                       period_kind AS PeriodKind, period_key AS PeriodKey
                FROM numbering_series
                WHERE company_id = @CompanyId AND doc_type = @DocType AND branch_id = @BranchId AND NOT is_deleted
                FOR UPDATE
                """, new { CompanyId = companyId, DocType = docType, BranchId = branchId }, tx, cancellationToken: ct));

        // The company-wide row is used only when there is no branch, or no branch row matches.
        series ??= await conn.QuerySingleOrDefaultAsync<SeriesRow>(new CommandDefinition(
            """
            SELECT id AS Id, prefix AS Prefix, suffix AS Suffix, separator AS Separator,
                   pad AS Pad, next_no AS NextNo, start_no AS StartNo,
                   period_kind AS PeriodKind, period_key AS PeriodKey
            FROM numbering_series
            WHERE company_id = @CompanyId AND doc_type = @DocType AND branch_id IS NULL AND NOT is_deleted
            FOR UPDATE
            """, new { CompanyId = companyId, DocType = docType }, tx, cancellationToken: ct));

        if (series is null)
            throw new TalroriaPostingException("NO_SERIES", $"No numbering series for doc type '{docType}' in this company — add one in Settings ▸ Numbering.");

        // The document's date IS the year/month bucket. A caller that does not
        // state one means today.
        var date = (docDate ?? DateTime.Today).Date;
        // The Kind is cleared so that the value bound to the fiscal-year date comparison carries
        // no UTC or local marking.
        date = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
        var kind = NormalizeKind(series.PeriodKind);
        var (periodToken, periodKey) = await ResolvePeriodAsync(conn, tx, companyId, kind, date, ct);
        // A fiscal-year series whose date resolves to no fiscal year stays in the series' current
        // period.
        if (kind == PeriodKind.FiscalYear && string.IsNullOrEmpty(periodKey) && !string.IsNullOrEmpty(series.PeriodKey))
            (periodToken, periodKey) = (series.PeriodKey!, series.PeriodKey!);

        var counter = series.NextNo;
        var backdated = false;
        // A reset happens only when the period moves on, for example from "2024-05" to "2024-06"
        // for a month series; a move back numbers inside that earlier period instead. A None kind
        // never resets, so its counter simply runs on.
        if (kind != PeriodKind.None
            && !string.Equals(series.PeriodKey, periodKey, StringComparison.Ordinal))
        {
            backdated = await IsEarlierPeriodAsync(conn, tx, companyId, kind, periodKey, series.PeriodKey, ct);
            counter = backdated ? await NextFreeInPeriodAsync(conn, tx, companyId, docType, series, periodToken, ct) : series.StartNo;
        }

        // The number shown is the counter before the increment, and counter + 1 is stored for the
        // next call unless the document was backdated.
        var docNo = Format(series, periodToken, counter);

        if (!backdated)
            await conn.ExecuteAsync(new CommandDefinition(
                """
                UPDATE numbering_series
                SET next_no = @NextNo, period_key = @PeriodKey, updated_by = @UserId
                WHERE id = @Id
                """, new
                {
                    series.Id,
                    NextNo = counter + 1,
                    PeriodKey = kind == PeriodKind.None ? series.PeriodKey : periodKey,
                    UserId = userId
                }, tx, cancellationToken: ct));

        return docNo;
    }

    /// <summary>
    /// True when <paramref name="candidateKey"/> names a period before <paramref name="currentKey"/>.
    /// Year and month keys sort as text; fiscal years by their start dates. An empty key is never
    /// earlier.
    /// </summary>
    private static async Task<bool> IsEarlierPeriodAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        PeriodKind kind, string? candidateKey, string? currentKey, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(candidateKey) || string.IsNullOrEmpty(currentKey)) return false;
        if (kind != PeriodKind.FiscalYear) return string.CompareOrdinal(candidateKey, currentKey) < 0;
        return await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
            """
            SELECT COALESCE(
                (SELECT min(starts) FROM fiscal_year WHERE company_id = @CompanyId AND name = @Candidate AND NOT is_deleted)
              < (SELECT min(starts) FROM fiscal_year WHERE company_id = @CompanyId AND name = @Current AND NOT is_deleted), false)
            """, new { CompanyId = companyId, Candidate = candidateKey, Current = currentKey }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// The next number inside an earlier period: one past the highest counter among the numbers
    /// issued or reserved in that period's format, never below <c>start_no</c>.
    /// </summary>
    private static async Task<long> NextFreeInPeriodAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string docType,
        SeriesRow series, string periodToken, CancellationToken ct)
    {
        // Format's layout with the counter as the captured digits, for example ^DN-2026-([0-9]{1,15})$;
        // 15 digits always fit a bigint.
        var sep = series.Separator ?? string.Empty;
        var head = string.Join(sep, new[] { series.Prefix, periodToken }.Where(p => !string.IsNullOrEmpty(p)));
        var tail = string.IsNullOrEmpty(series.Suffix) ? string.Empty : sep + series.Suffix;
        var pattern = "^" + Regex.Escape(head.Length == 0 ? head : head + sep) + "([0-9]{1,15})" + Regex.Escape(tail) + "$";
        var max = await conn.ExecuteScalarAsync<long?>(new CommandDefinition(
            """
            SELECT MAX((regexp_match(doc_no, @Pattern))[1]::bigint)
            FROM (SELECT doc_no FROM doc WHERE company_id = @CompanyId AND doc_type = @DocType
                  UNION ALL
                  SELECT unnest(numbers) FROM van_number_block WHERE company_id = @CompanyId AND doc_type = @DocType) issued
            WHERE doc_no ~ @Pattern
            """, new { CompanyId = companyId, DocType = docType, Pattern = pattern }, tx, cancellationToken: ct));
        return max.HasValue ? Math.Max(max.Value + 1, series.StartNo) : series.StartNo;
    }

    private static string Format(SeriesRow series, string periodToken, long counter) =>
        Format(series.Prefix, series.Suffix, series.Separator, series.Pad, periodToken, counter);

    /// <summary>Render a number from its parts — the one place the format is defined.</summary>
    public static string Format(string prefix, string suffix, string separator, short padWidth, string periodToken, long counter)
    {
        // A zero or negative pad means no padding. PadLeft never shortens, so for example 12345
        // with pad 3 stays "12345".
        var width = padWidth > 0 ? padWidth : 0;
        var padded = counter.ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');

        var parts = new List<string>(4);
        if (!string.IsNullOrEmpty(prefix)) parts.Add(prefix);
        // An empty period token, as with None or an uncovered fiscal year, drops out entirely
        // instead of leaving a double separator.
        if (!string.IsNullOrEmpty(periodToken)) parts.Add(periodToken);
        parts.Add(padded);
        if (!string.IsNullOrEmpty(suffix)) parts.Add(suffix);

        return string.Join(separator ?? string.Empty, parts);
    }

    /// <summary>
    /// A missing or unreadable kind means no token.
    /// </summary>
    internal static PeriodKind NormalizeKind(string? raw) => raw?.Trim().ToUpperInvariant() switch
    {
        "FY" => PeriodKind.FiscalYear,
        "YEAR" => PeriodKind.Year,
        "MONTH" => PeriodKind.Month,
        _ => PeriodKind.None
    };

    /// <summary>
    /// The period a date belongs to, as its render token and as the key a reset
    /// is compared against. <paramref name="date"/> is a date with no time.
    /// </summary>
    internal static async Task<(string Token, string? Key)> ResolvePeriodAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        PeriodKind kind, DateTime date, CancellationToken ct)
    {
        switch (kind)
        {
            case PeriodKind.Year:
            {
                var year = date.Year.ToString("0000", CultureInfo.InvariantCulture);
                return (year, year);
            }
            case PeriodKind.Month:
            {
                // The token and the key differ for a month, "202405" against "2024-05". Only the
                // key is stored and compared on reset.
                var month = date.ToString("yyyyMM", CultureInfo.InvariantCulture);
                return (month, date.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            }
            case PeriodKind.FiscalYear:
            {
                var name = await conn.QuerySingleOrDefaultAsync<string?>(new CommandDefinition(
                    """
                    SELECT name
                    FROM fiscal_year
                    WHERE company_id = @CompanyId AND NOT is_deleted
                      AND starts <= @DocDate AND ends >= @DocDate
                    ORDER BY starts
                    LIMIT 1
                    """, new { CompanyId = companyId, DocDate = date }, tx, cancellationToken: ct));
                // No covering year: an empty token and an empty key, which AllocateAsync replaces
                // with the series' stored period.
                var resolved = name ?? string.Empty;
                return (resolved, resolved);
            }
            default:
                // A None kind returns a null key. AllocateAsync never compares or stores it,
                // because for None it keeps the series' own key.
                return (string.Empty, null);
        }
    }
}
