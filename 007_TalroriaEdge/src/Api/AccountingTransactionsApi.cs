/*
 * Serves accounting endpoints that each check the journal-vouchers feature, resolve the caller's
 * company from the request scope, open one pooled Npgsql connection and run Dapper queries against
 * the general ledger. Advance amounts are split into net and VAT using a tax code's rate and the
 * base currency's decimal places. Advance listings and on-account figures sum signed ledger lines
 * of submitted or amended documents on advance and control accounts, while open items total each
 * document's own and referencing lines on the party's control account. The bank-recon constants
 * are fragments to be joined into one statement: the pay CTE must sit in the WITH clause, because
 * the FROM fragment joins it, and the WHERE fragment refers to the bk alias the FROM fragment
 * defines.
 */
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>
/// Admin API for the accounting module's transaction helpers:
///   • <see cref="AdvanceVatPreviewAsync"/> — the net / VAT split of an advance amount at a VAT code
///     (by default the active standard-rated one), rounded to the base currency's decimals;
///   • <see cref="ListAdvancesAsync"/> — the latest customer / supplier advance movements with the
///     outstanding totals per side;
///   • <see cref="PartyOnAccountAsync"/> — a party's unallocated on-account balance (advances not
///     raised by an advance document plus credit left open) and its open balance;
///   • <see cref="OpenItemsAsync"/> — a party's documents on its control account with what is
///     still outstanding on each;
///   • the shared bank-recon query fragments (payments per document, the cash/bank movement
///     source and its filter).
/// </summary>
internal static partial class AccountingTransactionsApi
{
    /// <summary>
    /// Reduces payment rows to one row per document. The bank account is the first non-null one
    /// that array_agg collects. References and modes are distinct, joined with ", ", and NULLIF
    /// stops empty strings from adding blank entries.
    /// </summary>
    private const string BankReconPayCte = @"pay AS (
    SELECT doc_id,
           (array_agg(bank_account_id) FILTER (WHERE bank_account_id IS NOT NULL))[1] AS bank_account_id,
           string_agg(DISTINCT NULLIF(ref_no, ''), ', ') AS ref_no,
           string_agg(DISTINCT NULLIF(mode, ''), ', ') AS pay_mode
    FROM doc_payment
    WHERE NOT is_deleted
    GROUP BY doc_id
)";

    /// <summary>
    /// The lateral join picks at most one bank account mapped to the line's GL account, preferring
    /// the one the payment named and otherwise the lowest code. For example, if B1 and B2 share a
    /// GL account and the payment names B2, B2 is chosen; if no account is named, the comparison is
    /// null for both and B1 wins on code. The unlinked alias matches the payment's bank account
    /// only when that account has no GL mapping.
    /// </summary>
    private const string BankReconFrom = @"FROM gl_entry g
JOIN account a ON a.id = g.account_id AND a.company_id = g.company_id AND NOT a.is_deleted
JOIN doc d ON d.id = g.doc_id AND d.company_id = g.company_id AND NOT d.is_deleted
LEFT JOIN pay ON pay.doc_id = d.id
LEFT JOIN LATERAL (
    SELECT ba.id, ba.code
    FROM bank_account ba
    WHERE ba.company_id = g.company_id AND ba.gl_account_id = g.account_id AND NOT ba.is_deleted
    ORDER BY (ba.id = pay.bank_account_id) DESC NULLS LAST, ba.code
    LIMIT 1) bk ON true
LEFT JOIN bank_account unlinked ON unlinked.id = pay.bank_account_id AND unlinked.company_id = g.company_id
                               AND unlinked.gl_account_id IS NULL AND NOT unlinked.is_deleted";

    /// <summary>
    /// Keeps non-draft, non-deleted lines that sit on a Bank-type account or on an account mapped
    /// to a bank account. It drops lines on the ledger account of any payment mode listed in an
    /// enabled merchant-fee profile whose clearing value is CLEARING or is absent. Mode codes are
    /// compared case-insensitively.
    /// </summary>
    private const string BankReconWhere = @"WHERE g.company_id = @CompanyId
  AND NOT g.is_deleted
  AND d.status <> 'DRAFT'
  AND (a.account_type = 'Bank' OR bk.id IS NOT NULL)
  AND NOT EXISTS (
        SELECT 1 FROM app_setting cfs
        CROSS JOIN LATERAL jsonb_array_elements(COALESCE(cfs.value->'profiles', '[]'::jsonb)) cpr
        CROSS JOIN LATERAL jsonb_array_elements_text(COALESCE(cpr->'modeCodes', '[]'::jsonb)) cmc
        JOIN payment_mode cpm ON cpm.company_id = cfs.company_id AND upper(cpm.code) = upper(cmc) AND NOT cpm.is_deleted
        WHERE cfs.company_id = g.company_id AND cfs.key = 'payments.merchantFees' AND NOT cfs.is_deleted AND (cfs.value->>'enabled') = 'true'
          AND COALESCE(cpr->>'clearing', 'CLEARING') = 'CLEARING' AND cpm.account_id = g.account_id)";

    /// <summary>Recommended net / VAT split of an advance amount.</summary>
    public static async Task<IResult> AdvanceVatPreviewAsync(AdvanceVatPreviewRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // Returns the gate's error result before any database work when the feature is not
        // entitled.
        if (ApiErrors.FeatureGate(ent, Feature.JournalVouchers) is { } gate)
        {
            return gate;
        }

        // Zero passes this check; only negative amounts are rejected.
        if (req.Amount < 0)
        {
            return ApiErrors.Validation("amount must not be negative.");
        }

        // A blank tax code means "use the default". Any other code is trimmed and uppercased,
        // because the lookup below compares it with code = @Code exactly.
        string? code = string.IsNullOrWhiteSpace(req.TaxCode) ? null : req.TaxCode!.Trim().ToUpperInvariant();
        await using var conn = await db.OpenConnectionAsync(ct);
        // The default query takes the active, standard-kind code with a positive rate, putting a
        // code named SR5 first, then the highest rate, then code order. An explicit code is looked
        // up without the is_active filter, so an inactive code can still be previewed.
        var tax = code is null
            ? await conn.QuerySingleOrDefaultAsync<(string Code, decimal Rate)?>(new CommandDefinition(
                @"SELECT code AS Code, rate AS Rate FROM tax_code
WHERE kind = 'SR' AND rate > 0 AND is_active AND NOT is_deleted
ORDER BY CASE WHEN code = 'SR5' THEN 0 ELSE 1 END, rate DESC, code
LIMIT 1", cancellationToken: ct))
            : await conn.QuerySingleOrDefaultAsync<(string Code, decimal Rate)?>(new CommandDefinition(
                @"SELECT code AS Code, rate AS Rate FROM tax_code WHERE code = @Code AND NOT is_deleted",
                new { Code = code }, cancellationToken: ct));
        // The tuple is nullable, so no matching row arrives here as null rather than as a default
        // tuple.
        if (tax is null)
        {
            return ApiErrors.Validation(code is null
                ? "no active standard-rated VAT code is configured."
                : $"taxCode '{code}' was not found.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        // Falls back to AED when the company row or its base currency is missing.
        var baseCurrency = ((await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct)))
            ?.Trim().ToUpperInvariant() ?? "AED");
        // The decimal count comes from the currency table and is 2 when that currency has no row.
        int decimals = MoneyMath.NormalizeDecimals((await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            @"SELECT decimals FROM currency WHERE UPPER(code) = @Code AND NOT is_deleted", new { Code = baseCurrency }, cancellationToken: ct))) ?? 2);
        // The amount is rounded before splitting, so the net and VAT shares come from the rounded
        // amount; for example, 105.004 at 2 decimals becomes 105.00.
        var amount = MoneyMath.Round(req.Amount, decimals);
        var (net, vat) = AdvanceVat.Split(amount, tax.Value.Rate, decimals);
        // The response echoes the resolved code and rate, so the caller can see which code the
        // default query chose.
        return Results.Ok(new AdvanceVatPreviewDto(tax.Value.Code, tax.Value.Rate, amount, net, vat));
    }

    /// <summary>
    /// Lists up to 200 of the newest advance ledger lines for the requested side, together with
    /// outstanding totals for each side.
    /// </summary>
    public static async Task<IResult> ListAdvancesAsync(string? kind, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.JournalVouchers) is { } gate)
        {
            return gate;
        }

        // A null result means the kind is not CUSTOMER, SUPPLIER or ALL.
        var normalizedKind = NormalizeAdvanceKind(kind, allowAll: true);
        if (normalizedKind is null)
        {
            return ApiErrors.Validation("kind must be CUSTOMER, SUPPLIER or ALL.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // Each line's Amount is signed so that money held is positive: credit minus debit on a
        // customer advance and debit minus credit on a supplier advance. For example, a customer
        // receipt that credits 500 gives 500, and a refund that debits 200 gives -200. Rows are
        // newest first and capped at 200.
        var rows = (await conn.QueryAsync<AdvanceRowDto>(new CommandDefinition(
            @"SELECT g.id AS GlEntryId,
       d.id AS DocId,
       d.doc_no AS DocNo,
       d.doc_type AS Type,
       CASE WHEN a.account_type = 'CustomerAdvance' THEN 'CUSTOMER' ELSE 'SUPPLIER' END AS Kind,
       to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
       p.code AS PartyCode,
       p.name AS PartyName,
       g.debit AS Debit,
       g.credit AS Credit,
       CASE
         WHEN a.account_type = 'CustomerAdvance' THEN g.credit - g.debit
         ELSE g.debit - g.credit
       END AS Amount,
       g.narration AS Narration
FROM gl_entry g
JOIN account a ON a.id = g.account_id AND a.company_id = g.company_id AND NOT a.is_deleted
JOIN doc d ON d.id = g.doc_id AND d.company_id = g.company_id AND NOT d.is_deleted
LEFT JOIN party p ON p.id = g.party_id AND NOT p.is_deleted
WHERE g.company_id = @CompanyId
  AND a.account_type IN ('CustomerAdvance', 'SupplierAdvance')
  AND d.status IN ('SUBMITTED', 'AMENDED')
  AND NOT g.is_deleted
  AND (@Kind = 'ALL'
       OR (@Kind = 'CUSTOMER' AND a.account_type = 'CustomerAdvance')
       OR (@Kind = 'SUPPLIER' AND a.account_type = 'SupplierAdvance'))
ORDER BY d.doc_date DESC, g.posted_at DESC, d.doc_no DESC
LIMIT 200",
            new { CompanyId = companyId, Kind = normalizedKind }, cancellationToken: ct))).AsList();
        // Uses the same filter as the list but has no LIMIT, so the totals cover every matching
        // line even when the list is cut at 200. Under Kind CUSTOMER the supplier total is 0, and
        // the reverse holds for SUPPLIER.
        var summary = await conn.QuerySingleAsync<(decimal CustomerOutstanding, decimal SupplierOutstanding)>(new CommandDefinition(
            @"SELECT COALESCE(SUM(CASE WHEN a.account_type = 'CustomerAdvance' THEN g.credit - g.debit ELSE 0 END), 0),
       COALESCE(SUM(CASE WHEN a.account_type = 'SupplierAdvance' THEN g.debit - g.credit ELSE 0 END), 0)
FROM gl_entry g
JOIN account a ON a.id = g.account_id AND a.company_id = g.company_id AND NOT a.is_deleted
JOIN doc d ON d.id = g.doc_id AND d.company_id = g.company_id AND NOT d.is_deleted
WHERE g.company_id = @CompanyId
  AND a.account_type IN ('CustomerAdvance', 'SupplierAdvance')
  AND d.status IN ('SUBMITTED', 'AMENDED')
  AND NOT g.is_deleted
  AND (@Kind = 'ALL'
       OR (@Kind = 'CUSTOMER' AND a.account_type = 'CustomerAdvance')
       OR (@Kind = 'SUPPLIER' AND a.account_type = 'SupplierAdvance'))",
            new { CompanyId = companyId, Kind = normalizedKind }, cancellationToken: ct));
        // Net is the customer total minus the supplier total. The count is the size of the capped
        // list, never more than 200.
        return Results.Ok(new AdvanceListDto(
            new AdvanceSummaryDto(summary.CustomerOutstanding, summary.SupplierOutstanding,
                                  summary.CustomerOutstanding - summary.SupplierOutstanding, rows.Count),
            rows));
    }

    /// <summary>The party's unallocated on-account balance and its open balance.</summary>
    public static async Task<IResult> PartyOnAccountAsync(string code, string? kind, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.JournalVouchers) is { } gate)
        {
            return gate;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The code is uppercased and compared with UPPER(code), so the match ignores case.
        // Dapper's QuerySingleOrDefault throws if more than one party matches.
        var party = await conn.QuerySingleOrDefaultAsync<PartyKindRow>(new CommandDefinition(
            @"SELECT id AS Id, kind AS Kind FROM party
WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted",
            new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, cancellationToken: ct));
        if (party is null)
        {
            return ApiErrors.NotFound($"Party '{code}' not found.");
        }

        var partyKind = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToUpperInvariant();
        // Only CUSTOMER or SUPPLIER is accepted once the kind is trimmed and uppercased.
        if (!string.IsNullOrWhiteSpace(partyKind) && partyKind is not ("CUSTOMER" or "SUPPLIER"))
        {
            return ApiErrors.Validation("kind must be CUSTOMER or SUPPLIER.");
        }

        // When kind is null, the party's stored kind decides: SUPPLIER makes it a supplier, and
        // anything else makes it a customer.
        var isCustomer = (partyKind ?? (party.Kind == "SUPPLIER" ? "SUPPLIER" : "CUSTOMER")) == "CUSTOMER";
        // Names the open-items CTE "oi"; the third figure below reads its balance column.
        var openItem = PartyLedgerSql.OpenItemsCte(isCustomer, "oi");
        // Computes three figures in one round trip. The open balance is the signed sum over the
        // side's balance account types. The advances figure is the negated signed sum on the
        // advance account, counting only lines whose source document (the against document, or
        // else the line's own document) is not of type ADR or ADP. The credit-notes figure is the
        // negated sum of the negative open-item balances.
        var t = await conn.QuerySingleAsync<(decimal OpenBalance, decimal Advances, decimal CreditNotes)>(new CommandDefinition(
            $@"WITH {openItem}
SELECT COALESCE((SELECT SUM({PartyLedgerSql.Sign(isCustomer, "g")})
                 FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                 WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = ANY(@Types)
                   AND NOT g.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')), 0),
       COALESCE((SELECT -SUM({PartyLedgerSql.Sign(isCustomer, "g")})
                 FROM gl_entry g JOIN account a ON a.id = g.account_id JOIN doc d ON d.id = g.doc_id
                 JOIN doc src ON src.id = COALESCE(g.against_doc_id, g.doc_id)
                 WHERE g.company_id = @CompanyId AND g.party_id = @PartyId AND a.account_type = @Advance
                   AND src.doc_type NOT IN ('ADR', 'ADP')
                   AND NOT g.is_deleted AND NOT d.is_deleted AND d.status IN ('SUBMITTED', 'AMENDED')), 0),
       COALESCE((SELECT -SUM(balance) FROM oi WHERE party_id = @PartyId AND balance < 0), 0)",
            new
            {
                CompanyId = companyId,
                PartyId = party.Id,
                AsOf = (string?)null,
                Types = PartyLedgerSql.BalanceTypes(isCustomer),
                Advance = PartyLedgerSql.AdvanceType(isCustomer),
            }, cancellationToken: ct));
        // Floors the on-account figure at zero. For example, advances of 300 and credits of 50
        // give 350, while advances of -100 and credits of 40 give 0.
        var onAccount = Math.Max(0, t.Advances + t.CreditNotes);
        // Both figures are rounded to 2 places with midpoints away from zero, so 12.345 becomes
        // 12.35.
        return Results.Ok(new PartyOnAccountDto(
            Math.Round(onAccount, 2, MidpointRounding.AwayFromZero),
            Math.Round(t.OpenBalance, 2, MidpointRounding.AwayFromZero)));
    }

    // ---------------------------------------------------------------- open items

    /// <summary>
    /// The party's documents on its own control account, with what is still outstanding on each
    /// (debits less credits for a customer, the reverse for a supplier). <c>side=CREDITS</c>
    /// returns the documents with a negative outstanding, any other side those with a positive one.
    /// <c>kind</c> defaults to the party's own kind (CUSTOMER unless the party is a supplier).
    /// <c>excludeDocId</c> leaves that document and its lines out. <c>currency</c>, when supplied,
    /// restricts to that single document currency.
    /// </summary>
    public static async Task<IResult> OpenItemsAsync(string code, string? kind, string? side, Guid? excludeDocId, string? currency, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        if (ApiErrors.FeatureGate(ent, Feature.JournalVouchers) is { } gate)
        {
            return gate;
        }

        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        var party = await conn.QuerySingleOrDefaultAsync<PartyKindRow>(new CommandDefinition(
            @"SELECT id AS Id, kind AS Kind FROM party
WHERE company_id = @CompanyId AND UPPER(code) = @Code AND NOT is_deleted",
            new { CompanyId = companyId, Code = code.Trim().ToUpperInvariant() }, cancellationToken: ct));
        if (party is null)
        {
            return ApiErrors.NotFound($"Party '{code}' not found.");
        }

        var partyKind = string.IsNullOrWhiteSpace(kind) ? null : kind.Trim().ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(partyKind) && partyKind is not ("CUSTOMER" or "SUPPLIER"))
        {
            return ApiErrors.Validation("kind must be CUSTOMER or SUPPLIER.");
        }

        // Resolves the side the same way as the on-account endpoint: an explicit kind wins,
        // otherwise the party's stored kind decides.
        var isCustomer = (partyKind ?? (party.Kind == "SUPPLIER" ? "SUPPLIER" : "CUSTOMER")) == "CUSTOMER";
        var accountType = isCustomer ? "Receivable" : "Payable";
        // Uses only the first non-group account of the control type by code. Lines posted to any
        // other account of the same type are not counted.
        var accountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            @"SELECT id FROM account
WHERE company_id = @CompanyId AND account_type = @Type AND NOT is_group AND NOT is_deleted
ORDER BY code LIMIT 1",
            new { CompanyId = companyId, Type = accountType }, cancellationToken: ct));
        // Without a control account there is nothing to total, so the request fails instead of
        // returning an empty list.
        if (accountId is null)
        {
            return ApiErrors.Validation($"No {accountType} account is mapped in this company's chart.");
        }

        var wantedCurrency = string.IsNullOrWhiteSpace(currency) ? null : currency.Trim().ToUpperInvariant();
        // After uppercasing, the currency must be exactly three letters from A to Z. For example,
        // "usd" passes as USD, while "US1" and "EURO" are rejected.
        if (wantedCurrency is not null && (wantedCurrency.Length != 3 || wantedCurrency.Any(c => c is < 'A' or > 'Z')))
        {
            return ApiErrors.Validation("currency must be a 3-letter ISO code.");
        }

        var baseCurrency = (await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, cancellationToken: ct)))
            ?.Trim().ToUpperInvariant() ?? "AED";
        // A base currency that is not three characters long is replaced by AED in the same way as
        // a missing one.
        if (baseCurrency.Length != 3) baseCurrency = "AED";
        var baseDecimals = MoneyMath.NormalizeDecimals((await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
            @"SELECT decimals FROM currency WHERE UPPER(code) = @Code AND NOT is_deleted",
            new { Code = baseCurrency }, cancellationToken: ct))) ?? 2);

        // The sign makes amounts the party owes positive. For example, a customer invoice debiting
        // 1000 and a receipt against it crediting 400 leave 600 outstanding.
        var sign = isCustomer ? "g.debit - g.credit" : "g.credit - g.debit";
        // A document counts when its header names the party or any of its control-account lines
        // are tagged with the party. Its outstanding sums its own lines that have no against
        // reference plus every line posted against it, and takes the party from the line or else
        // from the document header. Lines from the excluded document are left out of every sum.
        // Opening documents show the bill reference together with the document number, and use the
        // bill date when one is set.
        var rows = (await conn.QueryAsync<OpenItemRow>(new CommandDefinition(
            $@"SELECT d.id AS DocId,
       -- an opening bill is recognised by the invoice number it had in the old system
       CASE WHEN d.extra->>'source' = 'OPENING' AND COALESCE(d.extra->>'billRef', '') <> ''
            THEN (d.extra->>'billRef') || ' (' || d.doc_no || ')' ELSE d.doc_no END AS DocNo,
       d.doc_type AS DocType,
       COALESCE(NULLIF(CASE WHEN d.extra->>'source' = 'OPENING' THEN d.extra->>'billDate' END, ''), to_char(d.doc_date, 'YYYY-MM-DD')) AS Date,
       d.currency AS Currency,
       d.fx_rate AS FxRate,
       COALESCE(dc.decimals, @DefaultDecimals)::int AS DocDecimals,
       d.grand_total AS Face,
       COALESCE((SELECT SUM({sign}) FROM gl_entry g
                 WHERE ((g.doc_id = d.id AND g.against_doc_id IS NULL) OR g.against_doc_id = d.id) AND g.account_id = @AccountId AND NOT g.is_deleted
                   AND COALESCE(g.party_id, d.party_id) = @PartyId
                   AND (@ExcludeDocId::uuid IS NULL OR g.doc_id <> @ExcludeDocId)), 0)
       AS Outstanding
FROM doc d
LEFT JOIN currency dc ON UPPER(dc.code) = UPPER(d.currency) AND NOT dc.is_deleted
-- the party is the LEDGER ROW's party (as in every party report): a journal tagged on its lines only has no header party
WHERE d.company_id = @CompanyId
  AND (d.party_id = @PartyId
       OR EXISTS (SELECT 1 FROM gl_entry pl WHERE pl.doc_id = d.id AND pl.account_id = @AccountId AND pl.party_id = @PartyId AND NOT pl.is_deleted))
  AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
  AND (@ExcludeDocId::uuid IS NULL OR d.id <> @ExcludeDocId)
  AND (@Currency::text IS NULL OR UPPER(d.currency) = @Currency)
ORDER BY d.doc_date, d.posted_at, d.doc_no",
            new { CompanyId = companyId, PartyId = party.Id, AccountId = accountId, ExcludeDocId = excludeDocId,
                  Currency = wantedCurrency, DefaultDecimals = 2 }, cancellationToken: ct))).AsList();

        // The side comparison ignores case. Any value other than CREDITS, including null, selects
        // documents with a positive outstanding.
        var asRequested = string.Equals(side, "CREDITS", StringComparison.OrdinalIgnoreCase);
        // The 0.005 threshold drops near-zero residues, so an outstanding of 0.004 appears in
        // neither list. In the credits list, outstanding and face are shown as absolute values: an
        // outstanding of -250 is listed as 250.
        var dtos = rows
            .Where(r => asRequested ? r.Outstanding < -0.005m : r.Outstanding > 0.005m)
            .Select(r => asRequested
                ? new OpenItemDto(r.DocId, r.DocNo, r.DocType, r.Date, r.Currency, Math.Abs(r.Face), Math.Abs(r.Outstanding), r.FxRate)
                : new OpenItemDto(r.DocId, r.DocNo, r.DocType, r.Date, r.Currency, r.Face, r.Outstanding, r.FxRate))
            .ToList();
        return Results.Ok(dtos);
    }
}
