using Dapper;
using Npgsql;
using static Talroria.Edge.Domain.PostingEngine;

namespace Talroria.Edge.Domain.Garage;

/// <summary>How the edge treats a garage invoice or issue line which would take an article below
/// zero or into stock reserved for other jobs. A per-company setting (garage.stock) chooses
/// ALLOW, WARN or BLOCK; warehouses that allow negative stock are never checked.</summary>
internal static class GarageStockGuard
{
    internal const string SettingKey = "garage.stock";

    /// <summary>
    /// These strings are compared exactly after normalization and are stored in the setting as they
    /// stand.
    /// </summary>
    internal const string Allow = "ALLOW";
    internal const string Warn = "WARN";
    internal const string Block = "BLOCK";

    /// <summary>garage.stock.mode, normalized to one of the three; NULL when the value is
    /// missing or unknown (the caller takes the built-in default).</summary>
    internal static string? NormalizeMode(string? mode)
    {
        // Case and surrounding spaces are ignored, so " warn " counts as WARN.
        var m = mode?.Trim().ToUpperInvariant();
        // Any other text, an empty value included, yields null and falls back to the
        // allowBelowZero flag.
        return m is Allow or Warn or Block ? m : null;
    }

    /// <summary>The effective setting: the mode and whether stock reserved for other approved
    /// jobs counts against what is available (default ON). Without a mode the older
    /// allowBelowZero flag decides: false → BLOCK, otherwise ALLOW.</summary>
    public static async Task<StockSettings> LoadAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, CancellationToken ct)
    {
        // With no settings row, Dapper yields a default tuple with all three values null. That
        // ends as ALLOW with countReserved on.
        var cfg = await conn.QuerySingleOrDefaultAsync<(string? Mode, bool? Tick, bool? Count)>(
            new CommandDefinition(
                """
                SELECT value->>'mode' AS Mode,
                       CASE WHEN jsonb_typeof(value->'allowBelowZero') = 'boolean' THEN (value->>'allowBelowZero')::boolean END AS Tick,
                       CASE WHEN jsonb_typeof(value->'countReserved') = 'boolean' THEN (value->>'countReserved')::boolean END AS Count
                FROM app_setting WHERE company_id = @CompanyId AND key = @Key AND NOT is_deleted
                """,
                new { CompanyId = companyId, Key = SettingKey }, transaction: tx, cancellationToken: ct));

        // settings rows written before the mode existed only carry the switch; without any
        // row ALLOW applies
        var mode = NormalizeMode(cfg.Mode) ?? (cfg.Tick == false ? Block : Allow);
        // a missing countReserved value reads as on
        return new StockSettings(mode, cfg.Count ?? true);
    }

    /// <summary>The stock mode, for the diagnostics page; null when the garage is not licensed.</summary>
    public static async Task<string?> ModeForAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, bool garageLicensed, CancellationToken ct)
        => garageLicensed ? (await LoadAsync(conn, tx, companyId, ct)).Mode : null;

    /// <summary>The shortages inside a garage invoice or job cost document: for the job costs
    /// the outgoing stock lines, for the invoices the sold stock lines that do not come from
    /// a delivery note. "Held" is what OTHER approved jobs have reserved there.</summary>
    internal static async Task<IReadOnlyList<Shortage>> FindAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid docId, string docType, Guid? docWarehouseId, Guid? serviceOrderId,
        bool countReserved, CancellationToken ct)
    {
        // ADJ is the job-cost issue document. For it, lines are filtered by direction instead of
        // by source document.
        bool isIssue = docType == "ADJ";
        // Invoices are always checked. Issue documents are checked only when tied to a service
        // order, because the job reservation is keyed on it.
        if (docType != "SI" && !(isIssue && serviceOrderId != null)) return Array.Empty<Shortage>();

        var lines = (await conn.QueryAsync<SaleLine>(
            new CommandDefinition(
                """
                SELECT l.item_id AS ItemId, COALESCE(l.warehouse_id, d.warehouse_id) AS WarehouseId, l.qty * l.factor AS BaseQty,
                       i.name AS ItemName, sd.doc_type AS SrcType, sd.garage_job_id AS SrcJobId, l.extra->>'direction' AS Direction
                FROM doc_line l
                JOIN doc d ON d.id = l.doc_id
                JOIN item i ON i.id = l.item_id AND i.item_type = 'STOCK'
                LEFT JOIN warehouse w ON w.id = COALESCE(l.warehouse_id, d.warehouse_id)
                LEFT JOIN doc_line sl ON sl.id = l.ref_line_id
                LEFT JOIN doc sd ON sd.id = sl.doc_id
                WHERE l.doc_id = @DocId AND NOT l.is_deleted AND NOT COALESCE(w.allow_negative, false)
                """,
                new { DocId = docId }, transaction: tx, cancellationToken: ct))).AsList();

        // the job whose own reservation is excluded: the service order of the document, or
        // else the job of the first line taken over from a job cost document
        Guid? jobId = serviceOrderId
            ?? lines.FirstOrDefault(l => l.SrcType is "JC" or "AWV")?.SrcJobId;

        // Only stock leaving the warehouse is checked
        var selling = lines.Where(l => isIssue ? string.Equals(l.Direction, "OUT", StringComparison.OrdinalIgnoreCase) : l.SrcType != "DN")
            .GroupBy(l => (l.ItemId, WarehouseId: l.WarehouseId ?? docWarehouseId ?? Guid.Empty))
            .Select(g => (ItemId: g.Key.Item1, WarehouseId: g.Key.Item2, Qty: g.Sum(x => x.BaseQty), ItemName: g.First().ItemName))
            .Where(s => s.Qty > 0 && s.WarehouseId != Guid.Empty)
            .ToList();
        // Lines are summed per item and warehouse before comparing. With 5 on hand, two lines of 3
        // and 4 give one shortage of 7, though each line fits alone. A line with no warehouse of
        // its own or on the document falls under Guid.Empty and is dropped. So are groups whose
        // net quantity is zero or negative.
        if (selling.Count == 0) return Array.Empty<Shortage>();

        // With countReserved off, held is zero for every item. Only below-zero shortages can then
        // be found.
        var reserved = countReserved
            ? await GarageStockReservation.LoadAsync(conn, tx, companyId, jobId, ct)
            : Array.Empty<ReservedPart>();

        var found = new List<Shortage>();
        foreach (var s in selling)
        {
            // This document's own ledger rows are excluded, so a check after posting does not
            // count its outflow twice. The balance is then the stock before this document.
            var onHand = await conn.ExecuteScalarAsync<decimal>(new CommandDefinition(
                """
                SELECT COALESCE(SUM(qty_in - qty_out), 0) FROM stock_ledger
                WHERE company_id = @CompanyId AND item_id = @ItemId AND warehouse_id = @Wh AND NOT is_deleted AND doc_id <> @DocId
                """,
                new { CompanyId = companyId, s.ItemId, Wh = s.WarehouseId, DocId = docId }, transaction: tx, cancellationToken: ct));
            // Held covers only other jobs. The reservation of jobId is excluded when loading.
            var held = GarageStockReservation.ForWarehouse(reserved, s.ItemId, s.WarehouseId);

            // For example, with 5 on hand and 2 held, a quantity of 6 is below zero. A quantity of
            // 4 fits on hand, but only 3 are available, so it is reported as a reservation
            // shortage. A quantity of 3 is not reported.
            if (s.Qty > onHand)
                // more than on hand: the stock goes below zero
                found.Add(new Shortage(s.ItemId, s.ItemName, s.Qty, onHand, held, BelowZero: true, isIssue));
            // covered by what is on hand, but not by what is left after the reservations
            else if (s.Qty > GarageStockReservation.Available(onHand, held))
                found.Add(new Shortage(s.ItemId, s.ItemName, s.Qty, onHand, held, BelowZero: false, isIssue));
        }
        return found;
    }

    /// <summary>PostingEngine hook: with the garage licensed and the mode at BLOCK a shortage
    /// stops the posting with an error.</summary>
    public static async Task ValidateAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        bool garageLicensed, CancellationToken ct)
    {
        if (!garageLicensed || doc.DocType is not ("SI" or "ADJ")) return;

        var cfg = await LoadAsync(conn, tx, doc.CompanyId, ct);
        // Only BLOCK stops the posting. WARN is surfaced separately by WarningsAsync, and ALLOW
        // does nothing.
        if (cfg.Mode != Block) return;

        foreach (var s in await FindAsync(conn, tx, doc.CompanyId, doc.Id, doc.DocType,
                     doc.WarehouseId, doc.ServiceOrderId, cfg.CountReserved, ct))
            if (s.BelowZero)
            {
                // Invoice and issue lines alike stop the posting for going below zero.
                throw new TalroriaPostingException("NEGATIVE_STOCK",
                    $"Insufficient stock ({GarageStockReservation.Text(s.OnHandBefore)} on hand, {GarageStockReservation.Text(s.Qty)} required) of {s.ItemName}: the setting 'When a sale is more than the stock' blocks it.");
            }
            else
                throw new TalroriaPostingException("STOCK_RESERVED",
                    $"Only {GarageStockReservation.Text(Math.Max(0, s.Available))} of {s.ItemName} available — {GarageStockReservation.Text(s.Held)} are reserved for approved jobs.");
    }

    /// <summary>The shortages of a document as sentences, for display when the mode is WARN.</summary>
    public static async Task<IReadOnlyList<string>> WarningsAsync(NpgsqlDataSource db, Guid companyId,
        Guid docId, bool garageLicensed, CancellationToken ct)
    {
        if (!garageLicensed) return Array.Empty<string>();
        await using var conn = await db.OpenConnectionAsync(ct);
        // No transaction is passed, so the warnings read what is already committed.
        var settings = await LoadAsync(conn, null, companyId, ct);
        if (settings.Mode != Warn) return Array.Empty<string>();

        var doc = await conn.QuerySingleOrDefaultAsync<(string? DocType, Guid? WarehouseId, Guid? JobId)>(
            new CommandDefinition(
                "SELECT doc_type, warehouse_id, garage_job_id FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
        // A null DocType means the document is missing, deleted or belongs to another company. The
        // default tuple carries it.
        if (doc.DocType == null) return Array.Empty<string>();

        var shortages = await FindAsync(conn, null, companyId, docId, doc.DocType,
            doc.WarehouseId, doc.JobId, settings.CountReserved, ct);
        // The order of the sentences follows the item and warehouse groups.
        return shortages.Select(Sentence).ToList();
    }

    /// <summary>One shortage as a sentence: below zero with the resulting balance, otherwise
    /// the reservation wording.</summary>
    private static string Sentence(Shortage s)
    {
        if (s.BelowZero)
        {
            // the balance after this document
            var balance = s.OnHandBefore - s.Qty;
            // A negative balance is written with a minus sign and the absolute amount. For
            // example, 2 on hand and 5 sold gives −3.
            var diff = balance < 0 ? "−" + GarageStockReservation.Text(-balance) : GarageStockReservation.Text(balance);
            return $"{s.ItemName}: {GarageStockReservation.Text(s.Qty)} {(s.IsIssue ? "issued" : "sold")} are more than the stock ({diff} on hand).";
        }
        // Available goes negative when the reservations exceed what is on hand. It is shown as
        // zero.
        return $"{s.ItemName}: only {GarageStockReservation.Text(Math.Max(0, s.Available))} available — {GarageStockReservation.Text(s.Held)} are reserved for approved jobs.";
    }

    /// <summary>A sold or issued stock line. ItemName is filled by the query.</summary>
    private sealed class SaleLine
    {
        public Guid ItemId { get; set; }
        public Guid? WarehouseId { get; set; }
        public decimal BaseQty { get; set; }
        public string ItemName { get; set; } = "";
        public string? SrcType { get; set; }
        public Guid? SrcJobId { get; set; }
        public string? Direction { get; set; }
    }

    /// <summary>A line which goes into negative (BelowZero) or only into the reservation.</summary>
    internal sealed record Shortage(Guid ItemId, string ItemName, decimal Qty, decimal OnHandBefore,
        decimal Held, bool BelowZero, bool IsIssue)
    { public decimal Available => GarageStockReservation.Available(OnHandBefore, Held); }

    /// <summary>The stock mode and the reservation switch; AllowBelowZero is true unless BLOCK.</summary>
    internal sealed record StockSettings(string Mode, bool CountReserved)
    { public bool AllowBelowZero => Mode != Block; }
}

/// <summary>An open garage job which has parts reserved for it.</summary>
public sealed record ReservedPart(Guid JobId, string JobNo, Guid ItemId, Guid WarehouseId, decimal BaseQty);
