/*
 * Turns the charge lines of purchase and sales documents into a ChargePlan inside the caller's
 * transaction. PrepareChargesAsync checks each charge line's account and books sales charges at
 * net. On purchases it splits VAT into claimed and non-recoverable parts. It collects charges that
 * a purchase invoice capitalises and spreads them over targets from LoadBillTargetsAsync or
 * LoadOwnTargetsAsync, then groups the shares into direct line amounts and received (item,
 * warehouse) groups. WriteChargeAllocationsAsync then soft-deletes the document's live allocation
 * rows before inserting the plan's rows, so reposting replaces them rather than adding to them.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine {
    private async Task<ChargePlan> PrepareChargesAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, string? refDocType,
        DocCalc calc, IReadOnlyDictionary<Guid, string?> sourceTypesByLine, bool updatesStock,
        CancellationToken ct) {
        // Only purchase invoices and returns and sales invoices and returns carry charges; any
        // other type gets the shared empty plan and nothing is queried.
        if (doc.DocType is not ("PI" or "PR" or "SI" or "SR")) return ChargePlan.Empty;

        var plan = new ChargePlan();
        // Several charge lines often share one account, so each account is looked up and checked
        // once per call.
        var accountCache = new Dictionary<Guid, AccountRef>();
        // Holds each capitalised charge with its amount already including non-recoverable VAT, so
        // the spread covers the full cost.
        var capitalised = new List<(CalcLine line, decimal expanded, string basisKind, Guid? typeId)>();
        var billTarget = IsChargeBill(doc) ? ExtraGuid(doc.Extra, "landedTarget") : null;

        foreach (var l in calc.Lines) {
            var info = DocumentCharges.Parse(l.Extra);

            // A return line without charge info of its own takes it from the line it reverses.
            if (info is null && doc.DocType is "SR" or "PR" && l.RefLineId is { } reversedSource) {
                // The reversed line's raw extra text goes through the same parser as the return
                // line's own extra.
                var src = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT extra::text FROM doc_line WHERE id = @Id", new { Id = reversedSource },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                info = DocumentCharges.Parse(src);
            }
            if (info is null) continue;

            if (l.ItemType == "STOCK")
                throw new TalroriaPostingException("CHARGE_LINE",
                    $"Line {l.LineNo}: a charge line must be a service line, not a stock item.");
            // A missing account stops the whole posting rather than skipping the line.
            var accountId = info.AccountId
                ?? throw new TalroriaPostingException("CHARGE_ACCOUNT",
                    $"Line {l.LineNo}: the charge has no ledger account (set one on its expense type).");
            if (!accountCache.TryGetValue(accountId, out var acc)) {
                var row = await conn.QuerySingleOrDefaultAsync<(Guid Id, string Code)?>(new CommandDefinition(
                    @"SELECT id, code FROM account
WHERE id = @Id AND company_id = @CompanyId AND NOT is_group AND NOT is_deleted",
                    new { Id = accountId, doc.CompanyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                if (row is null)
                    throw new TalroriaPostingException("CHARGE_ACCOUNT",
                        $"Line {l.LineNo}: the ledger account of the charge does not exist in this company (or is a group).");
                acc = accountCache[accountId] = new AccountRef(row.Value.Id, row.Value.Code);
            }
            // Every charge line is recorded, sales ones included, before the sales and purchase
            // paths part.
            plan.Lines[l.LineId] = info;

            // SALES: the charge is recovered from the customer - a leg at the net amount, no
            // effect on the stock cost.
            if (doc.DocType is "SI" or "SR") {
                plan.Legs.Add(new ChargeLeg(acc, l.Net, "Charge"));
                continue;
            }

            // PURCHASE: the VAT (the reverse-charge VAT on RCM lines) splits by the
            // recoverable percentage recorded on the charge.
            var rcm = string.Equals(l.TaxKind, "RCM", StringComparison.OrdinalIgnoreCase);
            // On RCM lines the reverse-charge VAT is split, not the ordinary VAT.
            var vat = rcm ? l.RcmVat : l.Vat;
            var (owned, nonRec) = DocumentCharges.SplitVat(vat, info.RecoverablePct, doc.BaseDecimals);
            // The recoverable share claimed per line.
            plan.ClaimedByLine[l.LineId] = owned;
            if (rcm) plan.RcmNonRecoverable += nonRec; else plan.VatNonRecoverable += nonRec;
            // If the split gives 15 claimed and 5 non-recoverable on a net of 100, the charge
            // costs 105.
            var amount = l.Net + nonRec;
            if (info.Capitalise && doc.DocType == "PI") {
                // Only a purchase invoice adds the charge to the cost of goods.
                capitalised.Add((l, amount, info.Basis, info.TypeId));
                continue;
            }
            // A charge added to the cost of goods cannot be returned on its own.
            if (info.Capitalise)
                throw new TalroriaPostingException("CHARGE_CAPITALISED_RETURN",
                    $"Line {l.LineNo}: a charge that was added to the cost of goods cannot be returned on its own - return the goods (the landed cost leaves with them), or amend the invoice.");
            plan.Legs.Add(new ChargeLeg(acc, amount, "Charge"));
        }

        // With nothing capitalised, no targets are loaded, and the Allocations, DirectAlloc and
        // Received collections stay empty.
        if (capitalised.Count == 0) return plan;

        // The goods the charge is spread over: those of the document a charge bill names,
        // otherwise this document's own stock lines.
        List<CapTarget> targets;
        // A charge bill naming another document spreads over that document's goods; otherwise the
        // invoice's own stock lines are used.
        if (billTarget is { } bt) {
            targets = await LoadBillTargetsAsync(conn, tx, doc, bt, ct);
        } else {
            targets = await LoadOwnTargetsAsync(conn, tx, doc, calc, refDocType, sourceTypesByLine, updatesStock, ct);
        }
        // Either loader can return no targets, for example when no bill target line has a
        // receiving stock-ledger row.
        if (targets.Count == 0)
            throw new TalroriaPostingException("CHARGE_NO_TARGET",
                "A charge to be added to the cost of goods needs at least one stock line to spread over (this invoice has none that receives goods).");

        // Spread each capitalised charge over the targets by its basis. One allocation row
        // per (charge, target) with a non-zero share.
        var totals = new decimal[targets.Count];
        // The ChargeTarget list keeps the order of targets, so alloc[i] and totals[i] refer to
        // targets[i].
        var chargeTargets = targets.Select(t => new ChargeTarget(t.Key, t.Value, t.BaseQty, t.Weight, t.Volume)).ToList();
        // The document the charge bill names, or this document itself.
        var targetDocFall = billTarget ?? doc.Id;
        foreach (var (line, expanded, basisKind, typeId) in capitalised) {
            // Each charge is spread separately with its own basis, and totals gathers per target
            // what all charges give it.
            var alloc = DocumentCharges.Allocate(expanded, basisKind, chargeTargets);
            for (var i = 0; i < alloc.Length; i++) {
                totals[i] += alloc[i];
                // A zero share still counts toward totals, but writes no allocation row.
                if (alloc[i] == 0) continue;
                plan.Allocations.Add(new ChargeAlloc {
                    ChargeLineId = line.LineId, TargetDocId = targetDocFall,
                    TargetLineId = targets[i].Key,
                    ItemId = targets[i].ItemId, WarehouseId = targets[i].WarehouseId, TypeId = typeId,
                    Basis = basisKind, Amount = alloc[i], Direct = targets[i].Direct,
                });
            }
        }

        // Every received group is tied to the first capitalised line, whichever charges fed it.
        var first = capitalised[0].line;

        // Direct targets raise their own line's share; the others are grouped per
        // (item, warehouse) into the received layers they add to.
        var received = new Dictionary<(Guid, Guid), List<(CapTarget target, decimal amount)>>();
        for (var i = 0; i < targets.Count; i++) {
            var t = targets[i];
            if (totals[i] == 0) continue;
            if (t.Direct) {
                // Own-line targets come one per line, but adding keeps any earlier amount for the
                // same line id.
                plan.DirectAlloc[t.Line.LineId] =
                    (plan.DirectAlloc.TryGetValue(t.Line.LineId, out var cur) ? cur : 0) + totals[i];
            } else {
                var key = (t.ItemId, t.WarehouseId);
                if (!received.TryGetValue(key, out var list)) received[key] = list = new List<(CapTarget, decimal)>();
                list.Add((t, totals[i]));
            }
        }

        // Two targets of item A in warehouse W with 30 and 20 over 10 and 5 units give one group
        // of 50 over 15 units, using the first target's cost method.
        foreach (var ((itemId, warehouseId), grp) in received) {
            plan.Received.Add(new ReceivedGroup(itemId, warehouseId,
                grp[0].target.CostMethod, first,
                grp.Sum(x => x.amount), grp.Sum(x => x.target.BaseQty),
                grp.SelectMany(x => x.target.StockLineIds).Distinct().ToList(),
                grp.SelectMany(x => x.target.StockDocIds).Distinct().ToList()));
        }
        return plan;
    }

    /// <summary>
    /// Replace the document's charge allocation rows with the allocations of the plan.
    /// </summary>
    private static async Task WriteChargeAllocationsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, ChargePlan plan, Guid userId, CancellationToken ct) {
        // Retiring first means an empty plan leaves the document with no live allocations.
        await RetireChargeAllocationsAsync(conn, tx, doc.Id, userId, ct);
        // Rows are inserted one by one in the caller's transaction, so a failure rolls back the
        // retire as well.
        foreach (var a in plan.Allocations) {
            await conn.ExecuteAsync(new CommandDefinition(@"INSERT INTO doc_charge_alloc
  (company_id, doc_id, charge_line_id, target_doc_id, target_line_id, item_id, warehouse_id, expense_type_id, basis, amount, cogs_amount, updated_by)
VALUES (@CompanyId, @DocId, @ChargeLineId, @TargetDocId, @TargetLineId, @ItemId, @WarehouseId, @TypeId, @Basis, @Amount, @CogsAmount, @UserId)",
                new { doc.CompanyId, DocId = doc.Id, a.ChargeLineId, a.TargetDocId, a.TargetLineId,
                    a.ItemId, a.WarehouseId, a.TypeId, a.Basis, a.Amount, a.CogsAmount, UserId = userId },
                tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        }
    }

    /// <summary>
    /// Soft-delete a document's live charge allocation rows.
    /// </summary>
    private static Task<int> RetireChargeAllocationsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid docId, Guid userId, CancellationToken ct) =>
        conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc_charge_alloc SET is_deleted = true, updated_by = @UserId WHERE doc_id = @DocId AND NOT is_deleted",
            new { DocId = docId, UserId = userId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));

    /// <summary>
    /// A charge bill's targets: the stock lines of the posted purchase invoice or goods
    /// receipt it names, each resolved to the latest receiving stock-ledger row of the line
    /// itself or, failing that, of the line it references.
    /// </summary>
    private async Task<List<CapTarget>> LoadBillTargetsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader bill, Guid targetDocId, CancellationToken ct) {
        // The named document must exist, not be deleted, belong to the bill's company, be a PI or
        // GRN, and be SUBMITTED or AMENDED.
        var t = await conn.QuerySingleOrDefaultAsync<(string Type, string Status, Guid Company)?>(new CommandDefinition(
            "SELECT doc_type, status, company_id FROM doc WHERE id = @Id AND NOT is_deleted",
            new { Id = targetDocId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        if (t is null || t.Value.Company != bill.CompanyId
            || t.Value.Type is not ("PI" or "GRN") || t.Value.Status is not ("SUBMITTED" or "AMENDED"))
            throw new TalroriaPostingException("CHARGE_TARGET",
                "The goods this charge is spread over must be a posted purchase invoice or goods receipt of this company.");

        // Value is the line total less VAT converted at the document rate, rounded to 4 places:
        // total 110, VAT 10, rate 1.5 gives 150.0000.
        const string sql = @"SELECT l.id, l.item_id, l.ref_line_id, l.warehouse_id, d.warehouse_id, l.qty * l.factor,
       round((l.line_total - l.vat_amt) * d.fx_rate, 4), i.cost_method, i.unit_weight, i.unit_volume
FROM doc_line l JOIN doc d ON d.id = l.doc_id JOIN item i ON i.id = l.item_id
WHERE l.doc_id = @DocId AND NOT l.is_deleted AND i.item_type = 'STOCK'
ORDER BY l.line_no";
        var rows = (await conn.QueryAsync<(Guid line, Guid item, Guid? refLine, Guid? lineWh, Guid? docWh, decimal baseQty, decimal value,
            string method, decimal? weight, decimal? volume)>(new CommandDefinition(
            sql, new { DocId = targetDocId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();

        var result = new List<CapTarget>();
        foreach (var r in rows) {
            // The line's own receiving row is tried first, then that of the line it references;
            // the first hit wins and a line with neither is dropped.
            foreach (var sl in new[] { (Guid?)r.line, r.refLine }) {
                if (sl is null) continue;
                // Only rows with qty_in > 0 that are not deleted count, and the highest
                // row_version is taken.
                var receivingRow = await conn.QuerySingleOrDefaultAsync<(Guid Wh, Guid Doc)?>(new CommandDefinition(
                    @"SELECT warehouse_id, doc_id FROM stock_ledger WHERE doc_line_id = @Line AND NOT is_deleted AND qty_in > 0 ORDER BY row_version DESC LIMIT 1",
                    new { Line = sl.Value }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                if (receivingRow is { } hit) {
                    // Bill targets are never direct: the charge goes into received layers in the
                    // warehouse of the ledger row found, not the line's warehouse.
                    result.Add(new CapTarget(r.line, null, r.item, hit.Wh,
                        NormalizeCostMethod(r.method), r.value, r.baseQty, r.weight * r.baseQty, r.volume * r.baseQty,
                        Direct: false,
                        StockLineIds: new[] { sl.Value }, StockDocIds: new[] { hit.Doc }));
                    break;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The document's own stock lines a capitalising charge spreads over: lines of a
    /// stock-moving document, or lines referencing a goods receipt. Each is marked direct
    /// when the line itself moves stock.
    /// </summary>
    private async Task<List<CapTarget>> LoadOwnTargetsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, DocCalc calc, string? refDocType,
        IReadOnlyDictionary<Guid, string?> sourceTypesByLine, bool updatesStock, CancellationToken ct) {
        var lines = new List<CalcLine>();
        foreach (var l in calc.Lines) {
            // A stock line qualifies when this document moves stock or the line's source is a
            // goods receipt.
            var viaGrn = SourceTypeFor(l, refDocType, sourceTypesByLine) == "GRN";
            if (l.ItemType == "STOCK" && l.ItemId is not null && (updatesStock || viaGrn)) lines.Add(l);
        }
        // Unit weight/volume per item - one batch read.
        var meta = await LoadItemChargeMetaAsync(conn, tx, lines.Select(l => l.ItemId!.Value), ct);
        var result = new List<CapTarget>();
        foreach (var l in lines) {
            // A line marked direct carries its own share in DirectAlloc; a line that does not move
            // stock feeds the received group of its referenced goods.
            var direct = LineMovesStock(doc.DocType, l, refDocType, sourceTypesByLine, updatesStock);
            // The line's warehouse wins; the document's warehouse is the fallback, and with
            // neither the posting stops.
            var wh = l.WarehouseId ?? doc.WarehouseId
                ?? throw new TalroriaPostingException("NO_WAREHOUSE", $"Line {l.LineNo}: stock item requires a warehouse.");
            // An item with no meta row leaves im at its default, so weight and volume stay null
            // for that target.
            meta.TryGetValue(l.ItemId!.Value, out var im);
            // A direct line is its own stock line; a linked one points at the line it
            // references and at that line's document.
            var stockLines = direct || l.RefLineId is null
                ? new List<Guid> { l.LineId }
                : new List<Guid> { l.RefLineId.Value };
            // Direct or unreferenced lines get an empty document list; a linked line gets the
            // document of the line it references.
            var stockDocs = direct || l.RefLineId is null
                ? new List<Guid>()
                : (await conn.QueryAsync<Guid>(new CommandDefinition(
                    "SELECT doc_id FROM doc_line WHERE id = @Id", new { Id = l.RefLineId.Value },
                    tx, flags: CommandFlags.Buffered, cancellationToken: ct))).AsList();
            // Own targets are valued at the line's net, and weight and volume scale by base
            // quantity only where the item has them.
            result.Add(new CapTarget(l.LineId, l, l.ItemId!.Value, wh, NormalizeCostMethod(l.CostMethod),
                l.Net, l.BaseQty,
                im.weight is { } w ? w * l.BaseQty : null, im.volume is { } v ? v * l.BaseQty : null, direct, stockLines, stockDocs));
        }
        return result;
    }

    /// <summary>Unit weight/volume for a set of items (null where unset). One round trip.</summary>
    private static async Task<Dictionary<Guid, (decimal? weight, decimal? volume)>> LoadItemChargeMetaAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, IEnumerable<Guid> itemIds, CancellationToken ct) {
        // Duplicate item ids are removed before the query, and an empty set returns without
        // touching the database.
        var ids = itemIds.Distinct().ToArray();
        if (ids.Length == 0) return new Dictionary<Guid, (decimal?, decimal?)>();
        var rows = await conn.QueryAsync<(Guid id, decimal? weight, decimal? volume)>(new CommandDefinition(
            "SELECT id, unit_weight, unit_volume FROM item WHERE id = ANY(@Ids)", new { Ids = ids },
            tx, flags: CommandFlags.Buffered, cancellationToken: ct));
        return rows.ToDictionary(r => r.id, r => (r.weight, r.volume));
    }
}
