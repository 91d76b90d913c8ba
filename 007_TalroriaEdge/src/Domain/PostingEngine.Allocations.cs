/*
 * Turns a voucher's settlement request into InvoiceAllocation rows. Each row names an open
 * receivable or payable document, an amount in the voucher's currency and the matching base
 * amount. Three paths build them: oldest-first walks the party's open items by date, manual checks
 * each picked document through LoadOpenItemAsync, and reinstatement caps each pick at what was
 * already settled against it. All balances are read from gl_entry on the caller's connection and
 * transaction, so lines written earlier in that transaction count. Picks come from a document's
 * extra JSON via ParseVoucherAllocations, and IsAdjustmentJv reads a source flag from the same
 * JSON.
 */
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    // ----- settlement allocation -----
    //
    // A voucher's allocations name the open receivable/payable items it settles. These helpers turn an
    // explicit list, or the oldest-first fallback, into those rows.

    /// <summary>
    /// Oldest-first allocation (Swift BL_Clear_PrepareOldestFirstCompanyClearing /
    /// _PrepareOldestFirstPartyWiseClearing_ForLine): the party's open receivable or payable items, in
    /// document date order, charged up to the new document amount. Driven by each item's open balance on
    /// the account - clearings already in place count against it.
    /// </summary>
    private static async Task<IReadOnlyList<InvoiceAllocation>> AllocateOldestFirstAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid partyId, string invoiceDocType,
        Guid arApAccountId, bool isReceipt, decimal amountDoc, CancellationToken ct)
    {
        // Receipts settle receivables, so an item's own debits on the account open it and credits
        // that other documents post against it close it; payments use the mirror signs for
        // payables. Receipts also pick up ASD and STI documents, both sides include journals
        // marked source OPENING, and the ORDER BY decides which item is charged first, with
        // posted_at and doc_no breaking ties on the same date.
        var sql = isReceipt
            ? """
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.fx_rate AS FxRate, d.currency AS Currency,
                   COALESCE((
                       SELECT SUM(g.debit - g.credit) FROM gl_entry g
                       WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
                   - COALESCE((
                       SELECT SUM(g.credit - g.debit) FROM gl_entry g
                       WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
                     AS Outstanding
            FROM doc d
            -- a fixed asset sold ON CREDIT (ASD) leaves a receivable on the customer exactly like an invoice
            -- a Talroria Garage stage invoice (STI, 9057) is a receivable of the customer like an invoice: an ordinary receipt pays it (rule 8)
            WHERE d.company_id = @CompanyId AND d.party_id = @PartyId AND (d.doc_type = @DocType OR d.doc_type IN ('ASD', 'STI') OR (d.doc_type = 'JV' AND d.extra->>'source' = 'OPENING'))
              AND UPPER(COALESCE(NULLIF(TRIM(d.currency), ''), 'AED')) = @Currency
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            ORDER BY d.doc_date, d.posted_at, d.doc_no
            """
            : """
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.fx_rate AS FxRate, d.currency AS Currency,
                   COALESCE((
                       SELECT SUM(g.credit - g.debit) FROM gl_entry g
                       WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
                   - COALESCE((
                       SELECT SUM(g.debit - g.credit) FROM gl_entry g
                       WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
                     AS Outstanding
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.party_id = @PartyId AND (d.doc_type = @DocType OR (d.doc_type = 'JV' AND d.extra->>'source' = 'OPENING'))
              AND UPPER(COALESCE(NULLIF(TRIM(d.currency), ''), 'AED')) = @Currency
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            ORDER BY d.doc_date, d.posted_at, d.doc_no
            """;

        // The invoice's own transaction currency: a multi-currency AR account is split into one open
        // item per currency, so the receipt allocates within the same currency. Legacy invoices carry
        // no currency and were raised in the base currency.
        var voucherCurrency = string.IsNullOrWhiteSpace(doc.Currency) ? "AED" : doc.Currency.Trim().ToUpperInvariant();
        // The Currency parameter is compared with the trimmed, upper-cased stored code (blank as
        // AED), which is why voucherCurrency was trimmed and upper-cased; only documents in the
        // voucher's currency come back.
        var items = await conn.QueryAsync<InvoiceOutstandingRow>(
            new CommandDefinition(sql, new { doc.CompanyId, PartyId = partyId, DocType = invoiceDocType, AccountId = arApAccountId, Currency = voucherCurrency }, tx, cancellationToken: ct));

        var allocations = new List<InvoiceAllocation>();
        var remainingDoc = amountDoc;
        // Example with rate 1: amountDoc 150 against items open 100 then 80 charges 100 (the whole
        // item) and then 50, leaving remainingDoc 0 so the loop stops at the next item. If the
        // items run out first, the unallocated rest is simply absent from the list, and no open
        // items gives an empty list.
        foreach (var item in items)
        {
            if (remainingDoc <= 0m) break;
            // Items already cleared in full, or overpaid to a negative balance, are skipped rather
            // than charged.
            if (item.Outstanding <= 0m) continue;

            // Outstanding is a base-currency figure from the ledger; the item's own rate converts
            // it to the voucher's currency so it can be compared with remainingDoc.
            var fx = FxContext.Create(item.Currency, doc.BaseCurrency, item.FxRate, item.DocNo, doc.DocDecimals, doc.BaseDecimals);
            var outstandingDoc = fx.FromBase(item.Outstanding);
            // A tiny positive base balance can convert to zero in document decimals; such an item
            // is skipped too.
            if (outstandingDoc <= 0m) continue;
            var chargeDoc = Math.Min(remainingDoc, outstandingDoc);
            // A full charge takes the base amount straight from the ledger balance instead of
            // reconverting, so no rounding residue stays open on the item; a partial charge
            // converts at the item's own rate.
            var chargeBase = chargeDoc == outstandingDoc ? item.Outstanding : fx.ToBase(chargeDoc); // exact remainder for a full charge
            allocations.Add(new InvoiceAllocation(item.DocId, chargeDoc, chargeBase));
            remainingDoc -= chargeDoc;
        }
        return allocations;
    }

    /// <summary>
    /// Manual multi-allocation: partial clearing by invoice. Each pick charges the named
    /// invoice; the invoice must be an open item for this party on this AR/AP account and in this
    /// voucher's own currency (cross-currency FX gain/loss clearing is not built yet). Feed-only
    /// allocations (amount zero) are rejected.
    /// </summary>
    private static async Task<IReadOnlyList<InvoiceAllocation>> AllocateManualAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid partyId, Guid arApAccountId,
        bool isReceipt, IReadOnlyList<(Guid DocId, decimal Amount)> picks, CancellationToken ct)
    {
        var allocations = new List<InvoiceAllocation>();
        var pickedBase = new Dictionary<Guid, decimal>();   // base already taken per item by earlier picks

        // Picks are processed in list order and the first failing pick throws, so a list with one
        // bad entry yields no allocations at all.
        foreach (var (invDocId, amountDoc) in picks)
        {
            // Zero and negative amounts are rejected before any lookup, since every allocation
            // must move money onto the item.
            if (amountDoc <= 0m)
                throw new TalroriaPostingException("ALLOC_AMOUNT", $"Allocation amount for {invDocId} must be greater than zero.");

            // Throws for an unknown, foreign-party or foreign-currency target; outstandingDoc can
            // come back zero or negative when the item is already settled.
            var (doc2, fx, outstandingDoc) = await LoadOpenItemAsync(conn, tx, doc, partyId, arApAccountId, isReceipt, invDocId, ct);
            // An earlier pick of the same item in this list has already taken part of its balance.
            pickedBase.TryGetValue(doc2.DocId, out var priorBase);
            var outstandingBase = doc2.Outstanding - priorBase;
            outstandingDoc = fx.FromBase(outstandingBase);

            // the settlement is FX-neutral: within half a display unit the item's whole open balance
            // is charged, so a leftover has no amount you could key to shift the last base unit
            var halfUnit = fx.DocHalfUnit;
            // Example, if the half unit is 0.005: an outstanding of 99.997 accepts 100.00 (within
            // 100.002) but rejects 100.01. When at most half a unit is left, the message calls the
            // item settled rather than quoting a tiny or negative balance.
            if (amountDoc > outstandingDoc + halfUnit)
                throw new TalroriaPostingException("ALLOC_OVER",
                    outstandingDoc <= halfUnit
                        ? $"{doc2.DocNo} has nothing left to apply - it is already fully applied or settled."
                        : $"Allocation {amountDoc} exceeds {doc2.DocNo}'s outstanding {outstandingDoc}.");

            // An amount within half a unit of the whole balance charges the ledger's exact base
            // outstanding and closes the item with no base remainder; anything smaller converts at
            // the item's rate.
            var allocatedBase = amountDoc >= outstandingDoc - halfUnit ? outstandingBase : fx.ToBase(amountDoc);
            pickedBase[doc2.DocId] = priorBase + allocatedBase;
            allocations.Add(new InvoiceAllocation(doc2.DocId, amountDoc, allocatedBase));
        }
        return allocations;
    }

    /// <summary>
    /// Loads one open receivable/payable item for this party on this AR/AP account, in the posting
    /// voucher's own currency, with its exchange-rate context and remaining balance. Throws
    /// ALLOC_TARGET / ALLOC_CURRENCY for an unknown, foreign-party or foreign-currency item.
    /// </summary>
    private static async Task<(InvoiceOutstandingRow Doc, FxContext Fx, decimal OutstandingDoc)> LoadOpenItemAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid partyId, Guid arApAccountId,
        bool isReceipt, Guid docId, CancellationToken ct)
    {
        // A blank voucher currency counts as AED, and codes are compared trimmed and upper-case.
        var voucherCurrency = string.IsNullOrWhiteSpace(doc.Currency) ? "AED" : doc.Currency.Trim().ToUpperInvariant();
        // this item's outstanding: opening/no-anchor lines net onto the document; clearings by OTHER
        // documents are scoped to this item (children and staff advances push against their parent
        // invoice, settlements push against the receivable, credit notes onto the invoice they adjust)
        var itemSide = isReceipt ? "g.debit - g.credit" : "g.credit - g.debit";
        // Unlike the oldest-first query, each line is filtered by its own party, falling back to
        // the document's party, and the document qualifies if its header or one of its lines on
        // this account names the party. There is no currency filter here, so a currency mismatch
        // is caught after loading and gets its own error.
        var sql = $"""
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.fx_rate AS FxRate, d.currency AS Currency,
                   COALESCE((SELECT SUM({itemSide}) FROM gl_entry g
                             WHERE ((g.doc_id = d.id AND g.against_doc_id IS NULL) OR g.against_doc_id = d.id) AND g.account_id = @AccountId AND NOT g.is_deleted
                               AND COALESCE(g.party_id, d.party_id) = @PartyId), 0)
                   AS Outstanding
            FROM doc d
            -- the party is the LEDGER ROW's party: a journal tagged on its lines only (no header party) is still the party's open item
            WHERE d.id = @DocId AND d.company_id = @CompanyId
              AND (d.party_id = @PartyId
                   OR EXISTS (SELECT 1 FROM gl_entry pl WHERE pl.doc_id = d.id AND pl.account_id = @AccountId AND pl.party_id = @PartyId AND NOT pl.is_deleted))
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            """;

        // d.id is matched exactly, so at most one row returns; null means the document is missing,
        // deleted, not submitted or amended, in another company, or not tied to this party.
        var item = await conn.QuerySingleOrDefaultAsync<InvoiceOutstandingRow>(
            new CommandDefinition(sql, new { doc.CompanyId, PartyId = partyId, AccountId = arApAccountId, DocId = docId }, tx, cancellationToken: ct));
        if (item is null)
            throw new TalroriaPostingException("ALLOC_TARGET", $"Allocation target {docId} is not an open item for this party.");

        // A blank item currency is read as AED, the same default as the voucher, so such items
        // still compare equal.
        var itemCurrency = string.IsNullOrWhiteSpace(item.Currency) ? "AED" : item.Currency.Trim().ToUpperInvariant();
        if (itemCurrency != voucherCurrency)
            throw new TalroriaPostingException("ALLOC_CURRENCY",
                $"Cannot allocate a {voucherCurrency} voucher against a {itemCurrency} item ({item.DocNo}).");

        // Outstanding is in base currency; converting it at the item's own rate gives the
        // voucher-currency balance that callers compare amounts against.
        var fx = FxContext.Create(item.Currency, doc.BaseCurrency, item.FxRate, item.DocNo, doc.DocDecimals, doc.BaseDecimals);
        var outstandingDoc = fx.FromBase(item.Outstanding);
        return (item, fx, outstandingDoc);
    }

    /// <summary>
    /// Reinstatement: the document names the items to REOPEN and the amounts. Each item
    /// must belong to the party and be in the document's own currency; reinstating beyond what was
    /// settled against it is rejected.
    /// </summary>
    private static async Task<IReadOnlyList<InvoiceAllocation>> AllocateReinstateAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, Guid partyId, Guid arApAccountId,
        bool isReceipt, IReadOnlyList<(Guid DocId, decimal Amount)> picks, CancellationToken ct)
    {
        var voucherCurrency = string.IsNullOrWhiteSpace(doc.Currency) ? "AED" : doc.Currency.Trim().ToUpperInvariant();
        // The settled side is the opposite of the open side: for a receipt, credits posted against
        // a receivable are what settled it, and for a payment, debits posted against a payable.
        var settledSide = isReceipt ? "g.credit - g.debit" : "g.debit - g.credit";
        // Here the Outstanding column holds the amount other documents have settled against the
        // item, not its open balance, because the item's own posting is excluded. The party must
        // be on the document header, and the currency is checked after loading.
        var sql = $"""
            SELECT d.id AS DocId, d.doc_no AS DocNo, d.fx_rate AS FxRate, d.currency AS Currency,
                   COALESCE((SELECT SUM({settledSide}) FROM gl_entry g
                             WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
                   AS Outstanding
            FROM doc d
            WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.party_id = @PartyId
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            """;

        var allocations = new List<InvoiceAllocation>();
        // Picks run in list order and the first invalid one throws, so a partly bad list produces
        // no result.
        foreach (var (docId, amountDoc) in picks)
        {
            if (amountDoc <= 0m)
                throw new TalroriaPostingException("ALLOC_AMOUNT", $"Allocation amount for {docId} must be greater than zero.");

            var item = await conn.QuerySingleOrDefaultAsync<InvoiceOutstandingRow>(
                new CommandDefinition(sql, new { doc.CompanyId, PartyId = partyId, AccountId = arApAccountId, DocId = docId }, tx, cancellationToken: ct));
            if (item is null)
                throw new TalroriaPostingException("ALLOC_TARGET", $"Allocation target {docId} is not an open item for this party.");

            var itemCurrency = string.IsNullOrWhiteSpace(item.Currency) ? "AED" : item.Currency.Trim().ToUpperInvariant();
            if (itemCurrency != voucherCurrency)
                throw new TalroriaPostingException("ALLOC_CURRENCY", $"Cannot reinstate a {voucherCurrency} voucher against a {itemCurrency} item ({item.DocNo}).");

            // The settled base total is converted at the item's own rate, so the cap below is in
            // the same currency as amountDoc.
            var fx = FxContext.Create(item.Currency, doc.BaseCurrency, item.FxRate, item.DocNo, doc.DocDecimals, doc.BaseDecimals);
            var settledDoc = fx.FromBase(item.Outstanding);
            var halfUnit = fx.DocHalfUnit;
            // An item with nothing settled has settledDoc 0, so any amount above half a unit is
            // rejected for it.
            if (amountDoc > settledDoc + halfUnit)
                throw new TalroriaPostingException("ALLOC_OVER",
                    $"Reinstatement {amountDoc} exceeds the {settledDoc} that was settled against {item.DocNo}.");

            // the mirror of the clearing: reinstating the exact settled amount puts back the item's
            // whole settled balance, not a rounded sub-amount
            var allocatedBase = amountDoc >= settledDoc - halfUnit ? item.Outstanding : fx.ToBase(amountDoc);
            allocations.Add(new InvoiceAllocation(item.DocId, amountDoc, allocatedBase));
        }
        return allocations;
    }

    /// <summary>
    /// Reads the voucher's requested allocations out of extra JSON:
    /// {"allocations": [{"docId": "…", "amount": 50.000}, …]} - the amounts are in the voucher's own
    /// currency. Malformed JSON or a missing array reads as "no explicit allocations" (the posting
    /// then runs the oldest-first fallback); an entry without a docId and amount, or whose docId is
    /// no Guid, is skipped.
    /// </summary>
    private static List<(Guid DocId, decimal Amount)> ParseVoucherAllocations(string? extra, string property = "allocations")
    {
        // The property name can be overridden, so other arrays in extra with the same docId and
        // amount shape can be read with this parser.
        var result = new List<(Guid, decimal)>();
        // Null, empty or whitespace extra returns an empty list without parsing.
        if (string.IsNullOrWhiteSpace(extra)) return result;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extra);
            // A missing property, or one that is not an array, gives an empty list. Kept entries
            // stay in JSON order, and a docId that appears twice yields two entries.
            if (doc.RootElement.TryGetProperty(property, out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray())
                    if (item.ValueKind == System.Text.Json.JsonValueKind.Object
                        && item.TryGetProperty("docId", out var id) && item.TryGetProperty("amount", out var amt)
                        && id.ValueKind == System.Text.Json.JsonValueKind.String
                        && amt.ValueKind == System.Text.Json.JsonValueKind.Number
                        && Guid.TryParse(id.GetString(), out var docId) && amt.TryGetDecimal(out var amount))
                        result.Add((docId, amount));
        }
        catch (System.Text.Json.JsonException) { /* malformed extra = no explicit allocations */ }
        return result;
    }

    /// <summary>A JV is an adjustment (ledger correction, ad-hoc account lines) when its extra carries source = ADJUSTMENT.</summary>
    private static bool IsAdjustmentJv(string? extra)
    {
        // Null or blank extra, malformed JSON, a missing source or a non-string source all read as
        // not an adjustment; the value match ignores case, so adjustment and ADJUSTMENT both
        // count.
        if (string.IsNullOrWhiteSpace(extra)) return false;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(extra);
            return doc.RootElement.TryGetProperty("source", out var s)
                && s.ValueKind == System.Text.Json.JsonValueKind.String
                && string.Equals(s.GetString(), "ADJUSTMENT", StringComparison.OrdinalIgnoreCase);
        }
        catch (System.Text.Json.JsonException) { return false; }
    }
}
