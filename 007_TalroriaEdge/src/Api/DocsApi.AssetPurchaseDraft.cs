/*
 * Builds a new asset-purchase draft, or overwrites an existing one, inside the caller's connection
 * and transaction. It checks the amount, currency, supplier, supplier invoice number, dates,
 * fixed-asset account and tax code in turn. It then works out the VAT split and writes one doc row
 * whose extra column holds the JSON breakdown. Each check returns an error tuple early, so the doc
 * table is written only after every check passes. Committing or rolling back is left to whoever
 * owns the transaction.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Auth;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Asset Purchase AP draft builder — the write half of the fixed-asset
    /// capitalisation. A purchase bill for a fixed asset: the cost is
    /// capitalised to a Fixed Asset account the operator names, with VAT
    /// captured as input VAT (a reverse-charge tax code records both an INPUT
    /// and an OUTPUT tax line and leaves the bill's face VAT at zero).
    /// extra = { costAccountCode, taxable, vatAmount, supplierInvoiceNo,
    /// supplierInvoiceDate, taxLines }. Saves a new DRAFT, or updates an
    /// existing DRAFT (or a submitted/amended doc when amending).
    /// </summary>
    private static async Task<(Guid DocId, IResult? Error)> BuildAssetPurchaseDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string docType,
        DocSubmitRequest req, CancellationToken ct, Guid? existingDocId = null,
        bool allowPostedUpdate = false, TalroriaUser? actor = null)
    {
        // The pattern rejects both a missing amount and a zero or negative one before any database
        // round trip.
        if (req.Amount is null or <= 0)
            return (Guid.Empty, ApiErrors.Validation("amount must be greater than zero."));
        var rawAmount = req.Amount.Value;
        if (FieldLimits.Amount("amount", rawAmount) is { } amountErr)
            return (Guid.Empty, ApiErrors.Validation(amountErr));

        var requestedCurrency = req.Currency;
        var requestedFxRate = req.FxRate;
        // When an existing doc is saved without a currency, the currency and rate stored on that
        // doc are reused, so the helper below does not receive a blank currency.
        if (string.IsNullOrWhiteSpace(requestedCurrency) && existingDocId.HasValue)
        {
            var snapshot = await conn.QuerySingleOrDefaultAsync<StoredDocCurrencyRow>(
                new CommandDefinition("""
                    SELECT currency AS Currency, fx_rate AS FxRate
                    FROM doc
                    WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
                    """, new { DocId = existingDocId.Value, CompanyId = companyId }, transaction: tx,
                    cancellationToken: ct));
            if (snapshot is not null && !string.IsNullOrWhiteSpace(snapshot.Currency))
            {
                requestedCurrency = snapshot.Currency;
                // ??= keeps a rate the request did supply; only a missing rate is taken from the
                // stored row.
                requestedFxRate ??= snapshot.FxRate;
            }
        }

        var (fx, currencyError) = await ResolveDocCurrencyAsync(
            conn, tx, companyId, docType,
            requestedCurrency, requestedFxRate,
            ct);
        if (currencyError is not null)
            return (Guid.Empty, currencyError);

        // The taxable base is rounded to the document currency's decimals; for example, 1234.567
        // with 2 decimals becomes 1234.57 before any VAT is worked out from it.
        var taxable = MoneyMath.Round(rawAmount, fx.DocDecimals);
        var (party, partyError) = await ResolvePartyAsync(
            conn, tx, companyId,
            req.PartyId, req.PartyCode,
            required: true, salesSide: false, docType: docType, ct);
        if (partyError is not null)
            return (Guid.Empty, partyError);

        var invoiceNo = NullIfBlank(req.SupplierInvoiceNo);
        if (invoiceNo is null)
            return (Guid.Empty, ApiErrors.Validation("supplierInvoiceNo is required."));
        {
            // The match is case- and whitespace-insensitive, so " ab-12" and "AB-12" collide.
            // Cancelled and deleted docs are ignored, the search is limited to AP docs of the same
            // party, and the doc being updated is excluded.
            var dupDoc = await conn.ExecuteScalarAsync<Guid?>(
                new CommandDefinition("""
                    SELECT id FROM doc
                    WHERE company_id = @CompanyId AND doc_type = 'AP' AND party_id = @PartyId
                      AND status <> 'CANCELLED' AND NOT is_deleted
                      AND upper(trim(extra->>'supplierInvoiceNo')) = @InvoiceNo
                      AND (@ExistingDocId::uuid IS NULL OR id <> @ExistingDocId)
                    """,
                    new
                    {
                        CompanyId = companyId,
                        PartyId = party.Id,
                        InvoiceNo = invoiceNo.Trim().ToUpperInvariant(),
                        ExistingDocId = existingDocId
                    }, transaction: tx,
                    cancellationToken: ct));
            if (dupDoc is not null)
                return (Guid.Empty, ApiErrors.Validation(
                    $"supplier invoice '{invoiceNo}' is already posted against this supplier on Asset Purchase {dupDoc}."));
        }
        // A null date is allowed here; the SQL below replaces it with talroria_local_today().
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError is not null)
            return (Guid.Empty, dateError);
        // Supplier invoice date — optional.
        var (invoiceDate, invoiceDateError) = ParseOptionalDate(req.SupplierInvoiceDate, "supplierInvoiceDate");
        if (invoiceDateError is not null)
            return (Guid.Empty, invoiceDateError);

        var (assetAccountCode, assetError) = await ResolveFixedAssetAccountForDraftAsync(
            conn, tx, companyId, req.AccountCode, ct);
        if (assetError is not null)
            return (Guid.Empty, assetError);

        // Only code, rate and kind come back; the tax account is resolved elsewhere.
        var (taxCode, taxRate, taxKind, taxError) = await ResolveApTaxCodeForDraftAsync(conn, tx, req.TaxCode, ct);
        if (taxError is not null)
            return (Guid.Empty, taxError);

        // Only kind "RCM", in any letter case, switches to reverse charge.
        var reverseCharge = string.Equals(taxKind, "RCM", StringComparison.OrdinalIgnoreCase);
        // Worked case with taxable 1000 and rate 5: normally faceVat is 50 and there is one INPUT
        // line of 50. Under RCM faceVat is 0, while vatToInput is 50 on both an INPUT and an
        // OUTPUT line.
        var faceVat = reverseCharge
            ? 0m
            : MoneyMath.Round(taxable * taxRate / 100m, fx.DocDecimals);
        var vatToInput = reverseCharge
            ? MoneyMath.Round(taxable * taxRate / 100m, fx.DocDecimals)
            : faceVat;
        var taxLines = reverseCharge
            ? new object[] { new { taxCode, lineAmount = taxable, vatAmount = vatToInput, postAs = "INPUT" },
                             new { taxCode, lineAmount = taxable, vatAmount = vatToInput, postAs = "OUTPUT" } }
            : new object[] { new { taxCode, lineAmount = taxable, vatAmount = faceVat, postAs = "INPUT" } };

        // vatAmount stores the face VAT, so it is 0 under reverse charge even though taxLines
        // carry the computed tax.
        var extra = JsonSerializer.Serialize(new
        {
            costAccountCode = assetAccountCode,
            taxable,
            vatAmount = faceVat,
            supplierInvoiceNo = invoiceNo,
            supplierInvoiceDate = invoiceDate,
            taxLines
        }, WebJson);

        // A non-null Notes wins over Remarks even when it is blank, and then becomes null through
        // NullIfBlank.
        var notes = NullIfBlank(req.Notes ?? req.Remarks);
        var (branchId, branchError) = await FirstBranchIdAsync(conn, tx, companyId, ct, actor);
        if (branchError is not null)
            return (Guid.Empty, branchError);

        // Reverse-charge VAT is excluded, so the RCM example above totals 1000 and the normal case
        // totals 1050.
        var grandTotal = taxable + faceVat;

        var insertParams = new
        {
            CompanyId = companyId,
            BranchId = branchId,
            DocType = docType,
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate,
            PartyId = party.Id,
            GrandTotal = grandTotal,
            Currency = fx.Currency,
            FxRate = fx.FxRate,
            Notes = notes,
            Extra = extra,
            UserId = userId,
            ExistingDocId = existingDocId,
            AllowPostedUpdate = allowPostedUpdate
        };

        // The update path reuses the same parameter object; DocNo is present but not referenced in
        // the UPDATE, so an existing doc keeps its number.
        if (existingDocId is { } updateDocId)
        {
            var updated = await conn.ExecuteAsync(
                new CommandDefinition("""
                    UPDATE doc
                    SET branch_id = @BranchId,
                        doc_date = COALESCE(@DocDate::date, talroria_local_today()),
                        party_id = @PartyId,
                        currency = @Currency,
                        fx_rate = @FxRate,
                        grand_total = @GrandTotal,
                        notes = @Notes,
                        extra = @Extra::jsonb,
                        updated_by = @UserId
                    WHERE id = @ExistingDocId
                      AND company_id = @CompanyId
                      AND doc_type = @DocType
                      AND (status = 'DRAFT' OR (@AllowPostedUpdate AND status IN ('SUBMITTED', 'AMENDED')))
                      AND NOT is_deleted
                    """, insertParams, transaction: tx,
                    cancellationToken: ct));
            // Zero rows covers a missing or deleted doc, another company's doc, a different doc
            // type or a disallowed status, and all of them report the same message.
            if (updated == 0)
                return (Guid.Empty, ApiErrors.Validation(allowPostedUpdate
                    ? "document cannot be amended in its current state."
                    : "doc is not DRAFT; only a DRAFT can be saved."));
            return (updateDocId, null);
        }

        // An insert always starts in DRAFT status, and RETURNING hands back the generated id.
        var id = await conn.ExecuteScalarAsync<Guid>(
            new CommandDefinition("""
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
                   currency, fx_rate, grand_total, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @PartyId,
                   @Currency, @FxRate, @GrandTotal, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """, insertParams, transaction: tx,
                cancellationToken: ct));
        return (id, null);
    }

    /// <summary>The tax_code row an AP (or asset-purchase) draft's tax block
    /// names, resolved to {code, rate, kind} at capture time. The tax account
    /// itself is not resolved here.</summary>
    private static async Task<(string? Code, decimal Rate, string? Kind, IResult? Error)> ResolveApTaxCodeForDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, string? code, CancellationToken ct)
    {
        // A blank or missing code fails here without querying the table.
        var normalized = NormalizeCodeOrNull(code);
        if (normalized is null)
            return (null, 0m, null, ApiErrors.Validation("taxCode is required."));
        // The nullable tuple type lets a missing row come back as null instead of a default tuple.
        var tax = await conn.QuerySingleOrDefaultAsync<(string Code, decimal Rate, string Kind)?>(
            new CommandDefinition("""
                SELECT code AS Code, rate AS Rate, kind AS Kind
                FROM tax_code
                WHERE code = @Code AND is_active AND NOT is_deleted
                """, new { Code = normalized }, transaction: tx,
                cancellationToken: ct));
        // One message covers both unknown and inactive codes, and it echoes the caller's trimmed
        // input rather than the normalized form.
        return tax is null
            ? (null, 0m, null, ApiErrors.Validation($"taxCode '{code!.Trim()}' is not active."))
            : (tax.Value.Code, tax.Value.Rate, tax.Value.Kind, null);
    }
}
