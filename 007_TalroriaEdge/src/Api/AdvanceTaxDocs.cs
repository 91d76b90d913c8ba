/*
 * Serves the advance endpoints and the hooks other document code calls around them. Issuing reads
 * the advance, checks its status, its VAT and that no live tax invoice exists, then allocates a
 * number and inserts a SUBMITTED ATI or ATP in one transaction. Refunding measures what is left
 * from gl_entry lines on the advance account and splits the refund into net and VAT. It commits a
 * DRAFT note with a payment line, hands it to the posting engine, and discards it if it is
 * refused. The listing, print and cancel hooks all follow the same ref_doc_id and against_doc_id
 * links back to the advance.
 */
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>
/// Holds no state: every handler gets its connection source, scope and services injected per
/// request, and all shared rows are read fresh from the database.
/// </summary>
internal static class AdvanceTaxDocs
{
    /// <summary>
    /// Registers the three advance routes. The credit-note route serves both sales and purchase
    /// sides, so it may produce an ACN or an ADN depending on the advance.
    /// </summary>
    internal static void MapTalroriaAdvanceTaxDocs(this IEndpointRouteBuilder api)
    {
        api.MapPost("/accounting/advances/{id:guid}/tax-invoice", IssueTaxInvoiceAsync);
        api.MapPost("/accounting/advances/{id:guid}/credit-note", RefundAsync);
        api.MapGet("/accounting/advances/{id:guid}/documents", DocumentsAsync);
    }

    // -------------------------------------------------------------------- issue

    /// <summary>
    /// File the advance's tax invoice. Nothing is guessed: the taxable amount and the VAT are the advance's own, signed off when it was received. The issuer files the customer's document for a sales advance and the supplier's for a purchase one, whose input VAT may only be claimed on the supplier's own invoice. The document is filed SUBMITTED and numbered on the date asked for (today when none is given); nothing in it posts.
    /// </summary>
    internal static async Task<IResult> IssueTaxInvoiceAsync(
        Guid id, IssueTaxInvoiceRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, DocNumbering numbering, CancellationToken ct)
    {
        // The feature gate runs before any database work, so a company without accounting never
        // opens a connection here.
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;

        // The company id scopes every query below. The user id stamps the new rows, and the user
        // object drives the per-document access check.
        var companyId = await scope.CompanyIdAsync(ct);
        var userId    = await scope.UserIdAsync(ct);
        var actor     = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);
        // The duplicate check, the number allocation and the insert share this transaction.
        // Returning early disposes it uncommitted, so nothing of a refused request is kept.
        await using var tx   = await conn.BeginTransactionAsync(ct);

        var adv = await LoadAdvanceAsync(conn, tx, companyId, id, ct);
        if (adv is null) return ApiErrors.NotFound($"Advance {id} not found.");

        // LoadAdvanceAsync without allowStage yields only ADR or ADP, so an ADR becomes an ATI and
        // the only other case, ADP, becomes an ATP.
        var docType = adv.DocType == "ADR" ? "ATI" : "ATP";
        if (DocsApi.RequireDocAccess(actor, docType, "create", adv.BranchId) is { } denied) return denied;
        // Only a posted advance (SUBMITTED or AMENDED) can carry a tax invoice; DRAFT and
        // CANCELLED advances are turned away.
        if (adv.Status is not ("SUBMITTED" or "AMENDED"))
            return ApiErrors.Validation($"{adv.DocNo} is {adv.Status}; a tax invoice is issued for a posted advance.");
        // A zero or negative VAT total means there is no tax to document, so no ATI or ATP is
        // created for it.
        if (adv.VatTotal <= 0)
            return ApiErrors.Validation("No VAT was charged on this advance, so it stays a plain advance receipt - there is no tax invoice to issue.");

        // A cancelled or deleted earlier tax invoice does not block a new one; any other live ATI
        // or ATP on this advance does.
        var existing = await conn.QuerySingleOrDefaultAsync<(Guid Id, string DocNo)?>(new CommandDefinition("""
            SELECT id AS Id, doc_no AS DocNo FROM doc
            WHERE ref_doc_id = @Id AND doc_type IN ('ATI', 'ATP') AND status <> 'CANCELLED' AND NOT is_deleted
            """, new { Id = id }, tx, cancellationToken: ct));
        if (existing is not null)
            return ApiErrors.Conflict("TAX_INVOICE_EXISTS", $"{adv.DocNo} already has tax invoice {existing.Value.DocNo}.");

        // A blank date falls back to today. A malformed one returns its validation error before
        // anything is numbered.
        var (dd, ddErr) = ParseDateOptional(req?.Date, "date", DateTime.Today);
        if (ddErr is not null) return ddErr;
        var docDate = dd!.Value;

        // The supplier particulars stay null for a customer ATI and are written as nulls into
        // extra. On a purchase ATP both are required: first the number is trimmed, then the date
        // must parse.
        string? supplierNo = null; DateTime? supplierDate = null;
        if (docType == "ATP")
        {
            supplierNo = string.IsNullOrWhiteSpace(req?.SupplierInvoiceNo) ? null : req!.SupplierInvoiceNo.Trim();
            if (supplierNo is null)
                return ApiErrors.Validation("The supplier's tax invoice number is required: input VAT on an advance is claimed only against the supplier's own tax invoice.");
            var (sd, sdErr) = ParseDateOptional(req?.SupplierInvoiceDate, "supplierInvoiceDate", null);
            if (sdErr is not null) return sdErr;
            if (sd is null) return ApiErrors.Validation("The supplier's tax invoice date is required.");
            supplierDate = sd;
        }

        // The default series must exist before numbering, or a company filing its first ATI or ATP
        // would have no line to allocate from.
        await EnsureSeriesAsync(conn, tx, companyId, docType, ct);
        string docNo;
        try
        {
            // The number is drawn on the document date, not on today, so a back-dated invoice
            // takes its number in the period of that date. A posting exception from numbering
            // becomes an API error.
            docNo = await numbering.AllocateAsync(conn, tx, companyId, adv.BranchId, docType, userId, ct, docDate);
        }
        catch (TalroriaPostingException ex)
        {
            return ApiErrors.FromPosting(ex);
        }

        // The source, the kind and the advance number go into extra. PrintParticularsAsync later
        // reads taxCode and supplierInvoiceNo back from it.
        var extra = JsonSerializer.Serialize(new
        {
            source = "ADVANCE_TAX_INVOICE",
            kind = docType == "ATI" ? "CUSTOMER" : "SUPPLIER",
            advanceDocNo = adv.DocNo,
            taxCode = adv.TaxCode,
            supplierInvoiceNo = supplierNo,
            supplierInvoiceDate = supplierDate?.ToString("yyyy-MM-dd")
        });

        // The amounts are copied unchanged from the advance, with subtotal and taxable both set to
        // its taxable. The advance's cheque block is merged into extra; jsonb_strip_nulls drops
        // the key when the advance has none. ref_doc_id ties the invoice to the advance for every
        // later lookup.
        var newId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
            INSERT INTO doc
              (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate,
               subtotal, taxable, vat_total, grand_total, notes, extra, ref_doc_id, posted_at, posted_by, updated_by)
            VALUES
              (@CompanyId, @BranchId, @DocType, @DocNo, @DocDate, 'SUBMITTED', @PartyId, @Currency, @FxRate,
               @Taxable, @Taxable, @Vat, @Gross, @Notes,
               @Extra::jsonb || jsonb_strip_nulls(jsonb_build_object('cheque', (SELECT extra->'cheque' FROM doc WHERE id = @AdvanceId))), @AdvanceId, now(), @UserId, @UserId)
            RETURNING id
            """, new
        {
            CompanyId = companyId, BranchId = adv.BranchId, DocType = docType, DocNo = docNo, DocDate = docDate,
            PartyId = adv.PartyId, Currency = adv.Currency, FxRate = adv.FxRate,
            Taxable = adv.Taxable, Vat = adv.VatTotal, Gross = adv.GrandTotal,
            Notes = string.IsNullOrWhiteSpace(req?.Notes) ? null : req!.Notes!.Trim(),
            Extra = extra, AdvanceId = id, UserId = userId
        }, tx, cancellationToken: ct));
        // The commit happens only after the insert succeeds, so the allocated number and the
        // document are kept together or not at all.
        await tx.CommitAsync(ct);

        return Results.Ok(new TaxInvoiceResult(newId, docNo, docType, docDate.ToString("yyyy-MM-dd"),
            adv.Taxable, adv.VatTotal, adv.GrandTotal));
    }

    // -------------------------------------------------------------------- refund

    /// <summary>
    /// Give back what is left of an advance: the customer's deposit, a purchase advance that was never applied, or the unused credit of a stage invoice. A draft note is created against the advance - ACN on a sales or stage side, ADN on a purchase side - with a payment line that mirrors the advance's own tender (or the mode asked for), and is then submitted through the posting engine; a refused draft is discarded. What is left is read from gl_entry on the advance account. A stage advance is given back only once an invoice has drawn on it and its receivable is settled.
    /// </summary>
    internal static async Task<IResult> RefundAsync(
        Guid id, RefundRequest? req, IEntitlements ent, NpgsqlDataSource db,
        RequestScope scope, IPostingEngine posting, CancellationToken ct)
    {
        // Same gate-then-scope order as issuing. The refund opens its own transaction only for the
        // draft, and submission happens after it commits.
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId    = await scope.UserIdAsync(ct);
        var actor     = await scope.UserAsync(ct);

        Guid docId;
        string noteType;
        decimal net, vat, gross;

        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // allowStage lets a stage invoice (STI) be refunded as well as an ADR or ADP. The
            // issue and listing endpoints do not accept one.
            var adv = await LoadAdvanceAsync(conn, tx, companyId, id, ct, allowStage: true);
            if (adv is null) return ApiErrors.NotFound($"Advance {id} not found.");

            var isStage = adv.DocType == "STI";
            var isSale  = adv.DocType is "ADR" or "STI";
            // An ADR or STI is a sales-side advance and gets an ACN; an ADP gets an ADN. Access is
            // checked on the note type being created, not on the advance.
            noteType = isSale ? "ACN" : "ADN";
            if (DocsApi.RequireDocAccess(actor, noteType, "create", adv.BranchId) is { } deniedNote) return deniedNote;
            if (adv.Status is not ("SUBMITTED" or "AMENDED"))
                return ApiErrors.Validation($"{adv.DocNo} is {adv.Status}; only a posted advance can be given back.");
            // The note must carry the advance's party. An advance without one stops here rather
            // than producing a party-less note.
            if (adv.PartyId is not { } partyId) return ApiErrors.Validation($"{adv.DocNo} has no party.");

            var (rd, rdErr) = ParseDateOptional(req?.Date, "date", DateTime.Today);
            if (rdErr is not null) return rdErr;
            var docDate = rd!.Value;

            // Zero or a negative amount is refused. A null amount is not an error: it means give
            // back everything that is left.
            if (req?.Amount is { } asked && asked <= 0) return ApiErrors.Validation("amount must be greater than zero.");

            // Of several non-group accounts of the type, the one with the lowest code is used. The
            // gl_entry sums below are read only on that account.
            var accountType = isStage ? "StageBilling"
                : isSale ? "CustomerAdvance" : "SupplierAdvance";
            var accountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition("""
                SELECT id FROM account
                WHERE company_id = @CompanyId AND account_type = @Type AND NOT is_group AND NOT is_deleted
                ORDER BY code LIMIT 1
                """, new { CompanyId = companyId, Type = accountType }, tx, cancellationToken: ct));
            if (accountId is null)
                return ApiErrors.Validation($"No {accountType} account is mapped in this company's chart.");

            // Drawn: what the advance itself put on the account; returned: what later documents took back off it.
            var growing = isSale ? "g.credit - g.debit" : "g.debit - g.credit";
            // The two SQL fragments come only from these fixed literals, never from request input,
            // and are spliced into the query text. On a sales advance the advance itself credits
            // the account, and later documents debit it against the advance; on a purchase advance
            // the signs are reversed.
            var leftOn = isSale ? "g.debit - g.credit" : "g.credit - g.debit";
            var (drawnGross, returnedGross) = await conn.QuerySingleAsync<(decimal, decimal)>(new CommandDefinition($"""
                SELECT COALESCE((SELECT SUM({growing}) FROM gl_entry g
                                 WHERE g.doc_id = @DocId AND g.account_id = @AccountId AND NOT g.is_deleted), 0),
                       COALESCE((SELECT SUM({leftOn}) FROM gl_entry g
                                 WHERE g.against_doc_id = @DocId AND g.account_id = @AccountId AND NOT g.is_deleted), 0)
                """, new { DocId = id, AccountId = accountId }, tx, cancellationToken: ct));

            // Both sums are in the ledger's amounts. For example, if the advance put 1000 on the
            // account and later documents took back 400, then 600 is left. An advance with nothing
            // drawn, or one taken back in full, is refused.
            var remainingGross = drawnGross - returnedGross;
            if (drawnGross <= 0 || remainingGross <= 0)
                return ApiErrors.Validation($"Nothing is left of {adv.DocNo}: it has been applied or refunded in full.");

            // A stage advance is given back only once an invoice has drawn on it and the receivable it
            // brought in is settled; until then its credit is set against what the customer owes.
            if (isStage)
            {
                // Drew is true when any SI line was booked on the advance account against this
                // stage invoice. Owed is the receivable the stage invoice booked minus what later
                // documents credited against it, so a result of 0 means it is settled.
                var due = await conn.QuerySingleAsync<(bool Drew, decimal Owed)>(new CommandDefinition("""
                    SELECT EXISTS (SELECT 1 FROM gl_entry g JOIN doc x ON x.id = g.doc_id AND x.doc_type = 'SI'
                                   WHERE g.against_doc_id = @DocId AND g.account_id = @AccountId AND NOT g.is_deleted),
                           COALESCE((SELECT SUM(g.debit - g.credit) FROM gl_entry g JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
                                     WHERE g.doc_id = @DocId AND NOT g.is_deleted), 0)
                           - COALESCE((SELECT SUM(g.credit - g.debit) FROM gl_entry g JOIN account a ON a.id = g.account_id AND a.account_type = 'Receivable'
                                       WHERE g.against_doc_id = @DocId AND NOT g.is_deleted), 0)
                    """, new { DocId = id, AccountId = accountId }, tx, cancellationToken: ct));
                if (!due.Drew)
                    return ApiErrors.Validation($"{adv.DocNo} is not deducted on any invoice yet. Cancel it with its credit note instead.");
                // A small tolerance of 0.005 keeps rounding residue on the receivable from
                // blocking a refund of a fully paid stage invoice.
                if (due.Owed > 0.005m)
                    return ApiErrors.Validation($"{adv.DocNo} is not fully paid, so there is no money to give back. Set its credit against what the customer owes instead.");

                // A stage invoice may have no payment line to copy, so the caller must name a mode
                // explicitly before the refund is built.
                if (string.IsNullOrWhiteSpace(req?.ModeCode))
                    return ApiErrors.Validation("Choose how the money goes back: cash, card or bank.");
            }

            // The advance currency's decimals set every rounding of document-currency amounts
            // below. A missing currency row falls back to 2.
            var decimals = MoneyMath.NormalizeDecimals((await conn.ExecuteScalarAsync<int?>(
                    new CommandDefinition("SELECT decimals FROM currency WHERE UPPER(code) = @Code AND NOT is_deleted",
                        new { Code = adv.Currency.ToUpperInvariant() }, tx, cancellationToken: ct)))
                .GetValueOrDefault(2));

            // The base currency comes from the company, with AED when the column is null. Its
            // decimals round the base-currency share of a partial refund.
            var baseCode = (await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct)) ?? "AED").Trim().ToUpperInvariant();
            var basedec = MoneyMath.NormalizeDecimals((await conn.ExecuteScalarAsync<int?>(
                    new CommandDefinition("SELECT decimals FROM currency WHERE UPPER(code) = @Code AND NOT is_deleted",
                        new { Code = baseCode }, tx, cancellationToken: ct)))
                .GetValueOrDefault(2));

            // A rate of zero or below is treated as 1, so the divisions and multiplications below
            // never use it.
            var fx = adv.FxRate <= 0m ? 1m : adv.FxRate;
            // What is left of the advance in its own currency, by the share of the account not yet returned.
            var docTaxable = adv.GrandTotal - MoneyMath.Round(adv.GrandTotal * returnedGross / drawnGross, decimals);
            // What comes back in the document's own currency.
            var remainingDoc = fx == 1m ? remainingGross : MoneyMath.Round(remainingGross / fx, decimals);
            // The part of what is left the amount given back covers - in full when none is asked.
            decimal netDoc;
            // A partial amount is scaled from the advance's total to the account remainder.
            // Continuing the example, asking 315 of 630 gives netDoc = round(315*600/630) = 300.
            if (req?.Amount is { } wanted && wanted < docTaxable)
                netDoc = MoneyMath.Round(wanted * remainingDoc / docTaxable, decimals);
            else
            {
                // An amount may exceed what is left by half a unit of the last decimal place
                // (0.005 at 2 decimals) and still be treated as the whole. Anything larger is
                // refused.
                if (req?.Amount is { } over && over > docTaxable + MoneyMath.Round(0.5m / (decimal)Math.Pow(10, decimals), decimals + 1))
                    return ApiErrors.Validation($"The refund {over} is more than the {docTaxable} that is left of {adv.DocNo}.");
                netDoc = remainingDoc;
            }
            // A tiny partial amount can round to zero net. It is refused rather than posting an
            // empty note.
            if (netDoc <= 0) return ApiErrors.Validation("The refund is too small to carry a net amount.");

            // The refund in base currency: all that is left when the whole is given back, else the converted share.
            var gr = netDoc == remainingDoc ? remainingGross : MoneyMath.Round(netDoc * fx, basedec);
            // The gross this share settles, in the advance's own currency.
            var gg = MoneyMath.Round(adv.GrandTotal * (returnedGross + gr) / drawnGross, decimals)
                   - MoneyMath.Round(adv.GrandTotal * returnedGross / drawnGross, decimals);
            // VAT is whatever the gross exceeds the net by: 315 - 300 = 15 in the example, and 630
            // - 600 = 30 for a full refund.
            net = netDoc; gross = gg; vat = gross - net;

            // The mode the money leaves by mirrors the advance's own payment line unless another mode is asked for.
            var tender = await conn.QuerySingleOrDefaultAsync<(string Mode, Guid? ModeId, Guid? BankAccountId, string? RefNo)?>(new CommandDefinition("""
                SELECT mode AS Mode, mode_id AS ModeId, bank_account_id AS BankAccountId, ref_no AS RefNo
                FROM doc_payment WHERE doc_id = @Id AND NOT is_deleted ORDER BY id LIMIT 1
                """, new { Id = id }, tx, cancellationToken: ct));
            // A stage advance may have no payment line of its own; a sales or purchase advance must have one.
            if (tender is null && !isStage)
                return ApiErrors.Validation($"{adv.DocNo} has no payment line to mirror.");
            // With no line to mirror (a stage advance), the mode starts as CASH with no mode id or
            // bank account, and the required ModeCode below replaces it.
            var mode = tender?.Mode ?? "CASH";
            Guid? modeId = tender?.ModeId;
            Guid? bankAccountId = tender?.BankAccountId;

            // For a stage refund, a plain CASH, CARD or BANK code is accepted as the mode even
            // when the company has no active mode of that code; the mode id is then left null. Any
            // other code must be an active company mode, and the note takes that mode's Kind and
            // id.
            if (!string.IsNullOrWhiteSpace(req?.ModeCode))
            {
                var code = req.ModeCode!.Trim().ToUpperInvariant();
                var overrideMode = await PaymentModesApi.FindByCodeAsync(conn, tx, companyId, code, ct);
                if (isStage && (overrideMode is null || !overrideMode.IsActive) && code is "CASH" or "CARD" or "BANK")
                {
                    mode = code;
                    modeId = null;
                }
                else
                {
                    if (overrideMode is null || !overrideMode.IsActive)
                        return PaymentModesApi.Unprocessable("UNKNOWN_MODE", $"modeCode '{req.ModeCode}' is not an active payment mode in this company.");
                    // A CREDIT-kind mode would move no money, so it cannot carry a refund.
                    if (overrideMode.Kind == "CREDIT")
                        return ApiErrors.Validation("A refund goes back by cash, card or bank, not on credit.");
                    mode = overrideMode.Kind;
                    modeId = overrideMode.Id;
                }
            }
            // A bank account code, matched upper-cased among active accounts, replaces the
            // mirrored bank account. An unknown code is refused rather than silently keeping the
            // old one.
            if (!string.IsNullOrWhiteSpace(req?.BankAccountCode))
            {
                bankAccountId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                    "SELECT id FROM bank_account WHERE company_id = @CompanyId AND code = @Code AND is_active AND NOT is_deleted",
                    new { CompanyId = companyId, Code = req.BankAccountCode!.Trim().ToUpperInvariant() }, tx, cancellationToken: ct));
                if (bankAccountId is null)
                    return ApiErrors.Validation($"bankAccountCode '{req.BankAccountCode}' is not an active bank account.");
            }

            // The default series for the note type is created now, inside the same transaction as
            // the draft.
            await EnsureSeriesAsync(conn, tx, companyId, noteType, ct);

            // The advance id and the net being returned are recorded in extra under
            // stageApplications for an STI and advanceApplications otherwise. The advance's tax
            // code is carried on the non-stage note only.
            var refunds = new[] { new { docId = id.ToString(), amount = netDoc } };
            var extra = isStage
                ? JsonSerializer.Serialize(new { source = "ADVANCE_REFUND", kind = "STAGE", advanceDocNo = adv.DocNo, stageApplications = refunds })
                : JsonSerializer.Serialize(new { source = "ADVANCE_REFUND", kind = isSale ? "CUSTOMER" : "SUPPLIER", advanceDocNo = adv.DocNo, taxCode = adv.TaxCode, advanceApplications = refunds });

            // The draft takes a unique placeholder number built from a fresh GUID, and only its
            // grand total is set. ref_doc_id links it to the advance, so the listing and print
            // code find it.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition("""
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate, grand_total, notes, extra, ref_doc_id, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @DocType, @DocNo, @DocDate, 'DRAFT', @PartyId, @Currency, @FxRate, @Gross, @Notes, @Extra::jsonb, @AdvanceId, @UserId)
                RETURNING id
                """, new
            {
                CompanyId = companyId, BranchId = adv.BranchId, DocType = noteType,
                DocNo = $"DRAFT-{Guid.NewGuid():N}", DocDate = docDate, PartyId = partyId,
                Currency = adv.Currency, FxRate = fx, Gross = gross,
                Notes = string.IsNullOrWhiteSpace(req?.Notes) ? isStage ? $"Unused credit of stage invoice {adv.DocNo} refunded" : isSale ? $"Unused advance {adv.DocNo} refunded" : $"Unused advance {adv.DocNo} returned by the supplier" : req!.Notes!.Trim(),
                Extra = extra, AdvanceId = id, UserId = userId
            }, tx, cancellationToken: ct));

            // The payment line carries the gross in document currency and the advance's own
            // reference number, with the mode and bank account settled above.
            await conn.ExecuteAsync(new CommandDefinition("""
                INSERT INTO doc_payment (doc_id, mode, amount, ref_no, bank_account_id, mode_id, updated_by)
                VALUES (@DocId, @Mode, @Amount, @RefNo, @BankAccountId, @ModeId, @UserId)
                """, new { DocId = docId, Mode = mode, Amount = gross, RefNo = tender?.RefNo, BankAccountId = bankAccountId, ModeId = modeId, UserId = userId }, tx, cancellationToken: ct));

            // The draft and its payment line are committed before submission, so the posting
            // engine sees them as an existing document.
            await tx.CommitAsync(ct);
        }

        try
        {
            // The submitted note's id and number come from the engine's result; net, VAT and gross
            // are the figures worked out above.
            var result = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new RefundResult(result.DocId, result.DocNo, noteType, net, vat, gross));
        }
        catch (TalroriaPostingException ex)
        {
            // A refused submission leaves a committed draft behind, so it is removed before the
            // posting error is returned.
            await InventoryTransactionsApi.DiscardRefusedDraftAsync(db, docId, ct);
            return ApiErrors.FromPosting(ex);
        }
    }

    // -------------------------------------------------------------- documents

    /// <summary>
    /// Every tax-side document anchored on an advance, and every posted invoice that applied it, for the advance number's drill-down; listed by date and number.
    /// </summary>
    internal static async Task<IResult> DocumentsAsync(
        Guid id, IEntitlements ent, NpgsqlDataSource db, RequestScope scope, CancellationToken ct)
    {
        // This read-only listing uses no transaction. The advance is loaded without allowStage, so
        // a stage invoice id gives 404.
        if (ApiErrors.FeatureGate(ent, Feature.Accounting) is { } gate) return gate;

        var companyId = await scope.CompanyIdAsync(ct);
        var actor     = await scope.UserAsync(ct);

        await using var conn = await db.OpenConnectionAsync(ct);

        var adv = await LoadAdvanceAsync(conn, null, companyId, id, ct);
        if (adv is null) return ApiErrors.NotFound($"Advance {id} not found.");

        // Viewing is checked against the advance's own type and branch, not against each listed
        // document.
        if (DocsApi.RequireDocAccess(actor, adv.DocType, "view", adv.BranchId) is { } denied) return denied;

        // The tax-side documents directly anchored on the advance. A cancelled one is listed too, so it
        // shows that one was issued and then cancelled with its advance.
        var linked = (await conn.QueryAsync<(Guid Id, string DocNo, string DocType, string Date, string Status,
                                             decimal Taxable, decimal Vat, decimal Gross, string? Detail)>(new CommandDefinition("""
            SELECT id AS Id, doc_no AS DocNo, doc_type AS DocType, doc_date::text AS Date, status AS Status, taxable AS Taxable, vat_total AS Vat,
                   grand_total AS Gross, extra->>'supplierInvoiceNo' AS Detail
            FROM doc
            WHERE ref_doc_id = @Id AND company_id = @CompanyId AND doc_type IN ('ATI', 'ATP', 'ACN', 'ADN') AND NOT is_deleted
            ORDER BY doc_date, doc_no
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct))).ToList();

        // The posted invoices that set the advance against what the party owes, found by their gl_entry
        // lines against it.
        var applied = (await conn.QueryAsync<(Guid Id, string DocNo, string DocType, string Date, string Status,
                                              decimal Net, decimal Vat, decimal Gross)>(new CommandDefinition("""
            SELECT d.id AS Id, d.doc_no AS DocNo, d.doc_type AS DocType, d.doc_date::text AS Date, d.status AS Status,
                   COALESCE((SELECT SUM(ABS(g.debit - g.credit)) FROM gl_entry g WHERE g.doc_id = d.id AND g.against_doc_id = @Id AND NOT g.is_deleted), 0) AS Net,
                   COALESCE((SELECT SUM(ABS(v.vat)) FROM vat_entry v WHERE v.doc_id = d.id AND NOT v.is_deleted AND v.vat < 0), 0) AS Vat,
                   d.grand_total AS Gross
            FROM doc d
            WHERE d.company_id = @CompanyId AND d.doc_type IN ('SI', 'PI') AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = d.id AND g.against_doc_id = @Id AND NOT g.is_deleted)
            ORDER BY d.doc_date, d.doc_no
            """, new { Id = id, CompanyId = companyId }, cancellationToken: ct))).ToList();

        // Only an ATP with a supplier invoice number gets a detail line; every other linked
        // document shows none.
        static string? DetailOf(string docType, string? extra) => docType switch
        {
            "ATP" when extra is not null => $"Supplier invoice {extra}",
            _ => null
        };

        var rows = new List<AdvanceDocumentDto>();
        foreach (var r in linked)
            rows.Add(new AdvanceDocumentDto(
                r.Id, r.DocNo, r.DocType, DocTypeNames.NameOf(r.DocType), r.Date, r.Status,
                r.Taxable, r.Vat, r.Gross,
                DetailOf(r.DocType, r.Detail)));
        foreach (var a in applied)
            rows.Add(new AdvanceDocumentDto(
                a.Id, a.DocNo, a.DocType, DocTypeNames.NameOf(a.DocType), a.Date, a.Status,
                a.Net, a.Vat, a.Gross, "Applied this advance"));

        // Both lists are merged and sorted on the date text, then the number, so applied invoices
        // interleave with notes in one timeline.
        return Results.Ok(rows
            .OrderBy(r => r.Date).ThenBy(r => r.DocNo)
            .ToList());
    }

    /// <summary>
    /// The customer/supplier-facing particulars of a tax invoice or advance credit/debit note, for the PDF render (DocsApi.GetPdfAsync), or NULL when docId is not one of those.
    /// </summary>
    internal static async Task<AdvanceTaxInvoiceDto?> PrintParticularsAsync(
        NpgsqlConnection conn, Guid companyId, Guid docId, CancellationToken ct)
    {
        // The left join keeps a document whose advance row is missing or deleted; the advance
        // fields then come back null.
        var d = await conn.QuerySingleOrDefaultAsync<PrintRow>(new CommandDefinition("""
            SELECT d.doc_type AS DocType, d.currency AS Currency, d.taxable AS Taxable, d.vat_total AS Vat, d.grand_total AS Gross,
                   d.extra->>'taxCode' AS TaxCode, d.ref_doc_id AS AdvanceId, d.extra->>'supplierInvoiceNo' AS SupplierNo,
                   a.doc_no AS AdvanceNo, a.doc_date::text AS AdvanceDate, a.currency AS AdvanceCurrency
            FROM doc d LEFT JOIN doc a ON a.id = d.ref_doc_id AND NOT a.is_deleted
            WHERE d.id = @Id AND d.company_id = @CompanyId AND NOT d.is_deleted
            """, new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
        if (d is null) return null;
        // Any other document type returns null, so the PDF render falls back to its normal layout.
        if (d.DocType is not ("ATI" or "ATP" or "ACN" or "ADN")) return null;

        // The currency carries 0, 2 or 3 places now; this figure is money, so its scale follows the
        // invoice's own currency rather than being hard-wired to two.
        var decimals = MoneyMath.NormalizeDecimals((await conn.ExecuteScalarAsync<int?>(
                new CommandDefinition("SELECT decimals FROM currency WHERE code = @Code AND NOT is_deleted",
                    new { Code = d.Currency }, cancellationToken: ct)))
            .GetValueOrDefault(2));
        // A missing or unknown tax code gives rate 0, which drops the percentage from the VAT
        // label below.
        var rate = string.IsNullOrWhiteSpace(d.TaxCode) ? 0m : await conn.ExecuteScalarAsync<decimal?>(new CommandDefinition(
            "SELECT rate FROM tax_code WHERE code = @Code AND NOT is_deleted", new { Code = d.TaxCode }, cancellationToken: ct)) ?? 0m;

        // A sales tax invoice whose advance is linked to an order takes its wording from that link;
        // otherwise the situation is named in words.
        var inherited = d.DocType == "ATI" && d.AdvanceId is { } asAdvance
            ? await AdvanceOrderLink.InvoiceParticularsAsync(conn, companyId, asAdvance, ct)
            : null;
        string against;
        string description;
        if (inherited is not null)
        {
            against = inherited.Against;
            description = inherited.Description;
        }
        else if (d.DocType == "ATP")
        {
            against = $"Advance payment {d.AdvanceNo} to the supplier";
            description = "Advance payment made to the supplier";
        }
        else if (d.DocType == "ACN")
        {
            against = $"Refund of unused advance {d.AdvanceNo}";
            description = $"Credit for the unused part of advance receipt {d.AdvanceNo}";
        }
        else if (d.DocType == "ADN")
        {
            against = $"Unused advance {d.AdvanceNo} returned by the supplier";
            description = $"Debit for the unused part of advance payment {d.AdvanceNo}";
        }
        else
        {
            against = "Advance payment received on account";
            description = "Advance payment received";
        }

        // Each type gets an English title, an Arabic title and a reference label; any type not
        // named here, which can only be ADN, falls to the debit-note row.
        var (title, titleAr, refLabel) = d.DocType switch
        {
            "ATI" => ("TAX INVOICE (ADVANCE)", "فاتورة ضريبية (دفعة مقدمة)", "Tax Invoice No"),
            "ATP" => ("TAX INVOICE (ADVANCE PURCHASE)", "فاتورة ضريبية (دفعة مقدمة - مشتريات)", "Reference No"),
            "ACN" => ("CREDIT NOTE (ADVANCE RECEIVED)", "إشعار دائن (دفعة مقدمة مستلمة)", "Credit Note No"),
            _     => ("DEBIT NOTE (ADVANCE PAID)", "إشعار مدين (دفعة مقدمة مدفوعة)", "Debit Note No")
        };
        // The rate prints with up to two decimals, so 5 shows as "5%" and 12.5 as "12.5%".
        var vatLabel = rate <= 0 ? Money(d.Vat) : $"{Money(d.Vat)} ({rate:0.##}%)";
        return new AdvanceTaxInvoiceDto(true, title, titleAr, refLabel, d.TaxCode, rate,
            d.Taxable, d.Vat, d.Gross, d.Currency, d.AdvanceDate ?? "", against, description, vatLabel, null);

        // The number of zeros follows the currency's places: 1234.5 at 2 places gives "1,234.50".
        // At 0 places TrimEnd removes the trailing point, giving "1,235" for 1234.5.
        string Money(decimal v) => v.ToString("#,##0." + new string('0', Math.Max(0, decimals)), System.Globalization.CultureInfo.InvariantCulture).TrimEnd('.');
    }

    /// <summary>
    /// NULL when cancelling the tax invoice is fine (the usual case: the advance it covers is still unused). 409 when a posted document has already drawn on the advance; the user cancels that document first, then this.
    /// </summary>
    internal static async Task<IResult?> CheckCancelAsync(
        NpgsqlDataSource db, Guid companyId, Guid docId, string docType, CancellationToken ct)
    {
        // Only tax invoices are guarded. For any other type the cancel proceeds without a database
        // call.
        if (docType is not ("ATI" or "ATP")) return null;

        await using var conn = await db.OpenConnectionAsync(ct);
        var advanceId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
            "SELECT ref_doc_id FROM doc WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted",
            new { Id = docId, CompanyId = companyId }, cancellationToken: ct));
        // A tax invoice with no ref_doc_id, or one not found, is not blocked.
        if (advanceId is null) return null;

        // Any posted document other than the advance itself that has ledger lines against the
        // advance counts, so refund notes block as well as final invoices.
        var users = (await conn.QueryAsync<string>(new CommandDefinition("""
            SELECT d.doc_no FROM doc d
            WHERE d.company_id = @CompanyId AND d.id <> @Adv AND d.status IN ('SUBMITTED', 'AMENDED') AND NOT d.is_deleted
              AND EXISTS (SELECT 1 FROM gl_entry g WHERE g.doc_id = d.id AND g.against_doc_id = @Adv AND NOT g.is_deleted)
            ORDER BY d.doc_date, d.doc_no
            """, new { CompanyId = companyId, Adv = advanceId }, cancellationToken: ct))).ToList();
        // The conflict lists every blocking document number in date order, so the user knows which
        // to cancel first.
        return users.Count == 0 ? null
            : ApiErrors.Conflict("ADVANCE_USED", $"The advance this tax invoice covers has already been used by {string.Join(", ", users)}. Cancel that document first; a tax invoice that a final invoice refers to is not cancelled on its own.");
    }

    /// <summary>
    /// Cancelling an advance receipt or payment takes its live tax invoice with it: a tax invoice filed behind a cancelled advance would be tax on a document that no longer exists. Only those two types cancel an advance (an STI is settled by its refund, not cancelled). The user is journalled on the tax invoice's own row.
    /// </summary>
    internal static async Task AfterAdvanceCancelAsync(
        NpgsqlDataSource db, Guid companyId, Guid advanceId, string docType, Guid userId, CancellationToken ct)
    {
        // Only ADR and ADP cascade. For any other type, STI included, this returns before
        // connecting.
        if (docType is not ("ADR" or "ADP")) return;

        await using var conn = await db.OpenConnectionAsync(ct);
        // The update runs on its own connection with no transaction, and touches only live ATI or
        // ATP rows. A tax invoice already cancelled keeps its own updated_by.
        await conn.ExecuteAsync(new CommandDefinition("""
            UPDATE doc SET status = 'CANCELLED', updated_by = @UserId
            WHERE company_id = @CompanyId AND ref_doc_id = @Id AND doc_type IN ('ATI', 'ATP') AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted
            """, new { CompanyId = companyId, Id = advanceId, UserId = userId }, cancellationToken: ct));
    }

    // ------------------------------------------------------------------ shared

    private static async Task<AdvanceRow?> LoadAdvanceAsync(NpgsqlConnection conn, NpgsqlTransaction? tx,
        Guid companyId, Guid id, CancellationToken ct, bool allowStage = false) => await conn.QuerySingleOrDefaultAsync<AdvanceRow>(new CommandDefinition("""
        SELECT id AS Id, doc_type AS DocType, doc_no AS DocNo, doc_date::text AS Date, status AS Status, branch_id AS BranchId,
               party_id AS PartyId, currency AS Currency, fx_rate AS FxRate, grand_total AS GrandTotal,
               taxable AS Taxable, vat_total AS VatTotal, extra->>'taxCode' AS TaxCode
        FROM doc
        WHERE id = @Id AND company_id = @CompanyId AND NOT is_deleted
          AND (doc_type IN ('ADR', 'ADP') OR (@AllowStage AND doc_type = 'STI'))
        """, new { Id = id, CompanyId = companyId, AllowStage = allowStage }, tx, cancellationToken: ct));

    /// <summary>
    /// A company's numbering for a type grows a default FY-reset line the first time the type is used; an existing line is left alone.
    /// </summary>
    private static async Task EnsureSeriesAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, string docType, CancellationToken ct)
    {
        // The row is company-wide (null branch), padded to 5 with next number 1 and reset by
        // fiscal year, and prefixed with the type and a dash. The NOT EXISTS test makes a second
        // call a no-op.
        await conn.ExecuteAsync(new CommandDefinition("""
            INSERT INTO numbering_series (company_id, branch_id, doc_type, prefix, pad, next_no, fiscal_reset, period_kind)
            SELECT @CompanyId, NULL, @DocType, @Prefix, 5, 1, true, 'FY'
            WHERE NOT EXISTS (SELECT 1 FROM numbering_series n
                              WHERE n.company_id = @CompanyId AND n.doc_type = @DocType AND n.branch_id IS NULL AND NOT n.is_deleted)
            """, new { CompanyId = companyId, DocType = docType, Prefix = $"{docType}-" }, tx, cancellationToken: ct));
    }

    /// <summary>
    /// A blank text returns the fallback, which may be null; callers that need a value test for
    /// null themselves. The parse accepts only yyyy-MM-dd under the invariant culture and keeps the
    /// date part.
    /// </summary>
    private static (DateTime? Value, IResult? Error) ParseDateOptional(string? text, string field, DateTime? fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return (fallback, null);
        return DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? (d.Date, null)
            : (null, ApiErrors.Validation($"{field} must be a date as yyyy-MM-dd."));
    }

    // --------------------------------------------------------------- contracts

    internal sealed record IssueTaxInvoiceRequest(string? Date, string? SupplierInvoiceNo, string? SupplierInvoiceDate, string? Notes);
    /// <summary>
    /// Amount is what is being given back, in the advance's currency; null returns whatever is left of the advance.
    /// </summary>
    internal sealed record RefundRequest(decimal? Amount, string? Date, string? ModeCode, string? BankAccountCode, string? Notes);

    /// <summary>
    /// TaxInvoiceResult echoes the advance's own taxable, VAT and gross, since the issued invoice
    /// copies them unchanged.
    /// </summary>
    internal sealed record TaxInvoiceResult(Guid Id, string DocNo, string DocType, string Date, decimal Taxable, decimal Vat, decimal Gross);
    /// <summary>
    /// In RefundResult, Net and Gross are in the advance's currency, and Vat is their difference.
    /// </summary>
    internal sealed record RefundResult(Guid Id, string DocNo, string DocType, decimal Net, decimal Vat, decimal Gross);
    /// <summary>
    /// AdvanceDocumentDto gives both linked notes and applied invoices one shape. For an applied
    /// invoice, Net is the amount drawn against the advance and Vat covers the whole invoice.
    /// </summary>
    internal sealed record AdvanceDocumentDto(Guid Id, string DocNo, string DocType, string TypeName, string Date,
        string Status, decimal Net, decimal Vat, decimal Gross, string? Detail);

    /// <summary>
    /// AdvanceRow is filled by Dapper from the column aliases in LoadAdvanceAsync. Date is kept as
    /// text because it is only displayed, never computed with.
    /// </summary>
    private sealed class AdvanceRow
    {
        public Guid Id { get; set; }
        public string DocType { get; set; } = "";
        public string DocNo { get; set; } = "";
        public string Date { get; set; } = "";
        public string Status { get; set; } = "";
        public Guid? BranchId { get; set; }
        public Guid? PartyId { get; set; }
        public string Currency { get; set; } = "AED";
        public decimal FxRate { get; set; } = 1m;
        public decimal GrandTotal { get; set; }
        public decimal Taxable { get; set; }
        public decimal VatTotal { get; set; }
        public string? TaxCode { get; set; }
    }

    /// <summary>
    /// PrintRow is filled by the column aliases of the PrintParticularsAsync query. The advance
    /// fields are nullable because the advance is left-joined.
    /// </summary>
    private sealed class PrintRow
    {
        public string DocType { get; set; } = "";
        public string Currency { get; set; } = "AED";
        public decimal Taxable { get; set; }
        public decimal Vat { get; set; }
        public decimal Gross { get; set; }
        public string? TaxCode { get; set; }
        public Guid? AdvanceId { get; set; }
        public string? SupplierNo { get; set; }
        public string? AdvanceNo { get; set; }
        public string? AdvanceDate { get; set; }
    }
}
