/*
 * Raises posted supplier bills for the extra charges recorded on a posted purchase invoice, and
 * keeps those bills tied to it. AddChargeBillsAsync opens one serializable transaction and checks
 * the parent. It may append new charges to the parent's extra.charges, then hands the parent to
 * CreateChargeBillsAsync. That method finds the charge keys that already have a live bill and
 * validates the rest. It builds one draft bill per supplier and currency, adds a cash payment
 * where needed, submits the bill, and writes the key-to-bill map back onto the parent.
 * CancelChargeBillsAsync cancels every posted bill tied to a parent. EnsureNotAChargeBillAsync
 * refuses changes to a bill while its parent is still posted.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>
    /// Only throws when the document is a charge bill and its parentDocId names a parent that is
    /// not deleted and is SUBMITTED or AMENDED. A missing or unreadable parentDocId, a deleted
    /// parent or any other status lets the call through silently.
    /// </summary>
    private async Task EnsureNotAChargeBillAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, CancellationToken ct)
    {
        if (!IsChargeBill(doc)) return;
        var parent = ExtraGuid(doc.Extra, "parentDocId");
        var parentRow = parent is null ? null : await conn.QuerySingleOrDefaultAsync<(string DocNo, string Status)?>(new CommandDefinition(
            "SELECT doc_no, status FROM doc WHERE id = @Id AND NOT is_deleted", new { Id = parent.Value }, tx, cancellationToken: ct));
        // The nullable tuple pattern fails on null, so a missing parent row never throws; the
        // parent's doc number is only used in the message.
        if (parentRow is (var no, "SUBMITTED" or "AMENDED"))
            throw new TalroriaPostingException("CHARGE_BILL_LOCKED", doc.DocNo + " is a charge bill raised by purchase invoice " + no + ". Change or remove the charge on that invoice instead.");
    }

    /// <summary>One query: charge key -> the bill that carries it. Keys live inside a
    /// jsonb array, hence the expansion.</summary>
    private static async Task<Dictionary<string, Guid>> ReadChargeBillMapAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid parentId, CancellationToken ct) =>
        (await conn.QueryAsync<(string K, Guid Id)>(new CommandDefinition(
            @"SELECT k, d.id
              FROM doc d
              CROSS JOIN LATERAL jsonb_array_elements_text(COALESCE(d.extra->'chargeKeys', to_jsonb(ARRAY[d.extra->>'chargeKey']))) AS k
              WHERE d.doc_type = 'PI' AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')
                AND d.extra->>'source' = @Source AND d.extra->>'parentDocId' = @Parent",
            new { Source = "CHARGE_BILL", Parent = parentId.ToString() }, tx, cancellationToken: ct)))
            .Where(r => r.K is not null)
            .ToDictionary(r => r.K, r => r.Id);

    /// <summary>
    /// Bill the charges of a posted purchase invoice that are not billed yet.
    /// Charges that already have a bill are skipped, so nothing is ever billed twice.
    /// </summary>
    public async Task AddChargeBillsAsync(Guid parentDocId, Guid userId, string? newChargesJsonArray = null, CancellationToken ct = default)
    {
        // The connection is disposed when the method ends. If the commit below is never reached,
        // disposing the transaction rolls back every step.
        await using var conn = await _db.OpenConnectionAsync(ct);

        // Appending the charges, creating every bill and writing the map all happen in this one
        // serializable transaction. They commit together or not at all.
        await using var tx = await conn.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var parent = await LoadDocForUpdateAsync(conn, tx, parentDocId, ct);

        // Rejects anything that is not a posted PI, and rejects charge bills themselves, so a
        // charge bill never gets charge bills of its own.
        if (parent.DocType != "PI" || parent.Status is not ("SUBMITTED" or "AMENDED") || IsChargeBill(parent))
            throw new TalroriaPostingException("DOC_STATE", "Document " + parent.DocNo + " is not a posted purchase invoice; a charge bill can only be added to one.");
        // Charges can be supplied explicitly; they are appended to the invoice's own charges.
        if (!string.IsNullOrWhiteSpace(newChargesJsonArray))
        {
            // Concatenates the supplied JSON onto the existing charges array, starting from an
            // empty object or array when extra or charges is absent. For example, charges [A] plus
            // [B, C] becomes [A, B, C].
            await conn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET extra = jsonb_set(COALESCE(extra, '{}'::jsonb), '{charges}', COALESCE(extra->'charges', '[]'::jsonb) || @Entries::jsonb), updated_by = @UserId\r\n" +
                "WHERE id = @Id",
                new { Id = parentDocId, UserId = userId, Entries = newChargesJsonArray }, tx, cancellationToken: ct));
            // Reload so parent.Extra holds the appended charges; CreateChargeBillsAsync parses
            // charges from that in-memory header, not from the table.
            parent = await LoadDocForUpdateAsync(conn, tx, parentDocId, ct);
        }

        // Commit only after every bill has been created and submitted; any exception on the way
        // leaves the invoice unchanged.
        await CreateChargeBillsAsync(conn, tx, parent, userId, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary> Reverse any charge bills tied to a purchase invoice. </summary>
    private async Task CancelChargeBillsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader parent, Guid userId, CancellationToken ct)
    {
        // Only purchase invoices can own charge bills.
        if (parent.DocType != "PI") return;
        // Finds the linked bills by extra.source and extra.parentDocId within the parent's
        // company, counting only posted, non-deleted ones, oldest first.
        var bills = (await conn.QueryAsync<Guid>(new CommandDefinition(
            "SELECT id FROM doc\r\nWHERE company_id = @CompanyId AND doc_type = 'PI' AND NOT is_deleted AND status IN ('SUBMITTED', 'AMENDED')\r\n  AND extra->>'source' = @Source AND extra->>'parentDocId' = @Parent\r\nORDER BY doc_date, doc_no",
            new { parent.CompanyId, Source = "CHARGE_BILL", Parent = parent.Id.ToString() }, tx, cancellationToken: ct))).AsList();
        foreach (var billId in bills) await CancelCoreAsync(conn, tx, billId, userId, true, ct, false);
        // The parent's chargeBills map is removed only when at least one bill was found and
        // cancelled.
        if (bills.Count > 0)
            await conn.ExecuteAsync(new CommandDefinition("UPDATE doc SET extra = COALESCE(extra, '{}'::jsonb) - 'chargeBills', updated_by = @UserId WHERE id = @Id", new { Id = parent.Id, UserId = userId }, tx, cancellationToken: ct));
    }

    /// <summary>Build the auto charge bills for one purchase invoice from those of its
    /// <c>charges</c> that are not billed yet, grouped by (supplier, currency); each bill
    /// is posted straight through.</summary>
    private async Task CreateChargeBillsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader parent, Guid userId, CancellationToken ct)
    {
        // Unlike AddChargeBillsAsync, this does not check the parent's status; callers decide when
        // it runs.
        if (parent.DocType != "PI" || IsChargeBill(parent)) return;
        // Deduplication uses the live bill rows, not the parent's stored chargeBills field. A
        // charge counts as billed only while a non-deleted SUBMITTED or AMENDED bill lists its
        // key.
        var existing = await ReadChargeBillMapAsync(conn, tx, parent.Id, ct);

        // A charge billed on the invoice itself (SAME) is one of its lines and gets no bill.
        var specs = ParseChargeSpecs(parent.Extra).Where(c => c.Payer != "SAME" && !existing.ContainsKey(c.Key)).ToList();
        // With no unbilled charges, nothing is written, not even the chargeBills map.
        if (specs.Count == 0) return;

        // Every bill line uses this one item; its base unit and default VAT code fill the gaps a
        // charge leaves.
        var item = await EnsureChargeItemAsync(conn, tx, parent.CompanyId, userId, ct);
        var itemRow = await conn.QuerySingleAsync<(Guid BaseUom, Guid VatCodeId)>(new CommandDefinition(
            "SELECT base_uom, vat_code_id FROM item WHERE id = @Id", new { Id = item }, tx, cancellationToken: ct));
        var parentNo = await conn.ExecuteScalarAsync<string>(new CommandDefinition(
            "SELECT doc_no FROM doc WHERE id = @Id", new { Id = parent.Id }, tx, cancellationToken: ct));
        // Starts from the existing map, so the map written back lists earlier bills as well as the
        // new ones.
        var billIds = existing.ToDictionary(kv => kv.Key, kv => kv.Value);

        // All charges are validated before any bill is inserted, so one bad charge fails the whole
        // batch.
        foreach (var spec in specs)
        {
            if (spec.Amount <= 0) throw new TalroriaPostingException("CHARGE_AMOUNT", "Charge '" + spec.Description + "' needs an amount above zero.");
            if (spec.SupplierId is null) throw new TalroriaPostingException("CHARGE_SUPPLIER", "Charge '" + spec.Description + "' is billed by another supplier: pick the supplier who billed it.");
            if (spec.AccountId is null) throw new TalroriaPostingException("CHARGE_ACCOUNT", "Charge '" + spec.Description + "' has no ledger account (set one on its expense type).");
            // A charge with Payer CASH was paid by the company, so a payment mode is needed to
            // record the payment on its bill.
            if (spec.Payer == "CASH" && spec.PayModeId is null)
                throw new TalroriaPostingException("CHARGE_PAYMODE", "Charge '" + spec.Description + "' was paid by us: pick how it was paid (cash, bank ...).");
        }

        // Group by (supplier, currency): one bill per group, at the group's own rate.
        // The bill's date comes from the charge; blank or unparseable dates fall back
        // to the goods invoice date.
        foreach (var group in specs.GroupBy(c => c.SupplierId!.Value + "|" + (c.Currency ?? parent.BaseCurrency)).ToList())
        {
            // The first charge of a group decides that bill's exchange rate, date, supplier
            // invoice number and date, payer and payment mode. Values on the other charges in the
            // group are ignored. For example, two USD charges from one supplier with rates 1.2 and
            // 1.25 give a bill at 1.2.
            var lead = group.First();
            var currency = lead.Currency ?? parent.BaseCurrency;
            var isBase = string.Equals(currency, parent.BaseCurrency, StringComparison.OrdinalIgnoreCase);
            // The base currency always gets rate 1. A foreign currency without FxRate falls to 0
            // and is rejected on the next line.
            var rate = isBase ? 1m : lead.FxRate ?? 0m;
            if (rate <= 0) throw new TalroriaPostingException("FX_RATE", $"Charge '{lead.Description}' is in {currency}: enter the exchange rate to {parent.BaseCurrency}.");
            // Parsed with the invariant culture, keeping only the date part. A blank or
            // unparseable charge date uses the parent invoice's date.
            var date = DateTime.TryParse(lead.Date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d.Date : parent.DocDate.Date;
            var keys = group.Select(c => c.Key).ToList();
            // INSERT ... SELECT copies branch and warehouse from the parent row. The bill starts
            // as DRAFT with a temporary DRAFT-<guid> number, no payment terms, and a due date
            // equal to its date. Its extra stores every key in chargeKeys plus the first key as
            // chargeKey, which is what ReadChargeBillMapAsync expands. landedTarget points at the
            // parent only if some charge is capitalised, and null entries are dropped before
            // serialising.
            var billId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                "INSERT INTO doc (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, warehouse_id, currency, fx_rate,\r\n" +
                "                 payment_terms_days, due_date, notes, extra, updated_by)\r\n" +
                "SELECT @CompanyId, branch_id, 'PI', @DocNo, @DocDate::date, 'DRAFT', @Supplier, warehouse_id, @Currency, @FxRate,\r\n" +
                "       0, @DocDate::date, @Notes, @Extra::jsonb, @UserId\r\n" +
                "FROM doc WHERE id = @ParentId\r\n" +
                "RETURNING id",
                new
                {
                    CompanyId = parent.CompanyId, DocNo = $"DRAFT-{Guid.NewGuid():N}", DocDate = date,
                    Supplier = lead.SupplierId, Currency = currency, FxRate = rate,
                    Notes = string.Join(", ", group.Select(c => c.Description)) + " - charge on purchase invoice " + parentNo,
                    ParentId = parent.Id, UserId = userId,
                    Extra = JsonSerializer.Serialize(new Dictionary<string, object?>
                    {
                        ["source"] = "CHARGE_BILL", ["parentDocId"] = parent.Id.ToString(), ["chargeKey"] = keys[0],
                        ["chargeKeys"] = keys,
                        ["landedTarget"] = group.Any(c => c.Capitalise) ? parent.Id.ToString() : null,
                        ["supplierInvoiceNo"] = string.IsNullOrWhiteSpace(lead.SupplierInvoiceNo) ? null : lead.SupplierInvoiceNo!.Trim(),
                        ["supplierInvoiceDate"] = string.IsNullOrWhiteSpace(lead.SupplierInvoiceDate) ? null : lead.SupplierInvoiceDate!.Trim(),
                        // The parent invoice's cost-object codes carry over to the bill.
                        ["costCenterCode"]    = ExtraString(parent.Extra, "costCenterCode"),
                        ["jobCenterCode"]     = ExtraString(parent.Extra, "jobCenterCode"),
                        ["projectCenterCode"] = ExtraString(parent.Extra, "projectCenterCode"),
                    }.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value)),
                }, tx, cancellationToken: ct));
            // Line numbers restart at 1 for each bill.
            var lineNo = 0;
            foreach (var spec in group)
            {
                lineNo++;
                // Each charge becomes one line with quantity 1, so its rate and line total both
                // equal the charge amount. VAT is left at 0 here, and the tax code is the charge's
                // own or the item's default.
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO doc_line (doc_id, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, tax_code_id, vat_amt, line_total, extra, updated_by)\r\n" +
                    "VALUES (@DocId, @LineNo, @Item, @Description, 1, @Uom, 1, @Rate, 0, @Tax, 0, @Rate, @Extra::jsonb, @UserId)",
                    // Each line carries its own charge: key, expense type, account and landed-cost settings.
                    new { DocId = billId, LineNo = lineNo, Item = item, Description = spec.Description, Uom = itemRow.BaseUom, Rate = spec.Amount, Tax = spec.TaxCodeId ?? itemRow.VatCodeId,
                        Extra = JsonSerializer.Serialize(new { charge = new { key = spec.Key, typeId = spec.TypeId, accountId = spec.AccountId, capitalise = spec.Capitalise, basis = spec.Basis, recoverablePct = spec.RecoverablePct } }),
                        UserId = userId }, tx, cancellationToken: ct));
            }
            if (lead.Payer == "CASH")
            {
                // Reloaded to learn the bill's decimal places for rounding the payment amount.
                var bill = await LoadDocForUpdateAsync(conn, tx, billId, ct);
                var gross = 0m;
                foreach (var spec in group)
                {
                    var taxSpec = await conn.QuerySingleAsync<(decimal Rate, string Kind)>(new CommandDefinition(
                        "SELECT rate, kind FROM tax_code WHERE id = @Id", new { Id = spec.TaxCodeId ?? itemRow.VatCodeId }, tx, cancellationToken: ct));
                    // RCM tax codes add no VAT to the amount paid. Otherwise VAT is amount × rate
                    // / 100, rounded. For example, 100 at 5% with 2 decimals gives 5.00 VAT and
                    // adds 105.00 to gross; under RCM it adds 100.00.
                    var vat = string.Equals(taxSpec.Kind, "RCM", StringComparison.OrdinalIgnoreCase) ? 0m : MoneyMath.Round(spec.Amount * taxSpec.Rate / 100m, bill.DocDecimals);
                    gross += MoneyMath.Round(spec.Amount, bill.DocDecimals) + vat;
                }
                // The payment mode must belong to the parent's company and not be deleted; its
                // kind is stored alongside its id on the payment row.
                var mode = await conn.QuerySingleOrDefaultAsync<(string Kind, Guid Id)?>(new CommandDefinition(
                    "SELECT kind, id FROM payment_mode WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
                    new { Id = lead.PayModeId, CompanyId = parent.CompanyId }, tx, cancellationToken: ct));
                if (mode is not { } payMode) throw new TalroriaPostingException("CHARGE_PAYMODE", $"Charge '{lead.Description}': the payment mode does not exist.");
                await conn.ExecuteAsync(new CommandDefinition(
                    "INSERT INTO doc_payment (doc_id, mode, amount, mode_id, updated_by)\r\nVALUES (@DocId, @Mode, @Amount, @ModeId, @UserId)",
                    new { DocId = billId, Mode = payMode.Kind, Amount = gross, ModeId = payMode.Id, UserId = userId }, tx, cancellationToken: ct));
            }
            // Submitted only after its lines and any payment exist.
            await SubmitCoreAsync(conn, tx, billId, userId, ct);
            // These keys now map to the new bill in the map written onto the parent.
            foreach (var k in keys) billIds[k] = billId;
        }

        // Remember which bill carries each charge: a rebuild must not bill a charge twice.
        await conn.ExecuteAsync(new CommandDefinition(
            "UPDATE doc SET extra = COALESCE(extra, '{}'::jsonb) || jsonb_build_object('chargeBills', @Bills::jsonb), updated_by = @UserId WHERE id = @Id",
            new { Id = parent.Id, UserId = userId, Bills = JsonSerializer.Serialize(billIds.ToDictionary(kv => kv.Key, kv => kv.Value.ToString())) }, tx, cancellationToken: ct));
    }

    /// <summary>Reads one top-level guid out of a doc's extra blob, or null.</summary>
    private static Guid? ExtraGuid(string? extraJson, string property)
    {
        // A null or blank blob gives null without parsing.
        if (string.IsNullOrWhiteSpace(extraJson)) return null;
        try
        {
            using var x = JsonDocument.Parse(extraJson!);
            // Returns null unless the root is an object and the property is a string holding a
            // valid guid. Malformed JSON is caught below and also gives null.
            return x.RootElement.ValueKind == JsonValueKind.Object
                && x.RootElement.TryGetProperty(property, out var p) && p.ValueKind == JsonValueKind.String
                && Guid.TryParse(p.GetString(), out var g) ? g : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A charge bill is a PI whose extra.source equals CHARGE_BILL exactly, case-sensitive.
    /// </summary>
    private static bool IsChargeBill(DocHeader doc) =>
        doc.DocType == "PI" && string.Equals(ExtraString(doc.Extra, "source"), "CHARGE_BILL", StringComparison.Ordinal);
}
