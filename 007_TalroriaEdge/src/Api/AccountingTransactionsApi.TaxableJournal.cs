/*
 * Records taxable journal vouchers, settles adjustment vouchers through a tagged helper, and lists
 * open in-transit transfers. A taxable voucher flows through header checks, then line building
 * inside one database transaction, shared validation, and insertion of a draft 'JV' doc whose
 * extra JSON carries the built lines. That transaction commits before the posting engine is
 * called, because posting runs against the committed draft. If posting raises a
 * TalroriaPostingException, the draft is discarded, so refused vouchers leave no row behind.
 * Settlement and the transit listing are thin wrappers over other helpers or a single query.
 */
using System.Data.Common;
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

internal static partial class AccountingTransactionsApi
{
    /// <summary>
    /// Any validation failure returns before the insert. Because the transaction is disposed
    /// without a commit, none of its work is kept.
    /// </summary>
    public static async Task<IResult> PostTaxableJournalAsync(TaxableJournalRequest req, IEntitlements ent,
        NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.CoreAccounting);
        if (gate is not null) return gate;
        // A null type becomes an empty string, and the value is trimmed and upper-cased before the
        // membership check, so " rcm" is accepted as "RCM".
        var vtype = (req.VoucherType ?? "").Trim().ToUpperInvariant();
        if (!TjvTypes.Contains(vtype))
            return ApiErrors.Validation("voucherType must be EXPENSE_INPUT, INCOME_OUTPUT, RCM or VAT_ADJUSTMENT.");
        if (req.Lines is null || req.Lines.Count == 0)
            return ApiErrors.Validation("at least one line is required.");
        // Lines without a direction take the voucher type's side; input VAT is claimed by an expense/RCM
        // voucher or by any taxed INPUT line.
        string DefaultVatDirection() => vtype == "INCOME_OUTPUT" ? "OUTPUT" : "INPUT";
        bool ClaimsInputVat() => vtype is "EXPENSE_INPUT" or "RCM"
            || req.Lines.Any(l => !string.IsNullOrWhiteSpace(l.TaxCode) && (NormalizeVatDir(l.VatDirection) ?? DefaultVatDirection()) == "INPUT");

        var (docDate, dateErr) = ParseOptionalDate(req.Date, "date");
        if (dateErr is not null) return dateErr;
        // The supplier invoice checks run before any database work, so a missing invoice number or
        // date fails cheaply.
        if (ClaimsInputVat())
        {
            if (string.IsNullOrWhiteSpace(req.SupplierInvoiceNo) || string.IsNullOrWhiteSpace(req.SupplierInvoiceDate))
                return ApiErrors.Validation("supplierInvoiceNo and supplierInvoiceDate are required when claiming input VAT.");
        }

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        // The branch is resolved through the data source before the transaction's own connection
        // is opened.
        var (branchId, branchErr) = await VoucherBranchAsync(db, scope, req.BranchCode, ct);
        if (branchErr is not null) return branchErr;
        // docId is declared outside the block so that the connection and transaction are disposed
        // at the block's end, while the id is still available to the posting step.
        Guid docId;
        {
            await using var conn = await db.OpenConnectionAsync(ct);
            await using var tx = await conn.BeginTransactionAsync(ct);
            // Every amount below is rounded to these company decimals before it is compared or
            // stored.
            var dec = await DocsApi.BaseDocDecimalsAsync(conn, tx, companyId, ct);
            var lines = new List<Dictionary<string, object?>>();
            // A party code that does not resolve gives a null party (not an error).
            async Task<(Guid? Id, string? Trn)> ResolvePartyAsync(string? code)
            {
                if (string.IsNullOrWhiteSpace(code)) return (null, null);
                var p = await conn.QuerySingleOrDefaultAsync<TjvPartyRow>(new CommandDefinition(
                    "SELECT id AS Id, trn AS Trn FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                    new { CompanyId = companyId, Code = code.Trim() }, tx, cancellationToken: ct));
                return (p?.Id, p?.Trn);
            }
            async Task<(TjvTaxRow Tax, IResult? Error)> ResolveTaxCodeAsync(string code)
            {
                var t = await conn.QuerySingleOrDefaultAsync<TjvTaxRow>(new CommandDefinition(
                    "SELECT id AS Id, rate AS Rate, vat_box_sale AS BoxSale, vat_box_purchase AS BoxPurchase FROM tax_code WHERE code = @Code AND is_active AND NOT is_deleted",
                    new { Code = code.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
                return t is null ? (null!, ApiErrors.Validation($"tax code '{code}' is not active.")) : (t, null);
            }
            var (headerPartyId, _) = await ResolvePartyAsync(req.PartyCode);

            // For a reverse-charge voucher, only the first request line is read. It expands into
            // four balanced lines that the code builds itself.
            if (vtype == "RCM")
            {
                var row = req.Lines[0];
                // The base is taken from TaxableBase, then from Debit, then 0. A zero or negative
                // result is rejected.
                var baseAmt = MoneyMath.Round(row.TaxableBase ?? row.Debit ?? 0m, dec);
                if (baseAmt <= 0m) return ApiErrors.Validation("RCM taxable base must be greater than zero.");
                // When the row gives no tax code, the code "RCM" is looked up. The same default is
                // written on both VAT lines below.
                var (tax, terr) = await ResolveTaxCodeAsync(string.IsNullOrWhiteSpace(row.TaxCode) ? "RCM" : row.TaxCode);
                if (terr is not null) return terr;
                // For example, with a base of 1000 and a rate of 5, the VAT is 50.00. The lines
                // are then Dr expense 1000, Dr VAT input 50, Cr VAT output 50 and Cr payable 1000,
                // so debits equal credits.
                var vat = MoneyMath.Round(baseAmt * tax.Rate / 100m, dec);
                var (expense, exerr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, row.AccountCode, "accountCode", true, ct);
                if (exerr is not null) return exerr;
                var (vatIn, valInErr) = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "VatInput", ct);
                // A lookup error and a missing account produce the same message, so the resolver's
                // own error is not returned.
                if (valInErr is not null || vatIn is null) return ApiErrors.Validation("no VAT Input account configured.");
                var (vatOut, valOutErr) = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "VatOutput", ct);
                if (valOutErr is not null || vatOut is null) return ApiErrors.Validation("no VAT Output account configured.");
                var (payable, payErr) = await ResolveAccountCodeByTypeAsync(conn, tx, companyId, "Payable", ct);
                if (payErr is not null || payable is null) return ApiErrors.Validation("no Payables account configured.");
                var (rcmParty, _) = await ResolvePartyAsync(row.PartyCode);
                var pid = rcmParty ?? headerPartyId;
                // The row's party is preferred, falling back to the header party. If the header
                // had none, the row's party is promoted so that the doc still gets a party.
                if (headerPartyId is null) headerPartyId = pid;
                var (rcmCostCenter, rccErr) = await ResolveCostCenterCodeAsync(conn, tx, companyId, row.CostCenterCode, ct);
                if (rccErr is not null) return rccErr;
                var (rcmJobCenter, rjcErr) = await ResolveJobCenterCodeAsync(conn, tx, companyId, row.JobCenterCode, ct);
                if (rjcErr is not null) return rjcErr;
                var (rcmProjectCenter, rpcErr) = await ResolveProjectCenterCodeAsync(conn, tx, companyId, row.ProjectCenterCode, ct);
                if (rpcErr is not null) return rpcErr;
                var expLine = new Dictionary<string, object?>
                {
                    ["accountCode"] = expense,
                    ["debit"] = baseAmt,
                    ["credit"] = 0m,
                    ["narration"] = "RCM expense",
                };
                // The cost, job and project centres are added only to the expense line, and only
                // when they resolved to a value.
                if (rcmCostCenter is not null)
                    expLine["costCenterCode"] = rcmCostCenter;
                if (rcmJobCenter is not null)
                    expLine["jobCenterCode"] = rcmJobCenter;
                if (rcmProjectCenter is not null)
                    expLine["projectCenterCode"] = rcmProjectCenter;
                lines.Add(expLine);
                lines.Add(new Dictionary<string, object?>
                {
                    ["accountCode"] = vatIn,
                    ["debit"] = vat,
                    ["credit"] = 0m,
                    ["narration"] = "RCM VAT input",
                    ["taxCode"] = string.IsNullOrWhiteSpace(row.TaxCode) ? "RCM" : row.TaxCode.Trim().ToUpperInvariant(),
                    ["vatDirection"] = "INPUT",
                    ["taxable"] = baseAmt,
                    ["vat"] = vat,
                });
                lines.Add(new Dictionary<string, object?>
                {
                    ["accountCode"] = vatOut,
                    ["debit"] = 0m,
                    ["credit"] = vat,
                    ["narration"] = "RCM VAT output",
                    ["taxCode"] = string.IsNullOrWhiteSpace(row.TaxCode) ? "RCM" : row.TaxCode.Trim().ToUpperInvariant(),
                    ["vatDirection"] = "OUTPUT",
                    ["taxable"] = baseAmt,
                    ["vat"] = vat,
                });
                lines.Add(new Dictionary<string, object?>
                {
                    ["accountCode"] = payable,
                    ["debit"] = 0m,
                    ["credit"] = baseAmt,
                    ["narration"] = "RCM payable",
                    ["partyId"] = pid?.ToString(),
                });
            }
            else
            {
                // The company country is read once, outside the loop, and reused for every line's
                // tax-id check.
                var companyCountry = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                    "SELECT country FROM company WHERE id = @C", new { C = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
                for (var i = 0; i < req.Lines.Count; i++)
                {
                    var row = req.Lines[i];
                    // Error messages carry the line index, so a client can locate the failing row.
                    if (string.IsNullOrWhiteSpace(row.AccountCode))
                        return ApiErrors.Validation($"lines[{i}].accountCode is required.");
                    var (normAccount, accErr) = await ResolvePostingAccountCodeAsync(conn, tx, companyId, row.AccountCode, $"lines[{i}].accountCode", true, ct);
                    if (accErr is not null) return accErr;
                    var debit = MoneyMath.Round(row.Debit ?? 0m, dec);
                    var credit = MoneyMath.Round(row.Credit ?? 0m, dec);
                    // The sign is checked after rounding, so a tiny negative amount that rounds to
                    // zero is accepted.
                    if (debit < 0m || credit < 0m)
                        return ApiErrors.Validation($"lines[{i}]: debit/credit cannot be negative.");
                    var (party, _) = await ResolvePartyAsync(row.PartyCode);
                    var line = new Dictionary<string, object?>
                    {
                        ["accountCode"] = normAccount,
                        ["debit"] = debit,
                        ["credit"] = credit,
                        ["narration"] = row.Narration,
                    };
                    if (party is not null) line["partyId"] = party.ToString();
                    var (cc, ccErr) = await ResolveCostCenterCodeAsync(conn, tx, companyId, row.CostCenterCode, ct);
                    if (ccErr is not null) return ccErr;
                    if (cc is not null)
                        line["costCenterCode"] = cc;
                    var (jc, jcErr) = await ResolveJobCenterCodeAsync(conn, tx, companyId, row.JobCenterCode, ct);
                    if (jcErr is not null) return jcErr;
                    if (jc is not null)
                        line["jobCenterCode"] = jc;
                    var (proj, projErr) = await ResolveProjectCenterCodeAsync(conn, tx, companyId, row.ProjectCenterCode, ct);
                    if (projErr is not null) return projErr;
                    if (proj is not null)
                        line["projectCenterCode"] = proj;
                    // Tax fields are added only when the line carries a tax code. Untaxed lines
                    // pass through as plain debit and credit lines.
                    if (!string.IsNullOrWhiteSpace(row.TaxCode))
                    {
                        var (tax, terr) = await ResolveTaxCodeAsync(row.TaxCode);
                        if (terr is not null) return terr;
                        // An unrecognised direction normalises to null and falls back to
                        // DefaultVatDirection.
                        var dir = NormalizeVatDir(row.VatDirection) ?? DefaultVatDirection();
                        var taxable = MoneyMath.Round(row.TaxableBase ?? 0m, dec);
                        var v = MoneyMath.Round(row.Vat ?? 0m, dec);
                        if (taxable == 0m)
                            return ApiErrors.Validation($"lines[{i}]: taxableBase is required with a tax code.");
                        // A zero VAT passes the sign check with either sign of base. It is then
                        // caught by the tolerance check unless the expected VAT is within 0.02.
                        if ((taxable < 0m && v > 0m) || (taxable > 0m && v < 0m))
                            return ApiErrors.Validation($"lines[{i}]: taxable and VAT must both be positive or both negative.");
                        // For example, a base of 200 at rate 5 expects 10.00. A VAT of 10.01
                        // passes, while 10.03 is rejected.
                        var expected = MoneyMath.Round(taxable * tax.Rate / 100m, dec);
                        if (Math.Abs(v - expected) > 0.02m)
                            return ApiErrors.Validation($"lines[{i}]: VAT {v} must equal base × rate ({expected}) within ±0.02.");
                        // A non-null result from TaxIdRules.Problem is the rejection message,
                        // prefixed with the line index.
                        var trnProblem = TaxIdRules.Problem(companyCountry, row.Trn);
                        if (trnProblem is not null) return ApiErrors.Validation($"lines[{i}]: {trnProblem}");
                        line["taxCode"] = row.TaxCode.Trim().ToUpperInvariant();
                        line["vatDirection"] = dir;
                        line["taxable"] = taxable;
                        line["vat"] = v;
                        if (!string.IsNullOrWhiteSpace(row.Trn)) line["trn"] = row.Trn!.Trim();
                    }
                    lines.Add(line);
                }
            }

            // The voucher type, supplier invoice fields and built lines go through DocsApi's
            // shared taxable-journal checks before anything is inserted.
            IResult? vfdErr = await DocsApi.ValidateTaxableJournalAsync(conn, tx, companyId, vtype, new DocSubmitRequest(SupplierInvoiceNo: req.SupplierInvoiceNo, SupplierInvoiceDate: req.SupplierInvoiceDate), lines, ct);
            if (vfdErr is not null) return vfdErr;

            // The built lines are stored in the doc's extra JSON, alongside the voucher type,
            // invoice fields and recurrence settings. Blank strings become null.
            var extra = JsonSerializer.Serialize(new
            {
                source = "TJV",
                voucherType = vtype,
                supplierInvoiceNo = NullIfBlank(req.SupplierInvoiceNo),
                supplierInvoiceDate = NullIfBlank(req.SupplierInvoiceDate),
                recurring = req.Recurring,
                autoReverseDate = NullIfBlank(req.AutoReverseDate),
                lines,
            }, WebJson);

            var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                @"SELECT base_currency FROM company WHERE id = @CompanyId",
                new { CompanyId = companyId }, tx, flags: CommandFlags.Buffered, cancellationToken: ct));
            // When the company's base currency is blank or not three characters, "AED" is used
            // instead.
            var cur = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
            if (cur.Length != 3) cur = "AED";
            // The doc number is a unique placeholder, "DRAFT-" followed by 32 hex characters. A
            // null date falls back to the company's local today. fx_rate is 1 because the doc is
            // in base currency.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, 'JV', @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @PartyId, @BaseCurrency, 1, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """,
                new
                {
                    CompanyId = companyId,
                    BranchId = branchId,
                    DocNo = $"DRAFT-{Guid.NewGuid():N}",
                    DocDate = docDate,
                    PartyId = headerPartyId,
                    BaseCurrency = cur,
                    Notes = NullIfBlank(req.Notes) ?? "Taxable journal voucher",
                    Extra = extra,
                    UserId = userId,
                }, tx, cancellationToken: ct));
            // The commit must happen before SubmitAsync, which works on the stored draft.
            await tx.CommitAsync(ct);
        }

        // Only a TalroriaPostingException triggers the draft discard and the mapped error
        // response.
        try
        {
            var result = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new TaxableJournalResult(result.DocId, result.DocNo, result.TotalDebit, result.TotalCredit));
        }
        catch (TalroriaPostingException pex)
        {
            await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
            return ApiErrors.FromPosting(pex);
        }
    }

    /// <summary>
    /// Settles an adjustment voucher with both trailing tag arguments set to null.
    /// </summary>
    public static Task<IResult> SettleAdjustmentAsync(AdjustmentJvRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, IPostingEngine posting, CancellationToken ct)
        => SettleAdjustmentTaggedAsync(req, ent, db, scope, posting, ct, null, null);

    /// <summary>
    /// Settles an adjustment voucher tagged for a garage job / stage (GarageStageInvoiceApi passes the
    /// journal's job, then the stage); both null for a plain settlement.
    /// </summary>
    internal static Task<IResult> SettleAdjustmentTaggedAsync(AdjustmentJvRequest req, IEntitlements ent, NpgsqlDataSource db, RequestScope scope,
        IPostingEngine posting, CancellationToken ct, Guid? garageJobId, Guid? garageStageId)
        => CreateAdjustmentJvAsync(req, ent, scope, db, posting, ct, garageStageId, garageJobId);

    /// <summary>
    /// Notes that are null or whitespace come back unchanged. Otherwise the trimmed body is checked
    /// against AdjustmentTypeLabels, and the first title it starts with (ignoring case) is swapped
    /// for its new label. Trailing spaces, dashes and middle dots are then stripped from the whole
    /// result. A body that matches no title is returned trimmed.
    /// </summary>
    internal static string? FriendlyAdjustmentNotes(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes)) return notes;
        var body = notes.Trim();
        foreach (var (title, newTitle) in AdjustmentTypeLabels)
        {
            if (body.StartsWith(title, StringComparison.OrdinalIgnoreCase))
                return (newTitle + body[title.Length..]).TrimEnd(' ', '-', '·');
        }
        return body;
    }

    /// <summary>
    /// Returns "INPUT" or "OUTPUT" in upper case, and null for anything else, which lets callers
    /// apply their own default.
    /// </summary>
    static string? NormalizeVatDir(string? d)
    {
        var u = d?.Trim().ToUpperInvariant();
        return u is "INPUT" or "OUTPUT" ? u : null;
    }

    /// <summary>
    /// Accepts exactly 15 digits after trimming. Null and any other character fail.
    /// </summary>
    static bool IsValidTrn(string? trn)
    {
        var s = trn?.Trim();
        return s is not null && s.Length == 15 && s.All(char.IsDigit);
    }

    /// <summary>
    /// Returns at most 25 in-transit transfer docs of the caller's company as a list. Each row
    /// gives its date as YYYY-MM-DD and its age in whole days.
    /// </summary>
    public static async Task<IResult> OpenTransitsAsync(IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        var gate = ApiErrors.FeatureGate(ent, Feature.CoreAccounting);
        if (gate is not null) return gate;
        var companyId = await scope.CompanyIdAsync(ct);
        await using var conn = await db.OpenConnectionAsync(ct);
        // The query keeps only submitted or amended CONTRA docs whose extra marks source IAT and
        // inTransit true, excluding deleted docs. A missing inTransit counts as false. Cleared
        // defaults to false and ToAccount to an empty string. Results run newest first by date,
        // then by doc number.
        var list = await conn.QueryAsync<OpenTransitRow>(new CommandDefinition("""
            SELECT d.id AS DocId, d.doc_no AS DocNo, to_char(d.doc_date, 'YYYY-MM-DD') AS Date,
                   d.grand_total AS Amount,
                   COALESCE(d.extra->>'toAccountCode', '') AS ToAccount,
                   COALESCE((d.extra->>'cleared')::boolean, false) AS Cleared,
                   (talroria_local_today(@CompanyId) - d.doc_date) AS AgeDays
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.doc_type = 'CONTRA'
              AND d.extra->>'source' = 'IAT' AND COALESCE((d.extra->>'inTransit')::boolean, false)
              AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
            ORDER BY d.doc_date DESC, d.doc_no DESC
            LIMIT 25
            """, new { CompanyId = companyId }, flags: CommandFlags.Buffered, cancellationToken: ct));
        return Results.Ok(list.AsList());
    }
}
