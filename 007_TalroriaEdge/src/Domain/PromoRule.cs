/*
 * Positional records hold a promotion rule's data, including its quantity slabs and an optional
 * buy-get offer, and carry no validation.
 */
using System;
using System.Collections.Generic;

namespace Talroria.Edge.Domain;

/// <summary>
/// QtyTo is nullable while QtyFrom is not; nothing here checks their order or range.
/// </summary>
public sealed record PromoSlab(decimal QtyFrom, decimal? QtyTo, decimal Pct);
public sealed record PromoBogo(string BuyItem, decimal BuyQty, string GetItem, decimal GetQty, int MaxRepeats);
/// <summary>
/// Record equality compares the Slabs and DaysOfWeek lists by reference, not by their contents.
/// </summary>
public sealed record PromoRule(
    Guid Id, string Code, string Name, string RuleType, decimal? Value, string? CouponCode,
    string ScopeKind, string? ScopeCode, string? CustomerGroup, Guid? BranchId,
    DateOnly? DateFrom, DateOnly? DateTo, IReadOnlyList<int>? DaysOfWeek, TimeOnly? TimeFrom, TimeOnly? TimeTo,
    decimal? MaxCapPct, bool Combinable, int Priority, bool RequiresApproval,
    IReadOnlyList<PromoSlab> Slabs, PromoBogo? Bogo);
