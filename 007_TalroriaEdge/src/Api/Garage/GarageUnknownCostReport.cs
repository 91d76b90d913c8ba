using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Api.Garage;

/// <summary>
/// UNKNOWN_COST_SALES — lines sold from stock whose outflow value is 0 because there was
/// no last valued sale and no valued acquisition (almost always "opening-only" stock counted in, never costed).
/// It is a required report; this is the distinct set of (submitted transactional
/// document, item) pairs with NONE-source outflow rows over the period.
/// </summary>
public static class GarageUnknownCostReport
{
    /// <summary>The truth note key surfaced on the envelope from the report endpoint and the profit summary.</summary>
    public const string Note = "UNKNOWN_COST_SALES";

    private const int MaxRows = 300;

    public static async Task<IResult> UnknownCostSalesAsync(
        string? from, string? to, string? branch, string? asOf,
        IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = GarageAccess.Gate(ent); if (gate is not null) return gate;

        var (fromDay, toDay, ao, bad) = GarageHistoryReports.Period(from, to, asOf);
        if (bad is not null) return bad;

        var (ctx, fail) = await GarageReportsApi.OpenAsync("C", null, branch, ao!, db, scope, ct: ct);
        if (ctx is null) return fail!;
        // The context owns the connection and transaction and is disposed on every exit after this
        // point.
        await using var cleanup = ctx;

        // Missing bounds default to the first of the current month through today, in the scope's
        // calendar.
        var f = fromDay ?? ctx.Scope.FirstOfMonth;
        var t = toDay ?? ctx.Scope.Today;

        // Rows are newest first, so truncation drops the oldest sales. Several ledger rows for one
        // (document, item) pair collapse into one row with summed quantity. Reversal and deleted
        // ledger rows are excluded.
        const string Sql =
            "SELECT d.id AS DocId, d.doc_no AS DocumentNo, d.doc_type AS DocType, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, p.name AS Customer,\r\n" +
            "       i.code AS ItemCode, i.name AS ItemName, sum(sl.qty_out) AS Qty\r\n" +
            "FROM stock_ledger sl\r\n" +
            "JOIN doc d ON d.id = sl.doc_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')\r\n" +
            "JOIN item i ON i.id = sl.item_id\r\n" +
            "LEFT JOIN party p ON p.id = d.party_id\r\n" +
            "WHERE sl.company_id = @CompanyId AND NOT sl.is_deleted AND NOT sl.is_reversal AND sl.qty_out > 0\r\n" +
            "  AND sl.cost_layer->>'source' = 'NONE'\r\n" +
            "  AND d.doc_date >= @From AND d.doc_date <= @To\r\n" +
            "  AND (@AllBranches OR d.branch_id = ANY(@Allowed))\r\n" +
            "GROUP BY d.id, d.doc_no, d.doc_type, d.doc_date, p.name, i.code, i.name\r\n" +
            "ORDER BY d.doc_date DESC, d.doc_no DESC, i.code\r\n" +
            "LIMIT @Max";

        // One extra row is requested beyond MaxRows so truncation can be detected without a second
        // count query.
        var found = (await ctx.Conn.QueryAsync<FoundRow>(new CommandDefinition(
            Sql,
            new { ctx.CompanyId, From = f, To = t, ctx.AllBranches, Allowed = ctx.AllowedBranchIds, Max = MaxRows + 1 },
            ctx.Tx, cancellationToken: ct))).AsList();

        // A 301st row proves more exist. The list is cut to 300 and flagged rather than silently
        // shortened.
        var truncated = found.Count > MaxRows;
        var rows = found
            .Take(MaxRows)
            .Select(r => new UnknownCostSaleRowDto(r.DocId, r.DocumentNo, r.DocType, r.Date, r.Customer, r.ItemCode, r.ItemName, r.Qty))
            .ToList();

        // The work is read-only, but the transaction is committed explicitly before the response
        // is built.
        await ctx.Tx.CommitAsync(ct);
        return Results.Ok(ctx.Envelope(rows, truncated, ctx.Notes(0)));
    }

    /// <summary>DISTINCT (document, item) pairs with NONE-source outflow rows over the period — shared with the profit summary.</summary>
    internal static async Task<int> CountAsync(GarageReportsApi.ReportContext ctx, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // These filters must match the list query so the note count equals the rows the report
        // would show. Counting distinct (doc, item) pairs means three ledger lines of one item on
        // one invoice count once.
        const string Sql =
            "SELECT count(DISTINCT (sl.doc_id, sl.item_id))::int\r\n" +
            "FROM stock_ledger sl\r\n" +
            "JOIN doc d ON d.id = sl.doc_id AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')\r\n" +
            "WHERE sl.company_id = @CompanyId AND NOT sl.is_deleted AND NOT sl.is_reversal AND sl.qty_out > 0\r\n" +
            "  AND sl.cost_layer->>'source' = 'NONE' AND d.doc_date >= @From AND d.doc_date <= @To\r\n" +
            "  AND (@AllBranches OR d.branch_id = ANY(@Allowed))";

        return await ctx.Conn.ExecuteScalarAsync<int>(new CommandDefinition(
            Sql, new { ctx.CompanyId, From = from, To = to, ctx.AllBranches, Allowed = ctx.AllowedBranchIds },
            ctx.Tx, cancellationToken: ct));
    }

    /// <summary>
    /// Adds the UNKNOWN_COST_SALES truth-note marker to an envelope/summary note list — but only for a caller who may
    /// see both prices and cost. Mutates <paramref name="notes"/> in place.
    /// </summary>
    internal static async Task AddNoteAsync(GarageReportsApi.ReportContext ctx, List<string> notes, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Both permissions are required. A caller lacking either gets no note and no query runs.
        if (!ctx.CanSeePrices || !ctx.CanSeeCost) return;
        var unknown = await CountAsync(ctx, from, to, ct);
        // A zero count adds nothing. A positive one is appended as "UNKNOWN_COST_SALES:n", e.g.
        // "UNKNOWN_COST_SALES:4".
        if (unknown > 0) notes.Add($"{Note}:{unknown}");
    }

    private sealed record FoundRow(Guid DocId, string DocumentNo, string DocType, string Date, string Customer,
        string ItemCode, string ItemName, decimal Qty);
}
