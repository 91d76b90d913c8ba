/*
 * Builds print-template data for one day's POS report from a caller-supplied list of closed shift
 * Z-reports. BuildAsync first reads the company's base currency, its decimals, the regional date
 * format and the company block. It then runs two queries limited to the given shift ids: one for
 * discount totals and one for the ten items with the highest amounts. Payment modes, per-shift
 * rows and the day's totals are then summed in memory from the shift DTOs. The result puts doc, an
 * empty party, company and totals in the root, with byMode[], shifts[] and topItems[] as repeating
 * sections built through Row.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Printing;

/// <summary>
/// POS Daily Report print payload. It has the same body shapes as the Z-report and is
/// produced from the day's closed shifts. It is built from data, with no SQL templating.
/// </summary>
public static class DailyReportPayload
{
    /// <summary>One closed shift plus its cashier's display name (the "from" label).</summary>
    public sealed record ShiftZ(PosZReportDto Z, string Cashier);

    /// <summary>Build the daily-report template data for <paramref name="date"/>'s shifts.</summary>
    public static async Task<TemplateData> BuildAsync(NpgsqlConnection conn, Guid companyId,
        DateOnly date, string? branchName, IReadOnlyList<ShiftZ> shifts, string? printedBy,
        CancellationToken ct, bool includeImages = true)
    {
        // Falls back to "AED" when the company row is missing or base_currency is null, and this
        // code then keys the decimals lookup below.
        string currency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId },
            cancellationToken: ct)) ?? "AED";
        // A missing or soft-deleted currency row gives 2, and that value goes through
        // MoneyMath.NormalizeDecimals like a looked-up one.
        int dp = MoneyMath.NormalizeDecimals(await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            "SELECT decimals FROM currency WHERE code = @Code AND NOT is_deleted",
            new { Code = currency }, cancellationToken: ct)) ?? 2);
        var regional = await TemplatePayload.RegionalAsync(conn, companyId, ct);
        // Only a format listed in DisplaySettingsDto.Allowed passes through; anything else,
        // including null, becomes the default pattern.
        string dateFormat = Array.IndexOf(DisplaySettingsDto.Allowed, regional.DateFormat) >= 0
            ? regional.DateFormat : DisplaySettingsDto.Defaults.DateFormat;

        // Copies the company block into a new ordinal dictionary so dateFormat can be set; the
        // initializer's indexer overwrites any dateFormat the block already had.
        var company = new Dictionary<string, object?>(
            await TemplatePayload.CompanyBlockAsync(conn, companyId, includeImages, ct),
            StringComparer.Ordinal)
        { ["dateFormat"] = dateFormat };

        // Discounts (header + line) on the day's POS sales, filtered to the same shifts,
        // so it matches the report.
        var shiftIds = shifts.Select(s => s.Z.ShiftId.ToString()).ToArray();
        decimal discounts = 0m;
        var top = new List<IReadOnlyDictionary<string, object?>>();
        // With no shifts both queries are skipped, leaving discounts at 0 and topItems[] empty.
        if (shiftIds.Length > 0)
        {
            // The correlated subquery sums line discounts per document, so each doc_discount is
            // counted once rather than repeated per line as a join would do. Shift ids are passed
            // as strings because the ->> operator yields text.
            discounts = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition("""
                SELECT COALESCE(SUM(d.doc_discount), 0) + COALESCE(SUM((SELECT COALESCE(SUM(l.disc_amt), 0) FROM doc_line l WHERE l.doc_id = d.id AND NOT l.is_deleted)), 0)
                FROM doc d
                WHERE d.company_id = @CompanyId AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted
                  AND d.extra->>'shiftId' = ANY(@Shifts)
                """, new { CompanyId = companyId, Shifts = shiftIds }, cancellationToken: ct));

            // Top items: sold quantity + net amount per item across the day's shifts,
            // ranked by amount.
            var items = await conn.QueryAsync<(string Code, string Name, decimal Qty, decimal Amount)>(
                new CommandDefinition("""
                SELECT COALESCE(i.code, '') AS Code, COALESCE(NULLIF(i.name, ''), NULLIF(l.description, ''), '') AS Name,
                       SUM(l.qty) AS Qty, SUM(l.line_total) AS Amount
                FROM doc_line l
                JOIN doc d ON d.id = l.doc_id
                LEFT JOIN item i ON i.id = l.item_id
                WHERE d.company_id = @CompanyId AND d.doc_type = 'POS' AND d.status IN ('SUBMITTED','AMENDED') AND NOT d.is_deleted AND NOT l.is_deleted
                  AND d.extra->>'shiftId' = ANY(@Shifts)
                GROUP BY COALESCE(i.code, ''), COALESCE(NULLIF(i.name, ''), NULLIF(l.description, ''), '')
                ORDER BY SUM(l.line_total) DESC, COALESCE(i.code, '')
                LIMIT 10
                """, new { CompanyId = companyId, Shifts = shiftIds }, cancellationToken: ct));
            // Numbers rows from 1 in ranking order, so the item with the highest amount gets
            // lineNo 1.
            int topLine = 0;
            foreach (var it in items)
                top.Add(Row(("lineNo", ++topLine), ("itemCode", it.Code), ("name", it.Name),
                            ("qty", it.Qty), ("amount", it.Amount)));
        }

        // byMode[] + shifts[] rows derived from the shift Zs.
        var byMode = shifts
            .SelectMany(s => s.Z.ByMode)
            .GroupBy(m => m.Mode, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .Select((g, i) => Row(
                ("lineNo", i + 1), ("mode", g.Key),
                ("count", g.Sum(x => x.Count)), ("amount", g.Sum(x => x.Amount))))
            .ToList();

        // Rows keep the caller's list order. A time on the report date prints as HH:mm, while one
        // on another day, such as a shift opened the evening before, prints with its date. A null
        // ClosedAt prints as an empty string, and expected cash becomes null when ExpectedHidden
        // is set.
        var shiftRows = shifts.Select((s, i) => Row(
            ("lineNo", i + 1),
            ("terminal", s.Z.Terminal),
            ("cashier", s.Cashier),
            ("openedAt", s.Z.OpenedAt.ToString(
                DateOnly.FromDateTime(s.Z.OpenedAt) == date ? "HH:mm" : "yyyy-MM-dd HH:mm",
                CultureInfo.InvariantCulture)),
            ("closedAt", s.Z.ClosedAt is { } c
                ? c.ToString(DateOnly.FromDateTime(c) == date ? "HH:mm" : "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture)
                : ""),
            ("sales", s.Z.SalesCount),
            ("gross", s.Z.Gross),
            ("expected", s.Z.ExpectedHidden ? (object?)null : s.Z.ExpectedCash),
            ("counted", s.Z.CountedCash),
            ("overShort", s.Z.OverShort))).ToList();

        // Sorting by OpenedAt makes firstDocNo come from the earliest shift with a number and
        // lastDocNo from the latest one.
        var ordered = shifts.Select(s => s.Z).OrderBy(z => z.OpenedAt).ToList();
        // The report number is derived from the date, as "DAILY-" followed by the yyyy-MM-dd form,
        // and the status is fixed.
        var doc = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["docNo"] = "DAILY-" + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["date"] = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["status"] = "SUBMITTED",
            ["branch"] = branchName ?? "",
            ["currency"] = currency,
            ["decimals"] = dp,
            ["printedBy"] = printedBy ?? "",
            ["watermark"] = "",
            ["notes"] = "",
        };
        // expectedCash is null if any shift hides it, so a partial sum is never printed.
        // countedCash and overShort count nulls as zero once any shift has a value: counted 100
        // and null give 100, while all null gives null. With an empty shift list, counts and sums
        // are 0 and firstDocNo and lastDocNo are empty.
        var totals = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["shiftCount"] = ordered.Count,
            ["salesCount"] = ordered.Sum(z => z.SalesCount),
            ["salesNet"] = ordered.Sum(z => z.Net),
            ["salesVat"] = ordered.Sum(z => z.Vat),
            ["salesGross"] = ordered.Sum(z => z.Gross),
            ["discounts"] = discounts,
            ["returnsCount"] = ordered.Sum(z => z.ReturnsCount),
            ["returnsTotal"] = ordered.Sum(z => z.Returns),
            ["cashRefunds"] = ordered.Sum(z => z.CashRefunds),
            ["openingFloat"] = ordered.Sum(z => z.OpeningFloat),
            ["paidIn"] = ordered.Sum(z => z.PaidIn),
            ["paidOut"] = ordered.Sum(z => z.PaidOut),
            ["expectedCash"] = ordered.Any(z => z.ExpectedHidden) ? null : ordered.Sum(z => z.ExpectedCash),
            ["countedCash"] = ordered.Any(z => z.CountedCash != null)
                ? ordered.Sum(z => z.CountedCash.GetValueOrDefault()) : (object?)null,
            ["overShort"] = ordered.Any(z => z.OverShort != null)
                ? ordered.Sum(z => z.OverShort.GetValueOrDefault()) : (object?)null,
            ["firstDocNo"] = ordered.Select(z => z.FirstDocNo).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "",
            ["lastDocNo"] = ordered.Select(z => z.LastDocNo).LastOrDefault(x => !string.IsNullOrEmpty(x)) ?? "",
        };
        // party is an empty dictionary because a daily report has no counterparty.
        var root = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["doc"] = doc,
            ["party"] = new Dictionary<string, object?>(StringComparer.Ordinal),
            ["company"] = company,
            ["totals"] = totals,
        };
        // The plain line list is empty, so templates read the day's rows only from the three named
        // sections.
        return new TemplateData(root, Array.Empty<IReadOnlyDictionary<string, object?>>(),
            new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>(StringComparer.Ordinal)
            {
                ["byMode[]"] = byMode,
                ["shifts[]"] = shiftRows,
                ["topItems[]"] = top,
            });
    }

    /// <summary>
    /// Turns name/value pairs into a row with case-sensitive keys. A repeated key keeps its last
    /// value, because assignment by indexer overwrites instead of throwing.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> Row(params (string, object?)[] cells)
    {
        var d = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (k, v) in cells) d[k] = v;
        return d;
    }

}
