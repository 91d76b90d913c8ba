/*
 * Validates an adjustment request, stores it as a draft JV document, commits that draft, then
 * submits it to the posting engine. The allocation lists, difference account and tolerance go only
 * into the document's JSON `extra` column, where the posting engine presumably reads them. Draft
 * creation and posting run in separate units of work. If posting throws, a second connection
 * soft-deletes the draft, so a failed adjustment leaves no live draft.
 */
using System.Text.Json;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;

namespace Talroria.Edge.Api;

/// <summary>Adjustment / allocation JV — builds a draft JV and submits it via the shared posting engine.</summary>
internal static partial class AccountingTransactionsApi
{
    /// <summary>
    /// The garage stage goes into `extra`, while the garage job gets its own column on the
    /// document.
    /// </summary>
    public static async Task<IResult> CreateAdjustmentJvAsync(AdjustmentJvRequest req, IEntitlements ent, RequestScope scope,
        NpgsqlDataSource db, IPostingEngine posting, CancellationToken ct,
        Guid? garageStageId = null, Guid? garageJobId = null)
    {
        if (ApiErrors.FeatureGate(ent, Talroria.Contracts.Feature.Accounting) is { } g) return g;
        // A missing kind counts as AR, and " contra " is trimmed and uppercased to CONTRA.
        var kind = (req.Kind ?? "AR").Trim().ToUpperInvariant();
        if (kind is not ("AR" or "AP" or "CONTRA")) return ApiErrors.Validation("kind must be AR, AP or CONTRA.");
        if (req.Debits is null || req.Debits.Count == 0 || req.Credits is null || req.Credits.Count == 0)
            return ApiErrors.Validation("at least one debit and one credit allocation are required.");
        if (string.IsNullOrWhiteSpace(req.PartyCode)) return ApiErrors.Validation("partyCode is required.");
        var (docDate, ddErr) = ParseOptionalDate(req.Date, "date");
        if (ddErr is not null) return ddErr;

        var companyId = await scope.CompanyIdAsync(ct);
        var userId = await scope.UserIdAsync(ct);
        Guid docId;
        await using (var conn = await db.OpenConnectionAsync(ct))
        await using (var tx = await conn.BeginTransactionAsync(ct))
        {
            // Soft-deleted parties are skipped. On an early return inside this block, the
            // transaction is disposed without a commit, so nothing is written.
            var partyId = await conn.ExecuteScalarAsync<Guid?>(new CommandDefinition(
                "SELECT id FROM party WHERE company_id = @CompanyId AND code = @Code AND NOT is_deleted",
                new { CompanyId = companyId, Code = req.PartyCode.Trim() }, tx, cancellationToken: ct));
            if (partyId is null) return ApiErrors.Validation($"party '{req.PartyCode}' not found.");

            // The branch is resolved through the data source and not through `conn` and `tx`.
            var (branchId, berr) = await VoucherBranchAsync(db, scope, req.BranchCode, ct);
            if (berr is not null) return berr;

            var extra = JsonSerializer.Serialize(new { source = "ADJUSTMENT", kind,
                differenceAccountCode = NullIfBlank(req.DifferenceAccountCode), writeOffTolerance = req.WriteOffTolerance,
                debits = req.Debits.Select(d => new { docId = d.DocId.ToString(), amount = d.Amount }),
                credits = req.Credits.Select(c => new { docId = c.DocId.ToString(), amount = c.Amount, account = NullIfBlank(c.Account) }) },
                WebJson);
            // The stage id is added after serialization, so it appears in `extra` only for garage
            // calls.
            if (garageStageId is { } gsid) // a Garage adjustment carries its stage link
            {
                var node = System.Text.Json.Nodes.JsonNode.Parse(extra)!.AsObject();
                node["garageStageId"] = gsid.ToString();
                extra = node.ToJsonString();
            }

            var baseCurrency = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
                "SELECT base_currency FROM company WHERE id = @CompanyId", new { CompanyId = companyId }, tx, cancellationToken: ct));
            // A blank base currency, or any value that is not three characters after trimming,
            // falls back to AED. For example, " usd " becomes USD, while "EURO" becomes AED.
            var ccy = string.IsNullOrWhiteSpace(baseCurrency) ? "AED" : baseCurrency.Trim().ToUpperInvariant();
            if (ccy.Length != 3) ccy = "AED";

            // A unique placeholder number goes into doc_no. With no date given, the company's
            // local today is used, and fx_rate is fixed at 1 because the document is in base
            // currency.
            docId = await conn.ExecuteScalarAsync<Guid>(new CommandDefinition(
                @"INSERT INTO doc
  (company_id, branch_id, doc_type, doc_no, doc_date, status, party_id, currency, fx_rate, notes, extra, updated_by, garage_job_id)
VALUES
  (@CompanyId, @BranchId, 'JV', @DocNo, COALESCE(@DocDate::date, talroria_local_today(@CompanyId)), 'DRAFT', @PartyId, @BaseCurrency, 1, @Notes, @Extra::jsonb, @UserId,
   @GarageJobId)
RETURNING id",
                new { CompanyId = companyId, BranchId = branchId, DocNo = "DRAFT-" + Guid.NewGuid().ToString("N"), DocDate = docDate,
                    PartyId = partyId, BaseCurrency = ccy, Notes = FriendlyAdjustmentNotes(NullIfBlank(req.Notes)) ?? "Adjustment / allocation JV", Extra = extra,
                    UserId = userId, GarageJobId = garageJobId }, tx, cancellationToken: ct));
            // The draft is committed before submission, so the posting engine, which gets only the
            // id, can load it.
            await tx.CommitAsync(ct);
        }

        try
        {
            var res = await posting.SubmitAsync(docId, userId, ct);
            return Results.Ok(new AdjustmentJvResult(res.DocId, res.DocNo, res.TotalDebit, res.TotalCredit));
        }
        catch (TalroriaPostingException pex)
        {
            // The cleanup uses a new connection and only touches a row still in DRAFT, so a
            // document that changed status is left alone.
            await using var compConn = await db.OpenConnectionAsync(ct);
            await compConn.ExecuteAsync(new CommandDefinition(
                "UPDATE doc SET is_deleted = true, updated_by = @UserId WHERE id = @DocId AND status = 'DRAFT'",
                new { DocId = docId, UserId = userId }, cancellationToken: ct));
            return ApiErrors.FromPosting(pex);
        }
    }
}
