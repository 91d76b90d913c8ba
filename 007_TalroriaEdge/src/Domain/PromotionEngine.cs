/*
 * Declares immutable records that carry promotion input (cart lines and the pricing context) and
 * output (the rules applied and the result for each line).
 */
namespace Talroria.Edge.Domain;

using System;
using System.Collections.Generic;

/// <summary>
/// Qty and Rate are decimal, which keeps money arithmetic exact in base ten.
/// </summary>
public sealed record PromoCartLine(
    int Index,
    string ItemCode,
    string CategoryCode,
    string GroupCode,
    string BrandCode,
    decimal Qty,
    decimal Rate);

/// <summary>
/// Coupons is a read-only set, so a coupon code can be looked up directly and cannot appear twice.
/// </summary>
public sealed record PromoContext(
    DateTime LocalNow,       // local time of branch
    Guid? BranchId,
    string? CustomerGroup,
    string? PriceListCode,
    IReadOnlySet<string> Coupons);

public sealed record PromoApplied(
    string  RuleCode,
    string  RuleName,
    string  RuleType,
    decimal Pct,
    bool    RequiresApproval);

public sealed record PromoLineResult(
    int Index,
    decimal Pct,                      // effective combined percentage
    decimal Saving,
    bool  RequiresApproval,
    IReadOnlyList<PromoApplied> Applied);
