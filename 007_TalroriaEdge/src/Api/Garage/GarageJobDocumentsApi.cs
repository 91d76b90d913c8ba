/*
 * Serves a read-only GET that lists every priced document linked to one garage service job, in
 * purchase, subwork, expense, materials and other lists. After the access, company, user and
 * branch checks, the job is loaded. A repeatable-read transaction then reads the shared job
 * documents, one batched detail query, the job's events and the center code. Each document is
 * mapped to a DTO whose money fields, payment label and supplier data are filled or nulled
 * according to the user's price and cost rights. Purchase, subwork and expense totals are returned
 * only when both rights are held.
 */
using System.Linq;
using Dapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;
using Talroria.Edge.Data.Garage;

namespace Talroria.Edge.Api.Garage;

/// <summary>Tab "Documents" pada pekerjaan: seluruh dokumen berkolom-harga dari pekerjaan
/// servis. Compose read-only di atas data bersama.</summary>
public static class GarageJobDocumentsApi
{
    /// <summary>
    /// Registers the only route here; the guid constraint makes a non-Guid jobId fail to match
    /// instead of reaching the handler.
    /// </summary>
    public static void Map(IEndpointRouteBuilder api)
    {
        api.MapGet("/garage/jobs/{jobId:guid}/documents", DocumentsAsync);
    }

    /// <summary>Detail per dokumen yang TIDAK ada di compose bersama (ekstraksi kode-supplier +
    /// pecah pembayaran). Tepat satu statement; binding lewat anonymous object (bukan DynamicParameters).</summary>
    private const string DetailSql = """
        SELECT d.id AS DocId, p.trn AS PartyTrn, NULLIF(btrim(d.extra->>'supplierInvoiceNo'), '') AS SupplierInvoiceNo,
               d.payment_terms_days AS TermsDays, d.grand_total AS GrandTotal,
               (SELECT string_agg(x.txt, ' · ' ORDER BY x.line_no)
                FROM (SELECT l.line_no, COALESCE(NULLIF(btrim(l.description), ''), i.name, '') || ' × ' || trim_scale(l.qty)::text AS txt
                      FROM doc_line l LEFT JOIN item i ON i.id = l.item_id
                      WHERE l.doc_id = d.id AND NOT l.is_deleted AND l.item_id IS NOT NULL
                      ORDER BY l.line_no LIMIT 3) x) AS Summary,
               EXISTS (SELECT 1 FROM doc_payment dp WHERE dp.doc_id = d.id AND NOT dp.is_deleted) AS HasTender,
               COALESCE((SELECT SUM(dp.amount) FROM doc_payment dp
                         WHERE dp.doc_id = d.id AND NOT dp.is_deleted AND dp.mode <> 'CREDIT'), 0) AS Tendered,
               COALESCE((SELECT SUM(g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id
                         WHERE g.doc_id = d.id AND NOT g.is_deleted AND a.account_type IN ('Cash', 'Bank')), 0) AS CashCredit,
               COALESCE((SELECT SUM(g.credit) FROM gl_entry g WHERE g.doc_id = d.id AND NOT g.is_deleted), 0) AS AllCredit
        FROM doc d LEFT JOIN party p ON p.id = d.party_id
        WHERE d.company_id = @CompanyId AND d.id = ANY(@Ids)
        """;

    /// <summary>Tunai vs. kredit dari penyelesaian sesungguhnya, hanya untuk pembelian (PI/EXP):
    /// ada tender ⇒ jumlah tender non-kredit; tanpa tender ⇒ kredit ke akun kas/bank.
    /// Dibayar sebagian ⇒ PART_PAID. Jenis lain ⇒ null.</summary>
    internal static string? PaymentOf(string docType, bool hasTender, decimal tendered, decimal cashCredit,
                                      decimal grandTotal, decimal allCredit)
    {
        // Sales, adjustment and any other type return null, so only purchases and expenses get a
        // payment label.
        if (docType != "PI" && docType != "EXP") return null;
        // Recorded tenders take priority over ledger credits to cash or bank accounts when
        // deciding how much was actually paid.
        var paid = hasTender ? tendered : cashCredit;
        var target = docType == "PI" ? grandTotal : allCredit;
        // Example: a PI with grand total 100 and non-credit tenders of 60 gives PART_PAID, tenders
        // of 100 give CASH, and no tender with no cash or bank credit gives CREDIT; for EXP the
        // target is all ledger credit on the document instead of the grand total.
        return paid > 0 && paid >= target ? "CASH" : paid > 0 ? "PART_PAID" : "CREDIT";
    }

    public static async Task<IResult> DocumentsAsync(Guid jobId, IEntitlements ent, NpgsqlDataSource db,
                                                     RequestScope scope, CancellationToken ct)
    {
        // A non-null result from the gate is returned as is, before any database work.
        if (GarageAccess.Gate(ent) is { } denied) return denied;
        var companyId = await scope.CompanyIdAsync(ct);
        var user = await scope.UserAsync(ct);
        // The branch scope is handed to the document reader below, which uses it to limit which
        // documents are returned.
        var (allBranches, allowed) = await GarageAccess.BranchScopeAsync(scope, ct);
        bool canSeePrices = GarageAccess.CanSeePrices(user);
        bool canSeeCost = GarageAccess.CanSeeCost(user);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The job is loaded with no transaction, and a non-null deny result ends the request
        // before the snapshot transaction opens.
        var (job, deny) = await GarageEstimatesApi.LoadJobAsync(conn, null, companyId, jobId, user, false, ct);
        if (deny != null) return deny;

        // Repeatable read lets the documents, details, events and center code below all come from
        // the same snapshot; nothing is written, so the commit only ends it.
        await using var tx = await conn.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead, ct);

        var docs = await JobDocumentsReader.LoadAsync(conn, tx, companyId, jobId, allBranches, allowed, ct);

        // Detail statement TUNGGAL untuk semua dokumen (bukan per dokumen — batas N+1).
        var ids = docs.Documents.Select(d => d.DocId).Distinct().ToArray();
        // With no documents the query is skipped, because ANY over an empty id array could only
        // return nothing; otherwise rows are keyed by DocId for lookup in Map.
        var details = ids.Length == 0 ? new Dictionary<Guid, DetailRow>() :
            (await conn.QueryAsync<DetailRow>(new CommandDefinition(DetailSql,
                new { CompanyId = companyId, Ids = ids }, tx, flags: CommandFlags.Buffered, cancellationToken: ct)))
            .ToDictionary(r => r.DocId);

        // Tonggak per dokumen: satu statement tunggal, kelompok diambil di C#.
        var events = await GarageWorkReader.JobEventsAsync(conn, tx, companyId, new[] { jobId }, ct);
        // Only events that point at a document are kept, grouped by that document id so each DTO
        // can find its own milestones.
        var marks = WorkTime.Live(events)
            .Where(e => e.RefDocId != null)
            .GroupBy(e => e.RefDocId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        var centerCode = await ServiceOrders.JobCenterCodeAsync(conn, tx, companyId, jobId, ct);

        await tx.CommitAsync(ct);

        // Purchase figures need both the price right and the cost right.
        bool purchaseMoney = canSeePrices && canSeeCost;

        JobDocumentDto Map(JobDocument d, string list)
        {
            // Harga per dokumen: pembelian (PI/EXP/ADJ) butuh hak Harga dan Cost, lainnya hak Harga.
            bool money = d.DocType is "PI" or "EXP" or "ADJ" ? purchaseMoney : canSeePrices;
            // The list decides which amount columns apply; EXPENSE, MATERIALS and OTHER all use
            // the general Net, Vat and Total.
            var (net, vat, total) = list switch
            {
                "PURCHASE" => (d.PurchaseNet, d.PurchaseVat, d.PurchaseTotal),
                "SUBWORK" => (d.SubworkNet, d.SubworkVat, d.SubworkTotal),
                _ => (d.Net, d.Vat, d.Total),
            };
            // A document with no detail row gets null party TRN, supplier invoice, summary, terms
            // and payment label.
            var det = details.GetValueOrDefault(d.DocId);
            var docMarks = marks?.GetValueOrDefault(d.DocId);
            // Takes the last event of the given kind for this document and formats its time as
            // ISO, or returns null when there is none.
            string? Sqn(string kind) { var e = docMarks?.LastOrDefault(m => m.Kind == kind); return e == null ? null : GarageWorkReader.Iso(e.OccurredAt); }
            return new JobDocumentDto(
                d.DocId, d.DocType, d.DocNo, d.Date, d.Status,
                list == "OTHER" ? d.Kind : list,
                d.PartyId, d.PartyName, det?.PartyTrn,
                d.DocType == "PI" ? det?.SupplierInvoiceNo : null,
                det?.Summary,
                money ? net : null, money ? vat : null, money ? total : null,
                money && det != null ? PaymentOf(d.DocType, det.HasTender, det.Tendered, det.CashCredit, det.GrandTotal, det.AllCredit) : null,
                d.DocType == "PI" ? det?.TermsDays : null,
                Sqn("SUBWORK_SENT"), Sqn("SUBWORK_BACK"),
                docMarks?.LastOrDefault()?.LineKey);
        }
        // Null means the user lacks the rights, while a zero triple means the rights are held but
        // the reader produced no totals row for that kind.
        JobDocumentTotalsDto? Tot(string kind)
        {
            if (!purchaseMoney) return null;
            var t = docs.Totals.FirstOrDefault(x => x.Kind == kind);
            return t == null ? new JobDocumentTotalsDto(0, 0, 0) : new JobDocumentTotalsDto(t.Net, t.Vat, t.Total);
        }

        // Documents whose Kind is one of these go to the other list, where Map shows their own
        // Kind in place of the list name.
        string[] others = ["ADVANCE", "INVOICE", "PROFORMA", "ADDITIONAL", "OTHER"];
        return Results.Ok(new JobDocumentsDto(
            job.Id, GarageWorkReader.BaseNo(job.DocNo), centerCode,
            docs.Of("PURCHASE").Select(d => Map(d, "PURCHASE")).ToList(),
            docs.Of("SUBWORK").Select(d => Map(d, "SUBWORK")).ToList(),
            docs.Of("EXPENSE").Select(d => Map(d, "EXPENSE")).ToList(),
            docs.Of("MATERIALS").Select(d => Map(d, "MATERIALS")).ToList(),
            docs.Documents.Where(d => others.Contains(d.Kind)).Select(d => Map(d, "OTHER")).ToList(),
            !purchaseMoney,
            DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            Tot("PURCHASE"), Tot("SUBWORK"), Tot("EXPENSE")));
    }

    /// <summary>
    /// Dapper fills these properties by matching the column aliases in DetailSql, so renaming
    /// either side breaks the mapping.
    /// </summary>
    private sealed class DetailRow
    {
        public Guid DocId { get; set; }
        public string? PartyTrn { get; set; }
        public string? SupplierInvoiceNo { get; set; }
        public int? TermsDays { get; set; }
        public decimal GrandTotal { get; set; }
        public string? Summary { get; set; }
        public bool HasTender { get; set; }
        public decimal Tendered { get; set; }
        public decimal CashCredit { get; set; }
        public decimal AllCredit { get; set; }
    }

}
