/*
 * Lists quick invoices, which are sales-invoice documents tied to no garage job, for one company
 * as a page of flat facts. ListAsync turns the filter into query parameters and runs PageSql once
 * for the page and its match total. It then enriches only that page's ids: outstanding amounts for
 * non-draft rows via JobMoneyQueries, and intake odometer plus photo count via ExtrasSql. The
 * results are merged in memory by document id. Every query runs on the caller's connection and
 * transaction.
 */
using System.Data;
using Dapper;
using Npgsql;
using Talroria.Edge.Api.Garage;

namespace Talroria.Edge.Domain.Garage;

/// <summary>One list/search row of a Quick invoice — the same projection the list and the
/// single-document lookup use, so a document carries one shape everywhere.</summary>
public sealed record QuickInvoiceFact(
    Guid DocId,
    string DocNo,
    string Date,
    string Status,
    Guid? PartyId,
    string? PartyName,
    Guid? AssetId,
    string? PlateDisplay,
    string? Make,
    string? Model,
    int? Year,
    decimal? OdometerIn,
    string? Complaint,
    string? AdvisorName,
    int PhotoCount,
    string Currency,
    decimal Taxable,
    decimal VatTotal,
    decimal GrandTotal,
    decimal Outstanding,
    bool HasSettlement,
    string PaymentStatus);

/// <summary>Quick invoices are <c>doc</c> rows with <c>doc_type='SI'</c> joined to no job, so
/// the job list never mixes them in. The listing is one windowed query for the page, then batched
/// enrichments (intake odometer read / outstanding / photos) keyed off the page's ids.</summary>
public static class QuickInvoiceReader
{
    /// <summary>
    /// Drafts are left out of the outstanding lookup, and this value becomes their payment status
    /// as it stands.
    /// </summary>
    public const string Draft = "DRAFT";

    /// <summary>By default the list shows only live documents: a voided or cancelled quick invoice is history.</summary>
    public static readonly IReadOnlyList<string> LiveStatuses = ["SUBMITTED", "AMENDED"];

    private static readonly string PageSql = $"""
        SELECT d.id AS DocId, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date, d.status AS Status,
               d.party_id AS PartyId, p.name AS PartyName, d.garage_vehicle_id AS AssetId, v.plate_display AS PlateDisplay,
               v.make AS Make, v.model AS Model, v.model_year::int AS Year, NULLIF(btrim(d.notes), '') AS Complaint,
               e.name AS AdvisorName, btrim(d.currency) AS Currency,
               d.taxable AS Taxable, d.vat_total AS VatTotal, d.grand_total AS GrandTotal,
               {JobMoneyQueries.HasSettlementSql} AS HasSettlement,
               (count(*) OVER())::int AS Total
        FROM doc d
        LEFT JOIN party p ON p.id = d.party_id
        LEFT JOIN garage_vehicle v ON v.id = d.garage_vehicle_id AND v.company_id = d.company_id
        LEFT JOIN employee e ON e.id = d.salesman_id
        WHERE d.company_id = @CompanyId AND d.doc_type = 'SI' AND NOT d.is_deleted
          AND (d.garage_vehicle_id IS NOT NULL OR {GarageSql.QuickMarked("d")})
          AND d.garage_job_id IS NULL AND {GarageSql.SiJobLink("d")} IS NULL
          AND d.status = ANY(@Statuses)
          AND (@AllBranches OR d.branch_id = ANY(@AllowedBranchIds))
          AND (@DocId::uuid IS NULL OR d.id = @DocId::uuid)
          AND (@From::date IS NULL OR d.doc_date >= @From::date)
          AND (@To::date IS NULL OR d.doc_date <= @To::date)
          AND (@PartyId::uuid IS NULL OR d.party_id = @PartyId::uuid)
          AND (@PartyCode::text IS NULL OR p.code = @PartyCode)
          AND (@Q::text IS NULL
               OR upper(d.doc_no) LIKE @QUpper ESCAPE '\'
               OR upper(COALESCE(v.plate_display, '')) LIKE @QUpper ESCAPE '\'
               OR lower(COALESCE(p.name, '')) LIKE @QLower ESCAPE '\'
               OR lower(COALESCE(p.name_ar, '')) LIKE @QLower ESCAPE '\')
        ORDER BY d.doc_date DESC, d.doc_no DESC, d.id DESC
        LIMIT @Size OFFSET @Offset
        """;

    /// <summary>
    /// unnest yields one row per page id even when a document has no reading or photo. In that case
    /// OdometerIn is null and PhotoCount is 0. The newest live IN odometer reading wins, with
    /// row_version breaking ties on read_at.
    /// </summary>
    private static readonly string ExtrasSql = $"""
        SELECT x.id AS DocId,
               (SELECT r.reading_value FROM garage_vehicle_reading r
                WHERE r.doc_id = x.id AND r.phase = 'IN' AND r.reading_type = 'ODO_KM' AND {GarageSql.LiveReading("r")}
                ORDER BY r.read_at DESC, r.row_version DESC LIMIT 1) AS OdometerIn,
               (SELECT count(*)::int FROM doc_attachment a
                WHERE a.doc_id = x.id AND a.garage_kind = 'PHOTO' AND NOT a.is_deleted) AS PhotoCount
        FROM unnest(@Ids::uuid[]) AS x(id)
        """;

    public static async Task<(IReadOnlyList<QuickInvoiceFact> Rows, int Total)> ListAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, QuickInvoiceFilter filter,
        bool allBranches, IReadOnlyCollection<Guid> allowedBranchIds, CancellationToken ct)
    {
        // Blank or whitespace-only search text becomes null, which disables the whole search
        // clause in PageSql.
        var q = string.IsNullOrWhiteSpace(filter.Q) ? null : filter.Q.Trim();
        // A Party value that parses as a Guid filters by party id. Any other non-blank text is
        // sent as a party code instead.
        var partyId = Guid.TryParse(filter.Party, out var pid) ? pid : (Guid?)null;
        // Page and size are clamped to at least 1, so the offset is never negative. For example,
        // page 3 with size 20 gives offset 40.
        var page = Math.Max(filter.Page, 1);
        var size = Math.Max(filter.Size, 1);
        // An empty or missing status list falls back to LiveStatuses. From and To are passed as
        // midnight DateTimes and cast back to dates in SQL.
        var rows = (await conn.QueryAsync<PageRow>(
            new CommandDefinition(PageSql, new
            {
                CompanyId = companyId,
                Statuses = (filter.Statuses is { Count: > 0 } ? filter.Statuses : LiveStatuses).ToArray(),
                AllBranches = allBranches,
                AllowedBranchIds = allowedBranchIds.ToArray(),
                DocId = filter.DocId,
                From = filter.From?.ToDateTime(TimeOnly.MinValue),
                To = filter.To?.ToDateTime(TimeOnly.MinValue),
                PartyId = partyId,
                PartyCode = partyId is null && !string.IsNullOrWhiteSpace(filter.Party) ? filter.Party.Trim() : null,
                Q = q,
                QUpper = q is null ? null : "%" + GarageAccess.LikeEscape(q.ToUpperInvariant()) + "%",
                QLower = q is null ? null : "%" + GarageAccess.LikeTerm(q) + "%",
                Size = size,
                Offset = (page - 1) * size,
            }, transaction: tx, cancellationToken: ct))).AsList();
        // Total can only be read from a returned row. So a page past the last match also reports a
        // total of 0.
        if (rows.Count == 0) return ([], 0);

        var ids = rows.Select(r => r.DocId).ToArray();
        // Only non-draft ids are sent, so drafts have no outstanding entry and fall back to the
        // default below.
        var outstanding = await JobMoneyQueries.OutstandingBySiAsync(conn, tx, companyId,
            rows.Where(r => r.Status != Draft).Select(r => r.DocId).ToArray(), ct);
        // Page ids are distinct document ids, so ToDictionary sees no duplicate keys.
        var extras = (await conn.QueryAsync<(Guid DocId, decimal? OdometerIn, int PhotoCount)>(
            new CommandDefinition(ExtrasSql, new { Ids = ids }, transaction: tx, cancellationToken: ct)))
            .ToDictionary(x => x.DocId);

        var list = rows.Select(r =>
        {
            // A missing entry, such as a draft's, yields the default value rather than throwing.
            var o = outstanding.GetValueOrDefault(r.DocId);
            // A missing extras entry gives the default tuple: a null odometer and a photo count of
            // 0.
            var x = extras.GetValueOrDefault(r.DocId);
            return new QuickInvoiceFact(
                r.DocId, r.DocNo, r.Date, r.Status, r.PartyId, r.PartyName,
                r.AssetId, r.PlateDisplay, r.Make, r.Model, r.Year, x.OdometerIn,
                r.Complaint, r.AdvisorName, x.PhotoCount, r.Currency ?? "",
                r.Taxable, r.VatTotal, r.GrandTotal, o, r.HasSettlement,
                // A draft never posted debt; the SI-debit lifecycle finds no draft and says NOT_STARTED.
                r.Status == Draft ? Draft : JobMoneyQueries.PaymentStatus(r.Status, o, r.HasSettlement));
        }).ToList();
        // Every row holds the same window count, so the first row's Total is the total for the
        // whole filtered set.
        return (list, rows[0].Total);
    }

    /// <summary>
    /// Dapper fills these properties by the column aliases in PageSql. Currency is nullable here
    /// and is turned into an empty string when building the fact.
    /// </summary>
    private sealed class PageRow
    {
        public Guid DocId { get; set; }
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? PartyId { get; set; }
        public string? PartyName { get; set; }
        public Guid? AssetId { get; set; }
        public string? PlateDisplay { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public int? Year { get; set; }
        public string? Complaint { get; set; }
        public string? AdvisorName { get; set; }
        public string? Currency { get; set; }
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public decimal GrandTotal { get; set; }
        public bool HasSettlement { get; set; }
        public int Total { get; set; }
    }
}
