using System;

namespace Talroria.Contracts;

/// <summary>
/// A POS discount / promo rule as returned to a catalog or report UI.
///
/// RuleType values:
///   BUY_X_GET_Y | PERCENT_OFF | AMOUNT_OFF | FIXED_PRICE_MENU | COUPON |
///   LOYALTY_REDEMPTION | MEMBER_DISCOUNT
/// ScopeKind values:
///   ALL | ITEM_GROUP | SINGLE_ITEM
/// </summary>
public sealed class DiscountRuleDto
{
    public Guid Id { get; init; }
    public string Code { get; init; } = "";          // unique per tenant
    public string Name { get; init; } = "";          // display label
    public string RuleType { get; init; } = "";      // BUY_X_GET_Y | PERCENT_OFF | AMOUNT_OFF | FIXED_PRICE_MENU | COUPON | LOYALTY_REDEMPTION | MEMBER_DISCOUNT
    /// <summary>
    /// Meaning follows RuleType, so the same number is a percent, an amount or a menu price; read
    /// it only together with RuleType.
    /// </summary>
    public decimal? Value { get; init; }             // percent or amount or menu price, per RuleType
    public string? CouponCode { get; init; }         // used when RuleType == COUPON
    public string ScopeKind { get; init; } = "ALL";  // ALL | ITEM_GROUP | SINGLE_ITEM
    public string? ScopeCode { get; init; }          // ItemCode / GroupCode when ScopeKind != ALL
    public string? CustomerGroup { get; init; }      // customer group the rule is limited to
    public string? BranchCode { get; init; }         // null = all branches
    /// <summary>
    /// Dates stay strings; yyyy-MM-dd text sorts in date order, so range checks can compare them as
    /// plain strings.
    /// </summary>
    public string? DateFrom { get; init; }           // yyyy-MM-dd
    public string? DateTo { get; init; }             // yyyy-MM-dd
    public string? TimeFrom { get; init; }
    public string? TimeTo { get; init; }
    /// <summary>
    /// Null means no cap, which differs from 0.
    /// </summary>
    public decimal? MaxCapPct { get; init; }         // null = none
    public bool Combinable { get; init; }            // stacks with other rules
    public int Priority { get; init; }
    public bool RequiresApproval { get; init; }      // needs a supervisor
    public bool IsActive { get; init; }
    // Promotional terms (DiscountRulesApi: the list query reads the raw JSON columns, Hydrate fills
    // the typed terms the editor round-trips).
    [System.Text.Json.Serialization.JsonIgnore] public string? DaysJson { get; init; }
    [System.Text.Json.Serialization.JsonIgnore] public string? SlabsJson { get; init; }
    [System.Text.Json.Serialization.JsonIgnore] public string? BogoJson { get; init; }
    public List<int>? DaysOfWeek { get; set; }
    public List<DiscountSlabDto>? Slabs { get; set; }
    public DiscountBogoDto? Bogo { get; set; }
}
