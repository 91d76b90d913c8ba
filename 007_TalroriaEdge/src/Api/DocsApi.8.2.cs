using System.Data.Common;
using Dapper;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>Gate chain for every inventory-side saver: the user's own price and discount
    /// limits, then the document's field policy for the user's roles.</summary>
    private static IResult? EnforceLineFieldPolicy(
        TalroriaUser? actor, LineFieldPolicy fieldPolicy, int lineNo,
        DocSubmitLine submitted, ItemRow item, decimal defaultRate,
        decimal discPct, bool salesSide)
    {
        // Rate and default rate are compared after rounding to four places with a 0.0001
        // tolerance, so a resend of the default rate with extra decimals does not count as a
        // change. A null actor skips both user limits.
        if (actor is not null && !actor.EffectiveCanEditPrice && submitted.Rate.HasValue
            && Math.Abs(MoneyMath.Round4(submitted.Rate!.Value) - MoneyMath.Round4(defaultRate)) > 0.0001m)
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].rate cannot be changed by this user.");
        }
        // The discount cap applies only when the user has one set; a null cap means no limit.
        if (actor?.EffectiveMaxDiscountPct is { } maxDiscountPct && discPct > maxDiscountPct)
        {
            return ApiErrors.Validation(
                $"lines[{lineNo - 1}].discPct {discPct:0.####} exceeds this user's maximum discount {maxDiscountPct:0.####}.");
        }

        // Blocking either rate or directTotal guards the rate, since a changed direct total shows
        // up as a rate that differs from the default.
        if (fieldPolicy.Blocks("rate") || fieldPolicy.Blocks("directTotal"))
        {
            // A rate differing from the default rate means Rate/DirectTotal was changed.
            if (submitted.Rate.HasValue && Math.Abs(MoneyMath.Round4(submitted.Rate.Value) - MoneyMath.Round4(defaultRate)) > 0.0001m)
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].rate is read-only for this user's role.");
            }
        }
        // A zero discount is allowed even when discount is blocked, so clients that always send 0
        // pass.
        if (fieldPolicy.Blocks("disc") && submitted.DiscPct is { } blockedDisc && blockedDisc != 0m)
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].discPct is read-only for this user's role.");
        }
        if (fieldPolicy.Blocks("tax"))
        {
            var tax = NormalizeCodeOrNull(submitted.TaxCode);
            // Tax and unit codes are compared case-insensitively against the item's values;
            // sending the item's own code is not an edit.
            if (tax is not null && !string.Equals(tax, item.VatCode, StringComparison.OrdinalIgnoreCase))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].taxCode is read-only for this user's role.");
            }
        }
        if (fieldPolicy.Blocks("unit"))
        {
            var unit = NormalizeCodeOrNull(submitted.UomCode);
            if (unit is not null && !string.Equals(unit, DefaultUomCode(item, salesSide), StringComparison.OrdinalIgnoreCase))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].uomCode is read-only for this user's role.");
            }
        }
        if (fieldPolicy.Blocks("desc"))
        {
            var description = NullIfBlank(submitted.Description);
            // Description is compared case-sensitively to the item name, unlike the codes above.
            if (description is not null && !string.Equals(description, item.Name, StringComparison.Ordinal))
            {
                return ApiErrors.Validation($"lines[{lineNo - 1}].description is read-only for this user's role.");
            }
        }
        // Location, serials and return fields have no default to match, so any non-blank value is
        // refused when the field is blocked.
        if (fieldPolicy.Blocks("loc") && (!string.IsNullOrWhiteSpace(submitted.WarehouseCode) || !string.IsNullOrWhiteSpace(submitted.RackCode)))
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].warehouseCode/rackCode is read-only for this user's role.");
        }
        if (fieldPolicy.Blocks("serials") && submitted.SerialNos is { Count: > 0 })
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].serialNos is read-only for this user's role.");
        }
        if (fieldPolicy.Blocks("return") && (!string.IsNullOrWhiteSpace(submitted.ReturnReasonCode) || !string.IsNullOrWhiteSpace(submitted.ReturnAction)))
        {
            return ApiErrors.Validation($"lines[{lineNo - 1}].return reason/action is read-only for this user's role.");
        }
        return null;
    }

    /// <summary>The item's unit for one side of the ledger: the purchase unit bought, the sales unit
    /// sold (falling back to the base unit).</summary>
    private static string DefaultUomCode(ItemRow item, bool salesSide) =>
        salesSide ? item.SalesUomCode ?? item.BaseUomCode : item.PurchaseUomCode ?? item.BaseUomCode;

    /// <summary>Loads the company's saved field policy and builds the gate's view of it for this
    /// user.</summary>
    private static async Task<LineFieldPolicy> LoadLineFieldPolicyAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId,
        string docType, bool purchaseSide, TalroriaUser? actor, CancellationToken ct)
    {
        // With no actor there are no roles to match, so no field policy applies.
        if (actor is null)
        {
            return LineFieldPolicy.Empty;
        }
        // Takes the latest non-deleted security.policy row if several exist.
        var json = await conn.ExecuteScalarAsync<string?>(new CommandDefinition("""
SELECT value::text
FROM app_setting
WHERE company_id = @CompanyId
  AND key = @Key
  AND NOT is_deleted
ORDER BY updated_at DESC
LIMIT 1
""", new { CompanyId = companyId, Key = "security.policy" }, tx, cancellationToken: ct));
        if (string.IsNullOrWhiteSpace(json))
        {
            return LineFieldPolicy.Empty;
        }
        try
        {
            // A JSON null falls back to the defaults; malformed JSON is caught below and yields no
            // policy at all, not the defaults.
            var settings = (System.Text.Json.JsonSerializer.Deserialize<SecurityPolicySettingsDto>(json, WebJson) ?? SecurityPolicySettingsDto.Defaults).Normalized();
            return new LineFieldPolicy(settings.FieldPolicies ?? [], actor.Roles, docType, purchaseSide);
        }
        catch (System.Text.Json.JsonException)
        {
            return LineFieldPolicy.Empty;
        }
    }

    /// <summary>Refuses a discount before or after tax on a document type that does not carry one,
    /// then builds the draft. <paramref name="existingDocId"/>/<paramref name="allowPostedUpdate"/>
    /// make this the amend path.</summary>
    private static Task<(Guid docId, IResult? error)> BuildDocDraftAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string docType, DocSubmitRequest req, CancellationToken ct, Guid? existingDocId = null, bool allowPostedUpdate = false, TalroriaUser? actor = null)
    {
        // A zero amount or percentage counts as no discount, so clients that always send zeros are
        // not refused.
        if (!DocDiscountMath.Carries(docType) && (req.DiscountBeforeTax.GetValueOrDefault() != 0m
            || req.DiscountBeforeTaxPct.GetValueOrDefault() != 0m
            || req.DiscountAfterTax.GetValueOrDefault() != 0m
            || req.DiscountAfterTaxPct.GetValueOrDefault() != 0m))
        {
            return Task.FromResult<(Guid docId, IResult? error)>((Guid.Empty,
                ApiErrors.Validation($"A discount before or after tax is not accepted on a {docType} document.")));
        }
        return BuildDocDraftCheckedAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
    }

    private static async Task<(Guid docId, IResult? error)> BuildDocDraftCheckedAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId,
        string docType, DocSubmitRequest req, CancellationToken ct,
        Guid? existingDocId, bool allowPostedUpdate, TalroriaUser? actor)
    {
        // Every saver first asks the garage's inactive-record refusal; a refused request writes nothing.
        var inactive = await Garage.GarageInactiveRefusal.CheckRequestAsync(conn, tx, companyId, docType, req, existingDocId, ct);
        if (inactive is not null)
        {
            return (Guid.Empty, inactive);
        }

        return await BuildDocDraftDispatchAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
    }

    /// <summary>Routes each document type to its dedicated builder: job cards, item documents,
    /// vouchers, journals, advances, contra entries, inventory documents and asset purchases.</summary>
    private static Task<(Guid docId, IResult? error)> BuildDocDraftDispatchAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, string docType, DocSubmitRequest req, CancellationToken ct, Guid? existingDocId, bool allowPostedUpdate, TalroriaUser? actor)
    {
        if (docType == "JC")
        {
            return BuildJobCardDraftAsync(conn, tx, companyId, userId, req, ct, existingDocId, allowPostedUpdate, actor);
        }
        if (ItemDocTypes.Contains(docType))
        {
            return BuildItemDocDraftAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
        }
        if (VoucherDocTypes.Contains(docType))
        {
            return BuildVoucherDraftAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
        }
        if (JournalDocTypes.Contains(docType))
        {
            return BuildJournalDraftAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
        }
        if (AdvanceDocTypes.Contains(docType))
        {
            return BuildAdvanceDraftAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
        }
        if (ContraDocTypes.Contains(docType))
        {
            return BuildContraDraftAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
        }
        if (InventoryDocTypes.Contains(docType))
        {
            return BuildInventoryDraftAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
        }
        if (AssetPurchaseDocTypes.Contains(docType))
        {
            return BuildAssetPurchaseDraftAsync(conn, tx, companyId, userId, docType, req, ct, existingDocId, allowPostedUpdate, actor);
        }

        return Task.FromResult<(Guid docId, IResult? error)>((Guid.Empty,
            ApiErrors.Validation($"doc type '{docType}' cannot be saved as a draft here; supported: {DraftDocTypeList}.")));
    }

    /// <summary>JC shares the item document builder; once the job card is saved its bay change,
    /// if any, is logged.</summary>
    private static async Task<(Guid docId, IResult? error)> BuildJobCardDraftAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid userId, DocSubmitRequest req, CancellationToken ct, Guid? existingDocId, bool allowPostedUpdate, TalroriaUser? actor)
    {
        var built = await BuildItemDocDraftAsync(conn, tx, companyId, userId, "JC", req, ct, existingDocId, allowPostedUpdate, actor);
        // The bay log is written only after a successful save with a real document id, inside the
        // same transaction.
        if (built.error is null && built.docId != Guid.Empty)
        {
            await Garage.GarageBayLog.RecordIfChangedAsync(conn, tx, companyId, built.docId, userId, ct);
        }
        return built;
    }

    /// <returns>The comeback to store, or an error.</returns>
    private static async Task<(JobComeback? comeback, string? error)> BuildComebackAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, JobComebackRequest request,
        Guid assetId, Guid? jobId, System.Text.Json.Nodes.JsonObject? storedExtra, CancellationToken ct)
    {
        var stored = JobComeback.Parse(storedExtra);

        // Which job this one is a comeback OF: a submitted JC of this company, on the SAME car,
        // which is not this very job.
        var originalId = request.ClearOriginal ? (Guid?)null : (request.OriginalJobId ?? stored?.OriginalJobId);
        if (originalId is { } orig && orig == jobId)
        {
            return (null, "A job cannot be a comeback of itself.");
        }

        // Coverage is upper-cased before the check, so "warranty" is accepted; with nothing sent
        // and nothing stored it defaults to WARRANTY.
        var covered = NullIfBlank(request.Covered)?.ToUpperInvariant() ?? stored?.Covered ?? "WARRANTY";
        if (!JobComeback.IsCovered(covered))
        {
            return (null, "jobCard.comeback.covered must be WARRANTY or CUSTOMER.");
        }
        // Only a warranty comeback may omit the earlier job; a CUSTOMER comeback must name one.
        if (originalId is null && covered != "WARRANTY")
        {
            return (null, "jobCard.comeback.originalJobId is required: which job is this a comeback of?");
        }

        // A null Reason keeps the stored reason, while a blank one clears it; the two are kept
        // apart on purpose, and the same pattern holds for Bearer and BearerName.
        var reason = request.Reason is null ? stored?.Reason : NullIfBlank(request.Reason);
        if (reason is { Length: > 300 })
        {
            return (null, "jobCard.comeback.reason is longer than 300 characters.");
        }
        // Reached only for WARRANTY, since other coverage without an original job was refused
        // above.
        if (originalId is null && string.IsNullOrWhiteSpace(reason))
        {
            // Covered without naming a job is only a warranty with a stated reason.
            return (null, "jobCard.comeback.reason is required: say why the garage pays when no earlier job is chosen.");
        }

        string? bearer = null;
        string? bearerName = null;
        // Bearer and bearer name exist only on warranty jobs; customer-paid comebacks store both
        // as null.
        if (covered == "WARRANTY")
        {
            bearer = request.Bearer is null ? stored?.Bearer : NullIfBlank(request.Bearer)?.ToUpperInvariant();
            bearer ??= "GARAGE";
            if (!JobComeback.IsBearer(bearer))
            {
                return (null, "jobCard.comeback.bearer must be GARAGE, SUPPLIER or INSURER.");
            }
            bearerName = request.BearerName is null ? stored?.BearerName : NullIfBlank(request.BearerName);
            // The garage bearing the cost needs no name, so any sent or stored name is dropped
            // before the length check.
            if (bearer == "GARAGE")
            {
                bearerName = null;
            }
            if (bearerName is { Length: > 100 })
            {
                return (null, "jobCard.comeback.bearerName is longer than 100 characters.");
            }
        }

        string? originalNo = null;
        if (originalId is { } originalJobId)
        {
            var original = await conn.QuerySingleOrDefaultAsync<(string DocNo, Guid? GarageVehicleId)?>(new CommandDefinition("""
                SELECT doc_no, garage_vehicle_id FROM doc
                WHERE id = @Id AND company_id = @CompanyId AND doc_type = 'JC' AND status IN ('SUBMITTED', 'AMENDED') AND NOT is_deleted
                """, new { Id = originalJobId, CompanyId = companyId }, tx, cancellationToken: ct));
            if (original is null)
            {
                return (null, "The job this is a comeback of must be a submitted job card of this company.");
            }
            // A null GarageVehicleId on the original never matches assetId, so such a job cannot
            // be an original.
            if (original.Value.GarageVehicleId != assetId)
            {
                return (null, "A comeback must be for the same car as the job it comes back to.");
            }
            // Only the job number taken from the doc number is kept, not the full doc number.
            originalNo = GarageJobList.JobNoOf(original.Value.DocNo);
        }

        // A warranty job cannot be an invoiced one.
        if (covered == "WARRANTY" && stored?.Covered != "WARRANTY" && jobId is { } existing)
        {
            // The billed predicate is SQL text spliced into the query; it is given @JobId and may
            // also read @CompanyId, so both parameters are passed.
            var invoiced = await conn.ExecuteScalarAsync<bool>(new CommandDefinition($"SELECT {ServiceApprovalReader.BilledPredicate("@JobId")}", new { JobId = existing, CompanyId = companyId }, tx, cancellationToken: ct));
            if (invoiced)
            {
                return (null, "This job is already invoiced, so it cannot be a warranty job.");
            }
        }

        return (new JobComeback(originalId, originalNo, reason, covered, bearer, bearerName), null);
    }

    private static async Task<(System.Text.Json.Nodes.JsonArray? array, string? error)> BuildFindingsAsync(NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, List<JobFindingDto> findings, Guid? jobId, CancellationToken ct)
    {
        // The row cap is checked before the line-key query runs.
        if (findings.Count > 50)
        {
            return (null, "jobCard.findings can hold at most 50 rows.");
        }

        // The lines a finding may point at: this job's own lines and those of its submitted
        // additional-work documents. Only loaded when some finding names a line.
        HashSet<Guid>? liveKeys = null;
        // With no jobId the key set stays unloaded; any finding naming lines is refused later.
        if (jobId is { } jobGuid && findings.Any(f => f.LineKeys is { Count: > 0 }))
        {
            liveKeys = (await conn.QueryAsync<Guid>(new CommandDefinition("""
SELECT COALESCE(l.garage_line_key, l.id) FROM doc d JOIN doc_line l ON l.doc_id = d.id AND NOT l.is_deleted
WHERE d.company_id = @CompanyId AND NOT d.is_deleted
  AND (d.id = @JobId OR (d.doc_type = 'AWV' AND d.garage_job_id = @JobId AND d.status IN ('SUBMITTED','AMENDED')))
""", new { CompanyId = companyId, JobId = jobGuid }, tx, cancellationToken: ct))).ToHashSet();
        }

        var array = new System.Text.Json.Nodes.JsonArray();
        for (var i = 0; i < findings.Count; i++)
        {
            var finding = findings[i];
            var text = NullIfBlank(finding.Text);
            // Text is required per finding; blank counts as missing.
            if (text is null || text.Length > 300)
            {
                return (null, $"jobCard.findings[{i}].text is required (max 300 characters).");
            }
            var action = NullIfBlank(finding.Action)?.ToUpperInvariant();
            if (action is not null && !Talroria.Contracts.GarageCodes.FindingActions.Contains(action, StringComparer.Ordinal))
            {
                return (null, $"jobCard.findings[{i}].action must be REPLACE, REPAIR, SUBLET, CHECKED or RECOMMEND.");
            }
            var result = NullIfBlank(finding.Result)?.ToUpperInvariant();
            if (result is not null && !Talroria.Contracts.GarageCodes.FindingResults.Contains(result, StringComparer.Ordinal))
            {
                return (null, $"jobCard.findings[{i}].result must be DAMAGE, OK or ADVISE.");
            }
            // Duplicate keys are removed before the 20-key cap, so repeats do not count against
            // it.
            var keys = (finding.LineKeys ?? []).Distinct().ToList();
            if (keys.Count > 20)
            {
                return (null, $"jobCard.findings[{i}].lineKeys can name at most 20 lines.");
            }
            if (keys.Count > 0 && jobId is null)
            {
                return (null, $"jobCard.findings[{i}].lineKeys must be empty on a new job card: save the job first, then link its lines.");
            }
            // liveKeys is non-null here whenever keys is non-empty: keys need a jobId (checked
            // just above), and a jobId with any finding naming a line loads the set. With no keys
            // the Any never runs the lambda.
            if (keys.Any(k => !liveKeys!.Contains(k)))
            {
                return (null, $"jobCard.findings[{i}].lineKeys has a line that is not on this job.");
            }
            var keyArray = new System.Text.Json.Nodes.JsonArray();
            foreach (var key in keys)
            {
                keyArray.Add(key.ToString());
            }
            array.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["text"] = text,
                ["action"] = action,
                ["result"] = result,
                ["lineKeys"] = keyArray,
            });
        }
        return (array, null);
    }
}
