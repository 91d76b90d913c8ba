using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api;

namespace Talroria.Edge.Reports;

/// <summary>
/// Party books — the Outstanding-bills ageing (one bill per invoice, partial
/// receipts netted off) and the over-paid documents (a receipt or credit note
/// that was not, or over-, set against a bill).
/// </summary>
internal static class PartyBooksApi
{
    /// <summary>
    /// The Outstanding-bills ageing — which parties owe (or are owed) what and
    /// for how long, over age bands of <paramref name="bucket"/> days.  Every
    /// open bill at the date; bands run down from Not-due to the oldest.  A
    /// party's total is only worth weighing against their limit where they
    /// have one, so that limit rides along.  Grouped by bill, netted — a
    /// receipt part-clears an invoice, it never opens a second row.
    /// </summary>
    public static async Task<IResult> AgingAsync(string? kind, string? asOf,
        int? bucket, string? party, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        var k = (kind ?? "AR").Trim().ToUpperInvariant();
        // Only AR (customers) or AP (suppliers) are accepted, and these decide which party kind
        // the master query reads. A missing kind means AR.
        if (k != "AR" && k != "AP") return ApiErrors.Validation("kind must be AR or AP.");
        var asOfDate = DateOnly.FromDateTime(DateTime.Today);
        // A blank asOf keeps today's date, but a value that does not parse is rejected.
        if (!string.IsNullOrWhiteSpace(asOf) && !LedgerBooksApi.TryDate(asOf, out asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        // A bucket outside 1..120, or none at all, falls back to 30-day bands.
        int size = bucket is > 0 and <= 120 ? bucket!.Value : 30;
        bool ap = k == "AP";

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branches, scopeGate) = await ReportsApi.EffectiveBranchCodesAsync(
            conn, companyId, scope, null, ct);
        // A non-null scopeGate refuses the request before any bills are read.
        if (scopeGate is not null) return scopeGate;

        // The labels must stay in step with the band limits in BKT. With size 30 they read "1-30",
        // "31-60", "61-90", "91+".
        string[] LABELS = ["Not due", $"1-{size}", $"{size + 1}-{size * 2}",
                           $"{size * 2 + 1}-{size * 3}", $"{size * 3 + 1}+"];
        // A negative balance always lands in Not due (index 0), whatever its age, so
        // over-settlement never shows as overdue. With size 30, 45 days goes to band 2 ("31-60")
        // and 91 days goes to band 4 ("91+").
        int BKT(BillRowLite b) => b.Balance < 0 || b.Days <= 0 ? 0
            : b.Days <= size ? 1 : b.Days <= size * 2 ? 2 : b.Days <= size * 3 ? 3 : 4;

        var bills = (await LedgerBooksApi.BillsAsync(conn, companyId, ap, party, asOfDate,
                null, branches, ct))
            .Where(b => Math.Abs(b.Balance) > 0.005m).ToList();

        var details = bills.Select(b =>
        {
            var i = BKT(new BillRowLite(b.Balance, b.Days));
            return new AgingBill(b.PartyCode, b.PartyName, b.DocId,
                b.DocType, b.Opening, b.DocNo, b.ManualNo, b.LpoNo, b.LpoDate,
                b.Date, b.Due, b.Balance < 0 ? 0 : Math.Max(0, b.Days),
                LABELS[i], i, b.Total, b.Balance);
        }).ToList();

        // Limit and mobile ride along from the master, not the weighted query.
        var meta = (await conn.QueryAsync<(string code, string mobile, decimal limit)>(
            new CommandDefinition(@"
SELECT p.code, COALESCE(NULLIF(p.mobile, ''), p.phone, ''), COALESCE(p.credit_limit, 0) FROM party p
WHERE p.company_id = @CompanyId AND p.kind = @Kind AND NOT p.is_deleted",
            new { CompanyId = companyId, Kind = ap ? "SUPPLIER" : "CUSTOMER" }, cancellationToken: ct)))
            .ToDictionary(x => x.code, x => x);

        var parties = bills.GroupBy(b => b.PartyCode).Select(g =>
        {
            var buckets = new decimal[5];
            // Each bill adds its whole balance to one band, so the band sums equal the party
            // total.
            foreach (var b in g) buckets[BKT(new BillRowLite(b.Balance, b.Days))] += b.Balance;
            // The name and salesman come from the party's first bill, so they assume one name per
            // code.
            var first = g.First();
            // A party missing from the master keeps the default tuple, which gives a zero limit
            // and a null mobile. The mobile is then replaced by an empty string.
            meta.TryGetValue(g.Key, out var m);
            return new AgingParty(g.Key, first.PartyName, m.mobile ?? "", first.Salesman,
                m.limit, g.Count(), buckets, buckets.Sum());
        }).OrderByDescending(p => p.Total).ThenBy(p => p.PartyName, StringComparer.OrdinalIgnoreCase).ToList();

        // Column totals are summed across parties in band order. Overdue skips band 0 (Not due),
        // so any negative over-settlement is left out of Overdue but still counted in Grand.
        decimal[] TOT = Enumerable.Range(0, 5).Select(i => parties.Sum(p => p.Buckets[i])).ToArray();
        return Results.Ok(new AgingResult(k, LedgerBooksApi.Iso(asOfDate), size, LABELS, parties,
            details, TOT, TOT.Sum(), TOT.Skip(1).Sum()));
    }

    /// <summary>
    /// Documents that left more on account than was settled against the bills
    /// they were receipted on — shown here so none sits unnoticed.  Grouped
    /// by party, one row per document, with the part unallocated clearly
    /// marked.
    /// </summary>
    public static async Task<IResult> OverpaidAsync(string? kind, string? asOf,
        string? party, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.Reports);
        if (gate is not null) return gate;

        var k = (kind ?? "AR").Trim().ToUpperInvariant();
        if (k != "AR" && k != "AP") return ApiErrors.Validation("kind must be AR or AP.");
        var asOfDate = DateOnly.FromDateTime(DateTime.Today);
        if (!string.IsNullOrWhiteSpace(asOf) && !LedgerBooksApi.TryDate(asOf, out asOfDate))
            return ApiErrors.Validation("asOf must be a YYYY-MM-DD date.");
        bool ap = k == "AP";

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var (branches, scopeGate) = await ReportsApi.EffectiveBranchCodesAsync(
            conn, companyId, scope, null, ct);
        if (scopeGate is not null) return scopeGate;

        var bills = (await LedgerBooksApi.BillsAsync(conn, companyId, ap, party, asOfDate,
                null, branches, ct))
            .Where(b => b.Balance < -0.005m).ToList();

        // The grouping key is code plus name, so one code under two names gives two party rows.
        var parties = bills.GroupBy(b => (b.PartyCode, b.PartyName)).Select(g =>
        {
            // The ordinal tie-break on DocNo keeps the order of documents on the same date stable.
            var rows = g.OrderBy(b => b.Date).ThenBy(b => b.DocNo, StringComparer.Ordinal)
                .Select(b => new OverRow(b.DocId, b.DocType, b.Opening, b.DocNo, b.Date, b.Total,
                    -b.Balance, b.Total <= 0.005m, ShowReason(ap, b))).ToList();
            // The mobile starts empty and is filled after the query below. A party's Amount is its
            // unallocated part plus its over-settled part.
            return new OverParty(g.Key.PartyCode, g.Key.PartyName, "", rows.Count,
                rows.Where(r => r.Unallocated).Sum(r => r.Amount),
                rows.Where(r => !r.Unallocated).Sum(r => r.Amount),
                rows.Sum(r => r.Amount), rows);
        }).OrderByDescending(p => p.Amount).ThenBy(p => p.PartyName, StringComparer.OrdinalIgnoreCase).ToList();
        // Mobiles come from the party master, matched by code.
        var mobiles = (await conn.QueryAsync<(string code, string mobile)>(
            new CommandDefinition(@"
SELECT p.code, COALESCE(NULLIF(p.mobile, ''), p.phone, '') FROM party p
WHERE p.company_id = @CompanyId AND p.kind = @Kind AND NOT p.is_deleted",
            new { CompanyId = companyId, Kind = ap ? "SUPPLIER" : "CUSTOMER" }, cancellationToken: ct)))
            .ToDictionary(x => x.code, x => x.mobile);
        // Records are immutable, so each party is rebuilt with `with`. A code absent from the
        // master keeps an empty mobile.
        parties = parties.Select(p => p with { Mobile = mobiles.GetValueOrDefault(p.PartyCode, "") }).ToList();

        return Results.Ok(new OverpaidResult(k, LedgerBooksApi.Iso(asOfDate), parties.Count,
            parties.Sum(p => p.Documents), parties.Sum(p => p.Unallocated),
            parties.Sum(p => p.OverSettled), parties.Sum(p => p.Amount), parties));
    }

    /// <summary>Why a document is left in credit — so a bill that is
    /// over-settled reads as exactly what it is.</summary>
    internal static string ShowReason(bool ap, LedgerBooksApi.BillRow b)
    {
        // A document with a bill amount of its own was settled beyond it. Only zero-total
        // documents fall through to the kind-based reason.
        if (b.Total > 0.005m) return ap ? "Paid more than the bill" : "Received more than the invoice";
        var kind = b.DocType switch
        {
            "RV" or "ADR" => "Receipt",
            "PV" or "ADP" => "Payment",
            "PR" or "SR" => "Return",
            "CN" => "Credit note",
            _ => b.Opening ? "Opening balance" : "Credit",
        };
        return $"{kind} not set against any {(ap ? "bill" : "invoice")}";
    }

    /// <summary>
    /// Who owes (or is owed) what — weighted buckets BY BILL: every open bill
    /// at the date lands whole in the band its days overdue falls in.
    /// Over-settlement lands, negative, in the Not-due band.
    /// </summary>
    public sealed record AgingParty(string PartyCode, string PartyName, string Mobile,
        string Salesman, decimal CreditLimit, int Bills, decimal[] Buckets, decimal Total);

    /// <summary>The bills behind the ageing.</summary>
    public sealed record AgingBill(string PartyCode, string PartyName, string DocId, string DocType,
        bool Opening, string DocNo, string ManualNo, string LpoNo, string LpoDate,
        string Date, string Due, int DaysOverdue, string Bucket, int BucketIndex,
        decimal Amount, decimal Balance);

    public sealed record AgingResult(string Kind, string AsOf, int BucketSize,
        string[] Labels, IReadOnlyList<AgingParty> Parties, IReadOnlyList<AgingBill> Details, decimal[] Totals,
        decimal Grand, decimal Overdue);

    /// <summary>The balance and age that place a bill in its band.</summary>
    private readonly record struct BillRowLite(decimal Balance, int Days);

    /// <summary>
    /// One document left in credit.  <c>Amount</c> is the credit left over;
    /// <c>Unallocated</c> marks a document with no bill amount of its own.
    /// </summary>
    public sealed record OverRow(string DocId, string DocType, bool Opening, string DocNo,
        string Date, decimal BillAmount, decimal Amount, bool Unallocated, string Reason);

    /// <summary>One party that carries a document the books over-settled.</summary>
    public sealed record OverParty(string PartyCode, string PartyName, string Mobile,
        int Documents, decimal Unallocated, decimal OverSettled, decimal Amount,
        IReadOnlyList<OverRow> Rows);

    public sealed record OverpaidResult(string Kind, string AsOf, int Parties, int Documents,
        decimal Unallocated, decimal OverSettled, decimal Total, IReadOnlyList<OverParty> Rows);
}
