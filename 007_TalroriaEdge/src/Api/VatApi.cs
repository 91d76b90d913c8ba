using System.Data;
using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Vat;

namespace Talroria.Edge.Api;

/// <summary>
/// VAT return (VAT201) workflow: worksheet preview, VAT cycle settings, filing (locking a period),
/// the FTA Audit File export, and import VAT (Box 6 / Box 7) with its register.
/// </summary>
internal static class VatApi
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    private static readonly (string, string)[] Emirates = UaeEmirates.All;

    // Period vocabulary (stored value of company.vat_filing_frequency).
    private const string Monthly = "MONTHLY";
    private const string Quarterly = "QUARTERLY";
    private const string PeriodHelp =
        "period must be a month 'YYYY-MM' or a quarter 'YYYY-Qn' (a quarter's months follow the company's FTA stagger — see GET /api/v1/vat/settings).";

    // Tax codes used for import VAT (Box 6) and its adjustment (Box 7).
    private const string ImportCode = "IMPORT";
    private const string ImportAdjCode = "IMPORT-ADJ";

    // ----------------------------------------------------------- tax periods
    //
    // VAT201 has two frequencies. A QUARTERLY company files by quarter: three months. FTA staggers
    // taxpayers across the quarters — quarter_stagger 3 (the default) is Mar/Jun/Sep/Dec, 1 is
    // Jan/Apr/Jul/Oct, 2 is Feb/May/Aug/Nov. A MONTHLY company's period is a single calendar month.

    /// <summary>A VAT tax period: one month, or one FTA quarter. End is exclusive.</summary>
    internal sealed record TaxPeriod(string Label, string Kind, DateOnly Start, DateOnly EndExclusive)
    {
        public DateOnly EndInclusive => EndExclusive.AddDays(-1);
        public string StartSql => Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        public string EndSql => EndExclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>The YYYY-MM months this period covers — the keys of vat_return's
        /// "one row per month" identity.</summary>
        public List<string> MonthLabels()
        {
            var m = new List<string>();
            for (var d = Start; d < EndExclusive; d = d.AddMonths(1)) m.Add($"{d.Year:D4}-{d.Month:D2}");
            return m;
        }

        public string Display => Kind == "QUARTER"
            ? $"{Label} · {Start:dd-MM-yyyy} → {EndInclusive:dd-MM-yyyy}"
            : $"{Label} · {Start:dd-MM-yyyy} → {EndInclusive:dd-MM-yyyy}";
    }

    /// <summary>The caller's cycle, resolved from company + company.vat_quarter_stagger.</summary>
    private static async Task<VatCycleRow> CycleAsync(NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, CancellationToken ct)
    {
        // Null columns default to MONTHLY / stagger 3. A missing company row also yields those
        // defaults through the new VatCycleRow below.
        const string sql = """
            SELECT COALESCE(vat_filing_frequency, 'MONTHLY') AS Frequency,
                   COALESCE(vat_quarter_stagger, 3)          AS Stagger
            FROM company WHERE id = @CompanyId
            """;
        return await conn.QuerySingleOrDefaultAsync<VatCycleRow>(
                   new CommandDefinition(sql, new { CompanyId = companyId }, tx, cancellationToken: ct))
               ?? new VatCycleRow();
    }

    /// <summary>The FTA quarter for ordinal 1..4, whose final month is in year.</summary>
    private static TaxPeriod Quarter(int year, int n, int stagger)
    {
        // Month offset from 1 January to the quarter's final month. With stagger 3, Q1 ends in
        // March (offset 2) and spans Jan–Mar. With stagger 1, Q1 ends in January (offset 0), so
        // its start falls in the previous November. A quarter takes the year of its final month.
        var end = new DateOnly(year, 1, 1).AddMonths(stagger + 3 * (n - 1) - 1);
        // Start is two months before the final month and EndExclusive is the first of the month
        // after it. That gives three whole months, with EndExclusive on the first day of the next
        // month.
        return new TaxPeriod($"{year:D4}-Q{n}", "QUARTER", end.AddMonths(-2), end.AddMonths(1));
    }

    /// <summary>The calendar month YYYY-MM.</summary>
    private static TaxPeriod Month(int year, int month)
    {
        var start = new DateOnly(year, month, 1);
        return new TaxPeriod($"{year:D4}-{month:D2}", "MONTH", start, start.AddMonths(1));
    }

    /// <summary>The FTA quarter containing d.</summary>
    private static TaxPeriod QuarterContaining(DateOnly d, int stagger)
    {
        var monthStart = new DateOnly(d.Year, d.Month, 1);
        // Months remaining until this quarter's final month: ((stagger - month) mod 3), 0..2.
        var remaining = ((stagger - d.Month) % 3 + 3) % 3;
        var quarterEnd = monthStart.AddMonths(remaining);
        // The final month minus the stagger is always a multiple of 3 here, so this gives the
        // ordinal 1..4. For the November/stagger 1 example: (1-1)/3+1 = Q1, labelled with the next
        // year.
        var n = (quarterEnd.Month - stagger) / 3 + 1;
        // Rebuild the quarter through Quarter() so the label and bounds always match an explicitly
        // requested YYYY-Qn.
        return Quarter(quarterEnd.Year, n, stagger);
    }

    /// <summary>The period the company's frequency makes current on <paramref name="d"/>.</summary>
    private static TaxPeriod PeriodContaining(DateOnly d, VatCycleRow cycle) =>
        cycle.Frequency == Quarterly ? QuarterContaining(d, cycle.Stagger) : Month(d.Year, d.Month);

    /// <summary>Resolves a request value to a cycle period: a month YYYY-MM, a quarter YYYY-Qn, or
    /// false when the value is malformed (the caller 400s).</summary>
    private static bool TryPeriod(string? raw, VatCycleRow cycle, out TaxPeriod? period)
    {
        period = null;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var v = raw.Trim();
        // YYYY- is always 7 characters whether the tail is a month or a quarter number.
        if (v.Length != 7 || v[4] != '-' || !int.TryParse(v[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var year) ||
            year is < 1 or > 9999) return false;

        // A quarter request resolves with the company's stagger even when the company files
        // MONTHLY. Its months then follow whatever stagger is stored, which is 3 after a MONTHLY
        // save.
        if (v[5] is 'Q' or 'q')
        {
            // v[6..] is a single character, so only Q1..Q4 pass.
            if (!int.TryParse(v[6..], NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n is < 1 or > 4) return false;
            period = Quarter(year, n, cycle.Stagger);
            return true;
        }
        // v[5..] is two digits, e.g. "2024-03". A single-digit month cannot reach this point
        // because the length check requires 7 characters.
        if (!int.TryParse(v[5..], NumberStyles.None, CultureInfo.InvariantCulture, out var month) || month is < 1 or > 12) return false;
        period = Month(year, month);
        return true;
    }

    /// <summary>
    /// Any value other than 1 or 2 reads as the calendar stagger, matching the default of 3 used
    /// when the column is null.
    /// </summary>
    private static string StaggerLabel(short stagger) => stagger switch
    {
        1 => "Quarters ending Jan / Apr / Jul / Oct",
        2 => "Quarters ending Feb / May / Aug / Nov",
        _ => "Quarters ending Mar / Jun / Sep / Dec (calendar)",
    };

    // ---------------------------------------------------- worksheet (preview)
    //
    // Optional ?period= — when omitted the worksheet falls back to the company's current period:
    // the month containing today for a monthly company, the FTA quarter containing today for a
    // quarterly one.

    public static async Task<IResult> WorksheetAsync(
        string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var cycle = await CycleAsync(conn, tx: null, companyId, ct);
        TaxPeriod? resolved;
        if (string.IsNullOrWhiteSpace(period))
        {
            // The default period is computed from the UTC date, so close to midnight it can differ
            // from the local calendar day.
            resolved = PeriodContaining(DateOnly.FromDateTime(DateTime.UtcNow), cycle);
        }
        else if (!TryPeriod(period, cycle, out resolved))
        {
            return ApiErrors.Validation(PeriodHelp);
        }

        // resolved is non-null here: either PeriodContaining set it or TryPeriod returned true.
        var dto = await BuildWorksheetAsync(conn, tx: null, companyId, resolved!, ct: ct);
        return Results.Ok(dto);
    }

    /// <summary>
    /// The company's running VAT cycle: filing frequency + quarter stagger, the current period, and
    /// a window of selectable periods (newest first) — each flagged whether it is already filed, so
    /// the period picker can offer a real list.
    /// </summary>
    public static async Task<IResult> SettingsAsync(
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var cycle = await CycleAsync(conn, tx: null, companyId, ct);
        return Results.Ok(await BuildSettingsAsync(conn, companyId, cycle, ct));
    }

    /// <summary>
    /// Changes how this company files VAT. Both preview and file resolve periods through
    /// company.vat_filing_frequency and company.vat_quarter_stagger.
    /// </summary>
    public static async Task<IResult> SaveSettingsAsync(
        VatPeriodSettingsRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } gate) return gate;

        var freq = (req.FilingFrequency ?? "").Trim().ToUpperInvariant();
        if (freq is not (Monthly or Quarterly))
            return ApiErrors.Validation("filingFrequency must be MONTHLY or QUARTERLY.");

        var stagger = req.QuarterStagger ?? 3;
        // The pattern "< 1 or > 3" binds as one pattern, so this reads as Quarterly AND out of
        // range. A MONTHLY request with any stagger passes and is reset below.
        if (freq == Quarterly && stagger is < 1 or > 3)
            return ApiErrors.Validation("quarterStagger must be 1 (quarters ending Jan/Apr/Jul/Oct), 2 (Feb/May/Aug/Nov) or 3 (Mar/Jun/Sep/Dec).");
        // Storing 3 means a later switch to QUARTERLY without a stagger starts from the calendar
        // quarters.
        if (freq == Monthly) stagger = 3;   // irrelevant for a MONTHLY company — keep a clean column

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await conn.ExecuteAsync(
            new CommandDefinition("""
                UPDATE company
                SET vat_filing_frequency = @Freq, vat_quarter_stagger = @Stagger, updated_by = @UserId
                WHERE id = @CompanyId
                """, new { Freq = freq, Stagger = stagger, UserId = userId, CompanyId = companyId },
                cancellationToken: ct));

        // The response is built from the values just written rather than re-reading the row. If
        // the company row did not match, the UPDATE touches nothing and the response still shows
        // these values.
        var saved = new VatCycleRow { Frequency = freq, Stagger = stagger };
        return Results.Ok(await BuildSettingsAsync(conn, companyId, saved, ct));
    }

    private static async Task<VatPeriodSettingsDto> BuildSettingsAsync(
        NpgsqlConnection conn, Guid companyId, VatCycleRow cycle, CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var current = PeriodContaining(today, cycle);

        // 8 recent windows under QUARTERLY (two years back), 18 months under MONTHLY.
        var periods = new List<TaxPeriod>();
        if (cycle.Frequency == Quarterly)
        {
            var p = current;
            for (var i = 0; i < 8; i++)
            {
                periods.Add(p);
                // Stepping to the day before this quarter's start lands in the previous quarter's
                // final month, so each pass moves back exactly one quarter. Eight passes cover the
                // current quarter plus seven earlier ones.
                p = QuarterContaining(p.Start.AddDays(-1), cycle.Stagger);
            }
        }
        else
        {
            for (var i = 0; i < 18; i++)
            {
                // Always anchored to the first of today's month, so subtracting months never
                // clamps a day-of-month. i = 0 is the current month.
                var d = new DateOnly(today.Year, today.Month, 1).AddMonths(-i);
                periods.Add(Month(d.Year, d.Month));
            }
        }

        // One filed-rows query spanning the whole window instead of one per row.
        var earliest = periods[^1];
        // The query spans from the oldest window's start to the current window's end, so every
        // listed period's filed rows are in this one result.
        var filedRows = await FiledRowsAsync(conn, tx: null, companyId, earliest.Start, current.EndExclusive, ct);

        var options = periods.Select(p => new VatPeriodOptionDto(
            p.Label, p.Kind, p.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            p.EndInclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), p.Display,
            IsFullyFiled(p, filedRows))).ToList();

        return new VatPeriodSettingsDto(cycle.Frequency, cycle.Stagger, StaggerLabel(cycle.Stagger),
            current.Label, options);
    }

    // ---------------------------------------------------------- file return

    /// <summary>
    /// Locks the worksheet for this period: writes vat_return rows (FILED) and stamps the return id
    /// on every vat_entry row in the period window, all in one transaction with the existing
    /// return rows locked FOR UPDATE.
    ///
    /// <para>A QUARTERLY filing is written as one row per underlying month; the lead (first) row
    /// carries the period document and the others point to it through covered_by_id. A MONTHLY
    /// filing is a single row. Filing is refused while any overlapping row is already FILED, while
    /// lines in the period have no tax code, or while sales cannot be placed in an emirate box.</para>
    /// </summary>
    public static async Task<IResult> FileAsync(
        VatFileRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // Every early return below disposes the transaction without committing it, so the row
        // locks are released and nothing is written.
        await using var tx = await conn.BeginTransactionAsync(ct);
        // The cycle is read inside the transaction so the period is resolved with the same
        // settings the filing writes under.
        var cycle = await CycleAsync(conn, tx, companyId, ct);
        if (!TryPeriod(req.Period, cycle, out var period))
            return ApiErrors.Validation(PeriodHelp);

        // Quarter periods give three labels and month periods give one. The loop below writes one
        // vat_return row per label.
        var months = period!.MonthLabels();

        // Refuse a re-file while ANY existing row for a month of the period, or overlapping its
        // date range, is FILED — a month filed under the other cadence is also a collision.
        const string priorSql = """
            SELECT id AS Id, period AS Period, status AS Status, filed_at AS FiledAt,
                   period_start AS PeriodStart, period_end AS PeriodEnd, period_label AS PeriodLabel
            FROM vat_return
            WHERE company_id = @CompanyId AND NOT is_deleted
              AND (period = ANY(@Months)
                   OR (period_start IS NOT NULL AND period_end IS NOT NULL
                       AND period_start < @End::date AND period_end > @Start::date))
            ORDER BY period
            FOR UPDATE
            """;
        // FOR UPDATE holds these rows until commit, so two concurrent filings of the same month
        // serialize. The second one then sees FILED and gets a conflict.
        var existing = (await conn.QueryAsync<ReturnRow>(new CommandDefinition(priorSql,
            new { CompanyId = companyId, Months = months.ToArray(), Start = period.StartSql, End = period.EndSql },
            tx, cancellationToken: ct))).AsList();
        // Rows that exist but are not FILED are reused by the update branch below instead of being
        // inserted again.
        var filed = existing.FirstOrDefault(r => r.Status == "FILED");
        if (filed is not null)
        {
            // A FILED row under another period carries ITS OWN period_label (e.g. another quarter's) —
            // name it, so the conflict is not blamed on the period this caller supplied.
            var otherLabel = filed.PeriodLabel;
            var msg = !string.IsNullOrEmpty(otherLabel) && otherLabel != period.Label
                ? $"VAT period '{period.Label}' overlaps '{otherLabel}' ({filed.Period}), which is already FILED for this company."
                : $"VAT period '{period.Label}' is already FILED for this company.";
            return ApiErrors.Conflict("ALREADY_FILED", msg);
        }

        // The worksheet is built inside the same transaction, so the figures checked and stored
        // match what this filing locks.
        var ws = await BuildWorksheetAsync(conn, tx, companyId, period, ct: ct);

        // Statutory gate: the lock may not carry VAT lines that were never classified, or sales
        // that could not be placed in an emirate box.
        if (ws.UnclassifiedLines is { Count: > 0 } gap)
            return ApiErrors.Validation(
                $"{gap.Count} line(s) in this period have no VAT tax code (e.g. {gap[0].DocNo} line {gap[0].LineNo}) — " +
                "classify every SI/POS/SR/PI/PR line before filing. Taxable value excluded: " +
                $"{ws.UnclassifiedTaxable.ToString("0.00", CultureInfo.InvariantCulture)}.");
        // The nonzero taxable check mirrors the "1?" bucket: sales that reach no emirate from the
        // row, branch or company would make Box 1a..1g fail to reconcile.
        if (ws.Form is { } form && form.EmirateNotSetTaxable != 0m)
            return ApiErrors.Validation(
                "Your company emirate is not set, so sales cannot be placed in VAT boxes 1a to 1g. " +
                "Set the emirate in Settings > Company Profile, then file again.");

        // One timestamp is shared by every month row and the response, so the month rows of a
        // quarter carry an identical filed_at.
        var filedAt = DateTime.UtcNow;
        // The period's VAT201 document, stored as jsonb on the lead row.
        var boxes = JsonSerializer.Serialize(new
        {
            period = period.Label, kind = period.Kind, periodStart = period.StartSql,
            periodEnd = period.EndInclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            outputs = ws.Outputs, inputs = ws.Inputs,
            totalOutputVat = ws.TotalOutputVat, totalInputVat = ws.TotalInputVat,
            netPayable = ws.NetPayable, form = ws.Form,
        }, WebJson);

        // Keyed by the YYYY-MM month. Overlapping rows found only by date range have other month
        // keys and are not touched by the loop.
        var byPeriod = existing.ToDictionary(r => r.Period, StringComparer.OrdinalIgnoreCase);
        Guid? leadId = null;
        for (var i = 0; i < months.Count; i++)
        {
            var label = months[i];
            // Each row stores its own month bounds, [monthStart, monthStart + 1 month), even when
            // the whole filing is a quarter. This is what lets IsFullyFiled check coverage month
            // by month.
            var monthStart = period.Start.AddMonths(i);
            var lead = i == 0;
            // Non-lead rows get "{}" so the period totals are stored once and are not summed three
            // times across a quarter.
            var boxesJson = lead ? boxes : "{}";   // the whole period document lives on the lead row
            Guid id;
            if (byPeriod.TryGetValue(label, out var row))
            {
                id = row.Id;
                await conn.ExecuteAsync(new CommandDefinition("""
                    UPDATE vat_return
                    SET status = 'FILED', filed_at = @FiledAt, boxes = @Boxes::jsonb, updated_by = @UserId,
                        period_start = @Start::date, period_end = @End::date,
                        period_label = @Label, covered_by_id = @CoveredBy
                    WHERE id = @Id
                    """, new
                {
                    Id = row.Id, FiledAt = filedAt, Boxes = boxesJson, UserId = userId,
                    Start = monthStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    End = monthStart.AddMonths(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Label = period.Label, CoveredBy = lead ? null : leadId,
                }, tx, cancellationToken: ct));
            }
            else
            {
                id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                    INSERT INTO vat_return
                      (company_id, period, status, filed_at, boxes, updated_by,
                       period_start, period_end, period_label, covered_by_id)
                    VALUES
                      (@CompanyId, @Period, 'FILED', @FiledAt, @Boxes::jsonb, @UserId,
                       @Start::date, @End::date, @Label, @CoveredBy)
                    RETURNING id
                    """, new
                {
                    CompanyId = companyId, Period = label, FiledAt = filedAt, Boxes = boxesJson,
                    UserId = userId,
                    Start = monthStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    End = monthStart.AddMonths(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Label = period.Label, CoveredBy = lead ? null : leadId,
                }, tx, cancellationToken: ct));
            }
            // Only the first iteration sets leadId, so the lead is always the first month of the
            // period.
            leadId ??= id;
        }

        // Stamp the lead return on every not-yet-linked VAT entry whose source document is dated in
        // the period window.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE vat_entry v
            SET return_id = @ReturnId
            FROM doc d
            WHERE d.id = v.doc_id AND v.company_id = @CompanyId AND NOT v.is_deleted
              AND d.doc_date >= @Start::date AND d.doc_date < @End::date
              AND v.return_id IS NULL
            """, new
        {
            ReturnId = leadId!.Value, CompanyId = companyId,
            Start = period.StartSql, End = period.EndSql,
        }, tx, cancellationToken: ct));

        // The return rows and entry stamps become visible together, or not at all if anything
        // above throws.
        await tx.CommitAsync(ct);
        return Results.Ok(ws with { Filed = true, FiledAt = filedAt });
    }

    // ------------------------------------------------------- FAF AuditFile

    /// <summary>Returns the UAE FTA Audit File (FAF) export for the period.</summary>
    public static async Task<IResult> FafAsync(string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var cycle = await CycleAsync(conn, tx: null, companyId, ct);
        TaxPeriod? resolved;
        if (string.IsNullOrWhiteSpace(period))
        {
            resolved = PeriodContaining(DateOnly.FromDateTime(DateTime.UtcNow), cycle);
        }
        else if (!TryPeriod(period, cycle, out resolved))
        {
            return ApiErrors.Validation(PeriodHelp);
        }

        // Passed as strings: the exclusive end for range filters and the inclusive end for display
        // in the export.
        var dto = await VatFaf.BuildAsync(conn, companyId, resolved!.Label, resolved.StartSql,
            resolved.EndSql, resolved.EndInclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTime.UtcNow, ct);
        return Results.Ok(dto);
    }

    // ===================================================== Import + Adjust

    public static async Task<IResult> RecordImportVatAsync(
        ImportVatRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } gate) return gate;

        var customsValue = MoneyMath.Round2(req.CustomsValue);          // Box 9
        var vatAmount = MoneyMath.Round2(req.VatAmount);                 // Box 6
        var isAdjustment = req.Adjustment;

        if (!isAdjustment)
        {
            // A Box 6 import must be strictly positive in both amounts. An adjustment may leave
            // one of them at zero.
            if (customsValue <= 0m || vatAmount <= 0m)
                return ApiErrors.Validation(
                    "customsValue and vatAmount must both be greater than zero for a Box 6 import. " +
                    "Use adjustment = true to correct a previously declared import (Box 7).");
        }
        // This runs before the negative check, so an all-zero adjustment gets this message rather
        // than the negative-amount one.
        if (isAdjustment && customsValue == 0m && vatAmount == 0m)
            return ApiErrors.Validation("a Box 7 adjustment must change customsValue or vatAmount.");
        // This applies to both kinds, so an adjustment is accepted only when both amounts are zero
        // or positive.
        if (customsValue < 0m || vatAmount < 0m)
            return ApiErrors.Validation(
                "a downward (negative) import-VAT adjustment cannot be recorded yet — the posting engine " +
                "rejects a negative amount on a journal VAT line. If the original import is still in an OPEN " +
                "period, amend or cancel that document instead: the reversal writes the negating Box 6 and " +
                "Box 10 rows correctly. A negative Box 7 for a period already filed is pending a posting-engine " +
                "change.");

        var declNoArg = NullIfBlank(req.DeclarationNo);
        var notesArg = NullIfBlank(req.Notes);
        if (!isAdjustment && declNoArg is null)
            return ApiErrors.Validation("declarationNo (the customs declaration number) is required.");
        // An adjustment must be traceable either to the declaration it corrects or to an
        // explanation.
        if (isAdjustment && declNoArg is null && notesArg is null)
            return ApiErrors.Validation("a Box 7 adjustment needs either the declarationNo it corrects or notes explaining it.");

        // Only the format is checked. The stored value is the trimmed input string, and the
        // database casts it to date.
        var (dateArg, dateErr) = ParseIsoDate(req.Date, "date");
        if (dateErr is not null) return dateErr;
        var (tdateArg, tdateErr) = ParseIsoDate(req.DeclarationDate, "declarationDate");
        if (tdateErr is not null) return tdateErr;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        var branchId = await scope.BranchIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);
        try
        {
            // The tax code, and through it the VAT201 boxes, are chosen by the adjustment flag:
            // IMPORT for Box 6, IMPORT-ADJ for Box 7.
            var codeArg = isAdjustment ? ImportAdjCode : ImportCode;

            // Resolve the VAT boxes + controlling accounts.
            var tax = await conn.QuerySingleOrDefaultAsync<TaxBoxRow>(new CommandDefinition("""
                SELECT id AS Id, code AS Code, vat_box_sale AS BoxSale, vat_box_purchase AS BoxPurchase
                FROM tax_code WHERE code = @Code AND is_active AND NOT is_deleted
                """, new { Code = codeArg }, tx, cancellationToken: ct));
            if (tax is null)
                return ApiErrors.Validation(
                    $"tax code '{codeArg}' is missing or inactive — migration 0070 seeds the import-VAT codes.");

            // Without both box mappings the posting engine could write one VAT line and skip the
            // other, under-reporting the return — so refuse to post.
            if (tax.BoxSale is null || tax.BoxPurchase is null)
                return ApiErrors.Validation(
                    $"tax code '{codeArg}' has no VAT201 box mapping; set vat_box_sale/vat_box_purchase on the tax-code master.");
            var outBox = tax.BoxSale.Value;
            var inBox = tax.BoxPurchase.Value;
            // The lowest-coded active leaf account of the type is used. With several VatInput or
            // VatOutput accounts, the choice is fixed by code order.
            var inputAccountCode = await AccountCodeByTypeAsync(conn, tx, companyId, "VatInput", ct);
            if (inputAccountCode is null)
                return ApiErrors.Validation("no VAT Input account configured in this company's chart.");
            var outputAccountCode = await AccountCodeByTypeAsync(conn, tx, companyId, "VatOutput", ct);
            if (outputAccountCode is null)
                return ApiErrors.Validation("no VAT Output account configured in this company's chart.");

            // DR Input (recoverable now) / CR Output (payable to FTA), each with taxCode + vatDirection.
            var lines = new Dictionary<string, object>[]
            {
                new()
                {
                    // The debit and credit are the same vatAmount, so the journal balances and the
                    // import adds equal Output and Input VAT. Its net effect on payable VAT is
                    // zero.
                    ["accountCode"] = inputAccountCode, ["debit"] = vatAmount, ["credit"] = 0m,
                    ["narration"] = isAdjustment ? "Import VAT adjustment — recoverable" : "Import VAT — recoverable",
                    ["taxCode"] = codeArg, ["vatDirection"] = "INPUT", ["taxable"] = customsValue, ["vat"] = vatAmount,
                },
                new()
                {
                    ["accountCode"] = outputAccountCode, ["debit"] = 0m, ["credit"] = vatAmount,
                    ["narration"] = isAdjustment ? "Import VAT adjustment — due" : "Import VAT — due on import",
                    ["taxCode"] = codeArg, ["vatDirection"] = "OUTPUT", ["taxable"] = customsValue, ["vat"] = vatAmount,
                },
            };
            // The lines are embedded in extra so the posting engine builds the journal from this
            // document. source = IMPORT_VAT is the marker the register query filters on.
            var extraJson = JsonSerializer.Serialize(new
            {
                source = "IMPORT_VAT", kind = "IMPORT_VAT", adjustment = isAdjustment, declarationNo = declNoArg,
                declarationDate = tdateArg, portOfEntry = NullIfBlank(req.PortOfEntry),
                supplierName = NullIfBlank(req.SupplierName), customsValue, vatAmount, lines,
            }, WebJson);

            // JV draft with a placeholder doc_no (DRAFT-<guid>), then submitted.
            var docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, currency, fx_rate, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'JV', @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', 'AED', 1, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """, new
            {
                CompanyId = companyId, BranchId = branchId, DocNo = $"DRAFT-{Guid.NewGuid():N}",
                DocDate = dateArg,
                Notes = notesArg ?? (isAdjustment
                    ? "Import VAT adjustment" + (declNoArg is null ? "" : $" · declaration {declNoArg}")
                    : "Import VAT · declaration " + declNoArg),
                Extra = extraJson, UserId = userId,
            }, tx, cancellationToken: ct));

            // The draft is committed before submission. If SubmitAsync throws, the catch returns
            // an error while the committed DRAFT document remains.
            await tx.CommitAsync(ct);
            var submit = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new ImportVatResultDto(submit.DocId, submit.DocNo, customsValue, vatAmount, outBox, inBox));
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }
    }

    // ------------------------------------------------- Import VAT register

    /// <summary>
    /// Import-VAT register: the IMPORT_VAT journals dated in the period with their customs
    /// declaration details, the OUTPUT VAT entry's box and amounts, and whether it is already
    /// linked to a filed return.
    /// </summary>
    public static async Task<IResult> ImportVatRegisterAsync(
        string? period, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.Tax) is { } gate) return gate;
        var companyId = await scope.CompanyIdAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        var cycle = await CycleAsync(conn, tx: null, companyId, ct);
        TaxPeriod? resolved;
        if (string.IsNullOrWhiteSpace(period))
        {
            resolved = PeriodContaining(DateOnly.FromDateTime(DateTime.UtcNow), cycle);
        }
        else if (!TryPeriod(period, cycle, out resolved))
        {
            return ApiErrors.Validation(PeriodHelp);
        }

        // The join uses only the OUTPUT entry, so each journal appears once rather than once per
        // direction.
        const string sql = """
            SELECT d.id                                       AS DocId,
                   d.doc_no                                   AS DocNo,
                   to_char(d.doc_date, 'YYYY-MM-DD')          AS Date,
                   d.extra->>'declarationNo'                  AS DeclarationNo,
                   d.extra->>'declarationDate'                AS DeclarationDate,
                   d.extra->>'portOfEntry'                    AS PortOfEntry,
                   d.extra->>'supplierName'                   AS SupplierName,
                   v.taxable                                  AS CustomsValue,
                   v.vat                                      AS VatAmount,
                   v.vat201_box                               AS Box,
                   d.status                                   AS Status,
                   (v.return_id IS NOT NULL)                  AS Filed
            FROM doc d
            JOIN vat_entry v ON v.doc_id = d.id AND v.direction = 'OUTPUT' AND NOT v.is_deleted
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted
              AND d.extra->>'source' = 'IMPORT_VAT'
              AND d.doc_date >= @Start::date AND d.doc_date < @End::date
            ORDER BY d.doc_date, d.doc_no
            """;
        var rows = (await conn.QueryAsync<ImportVatRowDto>(new CommandDefinition(sql,
            new { CompanyId = companyId, Start = resolved!.StartSql, End = resolved.EndSql },
            cancellationToken: ct))).AsList();

        return Results.Ok(new ImportVatRegisterDto(
            resolved.Label,
            resolved.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            resolved.EndInclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            rows.Sum(r => r.CustomsValue),
            rows.Sum(r => r.VatAmount),
            rows.Where(r => r.Box == 6).Sum(r => r.VatAmount),
            rows.Where(r => r.Box == 7).Sum(r => r.VatAmount),
            rows));
    }

    /// <summary>The FILED return rows covering any part of the [Start, EndExclusive) window
    /// (overlap-based, so a monthly row under a quarterly company cannot escape the check). Each row
    /// carries its own dates and label.</summary>
    private static async Task<List<ReturnRow>> FiledRowsAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, DateOnly start, DateOnly endExclusive, CancellationToken ct)
    {
        // Both dates must be present. Rows without a date range never count as filed here, even if
        // their status is FILED.
        const string sql = """
            SELECT id AS Id, period AS Period, status AS Status, filed_at AS FiledAt,
                   period_start AS PeriodStart, period_end AS PeriodEnd, period_label AS PeriodLabel
            FROM vat_return
            WHERE company_id = @CompanyId AND NOT is_deleted AND status = 'FILED'
              AND period_start IS NOT NULL AND period_end IS NOT NULL
              AND period_start < @End::date AND period_end > @Start::date
            """;
        return (await conn.QueryAsync<ReturnRow>(new CommandDefinition(sql,
            new { CompanyId = companyId, Start = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                  End = endExclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }, tx,
            cancellationToken: ct))).AsList();
    }

    /// <summary>True when FILED rows cover EVERY month of the period (every month of a quarter, or the
    /// one month of a monthly). A partial overlap leaves the period open.</summary>
    private static bool IsFullyFiled(TaxPeriod period, List<ReturnRow> filed)
    {
        // Each month must be wholly inside a single FILED row's range. Two rows that together
        // cover a month but each cover only part of it do not count.
        for (var d = period.Start; d < period.EndExclusive; d = d.AddMonths(1))
        {
            var monthEnd = d.AddMonths(1);
            var covered = filed.Any(r => r.PeriodStart is { } s && r.PeriodEnd is { } e &&
                                         DateOnly.FromDateTime(s) <= d && DateOnly.FromDateTime(e) >= monthEnd);
            if (!covered) return false;
        }
        return true;
    }

    /// <summary>Normalizes an emirate value to its canonical code, or null if unrecognized.</summary>
    private static string? NormalizeEmirate(string? raw) => UaeEmirates.Normalize(raw);

    /// <summary>
    /// Splits one Box 1 group into its per-emirate sub-lines 1a..1g. A row's own emirate wins, then
    /// its branch's emirate, then the company emirate. One row per emirate in canonical order;
    /// rows that resolve nowhere land in one "Emirate not set" box so the sub-lines always
    /// reconcile to the parent box.
    /// </summary>
    private static List<VatEmirateBoxDto> EmirateSplit(IEnumerable<BoxRow> group, string? companyEmirate)
    {
        // Resolution order is the row emirate, then the branch address emirate, then the company
        // emirate. Anything still unresolved gets the null key.
        var buckets = group.ToLookup(
            r => NormalizeEmirate(r.Emirate) ?? NormalizeEmirate(r.BranchEmirate) ?? companyEmirate);
        var result = new List<VatEmirateBoxDto>(Emirates.Length + 1);
        for (var i = 0; i < Emirates.Length; i++)
        {
            var (code, name) = Emirates[i];
            var bucket = buckets[code];
            // Sub-box letters follow the position in UaeEmirates.All, so reordering that list
            // renames the boxes. Emirates with no sales still appear, with zero totals.
            result.Add(new VatEmirateBoxDto($"1{(char)('a' + i)}", code, name,
                bucket.Sum(r => r.Taxable), bucket.Sum(r => r.Vat)));
        }
        // ILookup accepts a null key and returns an empty sequence for keys that are absent, so
        // these sums are zero when every row resolved.
        var unset = buckets[null];
        var unsetTaxable = unset.Sum(r => r.Taxable);
        var unsetVat = unset.Sum(r => r.Vat);
        // The "1?" line appears only when unresolved sales exist. FileAsync blocks filing on the
        // form's matching figure.
        if (unsetTaxable != 0m || unsetVat != 0m)
            result.Add(new VatEmirateBoxDto("1?", null, "Emirate not set", unsetTaxable, unsetVat));
        return result;
    }

    /// <summary>The sale or purchase document lines of submitted/amended documents in the period that
    /// carry NO tax code — surfaced so filing can be blocked on them rather than quietly computing
    /// VAT201 boxes that miss this value.</summary>
    private static async Task<List<VatUnclassifiedLineDto>> UnclassifiedLinesAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, string start, string end,
        CancellationToken ct)
    {
        const string sql = """
            SELECT d.doc_no AS DocNo, d.doc_type AS DocType, l.line_no AS LineNo,
                   COALESCE(l.description, i.name) AS ItemDescription,
                   (l.line_total - l.vat_amt) AS Taxable
            FROM doc_line l
            JOIN doc d ON d.id = l.doc_id
            LEFT JOIN item i ON i.id = l.item_id
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND NOT l.is_deleted
              AND d.status IN ('SUBMITTED', 'AMENDED')
              AND d.doc_type IN ('SI', 'POS', 'SR', 'PI', 'PR', 'STI')
              AND l.tax_code_id IS NULL
              AND d.doc_date >= @Start::date AND d.doc_date < @End::date
            ORDER BY d.doc_date, d.doc_no, l.line_no
            """;
        return (await conn.QueryAsync<VatUnclassifiedLineDto>(
            new CommandDefinition(sql, new { CompanyId = companyId, Start = start, End = end },
                tx, cancellationToken: ct))).AsList();
    }

    private static async Task<VatWorksheetDto> BuildWorksheetAsync(
        NpgsqlConnection conn, NpgsqlTransaction? tx, Guid companyId, TaxPeriod period, CancellationToken ct)
    {
        // Aggregate vat_entry by direction + box + emirate for every entry whose document is dated
        // in [period.Start, period.EndExclusive).
        const string boxSql = """
            SELECT v.direction AS Direction, v.vat201_box AS Box, v.emirate_code AS Emirate,
                   b.address->>'emirate' AS BranchEmirate,
                   SUM(v.taxable) AS Taxable, SUM(v.vat) AS Vat
            FROM vat_entry v
            JOIN doc d ON d.id = v.doc_id
            LEFT JOIN branch b ON b.id = d.branch_id
            WHERE v.company_id = @CompanyId AND NOT v.is_deleted
              AND d.doc_date >= @Start::date AND d.doc_date < @End::date
            GROUP BY v.direction, v.vat201_box, v.emirate_code, b.address->>'emirate'
            """;
        var rows = (await conn.QueryAsync<BoxRow>(new CommandDefinition(boxSql,
            new { CompanyId = companyId, Start = period.StartSql, End = period.EndSql },
            tx, cancellationToken: ct))).AsList();

        // The company's own emirate — company.emirate_code, else address->>'emirate' — the fallback
        // for rows with no per-row or branch emirate.
        const string companySql = """
            SELECT emirate_code AS EmirateCode, address->>'emirate' AS AddressEmirate
            FROM company WHERE id = @CompanyId
            """;
        var companyRow = await conn.QuerySingleOrDefaultAsync<(string? EmirateCode, string? AddressEmirate)>(
            new CommandDefinition(companySql, new { CompanyId = companyId }, tx, cancellationToken: ct));
        // The normalized emirate_code takes precedence. The address emirate is used only when the
        // code is null or unrecognized.
        var companyEmirate = NormalizeEmirate(companyRow.EmirateCode) ?? NormalizeEmirate(companyRow.AddressEmirate);

        List<VatBoxDto> Section(string direction) => rows
            .Where(r => r.Direction == direction)
            .GroupBy(r => r.Box)
            .OrderBy(g => g.Key ?? 32767)
            .Select(g => new VatBoxDto(
                g.Key, g.Sum(r => r.Taxable), g.Sum(r => r.Vat),
                g.Key == 1 && direction == "OUTPUT" ? EmirateSplit(g, companyEmirate) : null))
            .ToList();

        var outputs = Section("OUTPUT");
        var inputs = Section("INPUT");
        var totalOutputVat = outputs.Sum(b => b.Vat);
        var totalInputVat = inputs.Sum(b => b.Vat);

        // "Filed" means FILED rows cover EVERY month of the period.
        var filedRows = await FiledRowsAsync(conn, tx, companyId, period.Start, period.EndExclusive, ct);
        var filed = IsFullyFiled(period, filedRows);
        // The latest filed_at across the overlapping rows is reported. It is null when the period
        // is not fully filed.
        var filedAt = filed && filedRows.Count > 0 ? filedRows.Max(r => r.FiledAt) : null;

        // Source lines with no tax code, over the same date range the totals above use.
        var unclassified = await UnclassifiedLinesAsync(conn, tx, companyId, period.StartSql, period.EndSql, ct);

        return new VatWorksheetDto(period.Label, outputs, inputs,
            totalOutputVat, totalInputVat, totalOutputVat - totalInputVat, filed, filedAt,
            unclassified.Sum(u => u.Taxable), unclassified,
            period.StartSql,
            period.EndInclusive.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            period.Kind,
            Vat201Form.Build(rows.Select(r => new Vat201Row(
                r.Direction, r.Box, NormalizeEmirate(r.Emirate) ?? NormalizeEmirate(r.BranchEmirate) ?? companyEmirate,
                r.Taxable, r.Vat)), companyEmirate));
    }

    private static async Task<string?> AccountCodeByTypeAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string accountType, CancellationToken ct)
    {
        const string sql = """
            SELECT code FROM account
            WHERE company_id = @CompanyId AND account_type = @AccountType
              AND NOT is_group AND is_active AND NOT is_deleted
            ORDER BY code LIMIT 1
            """;
        return await conn.ExecuteScalarAsync<string?>(new CommandDefinition(sql,
            new { CompanyId = companyId, AccountType = accountType }, tx, cancellationToken: ct));
    }

    // --------------------------------------------------------------- helpers

    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Parses an optional ISO date ("yyyy-MM-dd"); null input is OK.</summary>
    private static (string? Value, IResult? Error) ParseIsoDate(string? value, string field)
    {
        var v = NullIfBlank(value);
        if (v is null) return (null, null);
        return DateOnly.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out _)
            ? (v, null)
            : (null, ApiErrors.Validation($"{field} must be an ISO date (YYYY-MM-DD)."));
    }

    /// <summary>The company's running VAT cycle settings.</summary>
    private sealed class VatCycleRow
    {
        /// <summary>
        /// Defaults apply when Dapper maps a missing row or column. They match the COALESCE
        /// defaults in CycleAsync.
        /// </summary>
        public string Frequency { get; set; } = Monthly;
        public short Stagger { get; set; } = 3;
    }

    private sealed class TaxBoxRow
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = "";
        public short? BoxSale { get; set; }
        public short? BoxPurchase { get; set; }
    }

    private sealed class BoxRow
    {
        public string Direction { get; set; } = "";
        public short? Box { get; set; }
        public string? Emirate { get; set; }
        public string? BranchEmirate { get; set; }
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
    }

    private sealed class ReturnRow
    {
        public Guid Id { get; set; }
        /// <summary>The month YYYY-MM this row covers.</summary>
        public string Period { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime? FiledAt { get; set; }
        // The date range and label of the period this row was filed under.
        public DateTime? PeriodStart { get; set; }
        public DateTime? PeriodEnd { get; set; }
        public string? PeriodLabel { get; set; }
    }
}
