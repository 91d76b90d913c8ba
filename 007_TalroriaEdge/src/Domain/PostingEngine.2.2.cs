using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Dapper;
using Npgsql;

namespace Talroria.Edge.Domain;

public sealed partial class PostingEngine : IPostingEngine
{
    /// <summary>The oldest-first core of <see cref="AutoAllocateInvoiceReceiptsAsync"/>: given the outstanding invoices (already FX-adjusted) and the voucher's amount, builds one allocation per invoice.</summary>
    private static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<InvoiceAllocation>> AllocateOldestFirstAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, System.Guid partyId, string invoiceDocType, System.Guid arApAccountId, bool isReceipt, decimal amountDoc, System.Threading.CancellationToken ct)
    {
        // Receipts settle debit-side items and payments credit-side ones, so the sign of both
        // subqueries flips with the direction. The fragments are fixed strings chosen here and are
        // formatted into the SQL, never taken from input.
        string settled = isReceipt ? "g.debit - g.credit" : "g.credit - g.debit";   // net movement of the invoice's own postings on the control account
        string consumed = isReceipt ? "g.credit - g.debit" : "g.debit - g.credit";  // net movement through allocation rows
        const string docSql =
            // the invoice's own net minus non-deleted allocations against it → how much of this invoice is unsettled
            "SELECT d.id AS DocId, d.doc_no AS DocNo, d.fx_rate AS FxRate, d.currency AS Currency,\r\n"
            + "       COALESCE((\r\n"
            + "           SELECT SUM({0}) FROM gl_entry g\r\n"
            + "           WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)\r\n"
            + "       - COALESCE((\r\n"
            + "           SELECT SUM({1}) FROM gl_entry g\r\n"
            + "           WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)\r\n"
            + "         AS Outstanding\r\n"
            + "FROM doc d\r\n"
            + "WHERE d.company_id = @CompanyId AND d.party_id = @PartyId AND d.doc_type = @DocType\r\n"
            + "  AND UPPER(COALESCE(NULLIF(TRIM(d.currency), ''), 'AED')) = @Currency\r\n"
            + "  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted\r\n"
            // oldest first, then creation order, then doc number to break ties
            + "ORDER BY d.doc_date, d.posted_at, d.doc_no";
        // Placeholder {0} receives the invoice's own net and {1} the net consumed by allocation
        // rows pointing at it.
        string sql = string.Format(docSql, settled, consumed);

        // A blank currency is treated as AED. The query compares against the trimmed, upper-cased
        // stored code (blank as AED), so the voucher code is trimmed and upper-cased to match.
        var voucherCurrency = string.IsNullOrWhiteSpace(doc.Currency) ? "AED" : doc.Currency.Trim().ToUpperInvariant();
        var candidates = await conn.QueryAsync<InvoiceOutstandingRow>(new CommandDefinition(sql, new
        {
            doc.CompanyId,
            PartyId = partyId,
            DocType = invoiceDocType,
            AccountId = arApAccountId,
            Currency = voucherCurrency
        }, transaction: tx, cancellationToken: ct));

        var allocations = new List<InvoiceAllocation>();
        decimal remaining = amountDoc;
        foreach (var row in candidates)
        {
            // Stop once the voucher amount is used up. Whatever remains after the last invoice
            // stays unallocated and is not returned.
            if (remaining <= 0m) break;
            // Fully settled or over-settled invoices are skipped. A positive base outstanding can
            // still round to zero in doc currency, which the second check catches.
            if (row.Outstanding <= 0m) continue;
            var docFx = FxContext.Create(row.Currency, doc.BaseCurrency, row.FxRate, row.DocNo, doc.DocDecimals, doc.BaseDecimals);
            decimal outstandingDoc = docFx.FromBase(row.Outstanding);
            if (outstandingDoc <= 0m) continue;

            decimal applyDoc = System.Math.Min(remaining, outstandingDoc);
            // settling the invoice in full credits back its full base debit — no incidental remainder
            decimal applyBase = applyDoc == outstandingDoc ? row.Outstanding : docFx.ToBase(applyDoc);

            allocations.Add(new InvoiceAllocation(row.DocId, applyDoc, applyBase));
            remaining -= applyDoc;
        }
        return allocations;
    }

    /// <summary>Builds allocations from picked lines: validates against the true per-invoice outstanding (never trusting the client), same currency, over-allocation guard.</summary>
    private static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<InvoiceAllocation>> AllocateManualAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, System.Guid partyId, System.Guid arApAccountId, bool isReceipt, System.Collections.Generic.IReadOnlyList<(System.Guid docId, decimal amount)> picks, System.Threading.CancellationToken ct)
    {
        // recompute the true per-invoice outstanding (the same net the oldest-first query uses) — never trust the client's numbers
        string settled = isReceipt ? "g.debit - g.credit" : "g.credit - g.debit";   // net movement on the party's control account
        string consumed = isReceipt ? "g.credit - g.debit" : "g.debit - g.credit";  // net movement through allocation rows
        const string docSql =
            "SELECT d.id AS DocId, d.doc_no AS DocNo, d.fx_rate AS FxRate, d.currency AS Currency,\r\n"
            + "       COALESCE((SELECT SUM({0}) FROM gl_entry g\r\n"
            + "                 WHERE g.doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)\r\n"
            + "     - COALESCE((SELECT SUM({1}) FROM gl_entry g\r\n"
            + "                 WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)\r\n"
            + "       AS Outstanding\r\n"
            + "FROM doc d\r\n"
            + "WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.party_id = @PartyId\r\n"
            + "  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted";
        string sql = string.Format(docSql, settled, consumed);

        string voucherCurrency = string.IsNullOrWhiteSpace(doc.Currency) ? "AED" : doc.Currency.Trim().ToUpperInvariant();
        var allocations = new List<InvoiceAllocation>();
        var pickedBase = new Dictionary<System.Guid, decimal>();   // base already taken per invoice by earlier picks
        // Each pick is validated against the stored outstanding less what earlier picks for the
        // same invoice have already taken.
        foreach (var (docId, amountDoc) in picks)
        {
            // Zero and negative picks are rejected before any lookup, so a pick can never reverse
            // an allocation through this path.
            if (amountDoc <= 0m) throw new TalroriaPostingException("ALLOC_AMOUNT", $"Allocation amount for {docId} must be greater than zero.");

            var row = await conn.QuerySingleOrDefaultAsync<InvoiceOutstandingRow>(new CommandDefinition(sql,
                new { doc.CompanyId, PartyId = partyId, AccountId = arApAccountId, DocId = docId },
                transaction: tx, cancellationToken: ct));
            // No row means the target is missing, deleted, not submitted/amended, in another
            // company, or belongs to another party.
            if (row is null) throw new TalroriaPostingException("ALLOC_TARGET", $"Allocation target {docId} is not an open item for this party.");

            // The item's currency is normalised the same way as the voucher's, so blank or
            // differently cased codes still compare equal.
            string docCurrency = string.IsNullOrWhiteSpace(row.Currency) ? "AED" : row.Currency.Trim().ToUpperInvariant();
            if (docCurrency != voucherCurrency)
                throw new TalroriaPostingException("ALLOC_CURRENCY", $"Cannot allocate a {voucherCurrency} voucher against a {docCurrency} item ({row.DocNo}).");

            // FxContext handles both a foreign-currency item (consume at the item's fixed rate) and a
            // base-currency item (no remainder, 1:1) — same code path either way, same rule as oldest-first
            var docFx = FxContext.Create(row.Currency, doc.BaseCurrency, row.FxRate, row.DocNo, doc.DocDecimals, doc.BaseDecimals);
            pickedBase.TryGetValue(row.DocId, out decimal priorBase);
            decimal outstandingBase = row.Outstanding - priorBase;
            decimal outstandingDoc = docFx.FromBase(outstandingBase);
            decimal tolerance = docFx.DocHalfUnit;   // rounding slack on the doc-currency comparison

            // Over-allocation is checked in doc currency with half a doc unit of slack, so a pick
            // that differs from the converted outstanding only by rounding is accepted.
            if (amountDoc > outstandingDoc + tolerance)
                throw new TalroriaPostingException("ALLOC_OVER", $"Allocation {amountDoc} exceeds {row.DocNo}'s outstanding {outstandingDoc}.");

            // settling the item in full consumes all of its remaining base — no incidental doc/base remainder left behind
            decimal applyBase = amountDoc >= outstandingDoc - tolerance ? outstandingBase : docFx.ToBase(amountDoc);
            pickedBase[row.DocId] = priorBase + applyBase;
            allocations.Add(new InvoiceAllocation(row.DocId, amountDoc, applyBase));
        }
        return allocations;
    }

    /// <summary>Same allocation-validation core as <see cref="AllocateManualAsync"/>, but reads "already reinstated" (allocation rows carried on the host doc — the
    /// refund/payment voucher — itself, e.g. a settlement JV's offset against an overpaid bill) instead of "consumed so far" (allocation rows carried on later vouchers),
    /// so the caller can only ever reverse what one specific host doc's own allocation rows actually carry, never inflate beyond it.</summary>
    private static async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<InvoiceAllocation>> AllocateReinstateAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, System.Guid partyId, System.Guid arApAccountId, bool isReceipt, System.Collections.Generic.IReadOnlyList<(System.Guid docId, decimal amount)> picks, System.Threading.CancellationToken ct)
    {
        string hostDirection = isReceipt ? "g.credit - g.debit" : "g.debit - g.credit";   // net allocation movement carried on the reinstatement voucher
        // Unlike the manual query, there is no subtraction of the invoice's own postings; the only
        // figure is the net of allocation rows against the target, which caps how much can be
        // reinstated.
        const string docSql =
            "SELECT d.id AS DocId, d.doc_no AS DocNo, d.fx_rate AS FxRate, d.currency AS Currency,\r\n"
            + "       COALESCE((SELECT SUM({0}) FROM gl_entry g\r\n"
            + "                 WHERE g.against_doc_id = d.id AND g.account_id = @AccountId AND NOT g.is_deleted), 0)\r\n"
            + "       AS Outstanding\r\n"
            + "FROM doc d\r\n"
            + "WHERE d.id = @DocId AND d.company_id = @CompanyId AND d.party_id = @PartyId\r\n"
            + "  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted";
        string sql = string.Format(docSql, hostDirection);

        string voucherCurrency = string.IsNullOrWhiteSpace(doc.Currency) ? "AED" : doc.Currency.Trim().ToUpperInvariant();
        var allocations = new List<InvoiceAllocation>();
        foreach (var (docId, amountDoc) in picks)
        {
            if (amountDoc <= 0m) throw new TalroriaPostingException("ALLOC_AMOUNT", $"Allocation amount for {docId} must be greater than zero.");

            var row = await conn.QuerySingleOrDefaultAsync<InvoiceOutstandingRow>(new CommandDefinition(sql,
                new { doc.CompanyId, PartyId = partyId, AccountId = arApAccountId, DocId = docId },
                transaction: tx, cancellationToken: ct));
            if (row is null) throw new TalroriaPostingException("ALLOC_TARGET", $"Allocation target {docId} is not an open item for this party.");

            string docCurrency = string.IsNullOrWhiteSpace(row.Currency) ? "AED" : row.Currency.Trim().ToUpperInvariant();
            if (docCurrency != voucherCurrency)
                throw new TalroriaPostingException("ALLOC_CURRENCY", $"Cannot reinstate a {voucherCurrency} voucher against a {docCurrency} item ({row.DocNo}).");

            var docFx = FxContext.Create(row.Currency, doc.BaseCurrency, row.FxRate, row.DocNo, doc.DocDecimals, doc.BaseDecimals);
            decimal outstandingDoc = docFx.FromBase(row.Outstanding);   // how much of the host's allocation is denominated against this target
            decimal tolerance = docFx.DocHalfUnit;

            if (amountDoc > outstandingDoc + tolerance)
                throw new TalroriaPostingException("ALLOC_OVER", $"Reinstatement {amountDoc} exceeds the {outstandingDoc} that was settled against {row.DocNo}.");

            // Same full-settlement snap as manual allocation: a reinstatement matching the host's
            // carried amount within tolerance reverses exactly its base value.
            decimal applyBase = amountDoc >= outstandingDoc - tolerance ? row.Outstanding : docFx.ToBase(amountDoc);
            allocations.Add(new InvoiceAllocation(row.DocId, amountDoc, applyBase));
        }
        return allocations;
    }

    /// <summary>Pulls the voucher's chosen invoice allocations out of the user-set extra JSON.</summary>
    private static List<(System.Guid docId, decimal amount)> ParseVoucherAllocations(string? extra, string property = "allocations")
    {
        var picked = new List<(System.Guid, decimal)>();
        if (string.IsNullOrWhiteSpace(extra)) return picked;
        try
        {
            using var doc = JsonDocument.Parse(extra);
            if (doc.RootElement.TryGetProperty(property, out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var e in arr.EnumerateArray())
                {
                    // Entries without a docId, without a numeric amount, or whose docId is not a
                    // GUID are skipped silently.
                    if (e.TryGetProperty("docId", out var idEl) && idEl.ValueKind == JsonValueKind.String &&
                        e.TryGetProperty("amount", out var amtEl) && amtEl.ValueKind == JsonValueKind.Number &&
                        System.Guid.TryParse(idEl.GetString(), out var id))
                        picked.Add((id, amtEl.GetDecimal()));
                }
            }
        }
        catch (JsonException) { /* a missing or malformed extra is simply no user-chosen allocations */ }
        return picked;
    }

    /// <summary>True for a Journal Voucher the desktop stamped as a quick bill adjustment / settle-up / payment+receipt.</summary>
    private static bool IsAdjustmentJv(string? extra)
    {
        if (string.IsNullOrWhiteSpace(extra)) return false;
        try
        {
            using var doc = JsonDocument.Parse(extra);
            // Only a string "source" equal to ADJUSTMENT in any case qualifies. Malformed JSON
            // counts as not an adjustment.
            return doc.RootElement.TryGetProperty("source", out var s)
                && s.ValueKind == JsonValueKind.String
                && string.Equals(s.GetString(), "ADJUSTMENT", StringComparison.OrdinalIgnoreCase);
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Lowers a stamped adjustment JV into account-tagged lines the ordinary GL builder turns into open entries and settlements.</summary>
    private async System.Threading.Tasks.Task<List<GlRow>> BuildAdjustmentJvGlRowsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, DocHeader doc, IReadOnlyDictionary<string, AccountRef> accounts, System.Threading.CancellationToken ct)
    {
        // The party is needed because every allocation lookup filters by party.
        if (doc.PartyId is not System.Guid party) throw new TalroriaPostingException("NO_PARTY", "Adjustment JV requires a party.");
        var parsed = ParseAdjustmentJv(doc.Extra, doc.DocDecimals);
        string kind = parsed.kind;
        var debits = parsed.debits;
        var credits = parsed.credits;
        string? differenceCode = parsed.differenceCode;
        decimal tolerance = parsed.tolerance;
        if (debits.Count == 0 || credits.Count == 0) throw new TalroriaPostingException("ADJ_EMPTY", "Adjustment JV needs at least one debit and one credit item.");

        // Any kind other than AP, including a missing one, is treated as receivable-side.
        bool ar = !string.Equals(kind, "AP", StringComparison.OrdinalIgnoreCase);
        var primary = GlMapper.Resolve(accounts, ar ? "Receivable" : "Payable");
        var rows = new List<GlRow>();
        decimal settled = 0m;   // base value of the primary-account items netted together

        // Debit items settle invoices on the primary control account, so they are credited for AR
        // and debited for AP.
        foreach (var alloc in await AllocateManualAsync(conn, tx, doc, party, primary.Id, ar, debits.Select(d => ((System.Guid, decimal))(d.DocId, d.Amount)).ToList(), ct))
        {
            rows.Add(ar
                ? new GlRow(primary.Id, primary.Code, 0m, alloc.BaseAmount, doc.PartyId, "Adjustment — settle invoice", alloc.DocId, null, null, null)
                : new GlRow(primary.Id, primary.Code, alloc.BaseAmount, 0m, doc.PartyId, "Adjustment — settle bill", alloc.DocId, null, null, null));
            settled += alloc.BaseAmount;
        }

        decimal applied = 0m;   // base value the credit-account items absorb
        foreach (var c in credits)
        {
            // A credit item may name its own account type; otherwise it uses the primary control
            // account. It is validated with the opposite direction because it is a credit balance
            // being consumed.
            var ctrl = GlMapper.Resolve(accounts, string.IsNullOrWhiteSpace(c.AccountType) ? (ar ? "Receivable" : "Payable") : c.AccountType!);
            foreach (var alloc in await AllocateManualAsync(conn, tx, doc, party, ctrl.Id, !ar, new[] { (c.DocId, c.Amount) }, ct))
            {
                rows.Add(ar
                    ? new GlRow(ctrl.Id, ctrl.Code, alloc.BaseAmount, 0m, doc.PartyId, "Adjustment — apply credit", alloc.DocId, null, null, null)
                    : new GlRow(ctrl.Id, ctrl.Code, 0m, alloc.BaseAmount, doc.PartyId, "Adjustment — apply credit", alloc.DocId, null, null, null));
                applied += alloc.BaseAmount;
            }
        }

        // Reconcile: the sides must tie; a difference goes to the chosen account or, within tolerance, to rounding.
        decimal net = MoneyMath.Round(settled - applied, doc.BaseDecimals);
        if (net != 0m)
        {
            // The automatic rounding account is used only when no difference account is chosen and
            // the gap is within the tolerance, which defaults to 5.
            string? forcedDiff = (differenceCode is null && System.Math.Abs(net) <= MoneyMath.Round(tolerance, doc.BaseDecimals)) ? "RoundingDiff" : null;
            AccountRef diffAccount;
            if (differenceCode is not null)
            {
                if (!accounts.Values.Any(a => string.Equals(a.Code, differenceCode, StringComparison.OrdinalIgnoreCase)))
                    throw new TalroriaPostingException("ADJ_DIFF_ACCOUNT", $"Difference account '{differenceCode}' is not in the chart.");
                diffAccount = accounts.Values.First(a => string.Equals(a.Code, differenceCode, StringComparison.OrdinalIgnoreCase));
            }
            else if (forcedDiff is not null) diffAccount = GlMapper.Resolve(accounts, "RoundingDiff");
            else throw new TalroriaPostingException("SIDES_UNEQUAL", $"Adjustment sides differ by {net} and no difference account was chosen (tolerance {tolerance}).");

            decimal amt = System.Math.Abs(net);
            // Positive net means more was settled than applied. For AR the settling credits exceed
            // the debits, so the balancing row is a debit. For AP the signs are reversed.
            bool debitSide = ar ? net > 0m : net < 0m;
            rows.Add(debitSide
                ? new GlRow(diffAccount.Id, diffAccount.Code, amt, 0m, doc.PartyId, "Adjustment difference", null, null, null, null)
                : new GlRow(diffAccount.Id, diffAccount.Code, 0m, amt, doc.PartyId, "Adjustment difference", null, null, null, null));
        }
        return rows;
    }

    /// <summary>Reads a stamped adjustment JV — kind, difference account, write-off tolerance, and the parsed debit/credit items.</summary>
    private static (string kind, List<AdjustPick> debits, List<AdjustPick> credits, string? differenceCode, decimal tolerance) ParseAdjustmentJv(string? extra, int docDecimals)
    {
        void Read(JsonElement root, string prop, List<AdjustPick> into, int decimals)
        {
            if (!root.TryGetProperty(prop, out var arr) || arr.ValueKind != JsonValueKind.Array) return;
            foreach (var e in arr.EnumerateArray())
                if (e.TryGetProperty("docId", out var idEl) && e.TryGetProperty("amount", out var amtEl) &&
                    System.Guid.TryParse(idEl.GetString(), out var id))
                    into.Add(new AdjustPick(id, MoneyMath.Round(amtEl.GetDecimal(), decimals), e.TryGetProperty("account", out var acc) && acc.ValueKind == JsonValueKind.String ? acc.GetString() : null));
        }
        var debits = new List<AdjustPick>();
        var credits = new List<AdjustPick>();
        string kind = "AR"; string? differenceCode = null; decimal tolerance = 5m;
        if (string.IsNullOrWhiteSpace(extra)) return (kind, debits, credits, differenceCode, tolerance);
        // Unlike the other readers, malformed JSON here is not caught and propagates to the
        // caller.
        using (JsonDocument doc = JsonDocument.Parse(extra))
        {
            var root = doc.RootElement;
            if (root.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String) kind = k.GetString() ?? "AR";
            if (root.TryGetProperty("differenceAccountCode", out var d) && d.ValueKind == JsonValueKind.String)
                differenceCode = string.IsNullOrWhiteSpace(d.GetString()) ? null : d.GetString()!.Trim();
            // Only a JSON number overrides the default tolerance of 5; a string value is ignored.
            if (root.TryGetProperty("writeOffTolerance", out var t) && t.ValueKind == JsonValueKind.Number) tolerance = t.GetDecimal();
            Read(root, "debits", debits, docDecimals);
            Read(root, "credits", credits, docDecimals);
        }
        return (kind, debits, credits, differenceCode, tolerance);
    }

    /// <summary>Splits one tax-inclusive gross amount by the picked advance's tax code and rate into the pre-tax net and the tax.
    /// No tax ⇒ the whole amount is the net.</summary>
    private static AdvanceTaxSplit SplitAdvance(AdvanceTaxRow tax, decimal gross, int decimals)
    {
        // Extracts tax from a tax-inclusive gross as gross × rate / (100 + rate), rounded to the
        // doc decimals. Example: gross 105.00 at rate 5 gives tax 5.00 and net 100.00. A zero or
        // negative rate leaves the whole gross as net.
        decimal taxBase = tax.Rate <= 0m ? 0m : MoneyMath.Round(gross * tax.Rate / (100m + tax.Rate), decimals);
        return new AdvanceTaxSplit(tax.TaxCodeId, gross - taxBase, taxBase, tax.BoxSale, tax.BoxPurchase);
    }
}
