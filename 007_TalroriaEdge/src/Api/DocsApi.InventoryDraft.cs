/*
 * Saves draft inventory documents and checks VAT details on journals and petty cash vouchers, all
 * on the caller's connection and transaction so that every lookup and write commits or rolls back
 * together. BuildInventoryDraftAsync validates the request, resolves the branch and lines, then
 * inserts a new draft or rewrites an existing one together with its lines. The resolver methods
 * return either a value or a validation error and never both, and callers stop at the first error.
 * The two VAT validators return null when the lines pass, or the first problem they find.
 */
using System.Data;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Returns the saved document id, or Guid.Empty with an error. With existingDocId set, it
    /// rewrites that document in place; otherwise it inserts a new DRAFT. Every early return
    /// happens before any write, except a failed UPDATE, which changes no rows.
    /// </summary>
    private static async Task<(Guid DocId, IResult? Error)> BuildInventoryDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid userId,
        string docType,
        DocSubmitRequest req,
        CancellationToken ct,
        Guid? existingDocId = null,
        bool allowPostedUpdate = false,
        TalroriaUser? actor = null)
    {
        if (req.Lines == null || req.Lines.Count == 0)
            return (Guid.Empty, ApiErrors.Validation("at least one line is required."));

        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError != null) return (Guid.Empty, dateError);

        var (branchId, branchResolutionError) = await FirstBranchIdAsync(conn, tx, companyId, ct, actor, req.BranchCode, existingDocId);
        if (branchResolutionError != null) return (Guid.Empty, branchResolutionError);

        // "STN" selects the transfer path and any other type selects the adjustment path; both
        // produce the lines, the header warehouse and the starting extra JSON.
        var (prepared, warehouseId, preparedExtra, transferError) = docType == "STN"
            ? await PrepareInventoryStockTransferDraftLinesAsync(conn, tx, companyId, actor, req, ct)
            : await BuildAdjustmentLinesForDraftAsync(conn, tx, companyId, req, actor, ct);
        if (transferError is not null)
            return (Guid.Empty, transferError);

        // The subtotal rounds the unrounded sum, while each line total below is rounded on its
        // own, so the two can differ by a cent or so across many lines.
        var subtotal = MoneyMath.Round2(prepared.Sum(l => l.Qty * l.Rate));
        var notes = NullIfBlank(req.Notes ?? req.Remarks ?? req.Reason);

        var extra = preparedExtra;
        // Only adjustments carry the three center codes. They are merged into the prepared extra
        // JSON (or into an empty object), and only codes that resolved to a value overwrite keys
        // already there.
        if (docType == "ADJ")
        {
            var (adjCost, costError) = await ResolveCostCenterCodeAsync(conn, tx, companyId, req.CostCenterCode, ct);
            if (costError != null) return (Guid.Empty, costError);
            var (adjJob, jobError) = await ResolveJobCenterCodeAsync(conn, tx, companyId, req.JobCenterCode, ct);
            if (jobError != null) return (Guid.Empty, jobError);
            var (adjProject, projectError) = await ResolveProjectCenterCodeAsync(conn, tx, companyId, req.ProjectCenterCode, ct);
            if (projectError != null) return (Guid.Empty, projectError);

            var meta = System.Text.Json.Nodes.JsonNode.Parse(string.IsNullOrWhiteSpace(extra) ? "{}" : extra)?.AsObject()
                       ?? new System.Text.Json.Nodes.JsonObject();
            if (adjCost is not null) meta["costCenterCode"] = adjCost;
            if (adjJob is not null) meta["jobCenterCode"] = adjJob;
            if (adjProject is not null) meta["projectCenterCode"] = adjProject;
            extra = meta.ToJsonString();
        }

        // Inventory adjustments and stock transfers are always in the company's base currency.
        var compRow = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId }, tx, cancellationToken: ct));
        // A blank company currency, or one that is not three characters after trimming and
        // upper-casing, falls back to AED; for example " usd" becomes "USD", while "US" becomes
        // "AED".
        var currency = string.IsNullOrWhiteSpace(compRow) ? "AED" : compRow.Trim().ToUpperInvariant();
        if (currency.Length != 3) currency = "AED";

        // DocNo is a unique placeholder such as "DRAFT-" followed by 32 hex digits, and it is used
        // only on insert. With a single base currency, fx_rate is 1, taxable equals the subtotal
        // and VAT is zero.
        var docPars = new
        {
            CompanyId = companyId, BranchId = branchId, DocType = docType,
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate, WarehouseId = warehouseId,
            Currency = currency, Subtotal = subtotal,
            Notes = notes, Extra = extra,
            UserId = userId, ExistingDocId = existingDocId,
            AllowPostedUpdate = allowPostedUpdate
        };

        Guid docId;
        // The UPDATE also matches company, doc type and not-deleted, so a wrong id, another
        // company's document or a different type all update zero rows and get the same state
        // error.
        if (existingDocId.HasValue)
        {
            var updateDocId = existingDocId.Value;
            var updated = await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE doc
SET branch_id = @BranchId,
    doc_date = COALESCE(@DocDate::date, doc_date),
    warehouse_id = @WarehouseId,
    currency = @Currency,
    fx_rate = 1,
    subtotal = @Subtotal,
    taxable = @Subtotal,
    vat_total = 0,
    grand_total = @Subtotal,
    notes = @Notes,
    extra = @Extra::jsonb,
    updated_by = @UserId
WHERE id = @ExistingDocId
  AND company_id = @CompanyId
  AND doc_type = @DocType
  AND (status = 'DRAFT' OR (@AllowPostedUpdate AND status IN ('SUBMITTED', 'AMENDED')))
  AND NOT is_deleted",
                docPars, tx, cancellationToken: ct));
            // Without allowPostedUpdate only DRAFT rows match; with it, SUBMITTED and AMENDED rows
            // match too.
            if (updated == 0) return (Guid.Empty, ApiErrors.Validation(allowPostedUpdate ? "document cannot be amended in its current state." : "doc is not DRAFT; only a DRAFT can be saved."));

            await conn.ExecuteAsync(new CommandDefinition(
                @"WITH moved AS (
    SELECT id,
           row_number() OVER (ORDER BY line_no, id) AS rn,
           COALESCE((SELECT min(line_no) FROM doc_line WHERE doc_id = @DocId), 0) AS min_line_no
    FROM doc_line
    WHERE doc_id = @DocId AND NOT is_deleted
)
UPDATE doc_line l
SET line_no = LEAST(m.min_line_no, 0)::int - m.rn::int,
    is_deleted = true,
    updated_by = @UserId
FROM moved m
WHERE l.id = m.id",
                new { DocId = updateDocId, UserId = userId }, tx, cancellationToken: ct));
            docId = updateDocId;
        }
        else
        {
            // A null date falls back to the company's local today as computed in the database.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                @"INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, warehouse_id,
   currency, fx_rate, subtotal, taxable, vat_total, grand_total, notes, extra, updated_by)
VALUES
  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @WarehouseId,
   @Currency, 1, @Subtotal, @Subtotal, 0, @Subtotal, @Notes, @Extra::jsonb, @UserId)
RETURNING id", docPars, tx, cancellationToken: ct));
        }

        // Lines are written after the header so that they can reference docId. Tax code is NULL
        // and discount and VAT are zero, matching the header totals.
        foreach (var l in prepared)
        {
            var lineTotal = MoneyMath.Round2(l.Qty * l.Rate);
            await conn.ExecuteAsync(new CommandDefinition(
                @"INSERT INTO doc_line
  (doc_id, line_no, item_id, description, qty, uom_id, factor, rate, disc_pct, disc_amt,
   tax_code_id, vat_amt, line_total, warehouse_id, extra, updated_by)
VALUES
  (@DocId, @LineNo, @ItemId, @Description, @Qty, @UomId, @Factor, @Rate, 0, 0,
   NULL, 0, @LineTotal, @WarehouseId, @Extra::jsonb, @UserId)",
                new
                {
                    DocId = docId, l.LineNo, ItemId = l.Item.Id, l.Description, l.Qty,
                    l.UomId, l.Factor, l.Rate, LineTotal = lineTotal, l.WarehouseId,
                    l.Extra, UserId = userId
                }, tx, cancellationToken: ct));
        }

        return (docId, null);
    }

    /// <summary>
    /// Returns (null, null) when neither an id nor a code is given, which means no party rather
    /// than an error.
    /// </summary>
    private static async Task<(Guid? PartyId, IResult? Error)> ResolveJournalLinePartyAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        Guid? partyId,
        string? partyCode,
        CancellationToken ct)
    {
        // An explicit partyId takes precedence and partyCode is then ignored. Inactive parties
        // pass only when the allow_inactive session setting is ALL or PARTY.
        if (partyId.HasValue)
        {
            var partyExists = await conn.ExecuteScalarAsync<bool>(new CommandDefinition(
                @"SELECT EXISTS (
  SELECT 1 FROM party
  WHERE id = @PartyId AND company_id = @CompanyId AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') IN ('ALL', 'PARTY')) AND NOT is_deleted
)", new { CompanyId = companyId, PartyId = partyId }, tx, cancellationToken: ct));
            return partyExists
                ? (partyId, null)
                : (null, ApiErrors.Validation($"partyId '{partyId}' was not found or is inactive."));
        }

        if (string.IsNullOrWhiteSpace(partyCode)) return (null, null);

        // Matches either the normalized code or the trimmed upper-cased input, and the ORDER BY
        // prefers the exact match when both exist.
        var normalized = NormalizeCodeOrNull(partyCode);
        var resolved = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            @"SELECT id
FROM party
WHERE company_id = @CompanyId AND (code = @Code OR code = @Exact) AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') IN ('ALL', 'PARTY')) AND NOT is_deleted
ORDER BY (code = @Exact) DESC LIMIT 1",
            new { CompanyId = companyId, Code = normalized, Exact = partyCode.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
        return resolved.HasValue
            ? (resolved, null)
            : (null, ApiErrors.Validation($"partyCode '{partyCode.Trim()}' was not found or is inactive."));
    }

    /// <summary>
    /// The code must match exactly. Inactive codes pass only when the session setting is ALL, and
    /// unlike parties, PARTY does not count.
    /// </summary>
    private static async Task<(string? TaxCode, IResult? Error)> ResolveJournalTaxCodeAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        string code,
        CancellationToken ct)
    {
        var resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT code
FROM tax_code
WHERE code = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted",
            new { Code = code }, tx, cancellationToken: ct));
        return resolved is null
            ? (null, ApiErrors.Validation($"taxCode '{code}' is not active."))
            : (resolved, null);
    }

    private static async Task<(string? TaxCode, IResult? Error)> ResolveAdvanceTaxCodeForDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        string? code,
        CancellationToken ct)
    {
        var normalized = NormalizeCodeOrNull(code);
        // With no code given, a default is chosen among active positive-rate codes of kind SR: SR5
        // first, then the highest rate, then alphabetical order. Inactive codes are never picked
        // as the default, whatever the session setting says.
        if (normalized is null)
        {
            var defaultCode = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT code
FROM tax_code
WHERE kind = 'SR' AND rate > 0 AND is_active AND NOT is_deleted
ORDER BY CASE WHEN code = 'SR5' THEN 0 ELSE 1 END, rate DESC, code
LIMIT 1",
                cancellationToken: ct, transaction: tx));
            return defaultCode is null
                ? (null, ApiErrors.Validation("taxCode is required because no active standard-rated VAT code is configured."))
                : (defaultCode, null);
        }

        var resolved = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            @"SELECT code
FROM tax_code
WHERE code = @Code AND (is_active OR COALESCE(current_setting('talroria.allow_inactive', true), '') = 'ALL') AND NOT is_deleted",
            new { Code = normalized }, tx, cancellationToken: ct));
        return resolved is null
            ? (null, ApiErrors.Validation($"taxCode '{code!.Trim()}' is not active."))
            : (resolved, null);
    }

    /// <summary>
    /// Reads the decimals of the currency resolved for a JV with no overrides, and falls back to 2
    /// when that resolution reports an error.
    /// </summary>
    internal static async Task<int> BaseDocDecimalsAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        CancellationToken ct)
    {
        var (currency, currencyError) = await ResolveDocCurrencyAsync(conn, tx, companyId, "JV", null, null, ct);
        return currencyError is null ? currency.DocDecimals : 2;
    }

    internal static async Task<IResult?> ValidateTaxableJournalAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        string voucherType,
        DocSubmitRequest req,
        IReadOnlyList<Dictionary<string, object?>> lines,
        CancellationToken ct)
    {
        var country = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT country FROM company WHERE id = @C", new { C = companyId }, tx,
            cancellationToken: ct));
        var taxed = lines.Where(l => !HasLineKey(l, "auto")
                                     && HasLineKey(l, "taxCode")).ToList();
        // The supplier invoice number and date become mandatory when the voucher type is
        // EXPENSE_INPUT or RCM, or when any taxed line has vatDirection INPUT in any letter case.
        var purchaseContext = voucherType is "EXPENSE_INPUT" or "RCM"
            || taxed.Any(l => string.Equals(l["vatDirection"]?.ToString(), "INPUT", StringComparison.OrdinalIgnoreCase));
        if (taxed.Count > 0 && purchaseContext
            && (string.IsNullOrWhiteSpace(req.SupplierInvoiceNo) || string.IsNullOrWhiteSpace(req.SupplierInvoiceDate)))
        {
            return ApiErrors.Validation("The supplier invoice number and date are required when a taxable journal claims input VAT.");
        }

        var position = 0;
        foreach (var line in taxed)
        {
            position++;
            // A TRN, when present, is checked against the rules for the company's country.
            if (HasLineKey(line, "trn"))
            {
                var problem = TaxIdRules.Problem(country, line["trn"]!.ToString());
                if (problem is not null)
                    return ApiErrors.Validation($"Tax line {position}: {problem}");
            }
            // Only a boxed decimal counts as VAT; a missing value or any other type is read as
            // zero, so such a line needs no counterparty.
            var vatAmount = line.TryGetValue("vat", out var raw) && raw is decimal value ? value : 0m;
            // A nonzero VAT line on EXPENSE_INPUT or INCOME_OUTPUT needs either a partyId or a
            // TRN; RCM lines are not held to this rule.
            if ((voucherType is "EXPENSE_INPUT" or "INCOME_OUTPUT") && vatAmount != 0m
                && !HasLineKey(line, "partyId") && !HasLineKey(line, "trn"))
            {
                return ApiErrors.Validation($"Tax line {position}: pick the {(voucherType == "INCOME_OUTPUT" ? "customer" : "supplier")} (or enter its TRN) - a VAT line without a counterparty cannot be supported on a VAT return.");
            }
        }

        return null;
    }

    private static async Task<IResult?> ValidatePettyCashVatAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction tx,
        Guid companyId,
        DocSubmitRequest req,
        IReadOnlyList<Dictionary<string, object?>> lines,
        bool hasHeaderParty,
        CancellationToken ct)
    {
        // A line counts as taxed only with a taxCode and a nonzero decimal vat. When none qualify,
        // it returns before any database query.
        List<Dictionary<string, object?>> taxed = lines
            .Where(l => HasLineKey(l, "taxCode") && l.TryGetValue("vat", out var v) && v is decimal d && d != 0m)
            .ToList();
        if (taxed.Count == 0) return null;

        var country = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            "SELECT country FROM company WHERE id = @C", new { C = companyId }, tx,
            cancellationToken: ct));
        // A header supplier name, a header party or a partyId on any line, taxed or not, satisfies
        // the counterparty rule.
        if (string.IsNullOrWhiteSpace(req.SupplierName)
            && !hasHeaderParty
            && !lines.Any(l => HasLineKey(l, "partyId")))
        {
            return ApiErrors.Validation("A petty cash voucher that claims VAT needs the supplier's name - the FTA requires a valid tax invoice to recover input VAT.");
        }

        // Only the supplier invoice number is required here; the invoice date is not checked.
        if (string.IsNullOrWhiteSpace(req.SupplierInvoiceNo))
            return ApiErrors.Validation("A petty cash voucher that claims VAT needs the supplier's invoice number.");

        var position = 0;
        // Each taxed line must carry a TRN that passes the company country's rules, and the first
        // failure is returned with its position among the taxed lines.
        foreach (Dictionary<string, object?> line in taxed)
        {
            position++;
            if (!HasLineKey(line, "trn"))
                return ApiErrors.Validation($"VAT line {position}: the supplier's TRN is required to claim input VAT on a petty cash voucher.");

            var problem = TaxIdRules.Problem(country, line["trn"]!.ToString());
            if (problem is not null)
                return ApiErrors.Validation($"VAT line {position}: {problem}");
        }

        return null;
    }

    // True when the journal line carries the key with a value (not null and not blank text); written from the
    // taxable-journal and petty-cash VAT checks above, the only callers.
    private static bool HasLineKey(IReadOnlyDictionary<string, object?> line, string key) =>
        line.TryGetValue(key, out var value) && value is not null && !(value is string text && string.IsNullOrWhiteSpace(text));
}
