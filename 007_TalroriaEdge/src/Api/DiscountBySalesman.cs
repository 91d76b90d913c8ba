/*
 * Immutable record carrying one salesman's discount amount, optional percentage and excess.
 */
using System;

namespace Talroria.Edge.Api;

public sealed record DiscountBySalesman(
    Guid? Id,
    string Name,
    decimal Discount,
    decimal? DiscountPct,
    decimal Excess);
