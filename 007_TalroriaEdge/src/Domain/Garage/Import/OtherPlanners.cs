using Talroria.Contracts;

namespace Talroria.Edge.Domain.Garage.Import;

/// <summary>
/// Opening balances, one per old account. A balance is only taken when its
/// party is created or linked in this run, or an earlier run already mapped
/// it; a zero balance is skipped.
/// </summary>
public sealed class BalancePlanner : IEntityPlanner
{
    public string Entity => "BALANCE";

    public ImportPlanResult Plan(ImportPlanInput input)
    {
        // A party row decided by this run's planner wins over an earlier run's map; the map is
        // only consulted when the sheet has no party row with the same source key.
        var parties = input.PlannedOf("PARTY").ToDictionary(p => p.SourceKey, StringComparer.Ordinal);
        var planned = new List<PlannedRow>();
        var keyed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var staged in input.RowsOf(Entity).OrderBy(r => r.RowNo))
        {
            // Blank or repeated keys are turned into a row by the shared check, so each account
            // yields exactly one planned row.
            if (ImportPlanner.KeyProblem(staged, keyed) is { } bad) { planned.Add(bad); continue; }

            // Kind is only validated here, never used further; an account whose kind has no
            // Talroria mapping cannot be balanced against anything.
            if (PartyPlanner.TalroriaKind(ImportCells.Get(staged.Cells, "kind")) is null)
            { planned.Add(ImportPlanner.Row(staged, "REJECT", "KIND_UNKNOWN")); continue; }
            if (ImportCells.ParseDecimal(ImportCells.Get(staged.Cells, "balance")) is not { } amount)
            { planned.Add(ImportPlanner.Row(staged, "REJECT", "AMOUNT_INVALID")); continue; }
            // Zero is skipped before the party lookup, so a zero balance never reports its party
            // as missing.
            if (amount == 0m)
            { planned.Add(ImportPlanner.Row(staged, "SKIP", "ZERO_BALANCE")); continue; }

            // The party this account is.
            var willExist = parties.TryGetValue(staged.SourceKey, out var pp)
                ? ImportPlanner.WillExist(pp.Effective)
                : input.MapOf("PARTY", staged.SourceKey) is { Live: true };
            // The warning repeats the reason so the skip surfaces in the warning list as well as
            // the decision.
            planned.Add(willExist
                ? ImportPlanner.Row(staged, "LINK", "BALANCE_READY", basis: "MAP")
                : ImportPlanner.Row(staged, "SKIP", "BALANCE_PARTY_NOT_IMPORTED", new[] { "BALANCE_PARTY_NOT_IMPORTED" }));
        }

        return new ImportPlanResult(planned, Array.Empty<ImportBlocker>());
    }
}

/// <summary>
/// Opening stock. Keyed to the old app's product_id, which travels in the
/// row, so this entity points at ITEM's staging rows rather than sharing one
/// key format. Stock is only taken for an item that will exist and is not a
/// service.
/// </summary>
public sealed class StockPlanner : IEntityPlanner
{
    public string Entity => "STOCK";

    public ImportPlanResult Plan(ImportPlanInput input)
    {
        // Staged ITEM rows are looked up by row number to read item_type for a row that creates
        // rather than links.
        var itemRows = input.RowsOf("ITEM").ToDictionary(r => r.RowNo);
        var itemPlanned = input.PlannedOf("ITEM");
        var itemByOldId = itemPlanned.ToDictionary(p => p.SourceKey, StringComparer.Ordinal);
        var itemByRow = itemPlanned.ToDictionary(p => p.RowNo);
        // Items already in Talroria, by id, for rows that link or were mapped in an earlier run.
        var afterOf = input.Items.ToDictionary(i => i.Id);
        var planned = new List<PlannedRow>();
        var keyed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var staged in input.RowsOf(Entity).OrderBy(r => r.RowNo))
        {
            if (ImportPlanner.KeyProblem(staged, keyed) is { } bad) { planned.Add(bad); continue; }

            // Both numbers must parse even when the row is later skipped; their sign and size are
            // not checked here.
            if (ImportCells.ParseDecimal(ImportCells.Get(staged.Cells, "qty")) is null
                || ImportCells.ParseDecimal(ImportCells.Get(staged.Cells, "avg_rate")) is null)
            { planned.Add(ImportPlanner.Row(staged, "REJECT", "AMOUNT_INVALID")); continue; }

            // The cell, not the row's own source key, names the item, so a trimmed old_product_id
            // must equal ITEM's source key exactly.
            var oldId = ImportCells.Get(staged.Cells, "old_product_id").Trim();
            string? type = null;
            if (itemByOldId.TryGetValue(oldId, out var ip) && ImportPlanner.WillExist(ip.Effective))
            {
                // A MERGE'd item exists nowhere; its stock belongs to the row
                // that first created it.
                var target = ip.Effective == "MERGE" && ip.MergeRowNo is { } root && itemByRow.TryGetValue(root, out var r) ? r : ip;
                // For a linked or unchanged row the existing item's type counts, not the sheet's;
                // for a created row the sheet's item_type is read the same way ItemPlanner reads
                // it.
                type = target.MatchId is { } id && (target.Effective is "LINK" or "UNCHANGED" or "CHANGED_IN_OLD")
                       && afterOf.TryGetValue(id, out var item) ? item.ItemType
                    : itemRows.TryGetValue(target.RowNo, out var ir) ? ItemPlanner.ItemTypeOf(ImportCells.Get(ir.Cells, "item_type"))
                    : null;
            }
            else if (!itemByOldId.ContainsKey(oldId) && input.MapOf("ITEM", oldId) is { Live: true } mm
                     && afterOf.TryGetValue(mm.TargetId, out var mi))
                type = mi.ItemType;

            // Unknown type means no item to hold the stock; services hold none.
            planned.Add(type switch
            {
                null => ImportPlanner.Row(staged, "SKIP", "STOCK_ITEM_NOT_IMPORTED"),
                "SERVICE" => ImportPlanner.Row(staged, "SKIP", "STOCK_ITEM_IS_SERVICE"),
                _ => ImportPlanner.Row(staged, "LINK", "STOCK_READY", matchId: null, basis: "MAP"),
            });
        }

        return new ImportPlanResult(planned, Array.Empty<ImportBlocker>());
    }
}
