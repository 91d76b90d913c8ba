/*
 * Hands out document numbers from a locked numbering_series row, and uses the branch's own series
 * before the company-wide one. AllocateAsync and ReserveAsync both turn the document date into a
 * period token and key. They compare that key with the series' stored period_key and then either
 * continue from next_no or restart at start_no. Both can also continue after the highest number
 * already issued or reserved in an earlier period. Format lays out every number, and
 * NextFreeInPeriodAsync mirrors that layout as a regex to read counters back out of issued and
 * reserved numbers. ConsumeReservedAsync marks reserved numbers as used within their block.
 */
using System.Globalization;
using System.Text;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

/// <summary>
/// Server-side allocation of document numbers from the <c>numbering_series</c> table.
///
/// A branch's own series is used when one exists; otherwise the company-wide
/// (branch_id null) series for the document type is used.
///
/// The format is <c>{prefix}{periodToken}{padded counter}{suffix}</c> joined by the
/// series' separator: e.g. <c>DN-2026-000000042</c>.
/// </summary>
public sealed class DocNumbering
{
    /// <summary>
    /// Reset behaviour of a series: None keeps one running counter, and the other kinds compare the
    /// document's period key with the stored one.
    /// </summary>
    internal enum PeriodKind
    {
        None,
        FiscalYear,
        Year,
        Month,
    }

    /// <summary>
    /// Allocates the next document number and advances the series. Row-locks the series
    /// row (SELECT … FOR UPDATE) so two concurrent allocations cannot take the same slot.
    ///
    /// When the series is period-reset (year / month / fiscal year) and the document's
    /// date falls in a period EARLIER than the series' current one, the number is taken
    /// after the highest number already issued in that earlier period, and the series
    /// itself is left unchanged.
    /// </summary>
    /// <param name="docDate">
    /// The document's date. Drives the period token/key, so a back-dated document draws a
    /// number from the period its own date falls in. Defaults to today.
    /// </param>
    public async Task<string> AllocateAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        Guid? branchId,
        string docType,
        Guid userId,
        CancellationToken ct,
        DateTime? docDate = null)
    {
        SeriesRow? series = null;
        if (branchId is not null)
        {
            // Dapper's QuerySingleOrDefault throws if more than one live row matches, so each
            // company, doc type and branch pair is expected to have at most one series. The row
            // lock lasts only as long as the enclosing transaction, so the update below must run
            // in the same transaction for the lock to cover it.
            series = await conn.QuerySingleOrDefaultAsync<SeriesRow>(
                @"SELECT id AS Id, prefix AS Prefix, suffix AS Suffix, separator AS Separator,
       pad AS Pad, next_no AS NextNo, start_no AS StartNo,
       period_kind AS PeriodKind, period_key AS PeriodKey
FROM numbering_series
WHERE company_id = @CompanyId AND doc_type = @DocType AND branch_id = @BranchId AND NOT is_deleted
FOR UPDATE",
                new { CompanyId = companyId, DocType = docType, BranchId = branchId },
                transaction: tx, cancellationToken: ct);
        }

        if (series is null)
        {
            // Reached when no branch was given or the branch has no series of its own.
            series = await conn.QuerySingleOrDefaultAsync<SeriesRow>(
                @"SELECT id AS Id, prefix AS Prefix, suffix AS Suffix, separator AS Separator,
       pad AS Pad, next_no AS NextNo, start_no AS StartNo,
       period_kind AS PeriodKind, period_key AS PeriodKey
FROM numbering_series
WHERE company_id = @CompanyId AND doc_type = @DocType AND branch_id IS NULL AND NOT is_deleted
FOR UPDATE",
                new { CompanyId = companyId, DocType = docType },
                transaction: tx, cancellationToken: ct);
        }

        if (series is null)
        {
            throw new TalroriaPostingException("NO_SERIES",
                $"No numbering series for doc type '{docType}' in this company — add one in Settings ▸ Numbering.");
        }

        // The date's Kind is set to Unspecified so that only the calendar date matters when it is
        // passed to the fiscal_year lookup.
        var date = (docDate ?? DateTime.Today).Date;
        date = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
        var kind = NormalizeKind(series.PeriodKind);
        var (periodToken, periodKey) = await ResolvePeriodAsync(conn, tx, companyId, kind, date, ct);

        // A fiscal-year series whose date resolves to no fiscal year stays in the
        // series' current period.
        if (kind == PeriodKind.FiscalYear && string.IsNullOrEmpty(periodKey)
            && !string.IsNullOrEmpty(series.PeriodKey))
        {
            (periodToken, periodKey) = (series.PeriodKey!, series.PeriodKey!);
        }

        long counter = series.NextNo;
        var backdated = false;

        // On a series' first use PeriodKey is null, so the keys differ. IsEarlierPeriodAsync
        // returns false for a null current key, which sends this to the forward restart.
        if (kind != PeriodKind.None && !string.Equals(series.PeriodKey, periodKey, StringComparison.Ordinal))
        {
            // The document's period isn't the one the series is currently counting in.
            var earlier = await IsEarlierPeriodAsync(conn, tx, companyId, kind, periodKey, series.PeriodKey, ct);
            if (earlier)
            {
                // Backdated: number from that earlier period. next_no and period_key
                // are left alone.
                backdated = true;
                // The number comes from numbers already issued or reserved in that period, not from
                // next_no.
                // For example, if the series counts in 2026 and the date is in 2025, the highest
                // 2025 counter found is 17, and start_no is 1, the result is 18.
                counter = await NextFreeInPeriodAsync(conn, tx, companyId, docType, series, periodToken, ct);
            }
            else
            {
                // Forward move (later period, or the first use of this series):
                // restart at the start number.
                counter = series.StartNo;
            }
        }

        // For example, prefix DN, separator "-", pad 9, token 2026 and counter 42 give
        // DN-2026-000000042.
        var docNo = Format(series, periodToken, counter);

        // Only a forward step advances the counter.
        if (!backdated)
        {
            // next_no becomes counter + 1, so 42 leaves 43 behind. A None series keeps whatever
            // period_key it had.
            await conn.ExecuteAsync(
                @"UPDATE numbering_series
SET next_no = @NextNo, period_key = @PeriodKey, updated_by = @UserId
WHERE id = @Id",
                new
                {
                    series.Id,
                    NextNo = counter + 1,
                    PeriodKey = kind == PeriodKind.None ? series.PeriodKey : periodKey,
                    UserId = userId,
                },
                transaction: tx, cancellationToken: ct);
        }

        return docNo;
    }

    /// <summary>
    /// True when <paramref name="candidateKey"/> names a period EARLIER than
    /// <paramref name="currentKey"/>, in the kind's own ordering. YEAR keys compare
    /// numerically, MONTH keys lexically; a FISCAL_YEAR key is a name, so its order comes
    /// from the fiscal_year table's start dates.
    /// </summary>
    private static async Task<bool> IsEarlierPeriodAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        PeriodKind kind,
        string candidateKey,
        string? currentKey,
        CancellationToken ct)
    {
        // A null/empty key is "undetermined", never "earlier".
        if (string.IsNullOrEmpty(candidateKey) || string.IsNullOrEmpty(currentKey))
        {
            // An undetermined key never counts as earlier, so callers treat it as a forward move
            // or as the same period.
            return false;
        }

        switch (kind)
        {
            case PeriodKind.Year:
                // Non-numeric keys fail TryParse and count as not earlier.
                return int.TryParse(candidateKey, out var cy) && int.TryParse(currentKey, out var sy)
                    && cy < sy;

            case PeriodKind.Month:
                // Month keys are "yyyy-MM", so ordinal order is date order: "2025-12" sorts before
                // "2026-01".
                return string.CompareOrdinal(candidateKey, currentKey) < 0;

            case PeriodKind.FiscalYear:
                // If either name has no live fiscal_year row, its min(starts) is null, the
                // comparison is null, and COALESCE turns that into false.
                return await conn.ExecuteScalarAsync<bool>(
                    @"SELECT COALESCE(
    (SELECT min(starts) FROM fiscal_year WHERE company_id = @CompanyId AND name = @Candidate AND NOT is_deleted)
  < (SELECT min(starts) FROM fiscal_year WHERE company_id = @CompanyId AND name = @Current AND NOT is_deleted), false)",
                    new { CompanyId = companyId, Candidate = candidateKey, Current = currentKey },
                    transaction: tx, cancellationToken: ct);

            default:
                return false;
        }
    }

    /// <summary>
    /// The next number inside an earlier period: one past the highest counter of the
    /// numbers issued or reserved in that period's format (never below the series' start), or
    /// the series' start number when the period holds none.
    /// </summary>
    private static async Task<long> NextFreeInPeriodAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        string docType,
        SeriesRow series,
        string periodToken,
        CancellationToken ct)
    {
        // A null separator is treated as empty, matching Format's join.
        var sep = series.Separator ?? string.Empty;
        var parts = new List<string>(2);
        if (!string.IsNullOrEmpty(series.Prefix))
        {
            parts.Add(series.Prefix);
        }
        if (!string.IsNullOrEmpty(periodToken))
        {
            parts.Add(periodToken);
        }

        // Same shape as Format: parts joined by the separator, then the counter digits as
        // a capture group, then the suffix. Anchored so a match can't sit inside a longer number.
        var body = parts.Count == 0 ? string.Empty : string.Join(sep, parts) + sep;
        // Format joins the suffix with the same separator, so it is matched as separator plus
        // suffix.
        var suffixRe = string.IsNullOrEmpty(series.Suffix) ? string.Empty : sep + series.Suffix;
        // For example, prefix DN, separator "-", token 2026 and no suffix give
        // ^DN\-2026\-([0-9]{1,15})$.
        var pattern = "^" + RegexLiteral(body) + "([0-9]{1,15})" + RegexLiteral(suffixRe) + "$";

        // Candidates are picked by number shape alone from the company's documents of this type
        // and the numbers its van blocks reserve, which reach doc only when used.
        // The 1-15 digit limit keeps every captured counter within bigint range for the cast.
        var max = await conn.ExecuteScalarAsync<long?>(
            @"SELECT MAX((regexp_match(doc_no, @Pattern))[1]::bigint)
FROM (SELECT doc_no FROM doc WHERE company_id = @CompanyId AND doc_type = @DocType
      UNION ALL
      SELECT unnest(numbers) FROM van_number_block WHERE company_id = @CompanyId AND doc_type = @DocType) issued
WHERE doc_no ~ @Pattern",
            new { CompanyId = companyId, DocType = docType, Pattern = pattern },
            transaction: tx, cancellationToken: ct);

        // If the highest issued counter is 41 and start is 1, the result is 42. If start were 100,
        // the result would be 100.
        return max.HasValue ? System.Math.Max(max.Value + 1, series.StartNo) : series.StartNo;
    }

    /// <summary>Regex-escapes scraps embedded in the allocation pattern (prefix, separator, suffix).</summary>
    private static string RegexLiteral(string text)
    {
        // The capacity allows for every character gaining a backslash.
        var sb = new StringBuilder(text.Length * 2);
        foreach (var ch in text)
        {
            // Letters/digits are plain "word" chars; everything else gets a backslash.
            if (char.IsAsciiLetterOrDigit(ch))
            {
                sb.Append(ch);
            }
            else
            {
                // Non-ASCII letters are escaped too, so "DN-" becomes "DN\-".
                sb.Append('\\').Append(ch);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Reserves a block of consecutive document numbers and advances the series past them; a
    /// block in a period earlier than the series' current one leaves the series unchanged.
    /// The branch's own series is used when one exists, otherwise the company-wide one.
    /// </summary>
    public async Task<List<string>> ReserveAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, Guid? branchId, string docType, int count, Guid userId, CancellationToken ct, DateTime? docDate = null)
    {
        // The block size is bounded to 1 to 1000 before any row is locked.
        if (count < 1 || count > 1000)
        {
            throw new TalroriaPostingException("RESERVE_COUNT",
                "A number block holds between 1 and 1000 numbers.");
        }

        SeriesRow? series = null;
        if (branchId is not null)
        {
            series = await conn.QuerySingleOrDefaultAsync<SeriesRow>(
                @"SELECT id AS Id, prefix AS Prefix, suffix AS Suffix, separator AS Separator,
       pad AS Pad, next_no AS NextNo, start_no AS StartNo,
       period_kind AS PeriodKind, period_key AS PeriodKey
FROM numbering_series WHERE company_id = @CompanyId AND doc_type = @DocType AND branch_id = @BranchId AND NOT is_deleted FOR UPDATE",
                new { CompanyId = companyId, DocType = docType, BranchId = branchId },
                transaction: tx, cancellationToken: ct);
        }

        if (series is null)
        {
            series = await conn.QuerySingleOrDefaultAsync<SeriesRow>(
                @"SELECT id AS Id, prefix AS Prefix, suffix AS Suffix, separator AS Separator,
       pad AS Pad, next_no AS NextNo, start_no AS StartNo,
       period_kind AS PeriodKind, period_key AS PeriodKey
FROM numbering_series WHERE company_id = @CompanyId AND doc_type = @DocType AND branch_id IS NULL AND NOT is_deleted FOR UPDATE",
                new { CompanyId = companyId, DocType = docType },
                transaction: tx, cancellationToken: ct);
        }

        if (series is null)
        {
            throw new TalroriaPostingException("NO_SERIES",
                $"No numbering series for doc type '{docType}' in this company - add one in Settings > Numbering.");
        }

        var date = DateTime.SpecifyKind((docDate ?? DateTime.Today).Date, DateTimeKind.Unspecified);
        var kind = NormalizeKind(series.PeriodKind);
        var (periodToken, periodKey) = await ResolvePeriodAsync(conn, tx, companyId, kind, date, ct);

        // A fiscal-year series whose date resolves to no fiscal year stays in the
        // series' current period.
        if (kind == PeriodKind.FiscalYear && string.IsNullOrEmpty(periodKey)
            && !string.IsNullOrEmpty(series.PeriodKey))
        {
            (periodToken, periodKey) = (series.PeriodKey!, series.PeriodKey!);
        }

        var counter = series.NextNo;
        var backdated = false;
        // A later period restarts at start_no. An earlier one continues after the highest number
        // already issued or reserved in that period and leaves the series alone.
        if (kind != PeriodKind.None && !string.Equals(series.PeriodKey, periodKey, StringComparison.Ordinal))
        {
            backdated = await IsEarlierPeriodAsync(conn, tx, companyId, kind, periodKey, series.PeriodKey, ct);
            counter = backdated ? await NextFreeInPeriodAsync(conn, tx, companyId, docType, series, periodToken, ct) : series.StartNo;
        }

        var numbers = new List<string>(count);
        // For example, next_no 42 and count 3 give 42, 43 and 44, and the series is left at 45.
        for (var i = 0; i < count; i++)
        {
            numbers.Add(Format(series, periodToken, counter + i));
        }

        if (!backdated)
        {
            await conn.ExecuteAsync(
                @"UPDATE numbering_series
SET next_no = @NextNo, period_key = @PeriodKey, updated_by = @UserId
WHERE id = @Id",
                new
                {
                    series.Id,
                    NextNo = counter + count,
                    PeriodKey = kind == PeriodKind.None ? series.PeriodKey : periodKey,
                    UserId = userId,
                },
                transaction: tx, cancellationToken: ct);
        }

        return numbers;
    }

    /// <summary>
    /// Consumes ONE number from the reserved blocks: an active, not deleted block of the
    /// company and doc type must contain the number and not have used it yet. The update
    /// marks the block exhausted when its last number is taken.
    /// </summary>
    public async Task ConsumeReservedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, string docType, string docNo, Guid userId, CancellationToken ct)
    {
        // In PostgreSQL the SET expressions read the row's old values, so cardinality(used) + 1 is
        // the count after this append. A 5-number block with 4 used becomes EXHAUSTED.
        var updated = await conn.ExecuteScalarAsync<Guid?>(
            @"UPDATE van_number_block
SET used = array_append(used, @DocNo),
    status = CASE WHEN cardinality(used) + 1 >= cardinality(numbers) THEN 'EXHAUSTED' ELSE status END,
    updated_by = @UserId
WHERE company_id = @CompanyId AND doc_type = @DocType AND status = 'ACTIVE' AND NOT is_deleted
  AND @DocNo = ANY(numbers) AND NOT (@DocNo = ANY(used))
RETURNING id",
            new { CompanyId = companyId, DocType = docType, DocNo = docNo, UserId = userId },
            transaction: tx, cancellationToken: ct);

        // Null means no active block held this number unused: it may be unreserved, already used,
        // in a deleted block, or in an exhausted block.
        if (updated is null)
        {
            throw new TalroriaPostingException("RESERVED_NUMBER",
                $"Number {docNo} is not an unused number reserved for a {docType} on a field session.");
        }
    }

    // ---- internals --------------------------------------------------------------

    private sealed class SeriesRow
    {
        /// <summary>
        /// Properties are filled by Dapper from the column aliases in the series queries.
        /// </summary>
        public Guid Id { get; set; }
        public string Prefix { get; set; } = null!;
        public string Suffix { get; set; } = null!;
        public string Separator { get; set; } = null!;
        public short Pad { get; set; }
        public long NextNo { get; set; }
        public long StartNo { get; set; }
        /// <summary>
        /// Raw stored text, read only through NormalizeKind.
        /// </summary>
        public string PeriodKind { get; set; } = null!;
        /// <summary>
        /// Null until a period-reset allocation or reservation stores the first key.
        /// </summary>
        public string? PeriodKey { get; set; }
    }

    private static string Format(SeriesRow series, string periodToken, long counter)
        => Format(series.Prefix, series.Suffix, series.Separator, series.Pad, periodToken, counter);

    /// <summary>
    /// Pure format: {prefix}{separator}{periodToken}{separator}{counter padded to pad}{separator}{suffix},
    /// skipping empty parts (an empty period token doesn't leave a double separator).
    /// </summary>
    public static string Format(string prefix, string suffix, string separator, short padWidth, string periodToken, long counter)
    {
        // A zero or negative width means no padding. PadLeft never shortens, so 1234567 with width
        // 3 stays 1234567.
        var pad = padWidth <= 0 ? 0 : padWidth;
        var digits = counter.ToString(CultureInfo.InvariantCulture).PadLeft(pad, '0');

        var parts = new List<string>(4);
        if (!string.IsNullOrEmpty(prefix))
        {
            parts.Add(prefix);
        }

        if (!string.IsNullOrEmpty(periodToken))
        {
            parts.Add(periodToken);
        }

        // The counter is the only part that is always present.
        parts.Add(digits);

        if (!string.IsNullOrEmpty(suffix))
        {
            parts.Add(suffix);
        }

        // A null separator joins the parts with nothing between them.
        return string.Join(separator ?? string.Empty, parts);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " fy " means FiscalYear. Null or any other
    /// text gives None, a series that never resets.
    /// </summary>
    internal static PeriodKind NormalizeKind(string? raw) => raw?.Trim().ToUpperInvariant() switch
    {
        "FY" => PeriodKind.FiscalYear,
        "YEAR" => PeriodKind.Year,
        "MONTH" => PeriodKind.Month,
        _ => PeriodKind.None,
    };

    /// <summary>
    /// Returns the token to embed in the number (e.g. "2026", "202605", the fiscal year's
    /// name) and the key used to detect a period change (e.g. year "2026", month "2026-05",
    /// fiscal year the fiscal_year name).
    /// </summary>
    internal static async Task<(string Token, string? Key)> ResolvePeriodAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, PeriodKind kind, DateTime date, CancellationToken ct)
    {
        switch (kind)
        {
            case PeriodKind.Year:
            {
                // The "0000" format keeps years below 1000 at four digits.
                var y = date.Year.ToString("0000", CultureInfo.InvariantCulture);
                return (y, y);
            }
            case PeriodKind.Month:
            {
                var ym = date.ToString("yyyyMM", CultureInfo.InvariantCulture);
                return (ym, date.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            }
            case PeriodKind.FiscalYear:
            {
                // If fiscal years overlap at this date, the one that starts earliest is chosen.
                var fy = await conn.QuerySingleOrDefaultAsync<string?>(
                    @"SELECT name
FROM fiscal_year
WHERE company_id = @CompanyId AND NOT is_deleted
  AND starts <= @DocDate AND ends >= @DocDate
ORDER BY starts
LIMIT 1",
                    new { CompanyId = companyId, DocDate = date },
                    transaction: tx, cancellationToken: ct);
                // Empty token and key mean no live fiscal year covers the date. AllocateAsync and
                // ReserveAsync then fall back to the series' stored key.
                var name = fy ?? string.Empty;
                return (name, name);
            }
            default:
                // Format skips an empty token, and the null key is never written for None series.
                return (string.Empty, null);
        }
    }
}
