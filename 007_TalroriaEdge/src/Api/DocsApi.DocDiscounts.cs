/*
 * Validates the discounts on a sales document submission in two passes, and checks which job card
 * a customer advance is bound to. The gross pass settles the discount before tax against the
 * subtotal. The net pass must run after it and takes its result, adding the discount after tax
 * against the grand total and applying the user's combined cap. Both passes fall back to the
 * values stored on the existing document when the request sends none. Failures come back as the
 * Error on the returned DocDiscounts, or as the third item of the tuple, and every read runs on
 * the caller's connection and transaction.
 */
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Security;
using System.Text.Json.Nodes;
using Npgsql;

namespace Talroria.Edge.Api;

internal static partial class DocsApi
{
    /// <summary>
    /// Returns the discount before tax rounded to dp places, with Extra holding the percent when
    /// one applies. The fourth constructor argument is true when the amount came from the request
    /// and false when it was carried forward from storage.
    /// </summary>
    private static async Task<DocDiscounts> DocDiscountsGrossAsync(
            DocSubmitRequest req, string docType, decimal subtotal, int dp,
            NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? existingDocId,
            TalroriaUser? actor, CancellationToken ct)
    {
        // Every error result is built from this zero baseline with `with`, so an error always
        // carries zero amounts and an empty Extra.
        var before = new DocDiscounts(0m, 0m, new JsonObject());
        // Null or zero fields pass on a type that carries no discounts, so a client that always
        // sends 0 is still accepted.
        if (!DocDiscountMath.Carries(docType))
            return req.DiscountBeforeTax.GetValueOrDefault() != 0m || req.DiscountBeforeTaxPct.GetValueOrDefault() != 0m
                   || req.DiscountAfterTax.GetValueOrDefault() != 0m || req.DiscountAfterTaxPct.GetValueOrDefault() != 0m
                ? before with { Error = ApiErrors.Validation($"A discount before or after tax is not accepted on a {docType} document.") }
                : before;

        // Loaded before the request is read because insurer ownership of the existing document
        // overrides whatever the caller sends.
        var stored = await StoredDiscountsAsync(conn, tx, companyId, existingDocId, ct);
        if (stored is { InsurerOwned: true })
        {
            // The excess is the discount on an insurer invoice and it lives on the
            // claim approval, carried onto the bill through the claim link — not on the
            // document. Any discount a caller sends is a mistake.
            if (req.DiscountBeforeTax.GetValueOrDefault() != 0m || req.DiscountBeforeTaxPct.GetValueOrDefault() != 0m)
                return before with { Error = ApiErrors.Validation(
                    "The discount on an insurer invoice is the claim's excess; it is changed on the insurance claim, not here.") };
            // The after-tax fields are not checked here; the net pass refuses a nonzero after-tax
            // amount once InsurerOwned is set.
            return before with { InsurerOwned = true };
        }

        decimal bef;
        if (req.DiscountBeforeTax == null && req.DiscountBeforeTaxPct == null)
        {
            // A document with nothing stored gets the zero baseline.
            if (stored == null) return before;
            if (stored.Before > subtotal)
                // The lines were repriced below the discount afterwards. An amount on the
                // subtotal cannot be worth more than the subtotal, and quoting a discount
                // larger than the sale would reverse direction in the totals.
                return before with { Error = ApiErrors.Validation(
                    $"discountBeforeTax: the stored discount ({stored.Before}) is more than the subtotal ({subtotal}); correct it.") };
            // No amount on the request carries the stored discount forward: the sales
            // screens recompute the document total on every save and cannot be expected
            // to re-send an amount they never transmitted before this existed.
            var keep = new JsonObject();
            // The stored amount is kept as it is and not recomputed from the percent. For example,
            // 50 stored as 10% of 500 stays 50 after the subtotal drops to 400.
            if (stored.Before != 0m && stored.BeforePct != null)
                keep["discountBeforeTaxPct"] = stored.BeforePct.Value;
            return new DocDiscounts(stored.Before, 0m, keep, false, stored.BeforePct);
        }
        // A null percent passes this pattern, so a request that sends only an amount skips the
        // range check.
        if (req.DiscountBeforeTaxPct is < 0m or > 100m)
            return before with { Error = ApiErrors.Validation("discountBeforeTaxPct must be between 0 and 100.") };

        // An explicit amount wins over the percent when both are sent. The `!` holds because the
        // branch above returned unless at least one of the two is non-null.
        bef = MoneyMath.Round(req.DiscountBeforeTax
            ?? DocDiscountMath.AmountFromPct(req.DiscountBeforeTaxPct!.Value, subtotal, dp), dp);
        // Only a negative explicit amount can reach this check.
        if (bef < 0m)
            return before with { Error = ApiErrors.Validation("discountBeforeTax cannot be negative.") };
        // A discount equal to the subtotal is allowed and leaves a zero net.
        if (bef > subtotal)
            return before with { Error = ApiErrors.Validation($"discountBeforeTax ({bef}) cannot be more than the subtotal ({subtotal}).") };

        var extra = new JsonObject();
        // The percent is recorded only when it was sent and the resulting amount is nonzero.
        if (bef != 0m && req.DiscountBeforeTaxPct != null)
            extra["discountBeforeTaxPct"] = req.DiscountBeforeTaxPct.Value;
        return new DocDiscounts(bef, 0m, extra, true, req.DiscountBeforeTaxPct);
    }

    /// <summary>
    /// Extends the gross result and must receive it as `before`: InsurerOwned, Before and Extra are
    /// read from it, and every error result keeps its amounts.
    /// </summary>
    private static async Task<DocDiscounts> DocDiscountsNetAsync(
            DocSubmitRequest req, string docType, decimal grandTotal, int dp,
            NpgsqlConnection conn, NpgsqlTransaction tx, Guid companyId, Guid? existingDocId,
            TalroriaUser? actor, decimal subtotal, DocDiscounts before, CancellationToken ct)
    {
        // Returns the gross result unchanged, including any error it already carries.
        if (!DocDiscountMath.Carries(docType)) return before;

        decimal afterAmt;
        decimal? afterPct;
        // A request that sends an amount replaces whatever was stored.
        if (req.DiscountAfterTax != null || req.DiscountAfterTaxPct != null)
        {
            if (req.DiscountAfterTaxPct is < 0m or > 100m)
                return before with { Error = ApiErrors.Validation("discountAfterTaxPct must be between 0 and 100.") };
            // The after-tax percent is taken of the grand total, not of the subtotal.
            afterAmt = MoneyMath.Round(req.DiscountAfterTax
                ?? DocDiscountMath.AmountFromPct(req.DiscountAfterTaxPct!.Value, grandTotal, dp), dp);
            afterPct = req.DiscountAfterTaxPct;
        }
        else
        {
            // No amount on the request carries a stored discount after tax forward: a
            // tender computed before one was keyed must not remove it.
            var stored = await StoredDiscountsAsync(conn, tx, companyId, existingDocId, ct);
            // With no stored row the amount is zero and the percent null, so nothing after tax is
            // added.
            afterAmt = stored?.After ?? 0m;
            afterPct = stored?.AfterPct;
        }
        // This runs after the amount is resolved, so an after-tax amount carried forward from
        // storage on an insurer invoice is also refused.
        if (afterAmt != 0m && before.InsurerOwned)
            return before with { Error = ApiErrors.Validation(
                "An insurer invoice carries the claim's excess and its total is fixed; it cannot also carry a discount after tax.") };

        // A discount may not push the grand total the customer receipts below what VAT
        // was assessed on.
        if (afterAmt != 0m)
        {
            // The refusal's Message and Code are both put into the validation text.
            var refusal = DocDiscountMath.Refusal(afterAmt, grandTotal);
            if (refusal is { } r) return before with { Error = ApiErrors.Validation($"discountAfterTax: {r.Message} ({r.Code})") };
        }

        // A discount is margin given up on the document that carries it, and a document
        // carries both the pre-tax discount and this post-tax one: they are the same
        // margin taken twice, so the two together can go to the cap.
        var cap = actor?.DiscountCapFor(docType);
        // A null cap means there is no limit, and the sum is only computed when some discount is
        // present.
        if (cap is { } maxPct && (before.Before != 0m || afterAmt != 0m))
        {
            // Each percent is measured on its own base. For example, 50 off a subtotal of 500 plus
            // 23 off a total of 230 comes to 10 + 10 = 20, which a cap of 15 refuses.
            var giveenUp = DocDiscountMath.PctOf(before.Before, subtotal)
                         + DocDiscountMath.PctOf(afterAmt, grandTotal);
            if (giveenUp > maxPct)
                return before with { Error = ApiErrors.Validation(
                    $"The document discounts come to {giveenUp:0.##}% (before tax on the subtotal plus after tax on the total before it), above this user's maximum discount {maxPct:0.####}%.") };
        }

        // Each node is deep-cloned because a JsonNode can belong to only one parent. Adding the
        // gross result's nodes directly would throw, and cloning also leaves before.Extra
        // unmodified.
        var ex = new JsonObject();
        foreach (var (k, v) in before.Extra) ex[k] = v?.DeepClone();
        if (afterAmt != 0m)
        {
            ex["discountAfterTax"] = afterAmt;
            if (afterPct != null) ex["discountAfterTaxPct"] = afterPct.Value;
        }
        // After is set even when it is zero, but the JSON keys are only written for a nonzero
        // amount.
        return before with { After = afterAmt, Extra = ex };
    }

    /// <summary>
    /// A job-linked document must actually point at a job card in this company that can
    /// still take an advance.
    /// </summary>
    private static async Task<(Guid? assetId, Guid? workflowId, IResult? error)> ServiceOrderContextAsync(
        DocSubmitRequest req, string docType, NpgsqlConnection conn, NpgsqlTransaction tx,
        Guid companyId, TalroriaUser? actor, Guid partyId, CancellationToken ct)
    {
        // When neither field is sent there is no binding and no error, whatever the document type.
        if (req.AssetId == null && req.ServiceOrderId == null)
            return (null, null, null);
        // Sending either field on any type other than ADR is refused.
        if (docType != "ADR")
            return (null, null, ApiErrors.Validation("assetId and serviceOrderId are accepted only on customer advances (ADR)."));

        // The vehicle is checked first, so an unknown vehicle is reported even when a job card is
        // also sent.
        if (req.AssetId is { } aid && await RejectUnknownVehicleAsync(conn, tx, companyId, aid, ct) is { } bad)
            return (null, null, bad);
        // An advance tied only to a vehicle returns that vehicle and no workflow.
        if (req.ServiceOrderId is not { } soid)
            return (req.AssetId, null, null);

        // No row lock is taken because the card is only read here.
        var jc = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, soid, forUpdate: false, ct);
        // A card outside the user's branches, or a card with no branch for a branch-restricted
        // user, gets the same message as a card that does not exist.
        if (jc == null || (BranchRestricted(actor) && (jc.BranchId is not { } bid || !actor!.CanUseBranch(bid))))
            return (null, null, ApiErrors.Validation("serviceOrderId must reference a job card (JC) in this company."));
        // An advance raised from a SUBMITTED estimate carries the kit and labour
        // plan of that estimate (the ladder's second gate). That plan is two
        // things at once: the stock reservation AND the cost baseline a variance
        // is measured against. Closing the estimate fixes both, and until then
        // reserving would hold stock for a job the customer has not approved.
        if (jc.Status is not ("SUBMITTED" or "AMENDED"))
        {
            // For any status other than cancelled, the message from ApproveFirstAsync is used when
            // it returns one, and the generic one otherwise.
            var why = jc.Status switch
            {
                "CANCELLED" => $"Job card {jc.DocNo} is cancelled, so it cannot take an advance.",
                _ => await GarageEstimateFirstApi.ApproveFirstAsync(conn, tx, soid, ct)
                     ?? $"Job card {jc.DocNo} is not submitted yet, so it cannot take an advance.",
            };
            return (null, null, ApiErrors.Conflict("JOB_NOT_OPEN", why));
        }
        // The ADVANCE dependency is the first booked on the job and has no
        // consumer yet (fn_job_state().required is still '{}' for every step),
        // so on its own it could never be unmet. The terminal clause is as
        // load-bearing: once a job sits at AwaitingQc or Closed with no branch
        // after it the workflow is "dormant - no open candidates", not
        // "satisfied", and RequireMetAsync would answer true about every
        // dependency - so a head office advance posted against a job card
        // already out the gate would go through.
        if (GarageJobConvert.ClosedForBilling(jc.WorkflowState, jc.WorkflowTerminal))
            return (null, null, ApiErrors.Conflict("JOB_CLOSED",
                $"Job {jc.DocNo} is {jc.WorkflowStateName ?? jc.WorkflowState}, so it cannot take an advance."));
        // A non-null result from the rule check is the refusal, and it is returned as it is.
        if (await GarageJobRules.CheckAsync(conn, tx, companyId, soid, "ADVANCE", ct, false) is { } gate)
            return (null, null, gate);
        // The customer is compared only after every gate on the job has passed.
        if (jc.PartyId != partyId)
            return (null, null, GarageErrors.Validation("GARAGE_PARTY_MISMATCH",
                $"The customer on this advance is not the job card's customer ({jc.DocNo})."));
        // When assetId is omitted, the job card's vehicle is filled in by the return below.
        if (req.AssetId is { } aid2 && jc.AssetId != aid2)
            return (null, null, ApiErrors.Validation($"An advance for a job card uses the job card's vehicle; omit assetId or send {jc.AssetId}."));
        // The workflow id returned is the job card's own id.
        return (jc.AssetId, jc.Id, null);
    }
}
