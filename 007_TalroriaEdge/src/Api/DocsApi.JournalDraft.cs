/*
 * Saves a journal voucher header into the doc table inside the caller's transaction, either
 * inserting a new DRAFT or rewriting an existing row. The steps run in a fixed order: parse the
 * date, settle the currency (on updates, falling back to the stored one), resolve the header
 * party, and work out the source. It then builds the extra JSON from either allocation picks or
 * journal lines plus source-specific keys. Last it resolves a branch and writes. Each failure
 * returns Guid.Empty with an IResult, and this method's own writes happen only after every check
 * has passed.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dapper;
using Microsoft.AspNetCore.Http;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>Saves a journal voucher as a DRAFT: either a plain/taxable/petty-cash line voucher or an
    /// adjustment (allocation) voucher. With <paramref name="existingDocId"/> the DRAFT (or, when
    /// <paramref name="allowPostedUpdate"/> is set, a submitted/amended document) is rewritten in place
    /// and its old lines and payments are soft-deleted.</summary>
    private static async Task<(Guid, IResult?)> BuildJournalDraftAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string docType,
        DocSubmitRequest req, CancellationToken ct, Guid? existingDocId = null,
        bool allowPostedUpdate = false, TalroriaUser? actor = null)
    {
        // A null date is allowed here; the SQL later replaces it with talroria_local_today().
        var (docDate, dateError) = ParseOptionalDate(req.Date, "date");
        if (dateError != null) return (Guid.Empty, dateError);

        string? requestedCurrency = req.Currency;
        decimal? requestedFxRate = req.FxRate;
        // A re-save that omits the currency keeps the stored document's currency, instead of
        // whatever ResolveDocCurrencyAsync picks for a blank value.
        if (string.IsNullOrWhiteSpace(requestedCurrency) && existingDocId is { } storedDocId)
        {
            var stored = await conn.QuerySingleOrDefaultAsync<StoredDocCurrencyRow>(new CommandDefinition(
                @"SELECT currency AS Currency, fx_rate AS FxRate
FROM doc
WHERE id = @DocId AND company_id = @CompanyId AND NOT is_deleted",
                new { DocId = storedDocId, CompanyId = companyId }, tx, cancellationToken: ct));
            // No row (wrong company or deleted) or a blank stored currency leaves the request
            // values unchanged.
            if (stored != null && !string.IsNullOrWhiteSpace(stored.Currency))
            {
                requestedCurrency = stored.Currency;
                // A rate sent in the request still wins; the stored rate only fills a null.
                // Example: the request has FxRate 3.5 and the stored row is USD at 3.67, so the
                // result is USD at 3.5.
                requestedFxRate ??= stored.FxRate;
            }
        }

        var (fx, currencyError) = await ResolveDocCurrencyAsync(conn, tx, companyId, docType, requestedCurrency, requestedFxRate, ct);
        if (currencyError != null) return (Guid.Empty, currencyError);

        var headerParty = await ResolveJournalLinePartyAsync(conn, tx, companyId, req.PartyId, req.PartyCode, ct);
        // Item1 is the resolved party id and Item2 the error; the ADJUSTMENT branch treats a null
        // Item1 as no party given.
        if (headerParty.Item2 != null) return (Guid.Empty, headerParty.Item2);

        string? source = NormalizePostingCodeOrNull(req.Source);
        string? voucherType = NormalizePostingCodeOrNull(req.VoucherType);
        // The inference order matters. An explicit source wins, then a voucherType implies TJV,
        // then any debits or credits imply ADJUSTMENT. Example: a blank source with voucherType
        // RCM and some debits becomes TJV, so the debits are not used.
        if (source == null && voucherType != null) source = "TJV";
        if (source == null && (req.Debits is { Count: > 0 } || req.Credits is { Count: > 0 })) source = "ADJUSTMENT";
        // A null source is allowed and produces a plain line voucher with no "source" key in
        // extra.
        // OPENING and IMPORT are reserved sources (DenyReservedSource lets only permitted users ask for them).
        if (source is not (null or "TJV" or "ADJUSTMENT" or "PCV" or "PCC" or "PCA" or "PCA_SETTLE" or "OPENING" or "IMPORT"))
            return (Guid.Empty, ApiErrors.Validation("JV source must be TJV, ADJUSTMENT, PCV, PCC, PCA, PCA_SETTLE, OPENING or IMPORT when supplied."));

        // Cost, job and project center codes seed the extra object; the other BuildDocExtra
        // arguments are passed as null.
        var extraNode = JsonNode.Parse(BuildDocExtra(req.CostCenterCode, null, null, null, null, null, null, null, null,
            req.JobCenterCode, req.ProjectCenterCode))!.AsObject();
        string? reference = NullIfBlank(req.Ref);
        if (reference != null) extraNode["reference"] = reference;

        string? notes;
        if (source == "ADJUSTMENT")
        {
            if (headerParty.Item1 == null)
                return (Guid.Empty, ApiErrors.Validation("partyCode or partyId is required for Adjustment JV."));
            // Kind defaults to AR when omitted.
            string kind = NormalizePostingCodeOrNull(req.Kind) ?? "AR";
            if (kind is not ("AR" or "AP" or "CONTRA"))
                return (Guid.Empty, ApiErrors.Validation("kind must be AR, AP or CONTRA for Adjustment JV."));
            if (req.Debits == null || req.Debits.Count == 0 || req.Credits == null || req.Credits.Count == 0)
                return (Guid.Empty, ApiErrors.Validation("Adjustment JV needs at least one debit and one credit allocation."));
            JsonArray debits = AllocationPicksJson(req.Debits, fx.DocDecimals);
            JsonArray credits = AllocationPicksJson(req.Credits, fx.DocDecimals);
            // The counts are checked again after conversion; per the message, an empty result
            // means no allocation had a positive amount.
            if (debits.Count == 0 || credits.Count == 0)
                return (Guid.Empty, ApiErrors.Validation("Adjustment JV allocation amounts must be greater than zero."));
            extraNode["source"] = "ADJUSTMENT";
            extraNode["kind"] = kind;
            extraNode["differenceAccountCode"] = NormalizeCodeOrNull(req.DifferenceAccountCode);
            // The tolerance defaults to 5 when not supplied.
            extraNode["writeOffTolerance"] = req.WriteOffTolerance.GetValueOrDefault(5m);
            extraNode["debits"] = debits;
            extraNode["credits"] = credits;
            // The ?? chain takes the first non-null field before blank-checking it. So Notes " "
            // with Remarks "x" gives NullIfBlank(" ") = null, and the fixed label is used.
            notes = NullIfBlank(req.Notes ?? req.Remarks ?? req.Reason) ?? "Adjustment / allocation JV";
        }
        else
        {
            if (req.Lines == null || req.Lines.Count == 0)
                return (Guid.Empty, ApiErrors.Validation("at least one journal line is required."));
            // Line amounts are handled with the document currency's decimal places.
            var (lines, linesError) = await BuildJournalExtraLinesForDraftAsync(conn, tx, companyId, req.Lines, fx.DocDecimals, ct);
            if (linesError != null) return (Guid.Empty, linesError);
            var linesNode = new JsonArray();
            foreach (var line in lines) linesNode.Add(JsonSerializer.SerializeToNode(line, WebJson));
            extraNode["lines"] = linesNode;
            // Source-specific keys follow; each block matches one source, and a null source stores
            // only the lines and header keys.
            if (source == "TJV")
            {
                // voucherType is only checked and stored for TJV; other sources do not write it
                // into extra.
                if (voucherType is not ("EXPENSE_INPUT" or "INCOME_OUTPUT" or "RCM" or "VAT_ADJUSTMENT"))
                    return (Guid.Empty, ApiErrors.Validation("voucherType must be EXPENSE_INPUT, INCOME_OUTPUT, RCM or VAT_ADJUSTMENT for Taxable JV."));
                extraNode["source"] = "TJV";
                extraNode["voucherType"] = voucherType;
                extraNode["supplierInvoiceNo"] = NullIfBlank(req.SupplierInvoiceNo);
                extraNode["supplierInvoiceDate"] = NullIfBlank(req.SupplierInvoiceDate);
                extraNode["recurring"] = req.Recurring.GetValueOrDefault();
                extraNode["autoReverseDate"] = NullIfBlank(req.AutoReverseDate);
            }
            if (source == "PCV")
            {
                extraNode["source"] = "PCV";
                extraNode["supplierInvoiceNo"] = NullIfBlank(req.SupplierInvoiceNo);
                extraNode["supplierInvoiceDate"] = NullIfBlank(req.SupplierInvoiceDate);
            }
            if (source is "OPENING" or "IMPORT") extraNode["source"] = source;
            if (source == "OPENING")
            {
                extraNode["billRef"] = NullIfBlank(req.BillRef);
                extraNode["billDate"] = NullIfBlank(req.BillDate);
            }
            if (source == "PCC") extraNode["source"] = "PCC";
            if (source == "PCA") extraNode["source"] = "PCA";
            if (source == "PCA_SETTLE")
            {
                extraNode["source"] = "PCA_SETTLE";
                extraNode["pettyCashAdvanceId"] = NullIfBlank(req.PettyCashAdvanceId);
            }
            // Unlike the adjustment branch, Reason is not consulted here and there is no default
            // text.
            notes = NullIfBlank(req.Notes ?? req.Remarks);
        }
        string extra = extraNode.ToJsonString();

        // The branch is chosen by FirstBranchIdAsync using the actor.
        var (branchId, branchError) = await FirstBranchIdAsync(conn, tx, companyId, ct, actor);
        if (branchError != null) return (Guid.Empty, branchError);

        // One parameter object serves both statements. DocNo and ManualRef appear only in the
        // INSERT, so an update keeps the document's existing number and manual reference.
        var args = new
        {
            CompanyId = companyId,
            BranchId = branchId,
            DocType = docType,
            DocNo = $"DRAFT-{Guid.NewGuid():N}",
            DocDate = docDate,
            PartyId = headerParty.Item1,
            Currency = fx.Currency,
            FxRate = fx.FxRate,
            Notes = notes,
            ManualRef = NullIfBlank(req.ManualRef),
            Extra = extra,
            UserId = userId,
            ExistingDocId = existingDocId,
            AllowPostedUpdate = allowPostedUpdate,
        };

        if (existingDocId is { } updateDocId)
        {
            // The WHERE clause always accepts a DRAFT, and accepts SUBMITTED or AMENDED only when
            // AllowPostedUpdate is set. A different company or doc type, or a deleted row, also
            // matches nothing.
            int updated = await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE doc
SET branch_id = @BranchId,
    doc_date = COALESCE(@DocDate::date, talroria_local_today()),
    party_id = @PartyId,
    currency = @Currency,
    fx_rate = @FxRate,
    notes = @Notes,
    extra = @Extra::jsonb,
    updated_by = @UserId
WHERE id = @ExistingDocId
  AND company_id = @CompanyId
  AND doc_type = @DocType
  AND (status = 'DRAFT' OR (@AllowPostedUpdate AND status IN ('SUBMITTED', 'AMENDED')))
  AND NOT is_deleted",
                args, tx, cancellationToken: ct));
            // Zero affected rows is the only signal, so a missing document and a wrong status
            // produce the same message.
            if (updated == 0)
                return (Guid.Empty, ApiErrors.Validation(allowPostedUpdate
                    ? "document cannot be amended in its current state."
                    : "doc is not DRAFT; only a DRAFT can be saved."));
            // The old lines and payments are soft-deleted, so the rewritten document is left with
            // no live lines or payments. Rows that were already deleted keep their earlier
            // updated_by.
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE doc_line
SET is_deleted = true, updated_by = @UserId
WHERE doc_id = @DocId AND NOT is_deleted",
                new { DocId = updateDocId, UserId = userId }, tx, cancellationToken: ct));
            await conn.ExecuteAsync(new CommandDefinition(
                @"UPDATE doc_payment
SET is_deleted = true, updated_by = @UserId
WHERE doc_id = @DocId AND NOT is_deleted",
                new { DocId = updateDocId, UserId = userId }, tx, cancellationToken: ct));
            return (updateDocId, null);
        }

        // New documents always start as DRAFT, and RETURNING id supplies the scalar result.
        Guid id = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
            @"INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate,
   notes, manual_ref, extra, updated_by)
VALUES
  (@CompanyId, @BranchId, @DocType, @DocNo, COALESCE(@DocDate::date, talroria_local_today()), 'DRAFT', @PartyId, @Currency, @FxRate,
   @Notes, @ManualRef, @Extra::jsonb, @UserId)
RETURNING id",
            args, tx, cancellationToken: ct));
        return (id, null);
    }

    private static string? NormalizeVatDirection(string? value)
    {
        string? direction = NormalizeCodeOrNull(value);
        // After normalization, any value other than INPUT or OUTPUT, including null, maps to null.
        return direction is "INPUT" or "OUTPUT" ? direction : null;
    }
}
