/*
 * Posts the fixed-asset side of two document kinds inside the caller's connection and transaction.
 * For an opening document, it reads the selected draft opening assets with their ledger sums and
 * checks each one. It then adds balanced journal lines to the shared lines array, writes a summary
 * into patch and returns one OPEN move per asset. For an asset-purchase invoice, it takes the book
 * cost from the already built GL rows and resolves the category and depreciation terms. It then
 * inserts or updates one ACTIVE register row per unit and returns one ACQ move per unit, so the GL
 * rows must exist before it is called.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using NpgsqlTypes;
using Talroria.Contracts;
using Talroria.Edge.Auth;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    // -- opening balances (`asset_opening_balance`) -------------------------------------------

    /// <summary>Builds the journal of an opening document from the registered assets selected in
    /// <c>extra.assetIds</c>, which must all be DRAFT opening assets. Per cost account,
    /// accumulated-depreciation account and cost centre the lines debit the cost and credit the
    /// accumulated depreciation, plus ONE credit to the opening-balance account for the written-down
    /// value of all selected assets. Each asset gets an OPEN move.</summary>
    private async Task<List<AssetMove>> BuildOpeningAssetsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyDictionary<string, AccountRef> accounts, IReadOnlyDictionary<Guid, string> codeById,
        JsonArray lines, Dictionary<string, JsonNode> patch, CancellationToken ct)
    {
        // An empty selection is rejected before any query runs, so an opening document can never
        // post an empty journal.
        var ids = ReadGuidArray(doc.Extra, "assetIds");
        if (ids.Length == 0)
            throw new TalroriaPostingException("AOB_NO_ASSETS", "Select at least one draft opening asset to post.");

        // Every OPEN move is dated on the document date, not on each asset's own purchase or
        // depreciation start date.
        var docDate = DateOnly.FromDateTime(doc.DocDate);

        const string sql = """
SELECT a.id AS Id, a.code AS Code, a.name AS Name, a.status AS Status, a.source_kind AS SourceKind,
       a.cost AS RegisteredCost, a.opening_accum_dep AS OpeningAccum, a.residual_value AS Residual,
       a.life_months AS LifeMonths, a.method AS Method, a.rb_rate AS RbRate, a.dep_start_date AS DepStart,
       a.asset_account_id AS AssetAccountId, a.accum_dep_account_id AS AccumAccountId,
       a.dep_expense_account_id AS ExpenseAccountId, a.cost_center_id AS CostCenterId, cc.code AS CostCenterCode,
       a.branch_id AS BranchId,
       COALESCE(SUM(l.cost_delta), 0) AS LedgerCost,
       COALESCE(SUM(l.accum_delta), 0) AS LedgerAccum,
       COALESCE(SUM(l.accum_delta) FILTER (WHERE l.event = 'DEP' AND l.period = @Period), 0) AS PeriodCharge,
       COALESCE(SUM(l.accum_delta) FILTER (WHERE l.event = 'DEP' AND l.period > @Period), 0) AS LaterCharge
FROM fixed_asset a
LEFT JOIN cost_center cc ON cc.id = a.cost_center_id
LEFT JOIN asset_ledger l ON l.asset_id = a.id AND NOT l.is_deleted
WHERE a.company_id = @CompanyId AND NOT a.is_deleted
  AND a.id = ANY(@Ids)
GROUP BY a.id, cc.code
ORDER BY a.code
""";
        // The query matches each id once through ANY, however often it was selected. Assets of
        // other companies and deleted assets simply drop out of the result.
        var states = (await conn.QueryAsync<AssetState>(new CommandDefinition(sql,
            new { CompanyId = doc.CompanyId, Period = "", Ids = ids }, tx, cancellationToken: ct))).AsList();
        // The row count is compared with the number of distinct ids, so a repeated id is not an
        // error. A missing, deleted or foreign asset fails the whole posting.
        if (states.Count != ids.Distinct().Count())
            throw new TalroriaPostingException("AOB_ASSET", "One of the selected assets was not found in this company.");

        // The moves collected here also drive the written-down total and the patch totals below.
        // Each move carries an asset's cost and opening accumulated depreciation.
        var assetMoves = new List<AssetMove>();
        // The lines are grouped per distinct (cost account, accumulated-depreciation account,
        // cost centre) combination, ordered deterministically.
        var byCombo = new Dictionary<(string Cost, string Accum, string Cc), (decimal Cost, decimal Accum)>();
        // This array becomes the per-asset summary written into patch["assets"].
        var assetsJson = new JsonArray();

        foreach (var a in states)
        {
            // Both the status and the source kind must match. A purchased asset, or an opening
            // asset already posted, stops the posting with its code in the message.
            if (a.Status != "DRAFT" || a.SourceKind != "OPENING")
                throw new TalroriaPostingException("ASSET_STATE",
                    $"Asset {a.Code} is {a.Status}; only a DRAFT opening asset can be posted here.");
            // Cost must be above zero, while accumulated depreciation and residual may each equal
            // the cost but never exceed it. So a fully depreciated asset is allowed and gives a
            // zero written-down value.
            if (a.RegisteredCost <= 0)
                throw new TalroriaPostingException("AOB_ASSET", "Asset " + a.Code + " has no cost.");
            if (a.OpeningAccum > a.RegisteredCost)
                throw new TalroriaPostingException("AOB_ASSET", "Asset " + a.Code + ": accumulated depreciation exceeds its cost.");
            if (a.Residual > a.RegisteredCost)
                throw new TalroriaPostingException("AOB_ASSET", "Asset " + a.Code + ": residual value exceeds its cost.");

            // The journal posts to the cost and accumulated-depreciation accounts each asset carries.
            var costAcct = AssetAccountCode(codeById, a.AssetAccountId, "asset cost", a.Code);
            // The account codes come from the asset row itself, not from the document or a
            // category.
            var accumAcct = AssetAccountCode(codeById, a.AccumAccountId, "accumulated depreciation", a.Code);
            // A missing cost centre is keyed as an empty string so that assets without one group
            // together; the blank is turned back into null when the lines are written.
            var combo = (costAcct, accumAcct, a.CostCenterCode ?? "");
            // The totals accumulate per combination. For example, two assets on the same accounts
            // and cost centre with costs 1000 and 500 and accumulated depreciation 400 and 0 give
            // one entry (1500, 400).
            byCombo[combo] = byCombo.TryGetValue(combo, out var t)
                ? (t.Cost + a.RegisteredCost, t.Accum + a.OpeningAccum)
                : (a.RegisteredCost, a.OpeningAccum);

            // The move records the registered cost and opening accumulated depreciation; the two
            // zero amounts and null slot are left empty for an opening.
            assetMoves.Add(new AssetMove(a.Id, "OPEN", null, docDate, a.RegisteredCost, a.OpeningAccum, 0m, 0m, a.AssetAccountId, a.AccumAccountId));
            assetsJson.Add(new JsonObject
            {
                ["assetId"] = a.Id.ToString(), ["code"] = a.Code, ["name"] = a.Name,
                ["cost"] = a.RegisteredCost, ["accumulatedDepreciation"] = a.OpeningAccum,
            });
        }

        // The offset account is checked only after every asset has passed validation, so asset
        // errors are reported first.
        if (!accounts.TryGetValue("OpeningBalance", out var offsetAccount))
            throw new TalroriaPostingException("OPENING_ACCOUNT",
                "The chart of accounts has no opening-balance account (account type OpeningBalance, 3900 in the standard chart).");

        // Ordinal ordering on all three keys makes the line order independent of dictionary order
        // and culture, so posting the same selection twice yields identical journals.
        foreach (var ((costCode, accumCode, cc), (totalCost, totalAccum)) in byCombo
                     .OrderBy(k => k.Key.Cost, StringComparer.Ordinal)
                     .ThenBy(k => k.Key.Accum, StringComparer.Ordinal)
                     .ThenBy(k => k.Key.Cc, StringComparer.Ordinal))
        {
            // This converts the empty-string key back to no cost centre for the journal line.
            var costCenter = cc.Length == 0 ? null : cc;
            // Each combination always gets a cost debit, because every asset's cost is above zero.
            lines.Add(JLine(costCode, totalCost, 0, "Opening fixed assets - cost", costCenter));
            // A zero credit line is skipped when none of the combination's assets carried opening
            // depreciation.
            if (totalAccum > 0)
                lines.Add(JLine(accumCode, 0, totalAccum, "Opening fixed assets - accumulated depreciation", costCenter));
        }

        // One credit to the opening-balance account for the written-down value of every selected
        // asset together; nothing is transferred when cost = accumulated depreciation.
        var writtenDown = assetMoves.Sum(m => m.CostDelta - m.AccumDelta);
        // The journal balances because debits equal total cost and credits equal accumulated
        // depreciation plus the written-down value. With the (1500, 400) example, the debit of
        // 1500 meets credits of 400 and 1100.
        if (writtenDown > 0)
            lines.Add(JLine(offsetAccount.Code, 0, writtenDown, "Opening fixed assets - written-down value", null));

        // The patch records the selected assets and their totals, using the same sums as the
        // moves.
        patch["assets"] = assetsJson;
        patch["totalCost"] = assetMoves.Sum(m => m.CostDelta);
        patch["totalAccumulatedDepreciation"] = assetMoves.Sum(m => m.AccumDelta);

        return assetMoves;
    }

    /// <summary>Whether the asset-purchase document capitalises its VAT (extra.asset.capitalizeVat).</summary>
    internal static bool ApCapitalizesVat(string? extraJson)
    {
        // An absent or blank extra means no capitalisation. Only a JSON literal true counts, so a
        // string "true" or a 1 reads as false.
        if (string.IsNullOrWhiteSpace(extraJson)) return false;
        using var doc = JsonDocument.Parse(extraJson);
        return doc.RootElement.TryGetProperty("asset", out var a) && a.ValueKind == JsonValueKind.Object
               && a.TryGetProperty("capitalizeVat", out var cv) && cv.ValueKind == JsonValueKind.True;
    }

    /// <summary>Registers the assets of an asset-purchase invoice: one ACTIVE register row per unit.</summary>
    private async Task<List<AssetMove>?> RegisterApAssetsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc,
        IReadOnlyList<GlRow> glRows, Guid userId, CancellationToken ct)
    {
        // When the invoice has no asset block, null is returned and nothing is registered. Callers
        // must tell this apart from an empty list.
        var block = ParseApAssetBlock(doc.Extra);
        if (block is null) return null;
        var extra    = ParseAssetPurchaseExtra(doc.Extra, doc.DocDecimals);

        // The book cost is what the lines debit to the fixed-asset account named by the document.
        var assetAccount = await ResolveFixedAssetAccountAsync(conn, tx, doc.CompanyId, extra.FixedAssetAccountCode, ct);
        // Cost is the net debit on the resolved fixed-asset account over all GL rows, so credits
        // on that account reduce it. A net of zero or less stops the posting.
        var totalCost    = glRows.Where(g => g.AccountId == assetAccount.Id).Sum(g => g.Debit - g.Credit);
        if (totalCost <= 0)
            throw new TalroriaPostingException("ASSET_COST", "The asset purchase has no cost to register.");

        const string catSql = @"SELECT id AS Id, code AS Code, asset_account_id AS AssetAccountId, accum_dep_account_id AS AccumAccountId,
       dep_expense_account_id AS ExpenseAccountId, default_method AS DefaultMethod,
       default_life_months AS DefaultLifeMonths, default_residual_pct AS DefaultResidualPct, default_rb_rate AS DefaultRbRate
FROM asset_category
WHERE company_id = @CompanyId AND is_active AND NOT is_deleted
  AND ((@Id IS NOT NULL AND id = @Id) OR (@Id IS NULL AND code = @Code))";
        // An explicit category id wins; the code is used only when no id is given. With neither,
        // no row matches and the posting fails with ASSET_CATEGORY.
        var category = await conn.QuerySingleOrDefaultAsync<CategoryRow>(new CommandDefinition(catSql,
            new { CompanyId = doc.CompanyId, Id = block.CategoryId, Code = block.CategoryCode }, tx, cancellationToken: ct))
            ?? throw new TalroriaPostingException("ASSET_CATEGORY", "Pick an active asset category for the asset (extra.asset.categoryId).");

        // The category's asset account must be the very account the purchase debits. Otherwise the
        // register and the ledger would carry the asset on different accounts.
        if (category.AssetAccountId != assetAccount.Id)
            throw new TalroriaPostingException("ASSET_CATEGORY_ACCOUNT",
                $"Category {category.Code} keeps its assets on a different account than the one this purchase debits ({assetAccount.Code}). Pick the category's own account.");

        // Each term takes the block's value when present and the category default otherwise. The
        // method is already upper-cased by ParseApAssetBlock.
        var method = block.Method ?? category.DefaultMethod;
        if (method is not ("SL" or "RB"))
            throw new TalroriaPostingException("ASSET_METHOD", "Depreciation method must be SL (straight line) or RB (reducing balance).");
        var life = block.LifeMonths ?? category.DefaultLifeMonths;
        if (life is < 1 or > 1200) throw new TalroriaPostingException("ASSET_LIFE", "Useful life must be between 1 and 1200 months.");
        var rbRate = block.RbRate ?? category.DefaultRbRate;
        // The rate is checked only for reducing balance; straight-line rows store a zero rate
        // below.
        if (method == "RB" && rbRate <= 0) throw new TalroriaPostingException("ASSET_RATE", "A reducing-balance asset needs an annual rate above zero.");

        var dp = doc.BaseDecimals;
        // Without an explicit residual, the category percentage of the total cost is used and
        // rounded to base decimals. For example, a cost of 12,000 at 10 percent gives 1,200.
        var totalResidual = MoneyMath.Round(block.ResidualValue ?? (totalCost * category.DefaultResidualPct / 100m), dp);
        if (totalResidual < 0 || totalResidual > totalCost)
            throw new TalroriaPostingException("ASSET_RESIDUAL", "The residual value must be between zero and the cost.");
        var purchaseDate = DateOnly.FromDateTime(doc.DocDate);
        // Depreciation may start on or after the purchase date, and defaults to the purchase date
        // itself.
        var depStart     = block.DepStartDate ?? purchaseDate;
        if (depStart < purchaseDate)
            throw new TalroriaPostingException("ASSET_DEP_START", "Depreciation cannot start before the purchase date.");

        // A cost-centre code on the asset block takes precedence over one on the document's extra.
        var costCenterId = await ResolveCostCenterIdAsync(conn, tx, doc.CompanyId,
            block.CostCenterCode ?? OptionalDocStringExtra(doc.Extra, "costCenterCode", doc.DocType), ct);

        // One invoice buying several identical assets (extra.asset.quantity): the lines carry the whole
        // purchase, but the register holds one row per unit, each with its share of the cost and the
        // residual. An invoice posted again reuses the rows already registered for its units.
        int units = block.Quantity;

        // A missing purchase_unit is read as unit 1, so a single-unit registration is found again
        // as unit 1. ToDictionary throws if two live rows share a unit.
        const string existingSql = @"SELECT id, code, COALESCE(purchase_unit, 1) FROM fixed_asset
WHERE source_doc_id = @DocId AND source_kind = 'PURCHASE' AND NOT is_deleted
ORDER BY COALESCE(purchase_unit, 1)";
        var existing = (await conn.QueryAsync<(Guid Id, string Code, int Unit)>(new CommandDefinition(existingSql,
            new { DocId = doc.Id }, tx, cancellationToken: ct))).ToDictionary(e => e.Unit);

        // The unit suffix width is at least two digits and grows with the count. For example, 3
        // units give -01 to -03, and 150 units give -001 to -150.
        int codeWidth = Math.Max(2, units.ToString(CultureInfo.InvariantCulture).Length);
        var moves = new List<AssetMove>(units);
        // These running remainders let the last unit absorb all rounding differences.
        decimal costLeft = totalCost, residualLeft = totalResidual;

        // Each unit rounds its share to base decimals and the last takes what is left. For
        // example, 100.00 over 3 units gives 33.33, 33.33 and 33.34, so the shares always sum
        // exactly to the totals.
        for (int unit = 1; unit <= units; unit++)
        {
            // Round each share and give the remainder to the last unit, so the whole adds up to
            // the purchase's own book cost and residual.
            var cost     = unit == units ? costLeft : MoneyMath.Round(totalCost / units, dp);
            var residual = unit == units ? residualLeft : MoneyMath.Round(totalResidual / units, dp);
            costLeft -= cost;
            residualLeft -= residual;
            // A share can round to nothing. For example, 0.02 over 3 units at two decimals gives
            // 0.01, 0.01 and then 0.00 for the last unit, which is rejected.
            if (cost <= 0)
                throw new TalroriaPostingException("ASSET_COST", $"Unit {unit} of {units} would have no cost: the purchase is too small to split into {units} assets.");
            // Rounding can leave a unit's residual above its own cost even when the totals are
            // valid, so the check is repeated per unit.
            if (residual < 0 || residual > cost)
                throw new TalroriaPostingException("ASSET_RESIDUAL", "The residual value must be between zero and the cost of each asset.");

            // A unit already registered by an earlier posting of this invoice is updated in place
            // rather than inserted again.
            var found = existing.TryGetValue(unit, out var had);
            // An explicit code is used bare for one unit and suffixed per unit otherwise. Without
            // one, a reposted unit keeps its old code and a new unit draws the next code from
            // AssetCodes.NextAsync.
            var code = block.Code is not null
                ? (units == 1 ? block.Code : block.Code + "-" + unit.ToString("D" + codeWidth, CultureInfo.InvariantCulture))
                : found ? had.Code : await AssetCodes.NextAsync(conn, tx, doc.CompanyId, ct);

            // IS DISTINCT FROM lets the unit's own row keep its code. For a new row the id is
            // null, so any existing row with that code in the company counts as a clash, deleted
            // rows included.
            const string dupSql = @"SELECT EXISTS (SELECT 1 FROM fixed_asset WHERE company_id = @CompanyId AND code = @Code AND id IS DISTINCT FROM @Id)";
            bool dup = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(dupSql,
                new { CompanyId = doc.CompanyId, Code = code, Id = found ? (Guid?)had.Id : null }, tx, cancellationToken: ct));
            if (dup) throw new TalroriaPostingException("ASSET_CODE_EXISTS", "Asset code " + code + " is already used.");

            var p = new
            {
                CompanyId = doc.CompanyId, BranchId = doc.BranchId, Code = code, Name = block.Name, NameAr = block.NameAr,
                CategoryId = category.Id, CostCenterId = costCenterId, Location = block.Location, SerialNo = block.SerialNo,
                SupplierId = doc.PartyId, PurchaseDate = purchaseDate.ToDateTime(TimeOnly.MinValue), DocId = doc.Id,
                Cost = cost, Residual = residual, Life = life, Method = method,
                RbRate = method == "RB" ? rbRate : 0m, DepStart = depStart.ToDateTime(TimeOnly.MinValue),
                AssetAccountId = assetAccount.Id, AccumAccountId = category.AccumAccountId, ExpenseAccountId = category.ExpenseAccountId,
                UserId = userId,
                Unit = units > 1 ? (int?)unit : null, Qty = units > 1 ? (int?)units : null,
                Notes = units > 1 ? $"Unit {unit} of {units} of the same purchase" : null,
            };

            Guid assetId;
            if (found)
            {
                assetId = had.Id;
                // The update rewrites every term from this posting and puts the row back to
                // ACTIVE. It also clears any disposal date and opening depreciation, so a reposted
                // unit mirrors the current invoice.
                const string updSql = @"UPDATE fixed_asset SET
  branch_id = @BranchId, code = @Code, name = @Name, name_ar = @NameAr, category_id = @CategoryId, cost_center_id = @CostCenterId,
  location = @Location, serial_no = @SerialNo, supplier_id = @SupplierId, purchase_date = @PurchaseDate, cost = @Cost,
  opening_accum_dep = 0, residual_value = @Residual, life_months = @Life, method = @Method, rb_rate = @RbRate,
  dep_start_date = @DepStart, asset_account_id = @AssetAccountId, accum_dep_account_id = @AccumAccountId,
  dep_expense_account_id = @ExpenseAccountId, purchase_unit = @Unit, purchase_qty = @Qty, notes = @Notes,
  status = 'ACTIVE', disposed_on = NULL, updated_by = @UserId
WHERE id = @AssetId";
                await conn.ExecuteAsync(new CommandDefinition(updSql, new
                {
                    p.BranchId, p.Code, p.Name, p.NameAr, p.CategoryId, p.CostCenterId, p.Location, p.SerialNo,
                    p.SupplierId, p.PurchaseDate, p.Cost, p.Residual, p.Life, p.Method, p.RbRate, p.DepStart,
                    p.AssetAccountId, p.AccumAccountId, p.ExpenseAccountId, p.Unit, p.Qty, p.Notes, p.UserId, AssetId = assetId,
                }, tx, cancellationToken: ct));
            }
            else
            {
                const string insSql = @"INSERT INTO fixed_asset
  (company_id, branch_id, code, name, name_ar, category_id, cost_center_id, location, serial_no, supplier_id, purchase_date,
   source_kind, source_doc_id, purchase_unit, purchase_qty, notes, cost, opening_accum_dep, residual_value, life_months, method, rb_rate,
   dep_start_date, asset_account_id, accum_dep_account_id, dep_expense_account_id, status, updated_by)
VALUES
  (@CompanyId, @BranchId, @Code, @Name, @NameAr, @CategoryId, @CostCenterId, @Location, @SerialNo, @SupplierId, @PurchaseDate,
   'PURCHASE', @DocId, @Unit, @Qty, @Notes, @Cost, 0, @Residual, @Life, @Method, @RbRate,
   @DepStart, @AssetAccountId, @AccumAccountId, @ExpenseAccountId, 'ACTIVE', @UserId)
RETURNING id";
                // The insert returns the new row's id, which the move below needs.
                assetId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(insSql, p, tx, cancellationToken: ct));
            }

            // Each unit's move carries its own rounded cost, so the moves sum to the cost debited
            // on the fixed-asset account.
            moves.Add(new AssetMove(assetId, "ACQ", null, purchaseDate, cost, 0m, 0m, 0m, assetAccount.Id, category.AccumAccountId));
        }

        return moves;
    }

    /// <summary>The extra.asset block of an asset-purchase invoice, or null.</summary>
    internal static ApAssetBlock? ParseApAssetBlock(string? extraJson)
    {
        // No extra, or an extra without an asset object, means an ordinary invoice and yields null
        // instead of an error.
        if (string.IsNullOrWhiteSpace(extraJson)) return null;
        using var doc = JsonDocument.Parse(extraJson);
        if (!doc.RootElement.TryGetProperty("asset", out var a) || a.ValueKind != JsonValueKind.Object) return null;
        var name = ReadMetaString(a, "name");
        if (string.IsNullOrEmpty(name))
            throw new TalroriaPostingException("ASSET_NAME", "The asset needs a name (extra.asset.name).");
        var capitalizeVat = a.TryGetProperty("capitalizeVat", out var cv) && cv.ValueKind == JsonValueKind.True;
        // Quantity defaults to one unit and must stay within MaxAssetUnitsPerPurchase.
        var quantity = ReadMetaInt(a, "quantity") ?? 1;
        if (quantity is < 1 or > MaxAssetUnitsPerPurchase)
            throw new TalroriaPostingException("ASSET_QUANTITY",
                $"The number of identical assets must be between 1 and {MaxAssetUnitsPerPurchase}.");
        // A serial number is refused when several units are bought, because every unit row would
        // copy the same serial.
        if (quantity > 1 && ReadMetaString(a, "serialNo") is not null)
            throw new TalroriaPostingException("ASSET_QUANTITY",
                "A serial number belongs to one asset: leave it empty when the purchase registers several units, then enter each serial in the register.");
        return new ApAssetBlock(name, ReadMetaString(a, "nameAr"), ReadMetaString(a, "code"),
            ReadMetaGuid(a, "categoryId"), ReadMetaString(a, "categoryCode"), ReadMetaInt(a, "lifeMonths"),
            ReadMetaString(a, "method")?.ToUpperInvariant(), ReadMetaDecimal(a, "residualValue"), ReadMetaDecimal(a, "rbRate"),
            ReadMetaDate(a, "depStartDate"), ReadMetaString(a, "location"), ReadMetaString(a, "serialNo"),
            ReadMetaString(a, "costCenterCode"), capitalizeVat, quantity);
    }
}
