/*
 * Response records that carry a discount summary: DiscountSection holds totals and rates together
 * with breakdowns by salesman and by rule, plus a PromoEffect comparing promotional documents with
 * the rest.
 */
using System.Collections.Generic;

namespace Talroria.Edge.Api;

/// <summary>
/// RatePct and PriorRatePct are nullable, so a rate can be absent while the amounts are always
/// given.
/// </summary>
public sealed record DiscountSection(
    decimal Total,
    decimal GrossBeforeDiscount,
    decimal? RatePct,
    decimal? PriorRatePct,
    decimal ExcessBeyondPolicy,
    IReadOnlyList<DiscountBySalesman> BySalesman,
    IReadOnlyList<DiscountByRule> ByRule,
    PromoEffect Promo);

/// <summary>
/// Each rule row holds counts and sums, with a nullable MarginPct.
/// </summary>
public sealed record DiscountByRule(
    string Code,
    string Name,
    string RuleType,
    int Documents,
    decimal Sales,
    decimal Discount,
    decimal GrossProfit,
    decimal? MarginPct);

/// <summary>How the documents that applied a discount rule compared with everything else.</summary>
public sealed record PromoEffect(
    decimal PromoSales,
    decimal PromoGrossProfit,
    decimal? PromoMarginPct,
    decimal PromoDiscount,
    decimal? PromoDiscountPct,
    int PromoDocuments,
    decimal? PromoAvgTicket,
    decimal OtherSales,
    decimal OtherGrossProfit,
    decimal? OtherMarginPct,
    decimal OtherDiscount,
    decimal? OtherDiscountPct,
    int OtherDocuments,
    decimal? OtherAvgTicket);
