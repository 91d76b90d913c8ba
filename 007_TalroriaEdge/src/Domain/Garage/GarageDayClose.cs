using System.Globalization;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain.Garage;

/// <summary>
/// One canonical day → per-mode takings and the refunds issued that day, so the
/// shift close, the EOD brief and the daily-takings summary read from a single place.
/// </summary>
public static class GarageDayClose
{
    /// <summary>The filter the takings and the receipt count share.</summary>
    /// <remarks>Non-credit payments on posted RV, ADR and SI documents, without post-dated cheques.</remarks>
    const string TakenWhere = """
        d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
          AND d.doc_type IN ('RV', 'ADR', 'SI')
          AND d.doc_date = @Day::date AND btrim(d.currency) = @Base
          AND pay.mode <> 'CREDIT' AND pay.pdc_due_date IS NULL
          AND (@UserId::uuid IS NULL OR d.posted_by = @UserId)
          AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
        """;

    /// <summary>
    /// A payment whose mode_id has no payment_mode row is grouped under its raw mode, so it is
    /// still summed rather than dropped.
    /// </summary>
    const string TakenSql = $"""
        SELECT COALESCE(pm.kind, pay.mode) AS Mode, COALESCE(SUM(pay.amount), 0) AS Amount
        FROM doc d
        JOIN doc_payment pay ON pay.doc_id = d.id AND NOT pay.is_deleted
        LEFT JOIN payment_mode pm ON pm.id = pay.mode_id
        WHERE {TakenWhere}
        GROUP BY 1
        """;

    /// <summary>
    /// The count is of distinct documents. A receipt split across several payment rows counts once.
    /// Its filter matches the takings, so the count and the amounts describe the same documents.
    /// </summary>
    const string ReceiptsSql = $"""
        SELECT count(DISTINCT d.id)::int
        FROM doc d
        JOIN doc_payment pay ON pay.doc_id = d.id AND NOT pay.is_deleted
        WHERE {TakenWhere}
        """;

    /// <summary>A refund is a sales return against a sales invoice, paid back in a non-credit mode.</summary>
    const string PaidBackWhere = """
        d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_type = 'SR'
          AND d.doc_date = @Day::date AND btrim(d.currency) = @Base
          AND pay.mode <> 'CREDIT'
          AND (@UserId::uuid IS NULL OR d.posted_by = @UserId)
          AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
        """;

    /// <summary>
    /// The inner join to src means a return is counted only when it references a sales invoice.
    /// Unlike takings, post-dated payments are not excluded here.
    /// </summary>
    const string PaidBackSql = $"""
        SELECT COALESCE(pm.kind, pay.mode) AS Mode, COALESCE(SUM(pay.amount), 0) AS Amount
        FROM doc d
        JOIN doc src ON src.id = d.ref_doc_id AND src.doc_type = 'SI'
        JOIN doc_payment pay ON pay.doc_id = d.id AND NOT pay.is_deleted
        LEFT JOIN payment_mode pm ON pm.id = pay.mode_id
        WHERE {PaidBackWhere}
        GROUP BY 1
        """;

    /// <summary>
    /// This uses the same filter as PaidBackSql, so the refund count covers exactly the documents
    /// whose amounts were subtracted.
    /// </summary>
    const string RefundsSql = $"""
        SELECT count(DISTINCT d.id)::int
        FROM doc d
        JOIN doc src ON src.id = d.ref_doc_id AND src.doc_type = 'SI'
        JOIN doc_payment pay ON pay.doc_id = d.id AND NOT pay.is_deleted
        WHERE {PaidBackWhere}
        """;

    /// <summary>The modes the close is counted in, in counting order.</summary>
    public static readonly IReadOnlyList<string> CountedKinds = ["CASH", "CARD", "BANK", "CHEQUE"];

    /// <summary>Per mode: what the payments brought in (<paramref name="taken"/>) less what was paid out as refunds (<paramref name="paidBack"/>).</summary>
    public static DayCloseFacts Compose(
        IReadOnlyList<(string Mode, decimal Amount)> taken, IReadOnlyList<(string Mode, decimal Amount)> paidBack,
        int receipts, int refunds, decimal cashOut = 0, decimal openingFloat = 0)
    {
        // Only CASH carries the cash paid out and the opening float. Every other mode gets zero
        // for both, so its Expected is takings less refunds.
        var modes = CountedKinds
            .Select(k => k == "CASH"
                ? new DayCloseMode(k, Sum(taken, k), Sum(paidBack, k), cashOut, openingFloat)
                : new DayCloseMode(k, Sum(taken, k), Sum(paidBack, k)))
            .ToList();
        // Amounts whose kind maps to OTHER are netted into a single figure. They stay outside
        // Modes, so they are never counted or given a variance.
        return new DayCloseFacts(receipts, refunds, modes, Sum(taken, "OTHER") - Sum(paidBack, "OTHER"));
    }

    /// <summary>
    /// The kind is compared with exact string equality. A mode is summed into a counted kind only
    /// if ModeKind returns that kind's exact string.
    /// </summary>
    internal static decimal Sum(IEnumerable<(string Mode, decimal Amount)> rows, string kind)
        => rows.Where(r => GarageSalesReports.ModeKind(r.Mode) == kind).Sum(r => r.Amount);

    /// <summary>
    /// On a Cash account, credit is money leaving the till, so credit − debit is positive for cash
    /// out. If these documents take cash in on balance, the sum is negative and raises Expected.
    /// </summary>
    const string CashOutSql = """
        SELECT COALESCE(SUM(g.credit - g.debit), 0)
        FROM gl_entry g
        JOIN account a ON a.id = g.account_id AND a.account_type = 'Cash'
        JOIN doc d ON d.id = g.doc_id
        WHERE g.company_id = @CompanyId AND NOT g.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
          AND d.doc_type IN ('PV', 'ADP', 'EXP', 'CONTRA')
          AND d.doc_date = @Day::date AND btrim(d.currency) = @Base
          AND (@UserId::uuid IS NULL OR d.posted_by = @UserId)
          AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
        """;

    /// <summary>What was paid back as refunds over a date range, whoever posted them.</summary>
    public static async Task<decimal> PaidBackAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly from, DateOnly to, string baseCurrency,
        bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct) =>
        await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            """
            SELECT COALESCE(SUM(pay.amount), 0)
            FROM doc d
            JOIN doc src ON src.id = d.ref_doc_id AND src.doc_type = 'SI'
            JOIN doc_payment pay ON pay.doc_id = d.id AND NOT pay.is_deleted
            WHERE d.company_id = @CompanyId AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED') AND d.doc_type = 'SR'
              AND d.doc_date BETWEEN @From::date AND @To::date AND btrim(d.currency) = @Base
              AND pay.mode <> 'CREDIT'
              AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
            """,
            new
            {
                CompanyId = companyId,
                From = from.ToDateTime(TimeOnly.MinValue),
                To = to.ToDateTime(TimeOnly.MinValue),
                Base = baseCurrency,
                AllBranches = allBranches,
                AllowedBranchIds = allowedBranchIds.ToArray()
            }, transaction: tx, cancellationToken: ct));

    /// <summary>Cash the officer counted at the last close before this day — the carried float a close opens against.</summary>
    public static async Task<decimal> DefaultOpeningFloatAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly day, Guid userId, CancellationToken ct)
    {
        // The date is compared and sorted as text. This works because "yyyy-MM-dd" sorts in the
        // same order as the calendar. Several closes on one date resolve to the latest by time,
        // then by id.
        var prior = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            """
            SELECT a.data::text FROM audit_log a
            WHERE a.company_id = @C AND a.event = 'garage.day.close' AND a.entity_id = @U AND NOT a.is_deleted AND a.data->>'date' < @Day
            ORDER BY a.data->>'date' DESC, a.at DESC, a.id DESC
            LIMIT 1
            """,
            new { C = companyId, U = userId, Day = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
            transaction: tx, cancellationToken: ct));
        // With no earlier close for this officer, the float is zero.
        return prior is null ? 0 : CountedCash(prior);
    }

    /// <summary>The cash counted in a recorded close; zero when the record holds none.</summary>
    public static decimal CountedCash(string closeJson)
    {
        // A malformed record reads as zero cash rather than failing the close.
        try
        {
            using var doc = JsonDocument.Parse(closeJson);
            // The first CASH entry with a numeric count wins. An entry whose count is missing or
            // not a number is skipped.
            if (doc.RootElement.TryGetProperty("modes", out var modes) && modes.ValueKind == JsonValueKind.Array)
                foreach (var m in modes.EnumerateArray())
                    if (m.TryGetProperty("kind", out var k) && k.GetString() == "CASH"
                        && m.TryGetProperty("counted", out var c) && c.ValueKind == JsonValueKind.Number)
                        return c.GetDecimal();
        }
        catch (JsonException) { }
        return 0;
    }

    /// <summary>
    /// Every query runs on the caller's transaction with one shared argument set. The takings,
    /// refunds, counts and cash out therefore see the same data. Day is sent as midnight and cast
    /// to a date in SQL.
    /// </summary>
    public static async Task<DayCloseFacts> LoadAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, DateOnly day, string baseCurrency,
        Guid? userId, bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct,
        decimal? openingFloat = null)
    {
        var args = new
        {
            CompanyId = companyId, Day = day.ToDateTime(TimeOnly.MinValue), Base = baseCurrency,
            UserId = userId, AllBranches = allBranches, AllowedBranchIds = allowedBranchIds.ToArray()
        };
        var taken = (await conn.QueryAsync<(string Mode, decimal Amount)>(
            new CommandDefinition(TakenSql, args, transaction: tx, cancellationToken: ct))).ToList();
        var back = (await conn.QueryAsync<(string Mode, decimal Amount)>(
            new CommandDefinition(PaidBackSql, args, transaction: tx, cancellationToken: ct))).ToList();
        var receipts = await conn.ExecuteScalarAsync<int>(new CommandDefinition(ReceiptsSql, args, transaction: tx, cancellationToken: ct));
        var refunds = await conn.ExecuteScalarAsync<int>(new CommandDefinition(RefundsSql, args, transaction: tx, cancellationToken: ct));
        // Cash the day actually paid out — a supplier paid, expenses paid, contras out, all on the cash ledger
        var cashOut = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
            CashOutSql, args, transaction: tx, cancellationToken: ct));
        // An explicit float is used as given, even zero. Without a user the close spans all
        // officers, so no single carried float applies and it opens at zero.
        var opening = openingFloat ?? (userId is { } u ? await DefaultOpeningFloatAsync(conn, tx, companyId, day, u, ct) : 0);
        return Compose(taken, back, receipts, refunds, cashOut, opening);
    }

    /// <summary>Counted against expected, rounded like the posting rule — no tolerance here, the report only measures.</summary>
    public static decimal Variance(decimal counted, decimal expected, int decimals)
        => Math.Round(counted - expected, decimals, MidpointRounding.AwayFromZero);

    /// <summary>A close that cannot be accepted without a written reason, whatever it posts.</summary>
    public static bool NeedsNote(IEnumerable<decimal> variances, decimal tolerance)
        => variances.Any(v => Math.Abs(v) > Math.Max(0, tolerance));

    /// <summary>
    /// The variance per mode that has to hit the system: the rounded count less what the day's movements say
    /// was taken — a count at or below the tolerance is taken as zero. Positive is over.
    /// Expected here is the <b>day's takings in that mode</b>.
    /// </summary>
    public static IReadOnlyList<(string Mode, decimal Amount)> VarianceToPost(
        IEnumerable<(string Mode, decimal Counted, decimal Expected)> modes, decimal tolerance, int decimals)
    {
        // A negative tolerance is treated as zero.
        var band = Math.Max(0, tolerance);
        var result = new List<(string Mode, decimal Amount)>();
        foreach (var (mode, counted, expected) in modes)
        {
            // A count whose magnitude is within the band posts as zero, which leaves the whole
            // expected amount as variance. With tolerance 0.05, a count of 0.03 against expected
            // 10 gives −10. Otherwise the count is rounded first: 100.005 at 2 decimals becomes
            // 100.01.
            var posted = Math.Abs(counted) > band ? Math.Round(counted, decimals, MidpointRounding.AwayFromZero) : 0;
            // The difference is rounded again, so an expected value with extra decimals cannot
            // leave an unrounded posting.
            var variance = Math.Round(posted - expected, decimals, MidpointRounding.AwayFromZero);
            // Modes with no variance are left out. An empty result means there is nothing to post.
            if (variance != 0) result.Add((mode, variance));
        }
        return result;
    }
}
