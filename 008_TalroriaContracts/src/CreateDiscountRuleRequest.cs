namespace Talroria.Contracts;

/// <summary>
/// Write request: create a POS discount/promo rule.
///
/// RuleType  (one of): BUY_X_GET_Y | PERCENT_OFF | AMOUNT_OFF
///                     | FIXED_PRICE_MENU | COUPON | LOYALTY_REDEMPTION
///                     | MEMBER_DISCOUNT
/// ScopeKind (one of): ALL | ITEM_GROUP | SINGLE_ITEM
/// </summary>
public record CreateDiscountRuleRequest(
    string Code,
    string Name,
    string RuleType,
    decimal? Value              = null,
    string? CouponCode          = null,
    string ScopeKind            = "ALL",
    string? ScopeCode           = null,
    string? CustomerGroup       = null,
    string? BranchCode          = null,
    string? DateFrom            = null,
    string? DateTo              = null,
    string? TimeFrom            = null,
    string? TimeTo              = null,
    decimal? MaxCapPct          = null,
    bool Combinable             = false,
    int Priority                = 0,
    bool RequiresApproval       = false,
    bool IsActive               = true,
    List<int>? DaysOfWeek       = null,
    List<DiscountSlabDto>? Slabs = null,
    DiscountBogoDto? Bogo       = null);
