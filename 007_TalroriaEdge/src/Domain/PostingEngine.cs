/*
 * Turns an asset journal document (AOB, DEP or ASD) into account-level journal lines plus summary
 * fields, and returns the asset-ledger moves the posting must record. PrepareAssetJournalAsync
 * runs inside the caller's transaction. It refuses non-base currency, then takes a company-wide
 * advisory lock held until commit or rollback. It then hands the shared lines array and patch
 * dictionary to the builder for the document type. Afterwards it merges both into doc.Extra, both
 * in memory and in the doc row, so later posting steps read the built lines. Every builder
 * resolves asset accounts through the code-by-id map and throws TalroriaPostingException to refuse
 * a document.
 */
using System.Text.Json.Nodes;
using Dapper;
using Npgsql;
using Talroria.Contracts;

namespace Talroria.Edge.Domain;

// The double-entry posting engine. One document -> one journal entry.
public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>The most asset units one purchase line may register (extra.units), so one line
    /// cannot spin thousands of asset rows.</summary>
    internal const int MaxAssetUnitsPerPurchase = 500;

    private readonly NpgsqlDataSource _db;
    private readonly IEntitlements _ent;
    private readonly CostingEngine _costing;
    /// <summary>
    /// Supplies both chart views used below: accounts keyed by account type (such as "Receivable",
    /// "VatOutput", "AssetDisposalGainLoss") and accounts keyed by code.
    /// </summary>
    private readonly GlMapper _gl;
    private readonly VatPoster _vat;
    private readonly DocNumbering _numbering;
    private readonly ILogger<PostingEngine> _log;

    // === THE FIXED ASSETS SUBLEDGER ===========================================================
    //   AP ........ purchases also write to the asset ledger.
    //   AOB ....... opening asset balances.
    //   DEP ....... one depreciation charge per asset for the period, folded into account lines.
    //   ASD ....... one disposal (the sale or the write-off) as a balanced journal.

    internal static bool IsAssetJournal(string docType) => docType is "AOB" or "DEP" or "ASD";

    /// <summary>
    /// Unlike IsAssetJournal, this also accepts AP, because a purchase is posted through the normal
    /// path but still records asset moves.
    /// </summary>
    internal static bool WritesAssetLedger(string docType) => docType is "AP" or "AOB" or "DEP" or "ASD";

    private async Task<List<AssetMove>> PrepareAssetJournalAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        // The whole asset register is base currency only.
        var axis = Fx(doc);
        // The check runs before the lock is taken, so a foreign-currency document is refused
        // without waiting on another journal for the same company.
        if (!axis.IsIdentity)
            throw new TalroriaPostingException("ASSET_FCY", doc.DocType +
                " is posted in the company's base currency (" + doc.BaseCurrency +
                "); the asset register is kept in base currency.");
        // Serialize the whole asset register for the company. Transaction-scoped and released
        // at commit/rollback.
        await conn.ExecuteAsync(new CommandDefinition(
            "SELECT pg_advisory_xact_lock(hashtextextended(@Key, 0))",
            new { Key = "asset-ledger:" + doc.CompanyId.ToString("N") }, transaction: tx, cancellationToken: ct));

        // Type-keyed view, used only where a role account is needed (receivable, gain/loss, VAT
        // output).
        var accounts = await _gl.LoadAccountsAsync(conn, tx, doc.CompanyId, ct);
        // Code-keyed view for the per-line JSON accounts.
        var byCode = await _gl.LoadAccountsByCodeAsync(conn, tx, doc.CompanyId, ct);
        // The reverse map holds only the ids present in the code-keyed view, so an asset whose
        // account id is missing here is refused by AssetAccountCode. ToDictionary throws if two
        // codes share one id.
        var codeById = byCode.Values.ToDictionary(a => a.Id, a => a.Code);

        // Both collections are filled by the chosen builder: lines become extra.lines, and each
        // patch entry becomes a top-level key of extra.
        var lines = new JsonArray();
        var patch = new Dictionary<string, JsonNode?>();
        // The builders themselves read doc.Extra; it is rewritten only after the builder returns.
        var moves = doc.DocType switch
        {
            "DEP" => await BuildDepreciationAsync(conn, tx, doc, codeById, lines, patch, ct),
            "ASD" => await BuildDisposalAsync(conn, tx, doc, accounts, byCode, codeById, lines, patch, ct),
            "AOB" => await BuildOpeningAssetsAsync(conn, tx, doc, accounts, codeById, lines, patch, ct),
            _ => throw new TalroriaPostingException("UNSUPPORTED_DOC_TYPE", doc.DocType + " is not an asset journal.")
        };

        // Extra shape for every asset journal: { lines: [...], <summary fields> }.
        var extra = JsonNode.Parse(string.IsNullOrWhiteSpace(doc.Extra) ? "{}" : doc.Extra)?.AsObject()
                    ?? new JsonObject();
        // Any lines already in extra are replaced, and patch keys overwrite same-named keys, while
        // all other caller keys survive. Empty or whitespace extra starts from an empty object.
        extra["lines"] = lines;
        foreach (var (key, value) in patch)
            extra[key] = value;
        // Updating doc.Extra in memory as well as in the table keeps the header and the stored row
        // identical for the rest of the posting.
        doc.Extra = extra.ToJsonString();
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc SET extra = @Extra::jsonb WHERE id = @Id",
            new { Extra = doc.Extra, Id = doc.Id }, transaction: tx, cancellationToken: ct));
        return moves;
    }

    /// <summary>
    /// Cost center and party are written only when present, so lines without them carry just code,
    /// amounts and narration.
    /// </summary>
    private static JsonObject JLine(string code, decimal debit, decimal credit, string narration,
        string? costCenterCode = null, Guid? partyId = null)
    {
        var o = new JsonObject { ["accountCode"] = code, ["debit"] = debit, ["credit"] = credit, ["narration"] = narration };
        if (!string.IsNullOrWhiteSpace(costCenterCode)) o["costCenterCode"] = costCenterCode;
        if (partyId is { } p) o["partyId"] = p.ToString();
        return o;
    }

    /// <summary>An asset's chart link must still be a live (active) posting account. A deactivated
    /// one is NOT fixed here - the run STOPS, naming the asset.</summary>
    private static string AssetAccountCode(IReadOnlyDictionary<Guid, string> codeById, Guid id, string what,
        string assetCode)
    {
        // Refuses rather than falling back to another account, so no charge is ever booked to an
        // account the asset does not name.
        if (!codeById.TryGetValue(id, out var code))
            throw new TalroriaPostingException("ASSET_ACCOUNT", "Asset " + assetCode + ": its " + what +
                " account is no longer an active posting account. Reactivate it, or move the asset"
                + " to another category.");
        return code;
    }

    // === DEP: per-asset charges, folded into account-level lines ===============================

    private async Task<List<AssetMove>> BuildDepreciationAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        DocHeader doc, IReadOnlyDictionary<Guid, string> codeById, JsonArray lines,
        Dictionary<string, JsonNode?> patch, CancellationToken ct)
    {
        // Only the calendar date is kept, so any time of day on the document is ignored.
        var docDate = DateOnly.FromDateTime(doc.DocDate);
        var period = ExtraString(doc.Extra, "period")?.Trim();
        // With no explicit period, the period comes from the document date, and the check below
        // then only needs that date to be a month's last day.
        if (string.IsNullOrEmpty(period)) period = Depreciation.PeriodOf(docDate);
        var monthEnd = AssetPlanner.MonthEndOrThrow(period);
        // For example, a run dated mid-month fails here even when its period is valid, because
        // monthEnd is the last day of that period.
        if (docDate != monthEnd)
            // A depreciation run is always dated the last day of its month.
            throw new TalroriaPostingException("DEP_DATE", "A depreciation run for " + period +
                " is dated the last day of the month (" + monthEnd.ToString("yyyy-MM-dd") + "), not " +
                docDate.ToString("yyyy-MM-dd") + ".");

        // An empty list skips the completeness check further down.
        var ids = ReadGuidArray(doc.Extra, "assetIds");
        var plan = await AssetPlanner.PlanDepreciationAsync(conn, tx, doc.CompanyId, period, ids,
            doc.BaseDecimals, ct);

        // A gap and a repost are REFUSALS, not skips - silent skipping would strand months.
        var blocked = plan.FirstOrDefault(r => r.Outcome is DepOutcome.Gap or DepOutcome.OutOfOrder);
        // One blocked row aborts the whole run, even when every other row would charge.
        if (blocked is not null)
            throw new TalroriaPostingException(
                blocked.Outcome == DepOutcome.Gap ? "DEPRECIATION_GAP" : "DEPRECIATION_OUT_OF_ORDER",
                blocked.Message);

        if (ids.Length > 0)
        {
            // An asked-for id the plan did not return would silently book fewer assets than
            // asked, so it is a refusal.
            var found = plan.Select(r => r.Asset.Id).ToHashSet();
            // Duplicate ids in the request do no harm, because membership is tested against a set.
            if (ids.Any(i => !found.Contains(i)))
                throw new TalroriaPostingException("DEP_ASSET_STATE",
                    "Some of the selected assets cannot be depreciated for " + period +
                    ": only ACTIVE assets whose depreciation has started are included.");
        }

        var moves = new List<AssetMove>();
        var items = new JsonArray();
        // Lines fold per (expense, accum, cost center).
        var pairs = new SortedDictionary<string, (string Expense, string Accum, string Cc, decimal Charge)>(StringComparer.Ordinal);
        foreach (var row in plan.Where(r => r.Outcome == DepOutcome.Charge))
        {
            var a = row.Asset;
            var expenseCode = AssetAccountCode(codeById, a.ExpenseAccountId, "depreciation expense", a.Code);
            var accumCode = AssetAccountCode(codeById, a.AccumAccountId, "accumulated depreciation", a.Code);
            // Cost center RIDES THE PAIR KEY: two assets on the same expense/contra accounts but
            // different centers must never merge into one line.
            var key = $"{expenseCode}|{accumCode}|{a.CostCenterCode}";
            // Worked example: assets charging 100 and 50 with the same expense account,
            // accumulated-depreciation account and cost center fold into one pair of 150. A third
            // asset on another center gets its own pair.
            pairs[key] = pairs.TryGetValue(key, out var e)
                ? (e.Expense, e.Accum, e.Cc, e.Charge + row.Charge)
                : (expenseCode, accumCode, a.CostCenterCode, row.Charge);
            // The sixth argument is the accumulated-depreciation delta that totalCharge sums. The
            // cost delta, proceeds and gain stay zero for a charge.
            moves.Add(new AssetMove(a.Id, "DEP", period, monthEnd, 0m, row.Charge,
                0m, 0m, a.AssetAccountId, a.AccumAccountId));
            items.Add(new JsonObject
            {
                ["assetId"] = a.Id.ToString(),
                ["code"] = a.Code,
                ["name"] = a.Name,
                ["charge"] = row.Charge
            });
        }
        // Rows that are neither Charge nor blocked (already charged, fully depreciated, not
        // started) add nothing. A run where every row is like that is refused rather than posted
        // empty.
        if (moves.Count == 0)
            throw new TalroriaPostingException("NOTHING_TO_DEPRECIATE", "No asset has depreciation left to post for " + period +
                " (already charged, fully depreciated, or not started).");

        // Each folded pair gives an equal debit and credit, so the journal balances by
        // construction.
        foreach (var (expenseCode, accumCode, cc, charge) in pairs.Values)
        {
            lines.Add(JLine(expenseCode, charge, 0m, "Depreciation " + period, cc));
            lines.Add(JLine(accumCode, 0m, charge, "Depreciation " + period, cc));
        }

        patch["period"] = period;
        patch["assets"] = items;
        // This equals the sum of all folded pair charges, because each move and each pair share
        // the same row charges.
        patch["totalCharge"] = moves.Sum(m => m.AccumDelta);
        return moves;
    }

    // === ASD: the disposal journal ==============================================================

    private async Task<List<AssetMove>> BuildDisposalAsync(NpgsqlConnection conn, NpgsqlTransaction tx,
        DocHeader doc, IReadOnlyDictionary<string, AccountRef> accounts, IReadOnlyDictionary<string, AccountRef> byCode,
        IReadOnlyDictionary<Guid, string> codeById, JsonArray lines,
        Dictionary<string, JsonNode?> patch, CancellationToken ct)
    {
        var baseDecimals = doc.BaseDecimals;
        var docDate = DateOnly.FromDateTime(doc.DocDate);
        // Pattern matching both reads and null-checks the id. A missing or unreadable assetId
        // stops the disposal before any planning.
        if (ReadGuid(doc.Extra, "assetId") is not { } assetId)
            throw new TalroriaPostingException("ASD_ASSET", "A disposal names the asset it sells or writes off (extra.assetId).");

        // Asset row, written-down value, gain and VAT: planned by AssetPlanner.
        var plan = await AssetPlanner.PlanDisposalAsync(conn, tx, doc.CompanyId, assetId, docDate,
            ReadDecimal(doc.Extra, "proceeds") ?? 0m, ExtraString(doc.Extra, "taxCode"), baseDecimals, ct);
        var a = plan.Asset;                      // carries both account ids
        var cost = plan.Cost;
        var accum = plan.Accum;
        var wdv = plan.Wdv;
        var proceeds = plan.Proceeds;
        var vat = plan.Vat;
        // Proceeds default to zero when absent, which makes the disposal a write-off with no
        // receipt line.
        var gain = plan.Gain;                    // > 0 gain, < 0 loss, 0 at cost
        var tax = plan.Tax;

        var assetCode = AssetAccountCode(codeById, a.AssetAccountId, "asset cost", a.Code);
        var accumCode = AssetAccountCode(codeById, a.AccumAccountId, "accumulated depreciation", a.Code);
        var narr = "Disposal of " + a.Code + " " + a.Name;
        var cc = a.CostCenterCode;

        // --- cash / receivable side: net + VAT; a CREDIT sale debits Receivable against the
        // party, a cash sale debits the chosen receive account.
        if (proceeds > 0)
        {
            // Any value other than CREDIT, including none, is treated as a cash sale.
            var saleOnCredit = string.Equals(ExtraString(doc.Extra, "saleOn"), "CREDIT", StringComparison.OrdinalIgnoreCase);
            AccountRef receive;
            Guid? customerParty = null;
            if (saleOnCredit)
            {
                // On credit the chart's MAIN Receivable account is the only receipt account.
                if (!accounts.TryGetValue("Receivable", out receive))
                    throw new TalroriaPostingException("ASD_RECEIVE", "The chart has no Trade Receivables account" +
                        " (account type Receivable), so a sale on credit cannot be posted.");
            }
            else
            {
                var receiveCode = ExtraString(doc.Extra, "receiveAccountCode")?.Trim();
                if (string.IsNullOrEmpty(receiveCode) || !byCode.TryGetValue(receiveCode, out receive))
                    throw new TalroriaPostingException("ASD_RECEIVE", "Pick the account the sale proceeds go to (cash," +
                        " bank, or the customer receivable) - extra.receiveAccountCode.");
            }
            // A party is required on credit, and also on a cash sale whose chosen code is the main
            // Receivable account, so a receivable debit is never booked without a customer.
            if (saleOnCredit || (accounts.TryGetValue("Receivable", out var receivableAcc) && receivableAcc.Id == receive.Id))
            {
                // ALWAYS the document's party.
                customerParty = doc.PartyId
                    ?? throw new TalroriaPostingException("ASD_PARTY", "A sale on credit needs the customer (party) on the disposal.");
            }
            // The receipt is debited gross. Worked example: cost 1000, accum 600, proceeds 500,
            // VAT 100 and gain 100 give debits 600 + 600 and credits 100 + 1000 + 100.
            var receiveLine = JLine(receive.Code, proceeds + vat, 0m, narr, cc, customerParty);
            // The tax fields on the receipt line record net and VAT with an OUTPUT direction, for
            // the VAT reporting that reads these lines.
            if (tax is not null)
            {
                receiveLine["taxCode"] = tax.Code;
                receiveLine["taxable"] = proceeds;
                receiveLine["vat"] = vat;
                receiveLine["vatDirection"] = "OUTPUT";
            }
            lines.Add(receiveLine);
        }

        // --- historic depreciation, gain or loss, credit the cost.
        if (accum > 0) lines.Add(JLine(accumCode, accum, 0m, narr, cc));
        // A zero gain (proceeds equal to written-down value) needs no gain/loss account at all.
        if (gain != 0)
        {
            if (!accounts.TryGetValue("AssetDisposalGainLoss", out var plugged))
                throw new TalroriaPostingException("ASSET_GAIN_ACCOUNT", "The chart has no Gain/Loss on Disposal of Fixed"
                    + " Assets account (account type AssetDisposalGainLoss, 4940 in the standard chart).");
            // A gain is credited, a loss debited.
            lines.Add(gain > 0 ? JLine(plugged.Code, 0m, gain, narr, cc) : JLine(plugged.Code, -gain, 0m, narr, cc));
        }
        // Cost is always credited in full, which removes the asset's gross value from the asset
        // account.
        lines.Add(JLine(assetCode, 0m, cost, narr, cc));
        // The tax's own output account is used only when its id maps to a code in codeById.
        // Otherwise the type-keyed VatOutput account is used, and with neither the disposal is
        // refused.
        if (vat > 0)
        {
            // The tax code's own output account when it is active; otherwise the plugged VatOutput.
            var vatOutCode = tax.OutputAccount is { } vo && codeById.TryGetValue(vo, out var oc)
                ? oc
                : accounts.TryGetValue("VatOutput", out var vo2)
                    ? vo2.Code
                    : throw new TalroriaPostingException("ASD_TAX", "The chart has no VAT output account.");
            lines.Add(JLine(vatOutCode, 0m, vat, "Output VAT on " + narr));
        }

        patch["assetCode"] = a.Code;
        patch["assetName"] = a.Name;
        patch["cost"] = cost;
        patch["accumulatedDepreciation"] = accum;
        patch["writtenDownValue"] = wdv;
        patch["netProceeds"] = proceeds;
        // With zero proceeds this reports CASH, even when the request asked for CREDIT, since no
        // receipt line was written.
        patch["saleOn"] = proceeds > 0 && string.Equals(ExtraString(doc.Extra, "saleOn"), "CREDIT", StringComparison.OrdinalIgnoreCase) ? "CREDIT" : "CASH";
        patch["vat"] = vat;
        patch["gainLoss"] = gain;

        // The single move reverses both balances: cost and accumulated depreciation go negative,
        // with no period, dated on the disposal date.
        return [new AssetMove(a.Id, "DISP", null, docDate,
            -cost, -accum, proceeds, gain, a.AssetAccountId, a.AccumAccountId)];
    }
}
