/*
 * Validates an asset purchase request and writes it to the doc table, either updating the kept
 * document or inserting a new DRAFT. Checks run in a fixed order: amount, currency, supplier,
 * supplier invoice number and its duplicate search, dates, fixed-asset account, tax code, then the
 * asset block. The first failure returns Guid.Empty with an error and nothing is written. Every
 * query uses the caller's connection and transaction, so reads and the final write share one
 * transaction. The VAT lines, the asset details and the totals are serialized into the doc's extra
 * JSON, and the returned id is the kept document's id or the new row's.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Edge.Data;
using Talroria.Edge.Domain;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    // Saves an asset purchase as a DRAFT (or rewrites the kept draft / amendable document).
    internal static async Task<(Guid DocId, IResult? Error)> SaveAssetPurchaseDraftAsync(
        NpgsqlConnection conn,
        NpgsqlTransaction? tx,
        Guid companyId,
        Guid userId,
        TalroriaUser actor,
        Guid? existingDocId,
        bool allowPostedUpdate,
        string docType,
        DocSubmitRequest req,
        CancellationToken ct)
    {
        // Upper bound for asset.quantity; the lower bound is 1.
        const int maxQuantity = 500;

        // A missing amount is rejected along with zero and negative values.
        if (req.Amount is not { } amount || amount <= 0)
        {
            return (Guid.Empty, ApiErrors.Validation("amount must be greater than zero."));
        }
        // Past the sign check, FieldLimits.Amount applies its own bounds and supplies the message.
        if (FieldLimits.Amount("amount", amount) is { } amountErr)
        {
            return (Guid.Empty, ApiErrors.Validation(amountErr));
        }

        var currency = req.Currency;
        var fxRate = req.FxRate;
        // The stored currency is looked up only on a resave that sent no currency; a new document
        // goes to ResolveDocCurrencyAsync with whatever the request gave.
        if (string.IsNullOrWhiteSpace(currency) && existingDocId is { } keepDoc)
        {
            // A resave that sends no currency keeps the one the stored document was raised in.
            var stored = await conn.QuerySingleOrDefaultAsync<StoredDocCurrencyRow>(
                new CommandDefinition(
                    """
                    SELECT currency AS Currency, fx_rate AS FxRate
                    FROM doc
                    WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted
                    """,
                    new { DocId = keepDoc, CompanyId = companyId },
                    transaction: tx,
                    cancellationToken: ct));
            if (stored is not null && !string.IsNullOrWhiteSpace(stored.Currency))
            {
                currency = stored.Currency;
                // A rate sent in the request wins; the stored rate only fills a null.
                fxRate ??= stored.FxRate;
            }
        }

        // cf supplies the final currency, rate and DocDecimals used for all rounding and for the
        // saved row.
        var (cf, cfErr) = await ResolveDocCurrencyAsync(conn, tx, companyId, docType, currency, fxRate, ct);
        if (cfErr is not null)
        {
            return (Guid.Empty, cfErr);
        }
        // Example: with DocDecimals 2, an amount of 1234.567 becomes a taxable base of 1234.57.
        var taxable = MoneyMath.Round(amount, cf.DocDecimals);

        // Resolves the supplier by id or code; party.Id drives both the duplicate search and the
        // saved party_id.
        var (party, partyErr) = await ResolvePartyAsync(conn, tx, companyId, req.PartyId, req.PartyCode, true, false, docType, ct);
        if (partyErr is not null)
        {
            return (Guid.Empty, partyErr);
        }

        // supplierInvoiceNo is the duplicate guard: one supplier invoice is booked at most once.
        var supplierInvoiceNo = NullIfBlank(req.SupplierInvoiceNo);
        if (supplierInvoiceNo is null)
        {
            return (Guid.Empty, ApiErrors.Validation("supplierInvoiceNo is required."));
        }

        // Both sides are trimmed and upper-cased, so " inv-7 " and "INV-7" collide. Cancelled and
        // deleted docs are ignored, and on a resave the document itself is excluded so it does not
        // match its own number.
        var duplicateId = await conn.ExecuteScalarAsync<Guid?>(
            new CommandDefinition(
                """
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
                    InvoiceNo = supplierInvoiceNo.Trim().ToUpperInvariant(),
                    ExistingDocId = existingDocId
                },
                transaction: tx,
                cancellationToken: ct));
        if (duplicateId.HasValue)
        {
            return (Guid.Empty, ApiErrors.Validation($"supplier invoice '{supplierInvoiceNo}' is already posted against this supplier on Asset Purchase {duplicateId}."));
        }

        // Both dates are optional; only a malformed value stops the save.
        var (docDate, dateErr) = ParseOptionalDate(req.Date, "date");
        if (dateErr is not null)
        {
            return (Guid.Empty, dateErr);
        }
        var (supplierInvoiceDate, invoiceDateErr) = ParseOptionalDate(req.SupplierInvoiceDate, "supplierInvoiceDate");
        if (invoiceDateErr is not null)
        {
            return (Guid.Empty, invoiceDateErr);
        }

        // The account code returned here must later equal the asset category's account.
        var (accountCode, accountErr) = await ResolveFixedAssetAccountForDraftAsync(conn, tx, companyId, req.AccountCode, ct);
        if (accountErr is not null)
        {
            return (Guid.Empty, accountErr);
        }

        // taxRate is a percentage, and taxKind "RCM" switches the VAT handling below.
        var (taxCode, taxRate, taxKind, taxErr) = await ResolveApTaxCodeForDraftAsync(conn, tx, req.TaxCode, ct);
        if (taxErr is not null)
        {
            return (Guid.Empty, taxErr);
        }

        var asset = req.Asset;
        // A stored asset block is read only when the request has none and a document is kept. The
        // text "null" covers a key that holds a JSON null.
        if (asset is null && existingDocId is { } assetDoc)
        {
            // A resave without an asset block keeps the one stored on the document.
            var storedAsset = await conn.ExecuteScalarAsync<string>(
                new CommandDefinition(
                    "SELECT extra->'asset' FROM doc WHERE id = @Id AND company_id = @CompanyId",
                    new { Id = assetDoc, CompanyId = companyId },
                    transaction: tx,
                    cancellationToken: ct));
            if (!string.IsNullOrWhiteSpace(storedAsset) && storedAsset != "null")
            {
                asset = JsonSerializer.Deserialize<AssetPurchaseBlock>(storedAsset, WebJson);
            }
        }

        // Reverse charge: no input VAT on the invoice; the self-assessed VAT is booked both ways,
        // or only as output when it is capitalized into the asset.
        var isRcm = string.Equals(taxKind, "RCM", StringComparison.OrdinalIgnoreCase);
        // Example at 15% on 1000: a normal code gives vat 150 and rcmVat 150. RCM gives vat 0 and
        // rcmVat 150, so the supplier amount excludes the self-assessed tax.
        var vat = isRcm ? 0m : MoneyMath.Round(taxable * taxRate / 100m, cf.DocDecimals);
        var rcmVat = isRcm ? MoneyMath.Round(taxable * taxRate / 100m, cf.DocDecimals) : vat;

        // Three shapes: one INPUT line, one OUTPUT line when an RCM asset capitalizes VAT, or a
        // matching INPUT and OUTPUT pair for plain RCM.
        object[] lines;
        if (!isRcm)
        {
            lines = new object[] { new { taxCode, taxable, vat, vatDirection = "INPUT" } };
        }
        else if (asset?.CapitalizeVat == true)
        {
            lines = new object[] { new { taxCode, taxable, vat = rcmVat, vatDirection = "OUTPUT" } };
        }
        else
        {
            lines = new object[]
            {
                new { taxCode, taxable, vat = rcmVat, vatDirection = "INPUT" },
                new { taxCode, taxable, vat = rcmVat, vatDirection = "OUTPUT" }
            };
        }

        // Stays null when no asset block exists, and the saved extra then has no asset key.
        object? assetExtra = null;
        if (asset is not null)
        {
            if (string.IsNullOrWhiteSpace(asset.Name))
            {
                return (Guid.Empty, ApiErrors.Validation("asset.name is required."));
            }
            if (string.IsNullOrWhiteSpace(asset.CategoryCode))
            {
                return (Guid.Empty, ApiErrors.Validation("asset.categoryCode is required."));
            }

            // Only an active, undeleted category in this company counts; its asset account code is
            // read through the join.
            var categoryAccount = await conn.ExecuteScalarAsync<string>(
                new CommandDefinition(
                    """
                    SELECT a.code FROM asset_category k JOIN account a ON a.id = k.asset_account_id
                    WHERE k.company_id = @CompanyId AND k.code = @Code AND k.is_active AND NOT k.is_deleted
                    """,
                    new { CompanyId = companyId, Code = asset.CategoryCode.Trim() },
                    transaction: tx,
                    cancellationToken: ct));
            if (categoryAccount is null)
            {
                return (Guid.Empty, ApiErrors.Validation($"asset category '{asset.CategoryCode}' was not found or is inactive."));
            }
            // Case-insensitive comparison, so the purchase must debit the same account the
            // category keeps its assets on.
            if (!string.Equals(categoryAccount, accountCode, StringComparison.OrdinalIgnoreCase))
            {
                return (Guid.Empty, ApiErrors.Validation($"category {asset.CategoryCode} keeps its assets on account {categoryAccount}; the purchase debits {accountCode}. Pick the category's own account."));
            }

            // A null quantity passes here and is stored as 1.
            if (asset.Quantity is { } quantity && (quantity < 1 || quantity > maxQuantity))
            {
                return (Guid.Empty, ApiErrors.Validation($"asset.quantity must be between 1 and {maxQuantity}."));
            }
            // A missing quantity counts as 1, so a serial number is allowed for a single unit.
            if (asset.Quantity.GetValueOrDefault(1) > 1 && !string.IsNullOrWhiteSpace(asset.SerialNo))
            {
                return (Guid.Empty, ApiErrors.Validation("a serial number belongs to one asset: leave it empty when the purchase registers several units."));
            }

            // Method is trimmed and upper-cased first, so " sl " is accepted as SL; blank means no
            // method.
            var method = string.IsNullOrWhiteSpace(asset.Method) ? null : asset.Method.Trim().ToUpperInvariant();
            if (method is not (null or "SL" or "RB"))
            {
                return (Guid.Empty, ApiErrors.Validation("asset.method must be SL (straight line) or RB (reducing balance)."));
            }
            if (asset.LifeMonths is { } lifeMonths && (lifeMonths < 1 || lifeMonths > 1200))
            {
                return (Guid.Empty, ApiErrors.Validation("asset.lifeMonths must be between 1 and 1200."));
            }
            // A missing rbRate counts as 0 and fails for RB. SL does not look at rbRate.
            if (method == "RB" && asset.RbRate.GetValueOrDefault() <= 0)
            {
                return (Guid.Empty, ApiErrors.Validation("a reducing-balance asset needs asset.rbRate (annual %) above zero."));
            }
            if (asset.ResidualValue is { } residual && residual < 0)
            {
                return (Guid.Empty, ApiErrors.Validation("asset.residualValue cannot be negative."));
            }

            var (depStartDate, depErr) = ParseOptionalDate(asset.DepStartDate, "asset.depStartDate");
            if (depErr is not null)
            {
                return (Guid.Empty, depErr);
            }
            // The order check runs only when both dates are present. A purchase with no date skips
            // it, even though the insert later defaults that date to the company's local today.
            if (depStartDate is not null && docDate is not null && string.CompareOrdinal(depStartDate, docDate) < 0)
            {
                return (Guid.Empty, ApiErrors.Validation("asset.depStartDate cannot be before the purchase date."));
            }

            // Saves the normalized values: trimmed texts, blanks as null, upper-case category,
            // capitalizeVat false and quantity 1 when missing.
            assetExtra = new
            {
                name = asset.Name.Trim(),
                nameAr = NullIfBlank(asset.NameAr),
                code = NullIfBlank(asset.Code),
                categoryCode = asset.CategoryCode.Trim().ToUpperInvariant(),
                lifeMonths = asset.LifeMonths,
                method,
                residualValue = asset.ResidualValue,
                rbRate = asset.RbRate,
                depStartDate,
                location = NullIfBlank(asset.Location),
                serialNo = NullIfBlank(asset.SerialNo),
                costCenterCode = NullIfBlank(asset.CostCenterCode),
                capitalizeVat = asset.CapitalizeVat.GetValueOrDefault(),
                quantity = asset.Quantity.GetValueOrDefault(1)
            };
        }

        // The stored vat is the invoice VAT, 0 under RCM; self-assessed amounts live only in
        // lines.
        var extra = new Dictionary<string, object?>
        {
            ["fixedAssetAccountCode"] = accountCode,
            ["taxable"]               = taxable,
            ["vat"]                   = vat,
            ["supplierInvoiceNo"]     = supplierInvoiceNo,
            ["supplierInvoiceDate"]   = supplierInvoiceDate,
            ["lines"]                 = lines,
        };
        if (assetExtra is not null)
        {
            extra["asset"] = assetExtra;
        }
        var extraJson = JsonSerializer.Serialize(extra, WebJson);
        // Notes takes priority; Remarks is used only when Notes is null.
        var notes = NullIfBlank(req.Notes ?? req.Remarks);

        // The branch is chosen from the actor, the optional branch code and the kept document.
        var (branchId, branchErr) = await FirstBranchIdAsync(conn, tx, companyId, ct, actor, req.BranchCode, existingDocId);
        if (branchErr is not null)
        {
            return (Guid.Empty, branchErr);
        }

        // grand_total is the supplier's amount: taxable plus invoice VAT, so the RCM tax never
        // adds to it.
        var grandTotal = taxable + vat;
        // DocNo is a unique DRAFT- placeholder of 32 hex digits. The UPDATE never sets doc_no, so
        // a kept document keeps its number.
        var args = new
        {
            CompanyId = companyId,
            BranchId = branchId,
            DocType = docType,
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate,
            PartyId = party.Id,
            GrandTotal = grandTotal,
            Currency = cf.Currency,
            FxRate = cf.FxRate,
            Notes = notes,
            Extra = extraJson,
            UserId = userId,
            ExistingDocId = existingDocId,
            AllowPostedUpdate = allowPostedUpdate
        };

        // The UPDATE keeps the stored doc_date when none is sent. The WHERE clause limits it to
        // this company's undeleted document of the same docType, either a DRAFT or, with
        // allowPostedUpdate, SUBMITTED or AMENDED.
        if (existingDocId is { } keptDocId)
        {
            var updated = await conn.ExecuteAsync(
                new CommandDefinition(
                    """
                    UPDATE doc
                    SET branch_id = @BranchId,
                        doc_date = COALESCE(@DocDate::date, doc_date),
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
                    """,
                    args,
                    transaction: tx,
                    cancellationToken: ct));
            // Zero rows also covers a missing, deleted or other-company document or a different
            // docType. The message depends only on allowPostedUpdate.
            if (updated == 0)
            {
                return (Guid.Empty, ApiErrors.Validation(allowPostedUpdate
                    ? "document cannot be amended in its current state."
                    : "doc is not DRAFT; only a DRAFT can be saved."));
            }
            return (keptDocId, null);
        }

        // A new row always starts as DRAFT, and a missing date becomes talroria_local_today for
        // the company; RETURNING gives the generated id.
        var docId = await conn.ExecuteScalarAsync<Guid>(
            new CommandDefinition(
                """
                INSERT INTO doc
                  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id,
                   currency, fx_rate, grand_total, notes, extra, updated_by)
                VALUES
                  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @PartyId,
                   @Currency, @FxRate, @GrandTotal, @Notes, @Extra::jsonb, @UserId)
                RETURNING id
                """,
                args,
                transaction: tx,
                cancellationToken: ct));
        return (docId, null);
    }
}
