using System.Text.Json;
using System.Text.Json.Nodes;
using Npgsql;
using Talroria.Contracts;
using Talroria.Edge.Api.Garage;
using Talroria.Edge.Domain;
using Talroria.Edge.Domain.Garage;
using Talroria.Edge.Security;

namespace Talroria.Edge.Api;

/// <summary>Sales &amp; purchase documents: submit / amend / cancel / query.</summary>
internal static partial class DocsApi
{
    /// <summary>
    /// Resolves the vehicle and job card a customer advance is linked to, before the document is written. A
    /// <c>serviceOrderId</c> or <c>assetId</c> is accepted only on a customer advance; the job card must be in this
    /// company (and in a branch the caller may use), submitted or amended, not closed for billing, and its customer must
    /// be the advance's one; the advance's vehicle, when it names one, must be the job card's. Returns
    /// <c>(assetId, serviceOrderId, error)</c> where <c>error</c> is <c>null</c> when the link stands.
    /// </summary>
    private static async Task<(Guid? AssetId, Guid? ServiceOrderId, IResult? Error)> ResolveLinkAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, DocSubmitRequest req, string docType, Guid companyId,
        Guid partyId, TalroriaUser actor, CancellationToken ct)
    {
        // When no link is requested, the advance is linked to nothing and nothing is checked.
        if (req.AssetId is null && req.ServiceOrderId is null) return (null, null, null);
        if (docType != "ADR")
            return (null, null, ApiErrors.Validation("assetId and serviceOrderId are accepted only on customer advances (ADR)."));
        if (req.AssetId is { } a)
            if (await RejectUnknownVehicleAsync(conn, tx, companyId, a, ct) is { } unknownAsset) return (null, null, unknownAsset);
        // With only a vehicle named and no job card, the advance is linked to the already-checked
        // vehicle alone.
        if (req.ServiceOrderId is not { } jobId) return (req.AssetId, null, null);
        var card = await GarageJobConvert.LoadJobAsync(conn, tx, companyId, jobId, false, ct);
        // A branch-restricted caller gets the same "not in this company" error for a job card with
        // no branch, or one in a branch they cannot use, as for a missing card.
        if (card is null || BranchRestricted(actor) && !(card.BranchId is {} b && actor.CanUseBranch(b)))
            return (null, null, ApiErrors.Validation("serviceOrderId must reference a job card (JC) in this company."));
        if (card.Status is not ("SUBMITTED" or "AMENDED"))
            return (null, null, ApiErrors.Conflict("JOB_NOT_OPEN", card.Status == "CANCELLED"
                ? $"Job card {card.DocNo} is cancelled, so it cannot take an advance."
                : $"Job card {card.DocNo} is not submitted yet, so it cannot take an advance."));
        // a job closed for billing must not take an advance
        if (GarageJobConvert.ClosedForBilling(card.WorkflowState, card.WorkflowTerminal))
            return (null, null, ApiErrors.Conflict("JOB_CLOSED",
                $"Job {card.DocNo} is {card.WorkflowStateName ?? card.WorkflowState}, so it cannot take an advance."));
        // The job card's own rules for an advance get the final say, and their error is passed
        // through unchanged.
        if (await GarageJobRules.CheckAsync(conn, tx, companyId, jobId, "ADVANCE", ct, false) is { } inRack)
            return (null, null, inRack);
        if (partyId != card.PartyId)
            return (null, null, GarageErrors.Validation("GARAGE_PARTY_MISMATCH",
                $"The customer on this advance is not the job card's customer ({card.DocNo})."));
        if (req.AssetId is { } va && va != card.AssetId)
            return (null, null, ApiErrors.Validation(
                $"An advance for a job card uses the job card's vehicle; omit assetId or send {card.AssetId}."));
        // The vehicle is always taken from the job card, even when the request left assetId out.
        return (card.AssetId, card.Id, null);
    }

    /// <summary>
    /// Adds the document's discount after tax to the already resolved discount before tax. Carried as
    /// <c>discountAfterTax</c> (a money amount) or <c>discountAfterTaxPct</c> (a percentage of the grand total, 0-100);
    /// a save carrying neither keeps the discount the document already holds. An insurer invoice cannot carry one, and
    /// the two discounts together must stay within the caller's maximum discount.
    /// </summary>
    private static async Task<DocDiscounts> ResolveAfterTaxDiscountAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, string docType, DocSubmitRequest req, Guid companyId,
        Guid? existingDocId, TalroriaUser? actor, DocDiscounts before, decimal subtotal, decimal grandTotal, int dp,
        CancellationToken ct)
    {
        if (!DocDiscountMath.Carries(docType)) return before;
        decimal discountAfter;
        decimal? discountAfterPct;
        if (req.DiscountAfterTax is null && req.DiscountAfterTaxPct is null)
        {
            // a save carrying no discount after tax keeps what the doc already holds
            var storedRow = await StoredDiscountsAsync(conn, tx, companyId, existingDocId, ct);
            // A new document, or one with no stored row, starts with no discount after tax.
            discountAfter = storedRow?.After ?? 0m;
            discountAfterPct = storedRow?.AfterPct;
        }
        else
        {
            if (req.DiscountAfterTaxPct is { } pct && (pct < 0m || pct > 100m))
                return before with { Error = ApiErrors.Validation("discountAfterTaxPct must be between 0 and 100.") };
            // When both an amount and a percentage are sent, the amount is used. The request's
            // percentage is still kept below and stored alongside it.
            discountAfter = MoneyMath.Round(req.DiscountAfterTax ?? DocDiscountMath.AmountFromPct(req.DiscountAfterTaxPct.GetValueOrDefault(), grandTotal, dp), dp);
            discountAfterPct = req.DiscountAfterTaxPct;
        }
        // This also applies to a discount carried over from storage, not only to one sent on this
        // request.
        if (discountAfter != 0m && before.InsurerOwned)
            return before with { Error = ApiErrors.Validation("An insurer invoice carries the claim's excess and its total is fixed; it cannot also carry a discount after tax.") };
        if (discountAfter != 0m && DocDiscountMath.Refusal(discountAfter, grandTotal) is { } refusal)
            return before with { Error = ApiErrors.Validation($"discountAfterTax: {refusal.Item2} ({refusal.Item1})") };
        // The limit check is skipped when there is no actor, when the actor has no maximum, or
        // when both discounts are zero.
        if (actor?.EffectiveMaxDiscountPct is { } maxPct && (before.Before != 0m || discountAfter != 0m))
        {
            // Each discount is a percentage of its own base, and the two are added. For example,
            // 10 off a subtotal of 200 is 5%, and 11 off a grand total of 220 is 5%, so the total
            // is 10%, checked against the caller's maximum.
            var total = DocDiscountMath.PctOf(before.Before, subtotal) + DocDiscountMath.PctOf(discountAfter, grandTotal);
            if (total > maxPct)
                return before with { Error = ApiErrors.Validation(
                    $"The document discounts come to {total:0.##}% (before tax on the subtotal plus after tax on the total before it), above this user's maximum discount {maxPct:0.####}%.") };
        }
        var extra = new JsonObject();
        // Each node is deep-cloned because a JsonNode can belong to only one parent. Adding the
        // nodes from before.Extra directly would throw or detach them from the original.
        foreach (var (k, v) in before.Extra)
            extra[k] = v?.DeepClone();
        // A zero discount writes no keys, so clearing the discount drops it from the stored
        // extras.
        if (discountAfter != 0m)
        {
            extra["discountAfterTax"] = discountAfter;
            if (discountAfterPct is { } stored) extra["discountAfterTaxPct"] = stored;
        }
        return before with { After = discountAfter, Extra = extra };
    }

    /// <summary>
    /// The document's discount before tax. Carried as <c>discountBeforeTax</c> (a money amount, at most the subtotal)
    /// or <c>discountBeforeTaxPct</c> (a percentage of the subtotal, 0-100, rounded to the document's decimals); a save
    /// carrying neither keeps the discount the document already holds. Only documents that carry a total accept a
    /// discount. On an insurer invoice the discount is the claim's excess and is changed on the claim, not here.
    /// </summary>
    private static async Task<DocDiscounts> ResolveDiscountsAsync(
        NpgsqlConnection conn, NpgsqlTransaction tx, string docType, DocSubmitRequest req, Guid companyId,
        Guid? existingDocId, decimal subtotal, int dp, CancellationToken ct)
    {
        var none = new DocDiscounts(0m, 0m, new JsonObject(), false, null, null, false);
        if (!DocDiscountMath.Carries(docType))
        {
            // Only non-zero values are refused, so zero or absent discounts pass on documents that
            // carry no total.
            return req.DiscountBeforeTax.GetValueOrDefault() != 0m || req.DiscountBeforeTaxPct.GetValueOrDefault() != 0m
                || req.DiscountAfterTax.GetValueOrDefault() != 0m || req.DiscountAfterTaxPct.GetValueOrDefault() != 0m
                ? none with { Error = ApiErrors.Validation($"A discount before or after tax is not accepted on a {docType} document.") }
                : none;
        }
        var storedRow = await StoredDiscountsAsync(conn, tx, companyId, existingDocId, ct);
        if (storedRow?.InsurerOwned == true)
        {
            // Only the discount before tax is checked here. A discount after tax on an insurer
            // invoice is refused later, when InsurerOwned reaches line 88.
            return req.DiscountBeforeTax.GetValueOrDefault() != 0m || req.DiscountBeforeTaxPct.GetValueOrDefault() != 0m
                ? none with { Error = ApiErrors.Validation("The discount on an insurer invoice is the claim's excess; it is changed on the insurance claim, not here.") }
                : none with { InsurerOwned = true };
        }
        if (req.DiscountBeforeTax is null && req.DiscountBeforeTaxPct is null)
        {
            if (storedRow is null)
                return none;
            // The lines may have changed since the discount was stored, so the subtotal can now be
            // smaller. Such a discount is refused rather than silently cut down.
            if (storedRow.Before > subtotal)
                return none with { Error = ApiErrors.Validation(
                    $"discountBeforeTax: the stored discount ({storedRow.Before}) is more than the subtotal ({subtotal}); correct it.") };
            var extraCarry = new JsonObject();
            if (storedRow.Before != 0m && storedRow.BeforePct is { } storedPct) extraCarry["discountBeforeTaxPct"] = storedPct;
            // A carried-over discount is built with false in the fourth position, where a discount
            // sent on this request (line 153) gets true.
            return new DocDiscounts(storedRow.Before, 0m, extraCarry, false, storedRow.BeforePct, null, false);
        }
        if (req.DiscountBeforeTaxPct is { } pct && (pct < 0m || pct > 100m))
            return none with { Error = ApiErrors.Validation("discountBeforeTaxPct must be between 0 and 100.") };
        var amount = MoneyMath.Round(req.DiscountBeforeTax ?? DocDiscountMath.AmountFromPct(req.DiscountBeforeTaxPct.GetValueOrDefault(), subtotal, dp), dp);
        // Only an explicit amount can be negative here, because a percentage was already limited
        // to 0-100.
        if (amount < 0m) return none with { Error = ApiErrors.Validation("discountBeforeTax cannot be negative.") };
        if (amount > subtotal) return none with { Error = ApiErrors.Validation($"discountBeforeTax ({amount}) cannot be more than the subtotal ({subtotal}).") };
        var extraBefore = new JsonObject();
        if (amount != 0m && req.DiscountBeforeTaxPct is { } carrierPct) extraBefore["discountBeforeTaxPct"] = carrierPct;
        return new DocDiscounts(amount, 0m, extraBefore, true, req.DiscountBeforeTaxPct, null, false);
    }
}
